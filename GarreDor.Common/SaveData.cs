/*
 * Holds the header and row shapes of a sales transaction and writes them to the TransactionHeader
 * and TransactionDetail tables through DatabaseUtil. A caller passes each row to SaveCurrentRow,
 * which creates or reuses a header with Billno 0 and stores the row under its Seqno. It then runs
 * CalculateTotal to fill in row and header amounts, and finally SaveTransaction to assign a bill
 * number and rewrite the header and every row. One SaveData instance remembers the Seqno it last
 * wrote in keptSeqno, so the rows of one order belong on the same instance. Database errors in
 * these steps are not caught and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GarreDor.Common
{
    public enum TransactionType
    {
        WebOrder = 13
    }

    public class TransactionHeaderData
    {
        public long Seqno { get; set; }
        public long Billno { get; set; }
        public String BillDate { get; set; }
        public int Code { get; set; }
        public String Name { get; set; }
        public String DrName { get; set; }
        public String Remarks { get; set; }
        public int CompanyCode { get; set; }
        public int UserCode { get; set; }
        public String GeneratedBy { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal NetAmount { get; set; }

        /// <summary>
        /// Resets every field including Seqno, so the next SaveCurrentRow with this header starts a
        /// new temporary order.
        /// </summary>
        public void ClearData()
        {
            Seqno = 0;
            Billno = 0;
            BillDate = "";
            Code = 0;
            Name = "";
            DrName = "";
            Remarks = "";
            CompanyCode = 0;
            UserCode = 0;
            GeneratedBy = "";
            GrossAmount = 0;
            TaxAmount = 0;
            NetAmount = 0;
        }
    }

    public class TransactionData
    {
        public int Sno { get; set; }
        public int RowSerial { get; set; }
        public int ProductCode { get; set; }
        /// <summary>
        /// Qty is text; CalculateTotal parses it with decimal.Parse, so a value that isn't a number
        /// makes the totals throw.
        /// </summary>
        public String Qty { get; set; }
        public String Free { get; set; }
        public decimal PRate { get; set; }
        public decimal Rate { get; set; }
        public decimal SRate { get; set; }
        public decimal MRPRate { get; set; }
        public int BaseUnit { get; set; }
        public int TaxCode { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Saves a transaction in two steps: SaveCurrentRow keeps each row of a temporary order (Billno 0)
    /// under the header's Seqno, and SaveTransaction gives the order its Billno and saves it whole.
    /// </summary>
    public class SaveData
    {
        public enum SaveMode
        {
            add = 1,
            modify = 2
        }

        private readonly SaveMode mode;
        /// <summary>
        /// Seqno of the header this instance last wrote rows for. It is 0 until the first
        /// SaveCurrentRow, so in add mode a new instance always treats its first row as the start
        /// of an order.
        /// </summary>
        private long keptSeqno = 0;

        public SaveData(SaveMode saveMode)
        {
            mode = saveMode;
        }

        /// <summary>
        /// The first row of an order gives it a new Seqno; in modify mode the first row replaces
        /// the rows already kept under the header's Seqno. The callers pass true for both flags.
        /// </summary>
        public void SaveCurrentRow(int transactionType, TransactionHeaderData header, TransactionData row, Boolean saveHeader, Boolean temporary)
        {
            DatabaseUtil db = new DatabaseUtil();
            // In add mode on a fresh instance, row 1 sees Seqno 0 and inserts a header, and
            // keptSeqno becomes that Seqno; row 2 matches keptSeqno, skips both branches and only
            // adds its row. In modify mode with a header whose Seqno is, say, 40, the first row
            // skips the insert and deletes the details kept under 40, and later rows just append.
            if (header.Seqno <= 0 || (mode == SaveMode.add && header.Seqno != keptSeqno))
            {
                // scope_identity returns this insert's identity as a decimal, which
                // Convert.ToInt64 turns into the Seqno; Billno 0 marks the header as not yet
                // numbered.
                header.Seqno = Convert.ToInt64(db.GetValue("insert into TransactionHeader (TranType, TranYear, Billno, BillDate, Code, CompanyCode, UserCode) values (@TranType, @TranYear, 0, @BillDate, @Code, @CompanyCode, @UserCode); select scope_identity()", 0, true, new List<KeyValuePair> {
                    new KeyValuePair("@TranType", transactionType), new KeyValuePair("@TranYear", GlobalVariables.TranYear), new KeyValuePair("@BillDate", header.BillDate),
                    new KeyValuePair("@Code", header.Code), new KeyValuePair("@CompanyCode", header.CompanyCode), new KeyValuePair("@UserCode", header.UserCode) }));
            }
            else if (header.Seqno != keptSeqno)
            {
                db.ExecuteStatement("delete from TransactionDetail where Seqno=@Seqno", new List<KeyValuePair> { new KeyValuePair("@Seqno", header.Seqno) });
            }
            // Recording the Seqno is what makes later rows of the same order skip both the header
            // insert and the delete.
            keptSeqno = header.Seqno;
            InsertRow(db, header.Seqno, row);
        }

        /// <summary>Totals the rows: quantity x rate, plus the tax of each row's TaxCode.</summary>
        public void CalculateTotal(int transactionType, TransactionHeaderData header, ObservableCollection<TransactionData> rows, Boolean withTax, Boolean roundOff, Boolean unused)
        {
            DatabaseUtil db = new DatabaseUtil();
            decimal gross = 0, tax = 0;
            foreach (TransactionData row in rows)
            {
                // Example: Qty "2" at Rate 55.5 gives Amount 111, and a TaxCode whose Tax_Percent
                // is 12 adds a TaxAmount of 13.32.
                row.Amount = decimal.Parse(row.Qty) * row.Rate;
                row.TaxAmount = 0;
                if (withTax)
                {
                    // There is one lookup per row. A missing tax code gives 0 percent, while a
                    // database failure throws because throwError is true.
                    decimal percent = Convert.ToDecimal(db.GetValue("select Tax_Percent from Tax_Master where Tax_Code=@TaxCode", 0, true, new List<KeyValuePair> { new KeyValuePair("@TaxCode", row.TaxCode) }));
                    row.TaxAmount = row.Amount * percent / 100;
                }
                if (roundOff)
                {
                    // Rounding happens per row before summing, so the header totals are sums of
                    // already rounded row values.
                    row.Amount = Math.Round(row.Amount, 2);
                    row.TaxAmount = Math.Round(row.TaxAmount, 2);
                }
                gross += row.Amount;
                tax += row.TaxAmount;
            }
            header.GrossAmount = gross;
            header.TaxAmount = tax;
            header.NetAmount = gross + tax;
        }

        /// <summary>Gives the order the next Billno of its transaction type, company and year, and saves header, rows and totals.</summary>
        public Boolean SaveTransaction(int transactionType, TransactionHeaderData header, ObservableCollection<TransactionData> rows, Boolean newBillno)
        {
            DatabaseUtil db = new DatabaseUtil();
            List<KeyValuePair> keys = new List<KeyValuePair> { new KeyValuePair("@TranType", transactionType), new KeyValuePair("@CompanyCode", header.CompanyCode), new KeyValuePair("@TranYear", GlobalVariables.TranYear) };
            if (newBillno || header.Billno <= 0)
            {
                // The next number is counted per TranType, CompanyCode and TranYear and starts at
                // 1 when none exist. When newBillno is false and the header already has a positive
                // Billno, that number is kept.
                header.Billno = Convert.ToInt64(db.GetValue("select isnull(max(Billno),0)+1 from TransactionHeader where TranType=@TranType and CompanyCode=@CompanyCode and TranYear=@TranYear", 1, true, keys));
            }
            // The same list first served the three filters of the numbering query and now gains
            // the header fields, so the update also rewrites TranType, CompanyCode and TranYear.
            keys.AddRange(new List<KeyValuePair> {
                new KeyValuePair("@Seqno", header.Seqno), new KeyValuePair("@Billno", header.Billno), new KeyValuePair("@BillDate", header.BillDate),
                new KeyValuePair("@Code", header.Code), new KeyValuePair("@Name", header.Name), new KeyValuePair("@DrName", header.DrName),
                new KeyValuePair("@Remarks", header.Remarks), new KeyValuePair("@UserCode", header.UserCode), new KeyValuePair("@GeneratedBy", header.GeneratedBy),
                new KeyValuePair("@GrossAmount", header.GrossAmount), new KeyValuePair("@TaxAmount", header.TaxAmount), new KeyValuePair("@NetAmount", header.NetAmount) });
            db.ExecuteStatement("update TransactionHeader set TranType=@TranType, CompanyCode=@CompanyCode, TranYear=@TranYear, Billno=@Billno, BillDate=@BillDate, Code=@Code, Name=@Name, DrName=@DrName, Remarks=@Remarks, UserCode=@UserCode, GeneratedBy=@GeneratedBy, GrossAmount=@GrossAmount, TaxAmount=@TaxAmount, NetAmount=@NetAmount where Seqno=@Seqno", keys);
            // The rows kept by SaveCurrentRow are deleted and the whole collection is inserted
            // again, so the saved details are exactly rows, with the amounts CalculateTotal set.
            db.ExecuteStatement("delete from TransactionDetail where Seqno=@Seqno", new List<KeyValuePair> { new KeyValuePair("@Seqno", header.Seqno) });
            foreach (TransactionData row in rows)
            {
                InsertRow(db, header.Seqno, row);
            }
            // This point is reached only when nothing above threw, so a failure surfaces as an
            // exception, never as false.
            return true;
        }

        /// <summary>
        /// Writes the amounts the row holds at that moment. Rows written by SaveCurrentRow before
        /// CalculateTotal runs are later replaced by SaveTransaction.
        /// </summary>
        private static void InsertRow(DatabaseUtil db, long seqno, TransactionData row)
        {
            db.ExecuteStatement("insert into TransactionDetail (Seqno, Sno, RowSerial, ProductCode, Qty, Free, PRate, Rate, SRate, MRPRate, BaseUnit, TaxCode, TaxAmount, Amount) values (@Seqno, @Sno, @RowSerial, @ProductCode, @Qty, @Free, @PRate, @Rate, @SRate, @MRPRate, @BaseUnit, @TaxCode, @TaxAmount, @Amount)", new List<KeyValuePair> {
                new KeyValuePair("@Seqno", seqno), new KeyValuePair("@Sno", row.Sno), new KeyValuePair("@RowSerial", row.RowSerial), new KeyValuePair("@ProductCode", row.ProductCode),
                new KeyValuePair("@Qty", row.Qty), new KeyValuePair("@Free", row.Free), new KeyValuePair("@PRate", row.PRate), new KeyValuePair("@Rate", row.Rate),
                new KeyValuePair("@SRate", row.SRate), new KeyValuePair("@MRPRate", row.MRPRate), new KeyValuePair("@BaseUnit", row.BaseUnit), new KeyValuePair("@TaxCode", row.TaxCode),
                new KeyValuePair("@TaxAmount", row.TaxAmount), new KeyValuePair("@Amount", row.Amount) });
        }
    }
}
