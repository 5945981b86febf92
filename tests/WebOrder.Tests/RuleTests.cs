/*
 * Calls GarreDor.Common's SaveData and WebConfigINI directly in the test process, against the same
 * database the site uses. Save follows the call order SaveData expects: SaveCurrentRow for each
 * row, then CalculateTotal and SaveTransaction on the full collection, returning the new bill
 * number. Tests that change the static TranYear or the config path put them back before they
 * finish.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using GarreDor.Common;
using Xunit;

namespace WebOrder.Tests
{
    /// <summary>The rules under the jobs, run in this process against the started database.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Makes WebConfigINI read WebConfig.ini from the site root before any test runs.
        /// </summary>
        static RuleTests()
        {
            Site.UsePath(Site.Root);
        }

        private static TransactionData Row(int sno, int product, String qty, decimal rate, int taxCode)
        {
            // Rate is copied into SRate and MRPRate as well; only Rate feeds CalculateTotal.
            return new TransactionData { Sno = sno, RowSerial = sno, ProductCode = product, Qty = qty, Free = "0", Rate = rate, SRate = rate, MRPRate = rate, BaseUnit = 1, TaxCode = taxCode };
        }

        private static long Save(SaveData saveData, TransactionHeaderData header, params TransactionData[] rows)
        {
            foreach (TransactionData row in rows)
            {
                saveData.SaveCurrentRow((int)TransactionType.WebOrder, header, row, true, true);
            }
            var all = new ObservableCollection<TransactionData>(rows);
            saveData.CalculateTotal((int)TransactionType.WebOrder, header, all, true, true, false);
            Assert.True(saveData.SaveTransaction((int)TransactionType.WebOrder, header, all, true));
            return header.Billno;
        }

        [Fact]
        public void SaveTransaction_numbers_bills_per_type_company_and_year()
        {
            GlobalVariables.TranYear = "2030_2031";
            // Two orders under the same type, company and year get 1 and 2. Another company and
            // another year each start again at 1, which shows all three filters of the numbering
            // query at work.
            long first = Save(new SaveData(SaveData.SaveMode.add), new TransactionHeaderData { Code = 101, CompanyCode = 1 }, Row(1, 1001, "1", 20, 2));
            long second = Save(new SaveData(SaveData.SaveMode.add), new TransactionHeaderData { Code = 101, CompanyCode = 1 }, Row(1, 1001, "1", 20, 2));
            long otherCompany = Save(new SaveData(SaveData.SaveMode.add), new TransactionHeaderData { Code = 102, CompanyCode = 2 }, Row(1, 1003, "1", 80, 4));
            GlobalVariables.TranYear = "2031_2032";
            long nextYear = Save(new SaveData(SaveData.SaveMode.add), new TransactionHeaderData { Code = 101, CompanyCode = 1 }, Row(1, 1001, "1", 20, 2));
            // Puts TranYear back for the other tests, which share this static field.
            GlobalVariables.TranYear = "2026_2027";
            Assert.Equal(new long[] { 1, 2, 1, 1 }, new[] { first, second, otherCompany, nextYear });
        }

        [Fact]
        public void Modify_mode_replaces_the_rows_of_a_temporary_order()
        {
            var header = new TransactionHeaderData { Code = 101, CompanyCode = 1 };
            // A single add-mode row leaves a header with Billno 0, the same temporary order that a
            // failed save leaves behind.
            new SaveData(SaveData.SaveMode.add).SaveCurrentRow((int)TransactionType.WebOrder, header, Row(1, 1001, "5", 20, 2), true, true);
            long seqno = header.Seqno;
            Assert.True(seqno > 0);
            Assert.Equal(0, Site.Scalar("select Billno from TransactionHeader where Seqno=@p0", seqno));

            var retry = new TransactionHeaderData { Seqno = seqno, Code = 101, CompanyCode = 1 };
            // A new modify-mode instance holding that Seqno deletes the old row on its first
            // SaveCurrentRow, and SaveTransaction then rewrites the two new rows. As a result
            // product 1001 is gone and the count is 2.
            Save(new SaveData(SaveData.SaveMode.modify), retry, Row(1, 1002, "2", 55.5m, 3), Row(2, 1005, "1", 45, 1));
            Assert.Equal(seqno, retry.Seqno);
            Assert.True(retry.Billno > 0);
            Assert.Equal(0, Site.Scalar("select count(*) from TransactionDetail where Seqno=@p0 and ProductCode=1001", seqno));
            Assert.Equal(2, Site.Scalar("select count(*) from TransactionDetail where Seqno=@p0", seqno));
        }

        [Fact]
        public void CalculateTotal_adds_each_rows_tax()
        {
            var header = new TransactionHeaderData();
            var rows = new ObservableCollection<TransactionData> { Row(1, 1001, "3", 20, 2), Row(2, 1002, "2", 55.5m, 3), Row(3, 1005, "1", 45, 1) };
            // Worked: 3 × 20 + 2 × 55.5 + 1 × 45 = 60 + 111 + 45 = 216. The middle row's 13.32 is
            // 12 percent of 111, and the other two rows' taxes add up to 3.
            new SaveData(SaveData.SaveMode.add).CalculateTotal((int)TransactionType.WebOrder, header, rows, true, true, false);
            Assert.Equal(216m, header.GrossAmount);
            Assert.Equal(3m + 13.32m, header.TaxAmount);
            Assert.Equal(232.32m, header.NetAmount);
            Assert.Equal(13.32m, rows[1].TaxAmount);
        }

        [Fact]
        public void CheckWebConfigINI_reports_a_missing_file_and_a_refused_login()
        {
            String folder = Path.Combine(Path.GetTempPath(), "weborder-ini-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            String title, content;
            Boolean connectionError;
            try
            {
                Site.UsePath(folder);
                // An empty temporary folder gives the missing-file message.
                Assert.False(WebConfigINI.checkWebConfigINI(WebConfigINI.SectionName.WebOrderConnection, out title, out content, out connectionError));
                Assert.Equal("Config File Missing.", content);

                String ini = File.ReadAllText(Site.Ini);
                String user = Regex.Match(ini, "^UserId=(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
                // The copied ini gets its user id as the password, so the database refuses the
                // login and the check reports a connection error.
                File.WriteAllText(Path.Combine(folder, "WebConfig.ini"), Regex.Replace(ini, "^Password=.*$", "Password=" + user, RegexOptions.Multiline));
                Assert.False(WebConfigINI.checkWebConfigINI(WebConfigINI.SectionName.WebOrderConnection, out title, out content, out connectionError));
                Assert.Equal("Database Connection Error", title);
                Assert.Contains("Login failed", content);
                Assert.True(connectionError);

                Site.UsePath(Site.Root);
                Assert.True(WebConfigINI.checkWebConfigINI(WebConfigINI.SectionName.WebOrderConnection, out title, out content, out connectionError));
            }
            finally
            {
                // The path is reset again in finally, so a failed assertion doesn't leave later
                // tests reading from the deleted folder.
                Site.UsePath(Site.Root);
                Directory.Delete(folder, true);
            }
        }
    }
}
