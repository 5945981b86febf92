/*
 * Drives OrderPage.aspx over HTTP with the Browser and Site helpers; each Browser carries a
 * sign-in cookie whose value decides who is signed in. The tests post the page's controls, then
 * read labels, input values, alerts and the WOCart cookie. All tests share one running site and
 * database, so orders they place stay in the tables. Later checks therefore filter by bill number
 * or take the highest Seqno.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebOrder.Tests
{
    /// <summary>OrderPage.aspx as a browser uses it: the sign-in cookie, then postbacks.</summary>
    public class PageTests
    {
        private const String Paracetamol = "Paracetamol 500mg Tab", Amoxicillin = "Amoxicillin 250mg Cap", Syrup = "Cough Syrup 100ml", VitaminC = "Vitamin C Tab", Antacid = "Antacid Gel 200ml";

        private static Browser Rep(String customer = "103")
        {
            return new Browser("2~R~true").Open().ChooseCustomer(customer);
        }

        /// <summary>
        /// Reads lblOrderValue, lblstockorder, IblTotalItem and IblTotalQty, the four totals that
        /// the cart assertions compare in this order.
        /// </summary>
        private static String[] Totals(Browser page)
        {
            return new[] { page.Text("lblOrderValue"), page.Text("lblstockorder"), page.Text("IblTotalItem"), page.Text("IblTotalQty") };
        }

        [Fact]
        public void Opening_the_page_follows_the_signed_in_user()
        {
            // With the "2~RC~true" cookie the page offers the customer dropdown and the View Data
            // button. A "101~C~true" user sees only its own customer's name, outstanding amount,
            // bill count and address, and no other customer.
            Browser rep = new Browser("2~RC~true").Open();
            Assert.Contains(">City Chemists</option>", rep.Html);
            Assert.NotNull(rep.Value("btnViewData"));

            Browser customer = new Browser("101~C~true").Open();
            Assert.Equal("Anand Medicals", customer.Value("Customer"));
            Assert.Equal(new[] { "12500.5", "3", "Ravi Kumar", "12 Main Road" }, new[] { customer.Text("lblOSAmt"), customer.Text("lblBillCount1"), customer.Text("lblSalesMan"), customer.Text("lblAddress") });
            Assert.DoesNotContain("City Chemists", customer.Html);

            // The same user with false as the last part of the cookie value gets the access-denied
            // message instead.
            Assert.Equal("Access denied. Please contact distributor.", new Browser("101~C~false").Open().Text("lblErrorMsg"));
        }

        [Fact]
        public void Maintenance_sends_the_user_to_the_maintenance_page()
        {
            // With Maintenance set to 1, even a signed-in user is redirected to Maintenance.aspx.
            Site.WithSetting("Maintenance", "1", () =>
            {
                Browser page = new Browser("2~R~true").Open();
                Assert.EndsWith("Maintenance.aspx", page.Address);
                Assert.Contains("<h1>Under maintenance</h1>", page.Html);
            });
        }

        [Fact]
        public void GetAutoCompleteData_finds_products_by_part_of_the_name()
        {
            // The web method answers inside the {"d": ...} wrapper that ASP.NET page methods use.
            // The part "ta" matches anywhere in a name, so three products come back; they are
            // sorted here because their order is not checked.
            JToken names = Site.Json("POST", "OrderPage.aspx/GetAutoCompleteData", "{\"products\":\"ta\"}")["d"];
            Assert.Equal(new[] { Antacid, Paracetamol, VitaminC }, names.Select(n => (String)n).OrderBy(n => n));
        }

        [Fact]
        public void Adding_products_totals_them_with_tax_and_keeps_the_cart_in_a_cookie()
        {
            // Worked totals: 2 units give 42, so 21 per unit. Adding 3 more of the same product
            // merges into one row of 5 worth 105. The second product adds 45 to the order value
            // but nothing to the second total, making 2 items and 6 units.
            Browser page = Rep().Add(Paracetamol, "2");
            Assert.Equal(new[] { "42", "42", "1", "2" }, Totals(page));
            page.Add(Paracetamol, "3");
            Assert.Equal(new[] { "105", "105", "1", "5" }, Totals(page));
            page.Add(Antacid, "1");
            Assert.Equal(new[] { "150", "105", "2", "6" }, Totals(page));
            // The cookie keeps one URL-encoded JSON entry per product code, holding its summed
            // quantity.
            Assert.Equal("[{\"C\":\"1001\",\"Q\":\"5\"},{\"C\":\"1005\",\"Q\":\"1\"}]", Uri.UnescapeDataString(page.Cookies["WOCart"]));
        }

        [Fact]
        public void Add_refuses_what_the_order_rules_forbid()
        {
            // Adding before a customer is chosen fails first. The later checks cover a blank
            // product, a zero quantity, an item too close to expiry, and a fourth item when 3 is
            // the limit.
            Assert.Equal("Please select the customer name.", new Browser("2~R~true").Open().Add(Paracetamol, "1").Text("lblErrorMsg"));
            Browser page = Rep();
            Assert.Equal("Please select the product name.", page.Post("btnAdd", "Product", "", "txtQuantity", "1").Text("lblErrorMsg"));
            Assert.Equal("Please enter the quantity value graterthan zero.", page.Add(Paracetamol, "0").Text("lblErrorMsg"));
            Assert.Equal("Vitamin C Tab expiry with in 20 days. Item allow only more than 30 days.", page.Add(VitaminC, "1").Alert());
            page.Add(Paracetamol, "1").Add(Amoxicillin, "1").Add(Syrup, "1");
            Assert.Equal("Please Save. Maximum 3 items allowed for each order.", page.Add(Antacid, "1").Alert());
            Assert.Equal(new[] { Paracetamol, Amoxicillin, Syrup }, page.Products());
        }

        [Fact]
        public void Changing_a_quantity_updates_the_totals_and_puts_back_one_under_1()
        {
            Browser page = Rep().Add(Paracetamol, "2").Add(Antacid, "1");
            // The grid's second row is ctl03. Setting it to 4 makes it 4 × 45 = 180, and the first
            // row's 42 brings the order value to 222.
            page.Post("gvProducts$ctl03$txtQuantity", "gvProducts$ctl03$txtQuantity", "4");
            Assert.Equal(new[] { "222", "42", "2", "6" }, Totals(page));
            // A quantity of 0 is refused: the first row goes back to 2, and the order value stays
            // 222.
            page.Post("gvProducts$ctl02$txtQuantity", "gvProducts$ctl02$txtQuantity", "0");
            Assert.Equal("2", page.Value("gvProducts_ctl02_txtQuantity_0"));
            Assert.Equal("222", page.Text("lblOrderValue"));
        }

        [Fact]
        public void Rows_are_removed_one_by_one_all_at_once_or_the_expired_ones()
        {
            Browser page = Rep().Add(Paracetamol, "1").Add(Antacid, "1");
            // Delete$0 removes the first grid row, leaving the single 45 item with the second
            // total at 0.
            page.Post("gvProducts", "__EVENTARGUMENT", "Delete$0");
            Assert.Equal(new[] { Antacid }, page.Products());
            Assert.Equal(new[] { "45", "0", "1", "1" }, Totals(page));

            // Deleting everything asks first; only btnConfirmDelete then empties the grid and the
            // cookie.
            Assert.Equal("Do you want to Delete this all Record", page.Post("btnDelete").Text("lblPassErr"));
            page.Post("btnConfirmDelete");
            Assert.Empty(page.Products());
            Assert.Equal("[]", Uri.UnescapeDataString(page.Cookies["WOCart"]));

            // A cart cookie holding an item near expiry loads with that item shown in red, and the
            // expired-delete pair of buttons removes only that item.
            Browser expired = new Browser("2~R~true") { Cookies = { ["WOCart"] = "[{\"C\":\"1004\",\"Q\":\"1\"},{\"C\":\"1001\",\"Q\":\"2\"}]" } }.Open("?CustomerName=City%20Chemists&CustomerCode=103");
            Assert.Contains("color:Red;\">Vitamin C Tab<", expired.Html);
            expired.Post("btnExpDelete").Post("btnConfirmExpDelete");
            Assert.Equal(new[] { Paracetamol }, expired.Products());
        }

        [Fact]
        public void The_cart_cookie_is_loaded_again_with_current_product_data()
        {
            // Only codes and quantities travel in the cookie; names and prices come from current
            // product data, here 2 × 94.4 + 1 × 21 = 209.8. Opening without the customer query
            // string still restores the products.
            String cart = "[{\"C\":\"1003\",\"Q\":\"2\"},{\"C\":\"1001\",\"Q\":\"1\"}]";
            Browser page = new Browser("2~R~true") { Cookies = { ["WOCart"] = cart } };
            page.Open("?CustomerName=City%20Chemists&CustomerCode=103");
            Assert.Equal(new[] { Syrup, Paracetamol }, page.Products());
            Assert.Equal(new[] { "209.8", "209.8", "2", "3" }, Totals(page));
            Assert.Equal(new[] { "City Chemists", "103" }, new[] { page.Value("Customer"), page.Value("txtCustomerCode") });
            Assert.Equal(new[] { Syrup, Paracetamol }, new Browser("2~R~true") { Cookies = { ["WOCart"] = cart } }.Open().Products());
        }

        [Fact]
        public void A_rep_views_the_chosen_customer()
        {
            Browser page = Rep("101");
            Assert.Equal(new[] { "Anand Medicals", "101" }, new[] { page.Value("Customer"), page.Value("txtCustomerCode") });
            page.Post("btnViewData");
            // View Data fills in the chosen customer's outstanding amount, bill count, salesman
            // and area.
            Assert.Equal(new[] { "12500.5", "3", "Ravi Kumar", "Gandhi Nagar" }, new[] { page.Text("lblOSAmt"), page.Text("lblBillCount1"), page.Text("lblSalesMan"), page.Text("lblArea") });
        }

        [Fact]
        public void Placing_an_order_saves_it_and_says_its_number()
        {
            String log = Path.Combine(Site.Root, "WebOrder", "Log", "InfoLog.txt");
            // The size before the order shows whether placing it appended to InfoLog.txt.
            long logSize = File.Exists(log) ? new FileInfo(log).Length : 0;
            Browser page = Rep("103").Add(Amoxicillin, "2").Post("btnPlaceOrder");
            Match placed = Regex.Match(page.Text("lblError"), "^Order placed successfully. Your Order Number is (\\d+).$");
            Assert.True(placed.Success, page.Text("lblError") + page.Text("lblPassErr"));
            // The net amount is read from the header saved under the announced bill number for
            // customer 103, and compared to two decimal places.
            Assert.Equal(124.32, Convert.ToDouble(Site.Query("select NetAmount from TransactionHeader where TranType=13 and CompanyCode=1 and Billno=@p0 and Code=103", int.Parse(placed.Groups[1].Value)).Rows[0][0]), 2);
            Assert.Empty(page.Products());
            Assert.True(new FileInfo(log).Length > logSize);
        }

        [Fact]
        public void A_failed_save_keeps_the_temporary_order_and_the_next_try_completes_it()
        {
            // A second rep's order is placed while the first order's save is broken, to show that
            // other orders still go through.
            Browser page = Rep("103").Add(Antacid, "2"), other = Rep("101").Add(Paracetamol, "1");
            // Tax_Master is out of the way only around the first save, and the finally block
            // restores it so that later tests keep their tax lookups.
            Site.Execute("ALTER TABLE Tax_Master RENAME TO Tax_Master_off");
            try
            {
                page.Post("btnPlaceOrder");
            }
            finally
            {
                Site.Execute("ALTER TABLE Tax_Master_off RENAME TO Tax_Master");
            }
            Assert.StartsWith("Order number not generated. Please try again save process.", page.Text("lblPassErr"));
            // The test takes the newest header as the failed order's own and expects it to still
            // be unnumbered.
            int seqno = Site.Scalar("select max(Seqno) from TransactionHeader");
            Assert.Equal(0, Site.Scalar("select Billno from TransactionHeader where Seqno=@p0", seqno));
            Assert.Equal(new[] { Antacid }, page.Products());
            Assert.Contains("Your Order Number is", other.Post("btnPlaceOrder").Text("lblError"));

            Match placed = Regex.Match(page.Post("btnPlaceOrder").Text("lblError"), "Your Order Number is (\\d+)");
            Assert.True(placed.Success, page.Text("lblPassErr"));
            // The retry numbers that same header instead of creating a new one, and it leaves one
            // detail row, not a duplicate.
            Assert.Equal(int.Parse(placed.Groups[1].Value), Site.Scalar("select Billno from TransactionHeader where Seqno=@p0", seqno));
            Assert.Equal(1, Site.Scalar("select count(*) from TransactionDetail where Seqno=@p0", seqno));
        }

        [Fact]
        public void Refresh_opens_the_page_afresh()
        {
            // Refresh goes back to the bare page address with no customer filled in.
            Browser page = Rep("101").Post("btnRefresh");
            Assert.EndsWith("/OrderPage.aspx", page.Address);
            Assert.Equal("", page.Value("Customer"));
        }
    }
}
