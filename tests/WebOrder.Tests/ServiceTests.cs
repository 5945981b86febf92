/*
 * Exercises the running order service over HTTP through Site: each test calls one operation, then
 * checks the JSON reply and, for the posting operations, the rows or files the call left behind.
 * Tests that check saved rows first read the current maximum Seqno or row count, so they assert
 * only on what their own call added. Settings are changed only inside Site.WithSetting, which puts
 * WebConfig.ini back afterwards.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebOrder.Tests
{
    /// <summary>OrderService.svc as the mobile app calls it.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Relative operation path; Site.Send puts the base address in front of it.
        /// </summary>
        private const String Svc = "OrderService.svc/";

        [Fact]
        public void GetUserDetails_answers_the_rep()
        {
            // The reply is an array, and Single fails unless exactly one user comes back for id 2.
            JToken user = Site.Json("GET", Svc + "GetUserDetails/2").Single();
            Assert.Equal(2, (int)user["Uid"]);
            Assert.Equal("Suresh Babu", (String)user["Name"]);
            Assert.Equal("suresh@123", (String)user["Password"]);
            Assert.Equal("1990-09-30", (String)user["birthday"]);
        }

        [Fact]
        public void GetCustomerDetails_gives_a_mapped_rep_only_his_customers()
        {
            // With 0 in the first segment, user 1 gets customers 101 and 102 while user 2 gets all
            // four; with 2 first, user 2 gets only 103 and 104. Codes are sorted because the reply
            // order is not asserted.
            Assert.Equal(new[] { 101, 102 }, Site.Json("GET", Svc + "GetCustomerDetails/0/1").Select(c => (int)c["Cus_Code"]).OrderBy(c => c));
            JToken all = Site.Json("GET", Svc + "GetCustomerDetails/0/2");
            Assert.Equal(new[] { 101, 102, 103, 104 }, all.Select(c => (int)c["Cus_Code"]).OrderBy(c => c));
            JToken anand = all.First(c => (int)c["Cus_Code"] == 101);
            Assert.Equal(12500.5, (double)anand["Outstanding"]);
            Assert.Equal(1, (int)anand["Custcompanyid"]);
            Assert.Equal(new[] { 103, 104 }, Site.Json("GET", Svc + "GetCustomerDetails/2/2").Select(c => (int)c["Cus_Code"]).OrderBy(c => c));
        }

        [Fact]
        public void GetProductDetails_answers_newer_products_up_to_DataSyncMaxRows()
        {
            // Argument 0 returns all five seeded products while DataSyncMaxRows leaves them
            // uncapped.
            JToken products = Site.Json("GET", Svc + "GetProductDetails/0");
            Assert.Equal(5, products.Count());
            JToken paracetamol = products.First(p => (int)p["Prod_Code"] == 1001);
            Assert.Equal(500, (double)paracetamol["stock"]);
            Assert.Equal("10+1", (String)paracetamol["Offer"]);
            // With 3 in the path, only products 1004 and 1005 come back.
            Assert.Equal(new[] { 1004, 1005 }, Site.Json("GET", Svc + "GetProductDetails/3").Select(p => (int)p["Prod_Code"]).OrderBy(p => p));
            // A limit of 2 caps the reply, while an empty value or a missing line (null removes
            // it) leaves all five.
            Site.WithSetting("DataSyncMaxRows", "2", () => Assert.Equal(2, Site.Json("GET", Svc + "GetProductDetails/0").Count()));
            Site.WithSetting("DataSyncMaxRows", "", () => Assert.Equal(5, Site.Json("GET", Svc + "GetProductDetails/0").Count()));
            Site.WithSetting("DataSyncMaxRows", null, () => Assert.Equal(5, Site.Json("GET", Svc + "GetProductDetails/0").Count()));
        }

        [Fact]
        public void PlaceOrder_saves_one_web_order_per_bill_and_company()
        {
            // isnull turns an empty table into 0, so the query below sees only the headers this
            // order creates.
            int lastSeqno = Site.Scalar("select isnull(max(Seqno),0) from TransactionHeader");
            // Bill 1 has one line for company 1 and one for company 2; bill 2 has a single company
            // 1 line.
            String order = new JObject
            {
                ["ListOrderContract"] = new JArray(
                    Line(1, 101, 1001, 2, 20, 1),
                    Line(1, 101, 1003, 1, 80, 2),
                    Line(2, 103, 1002, 3, 55.5, 1))
            }.ToString();
            Assert.True((bool)Site.Json("POST", Svc + "PlaceOrder", order));

            DataTable saved = Site.Query("select Seqno, TranType, CompanyCode, Billno, Code, GeneratedBy, GrossAmount, TaxAmount, NetAmount from TransactionHeader where Seqno>@p0 order by Seqno", lastSeqno);
            // Three headers, one for each distinct bill and company pair.
            Assert.Equal(3, saved.Rows.Count);
            Assert.All(saved.Rows.Cast<DataRow>(), r => Assert.Equal(13, Convert.ToInt32(r["TranType"])));
            // Ordered by Seqno, both company 1 bills come before the company 2 one: first is bill
            // 1, second is bill 2, third is the company 2 line of bill 1.
            DataRow first = saved.Rows[0], second = saved.Rows[1], third = saved.Rows[2];
            // Gross is count times rate (2 × 20 = 40, 3 × 55.5 = 166.5). The expected tax is 5%,
            // 12% and 18% of gross on the three rows, and net is gross plus tax.
            Assert.Equal(new Object[] { 1, 101, 40.0, 2.0, 42.0 }, new[] { first["CompanyCode"], first["Code"], first["GrossAmount"], first["TaxAmount"], first["NetAmount"] }.Select(Normal));
            Assert.Equal(new Object[] { 1, 103, 166.5, 19.98, 186.48 }, new[] { second["CompanyCode"], second["Code"], second["GrossAmount"], second["TaxAmount"], second["NetAmount"] }.Select(Normal));
            Assert.Equal(new Object[] { 2, 101, 80.0, 14.4, 94.4 }, new[] { third["CompanyCode"], third["Code"], third["GrossAmount"], third["TaxAmount"], third["NetAmount"] }.Select(Normal));
            // The two company 1 headers get consecutive bill numbers.
            Assert.Equal(Convert.ToInt32(first["Billno"]) + 1, Convert.ToInt32(second["Billno"]));
            // The three units of product 1002 are stored under the second header's Seqno.
            Assert.Equal(1, Site.Scalar("select count(*) from TransactionDetail where Seqno=@p0 and ProductCode=1002 and Qty=3", second["Seqno"]));
        }

        /// <summary>
        /// Only a double keeps its fraction, rounded to two places. Any other type, decimal
        /// included, becomes an int, so the amount checks hold only when those columns read back as
        /// double.
        /// </summary>
        private static Object Normal(Object value)
        {
            return value is double ? (Object)Math.Round((double)value, 2) : Convert.ToInt32(value);
        }

        private static JObject Line(int billNo, int customer, int product, int count, double rate, int company)
        {
            // MRP is always five above the sale rate, and every line is sent as user 1.
            return new JObject { ["BillNo"] = billNo, ["CustomerCode"] = customer, ["ProductCode"] = product, ["OrderCount"] = count, ["ProductSaleRate"] = rate, ["ProductMRP"] = rate + 5, ["UserId"] = 1, ["prodcompanyid"] = company };
        }

        [Fact]
        public void PlaceReceipt_inserts_a_MobReceipt_row_per_receipt()
        {
            // Counting first lets the check below ignore receipts left by earlier runs.
            int before = Site.Scalar("select count(*) from MobReceipt");
            String receipts = new JObject
            {
                ["ListReceipt"] = new JArray(
                    new JObject { ["MRCustCode"] = 101, ["MRamount"] = 1500.5, ["MRChqno"] = "O'Neil 1", ["MRChqDt"] = "10/12/2026", ["MRRNo"] = 7, ["MRRemark"] = "part", ["UserId"] = 1, ["MRcompanyid"] = 1 },
                    new JObject { ["MRCustCode"] = 103, ["MRamount"] = 200, ["MRChqno"] = "", ["MRChqDt"] = "", ["MRRNo"] = 8, ["MRRemark"] = "cash", ["UserId"] = 2, ["MRcompanyid"] = 1 })
            }.ToString();
            Assert.True((bool)Site.Json("POST", Svc + "PlaceReceipt", receipts));
            Assert.Equal(before + 2, Site.Scalar("select count(*) from MobReceipt"));
            // The cheque number has an apostrophe and is passed as @p0, so it is matched as data,
            // not as SQL text.
            Assert.Equal(1, Site.Scalar("select count(*) from MobReceipt where MR_Custcode=101 and MR_amount=1500.5 and MR_chequeno=@p0 and MR_RNo=7", "O'Neil 1"));
        }

        [Fact]
        public void WOServicePackApply_runs_the_downloaded_pack_in_the_folder_above_the_site()
        {
            // Root is the folder holding WebConfig.ini. The pack's log is expected there, not
            // inside the site folder.
            String mark = Path.Combine(Site.Root, "WOServicePack.log");
            File.Delete(mark);
            JToken answer = Site.Json("POST", Svc + "WOServicePackApply", "{\"Version\":\"5001.00\"}");
            // On failure the service's own message becomes the assertion message.
            Assert.False((bool)answer["Error"], (String)answer["ErrorMessage"]);
            Assert.True(File.Exists(mark));

            answer = Site.Json("POST", Svc + "WOServicePackApply", "{\"Version\":\"\"}");
            Assert.True((bool)answer["Error"]);
            Assert.Equal("Download version is empty.", (String)answer["ErrorMessage"]);
            // Version 0.0 also fails, but its message is not checked.
            Assert.True((bool)Site.Json("POST", Svc + "WOServicePackApply", "{\"Version\":\"0.0\"}")["Error"]);
        }

        [Fact]
        public void Operations_answer_a_fault_when_the_database_is_down()
        {
            String errorLog = Path.Combine(Site.Root, "WebOrder", "Log", "ErrorLog.txt");
            // Only text appended after this length is searched below; a missing file counts as
            // empty.
            long logged = File.Exists(errorLog) ? new FileInfo(errorLog).Length : 0;
            // Port 1 in WebConfig.ini makes the service's database connection fail.
            Site.WithSetting("Port", "1", () =>
            {
                var response = Site.Send("GET", Svc + "GetUserDetails/1");
                Assert.Equal(500, (int)response.StatusCode);
                // The service answers a failed operation with status 500 and a fault body instead
                // of a JSON result.
                Assert.Contains("Fault", response.Content.ReadAsStringAsync().Result);
            });
            // The failure must also be written to the site's ErrorLog.txt as a SqlException.
            Assert.Contains("Exception Type: System.Data.SqlClient.SqlException", File.ReadAllText(errorLog).Substring((int)logged));
        }
    }
}
