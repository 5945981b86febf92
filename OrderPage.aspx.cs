/*
 * Serves an order-entry page. A cart of products is built in a session DataTable, mirrored to a
 * browser cookie, and finally saved as transactions. On a fresh load the page restores the user
 * from a cookie when the session is empty, rebuilds the cart by re-reading the stored product
 * codes from the database, binds the customer list and reports any result left in the order-status
 * cookie. The add, quantity-change and delete handlers all edit Session["CurrentTable"], recompute
 * the totals labels, rebind gvProducts and rewrite the cart cookie through cookiessave. Placing an
 * order splits the cart by product company, saves one transaction per company, records the outcome
 * in the status cookie and redirects back so the next load shows it.
 */
using System;
using System.Data;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using GarreDor.Common;
using Newtonsoft.Json;
using System.Web.Services;
using System.Collections.Generic;


public partial class OrderPage : System.Web.UI.Page
{
    #region GlobalDeclaration
    /// <summary>
    /// LINQ to SQL context used for the configuration lookup in Loaddata and for each product's
    /// base unit and sales tax while placing an order.
    /// </summary>
    dbDataContext db = new dbDataContext();
    /// <summary>
    /// Outgoing cart cookie. Page_Load creates a fresh, empty instance on every request, so the
    /// incoming cart is always read from Request.Cookies instead. cookiessave fills it, and
    /// btnPlaceOrder_Click empties it after a save.
    /// </summary>
    private HttpCookie myCookie;
    /// <summary>
    /// Order-status cookie in the form "seqNo~orderNo~status~message". checkOrderStatusInCookies
    /// swaps in the request's copy and SavePleaceOrderStatusCookies rewrites it.
    /// </summary>
    private HttpCookie _placeOrderStatusCookie;
    #endregion
    #region Page Events
    /// <summary>
    /// Runs on every request: restores the session, checks maintenance mode, prepares the outgoing
    /// cookies, and only on a non-postback load fills the page from cookies and the database.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Session["uType"] == null)
        {
            HttpCookie userSession = Request.Cookies[cookiesNameSetting.SessionValue];

            if (userSession != null && userSession.Value != "" && !string.IsNullOrEmpty(userSession.Value) && userSession.Value != "null")
            {
                // The login cookie value is "UserID~uType~isactive", so for example "42~C~true"
                // gives UserID "42", uType "C" and isactive "true".
                string[] sessionValue = userSession.Value.Split('~');

                Session["UserID"] = sessionValue[0];
                Session["uType"] = sessionValue[1];
                Session["isactive"] = sessionValue[2];
            }
        }
        // when maintenance running no data save in webOrder.
        if (WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.Maintenance).Equals("1"))
        {
            // Response.Redirect(url) ends the response, so nothing below runs while the
            // maintenance setting is "1".
            Response.Redirect("Maintenance.aspx");
        }

        // Called ahead of Loaddata, whose item-limit and expiry checks read WebCommon's settings.
        WebCommon.setConfigVariable();
        myCookie = new HttpCookie(cookiesNameSetting.cookieName);
        _placeOrderStatusCookie = new HttpCookie(cookiesNameSetting.placedOrderStatusCookieName);

        // Postbacks work on the cart already in Session["CurrentTable"]. The cookie reload and
        // status message only happen on a fresh GET, which includes the redirect after placing an
        // order.
        if (!this.Page.IsPostBack)
        {
            Loaddata();
            checkOrderStatusInCookies();
        }

        Product.Focus();
    }
    #endregion

    #region Events
    /// <summary>
    /// Order matters here. The cart is rebuilt first, which can fill txtCustomerCode from the query
    /// string; BindCustomer then selects that customer in ddlCustomer. Finally the product entry
    /// boxes are cleared, because the cookie reload leaves the last reloaded product in them.
    /// </summary>
    private void Loaddata()
    {
        // Users whose uType is not "C" get the View button; cookiesDataLoadInGrid may hide it
        // again when the cookie restores a cart together with a customer.
        if (Session["uType"].ToString() != "C")
        {
            btnViewData.Visible = true;
            cookiesDataLoadInGrid();
        }
        else
        {
            cookiesDataLoadInGrid();
        }
        #region Bind Customre And Product
        BindCustomer();

        #endregion
        #region Show or Hide //
        if (Session["UserID"] != null && Session["uType"] != null)
        {


            // Read up front so the last branch below can show the stock-order labels for other
            // user types when this setting is "1".
            string wOShowonlystockvalue = db.configurations.Where(a => a.Conf_name == "WOShowonlystockvalue").Select(a => a.conf_value).FirstOrDefault();

            lblOSAmtText.Visible = false;
            lblBillCountText.Visible = false;
            btnShowCustInfo.Visible = false;
            // Branches test uType in the order "C", "R", "RC", then the configuration flag. "C"
            // users see their account panel at once through getCustData; other users press
            // btnViewData after choosing a customer.
            if (Session["uType"].ToString() == "C")
            {
                lblOSAmtText.Visible = true;
                lblBillCountText.Visible = true;
                btnShowCustInfo.Visible = true;
                lblstockorder.Visible = false;
                lblstockorder1.Visible = false;
                getCustData();
                btnViewData.Visible = false;

            }
            else if (Session["uType"].ToString() == "R")
            {
                lblstockorder.Visible = true;
                lblstockorder1.Visible = true;

            }
            else if (Session["uType"].ToString() == "RC")
            {
                lblstockorder.Visible = true;
                lblstockorder1.Visible = true;
            }
            else if (wOShowonlystockvalue == "1")
            {
                lblstockorder.Visible = true;
                lblstockorder1.Visible = true;
            }
            else
            {
                lblstockorder.Visible = false;
                lblstockorder1.Visible = false;
            }
        }
        #endregion
        txtProductCode.Text = string.Empty;
        Product.Text = string.Empty;
        txtQuantity.Text = string.Empty;

    }

    /// <summary>
    /// Interprets the status cookie left by the previous save attempt. The value must split into
    /// exactly four parts. Anything else, including a message that itself contains '~', falls to
    /// the branches that reset the cookie to "0~0~none~".
    /// </summary>
    private void checkOrderStatusInCookies()
    {
        string[] orderStatus = null;
        _placeOrderStatusCookie = Request.Cookies[cookiesNameSetting.placedOrderStatusCookieName];

        if (_placeOrderStatusCookie != null && _placeOrderStatusCookie.Value != "" && !string.IsNullOrEmpty(_placeOrderStatusCookie.Value) && _placeOrderStatusCookie.Value != "null")
        {
            orderStatus = _placeOrderStatusCookie.Value.Split('~');
        }

        if (orderStatus != null)
        {
            if (orderStatus.Length.Equals(4))
            {
                // On success, index 1 is the bill number: "57~1203~success~" shows order 1203. The
                // cookie is then reset so the message appears only once.
                if (orderStatus[2].ToLower().Equals("success"))
                {
                    DisplayError("Order placed successfully. Your Order Number is " + orderStatus[1] + ".", false);
                    SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.none, "");
                }
                else if (orderStatus[2].ToLower().Equals("failed"))
                {
                    // On failure, the temporary sequence number is kept so btnPlaceOrder_Click
                    // saves again in modify mode against the same sequence instead of adding a new
                    // one.
                    long orderSeqNo = 0;
                    long.TryParse(orderStatus[0], out orderSeqNo);
                    pageCommonVariable.orderSeqNo = orderSeqNo;


                    // An empty message with a sequence number means the failure was already
                    // reported once, because the rewrite below stores an empty message; otherwise
                    // the stored error text is shown.
                    if (orderStatus[3].Trim().Equals("") && pageCommonVariable.orderSeqNo > 0)
                    {
                        DisplayError("Unsaved order items loaded. Temp Order Number is " + pageCommonVariable.orderSeqNo, true);
                    }
                    else
                    {
                        DisplayError(orderStatus[3], true);
                    }

                    // Keeps the failed state and sequence number but drops the message, so later
                    // loads show only the temporary order number.
                    SavePleaceOrderStatusCookies(pageCommonVariable.orderSeqNo, 0, WebCommon.orderStatusLevel.generationFiled, "");

                }
                else
                {
                    // for clear cookies
                    SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.none, "");
                }
            }
            else
            {
                // for clear cookies
                SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.none, "");
            }
        }
        else
        {
            // for clear cookies
            SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.none, "");
        }
    }

    #region Methods
    /// <summary>
    /// Rebuilds the cart from the cart cookie, which holds only codes and quantities as JSON such
    /// as [{"C":"101","Q":"3"}]. Names, prices, stock and expiry are re-read from the database, so
    /// the restored cart shows current values. Any exception, including a missing isactive session
    /// value, ends with an empty grid through SetInitialRow.
    /// </summary>
    private void cookiesDataLoadInGrid()
    {

        try
        {
            string CookieValue = "";

            btnExpDelete.Visible = false;
            HttpCookie myCookie = Request.Cookies[cookiesNameSetting.cookieName];
            if (myCookie != null && myCookie.Value != "" && !string.IsNullOrEmpty(myCookie.Value) && myCookie.Value != "null")
            {
                CookieValue = myCookie.Value;
            }
            // Inactive users get the access-denied message and return here with no cart loaded.
            string isActive = Session["isactive"].ToString().ToLower();
            if (isActive.Equals("false"))
            {
                lblErrorMsg.Visible = true;
                btnShowCustInfo.ImageUrl = btnAccessDenied.ImageUrl;
                lblErrorMsg.Text = "Access denied. Please contact distributor.";
                return;
            }
            else
            {
                lblErrorMsg.Visible = false;
            }

            if (!CookieValue.Equals(""))
            {
                try
                {
                    // SetInitialRow resets Session["CurrentTable"] to an empty table, which
                    // AddRowWithData fills below. The local variable is then replaced by the
                    // parsed cookie rows, which only supply codes and quantities.
                    DataTable dtCurrentTable = SetInitialRow();
                    dtCurrentTable = WebCommon.jsonToDataTable(CookieValue);
                    if (dtCurrentTable.Rows.Count == 0 && dtCurrentTable != null)
                    {
                        dtCurrentTable = SetInitialRow();
                    }
                    else
                    {
                        #region PointOut

                        var productCodes = "";
                        foreach (DataRow cartRow in dtCurrentTable.Rows)
                        {
                            long productCode;
                            // Codes that do not parse as a number are skipped, so only numeric
                            // values reach the IN list. For example, rows "101", "x" and "205"
                            // give "101,205".
                            if (!long.TryParse(cartRow["C"].ToString(), out productCode))
                            {
                                continue;
                            }

                            if (!productCodes.Equals(""))
                            {
                                productCodes += ",";
                            }

                            productCodes += productCode.ToString();
                        }


                        if (productCodes.Length > 0)
                        {

                            // The offer comes back as 'NA' when empty. LifePeriod is 'NA' unless
                            // WODontAllowdExpiryItem is 1, but the rows below read prod_expiry_age
                            // directly.
                            DataTable dtProduct = QueryExecuteObject.dataTable("Select Prod_Code, Prod_Name, Prod_Recent_SalRate, Prod_Recent_MRP, isnull(Qty,0) as Qty, case when Offer='' then 'NA' else offer end as offer, Prod_MfrShortName, tax,prod_companyid, case when " + WebCommon.WODontAllowdExpiryItem + "=1 then cast(prod_expiry_age as varchar) else 'NA' end as LifePeriod, prod_expiry_age from QryGetWebProduct where prod_code in(" + productCodes + ")");
                            // The inner join keeps the cookie's row order and drops any code that
                            // QryGetWebProduct no longer returns, so such products leave the cart
                            // on reload.
                            var res =
                            from t1 in dtCurrentTable.AsEnumerable()
                            join t2 in dtProduct.AsEnumerable()
                            on t1["C"].ToString() equals t2["prod_code"].ToString()
                            where t1["C"].ToString() == t2["prod_code"].ToString()
                            select new { Code = t1["C"], Name = t2["prod_name"], Price = t2["Prod_Recent_SalRate"], MRP = t2["prod_recent_mrp"], Stock = t2["qty"], Mfr = t2["prod_mfrshortname"], Offer = t2["Offer"], Tax = t2["tax"], OrderQty = t1["Q"], CompanyId = t2["Prod_CompanyID"], ExpAge = t2["prod_expiry_age"] };


                            foreach (var row in res)
                            {
                                // Builds the same tilde-joined layout that GetProductData returns:
                                // 0 code, 1 name, 2 price, 3 MRP, 4 stock, 5 mfr, 6 offer, 7 tax,
                                // 8 company id, 9 expiry age. AddRowWithData can then add the row
                                // as if the user had just picked the product.
                                txtProductCode.Text = row.Code + "~" + row.Name + "~" + row.Price + "~" + row.MRP + "~" + row.Stock + "~" + row.Mfr + "~" + row.Offer + "~" + row.Tax + "~" + row.CompanyId + "~" + row.ExpAge;
                                Product.Text = row.Name.ToString();
                                txtQuantity.Text = row.OrderQty.ToString();
                                // Reloaded items are not refused for expiry, because
                                // AddRowWithData gets false. Instead the expired-items delete
                                // button appears when any item's age is at or under
                                // AllowExpiryDaysSA.
                                if (WebCommon.AllowExpiryDaysSA > 0 && WebCommon.WODontAllowdExpiryItem.Equals(1))
                                {
                                    int expAge = 0;
                                    int.TryParse(row.ExpAge.ToString(), out expAge);
                                    if (expAge <= WebCommon.AllowExpiryDaysSA)
                                    {
                                        btnExpDelete.Visible = true;
                                    }
                                }
                                // Each call adds to Session["CurrentTable"] and rebinds the grid.
                                // Once the grid reaches WebCommon.maxItemAllowed, the limit check
                                // refuses further new rows, so a cookie with 12 items and a limit
                                // of 10 reloads 10.
                                AddRowWithData(false);
                            }
                            // Restores the customer carried in the query string by the redirect at
                            // the end of btnPlaceOrder_Click.
                            if (Session["uType"].ToString() != "C")
                            {
                                Customer.Text = Convert.ToString(Request.QueryString["Customername"]);
                                txtCustomerCode.Text = Convert.ToString(Request.QueryString["CustomerCode"]);
                                btnViewData.Visible = false;
                            }
                            // Rewrites the cookie from the rows actually loaded, so skipped,
                            // vanished or refused products drop out of it.
                            cookiessave();
                            checkMaximumItemAllowed(true, true);
                        }

                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    Log.writeLog(ex);
                    DisplayError(ex.Message, true);
                    SetInitialRow();
                }
            }
            else
            {
                SetInitialRow();
            }
        }
        catch
        {
            SetInitialRow();
        }
    }

    /// <summary>
    /// Colours product names after binding. A name turns red when the row's life period is at or
    /// under AllowExpiryDaysSA and WODontAllowdExpiryItem is 1: with a limit of 30, age 12 gives
    /// red and age 45 gives black. lblExpage must hold an integer, because int.Parse throws
    /// otherwise.
    /// </summary>
    protected void gvProducts_DataBound(Object sender, EventArgs e)
    {
        for (int i = 0; i <= gvProducts.Rows.Count - 1; i++)
        {

            Label lblLifePeriod = (Label)gvProducts.Rows[i].FindControl("lblExpage");
            Label lblProductName = (Label)gvProducts.Rows[i].FindControl("lblProductName");
            int lifePeriod = int.Parse(lblLifePeriod.Text);

            if (lifePeriod <= WebCommon.AllowExpiryDaysSA && WebCommon.WODontAllowdExpiryItem.Equals(1))
            {
                gvProducts.Rows[i].Cells[1].BackColor = System.Drawing.Color.White;
                lblProductName.ForeColor = System.Drawing.Color.Red;
            }
            else
            {
                gvProducts.Rows[i].Cells[1].BackColor = System.Drawing.Color.White;
                lblProductName.ForeColor = System.Drawing.Color.Black;
            }




        }
    }
    #endregion

    #region Other Events
    /// <summary>
    /// Needs a non-blank customer name before the account panel is shown and filled.
    /// </summary>
    protected void btnViewData_Click(object sender, EventArgs e)
    {

        if (Customer.Text.Trim().Replace(" ", "").Equals(""))
        {
            lblErrorMsg.Visible = true;
            lblErrorMsg.Text = "Please select the customer name.";
            return;
        }
        lblOSAmtText.Visible = true;
        lblBillCountText.Visible = true;
        btnShowCustInfo.Visible = true;
        getCustData();
    }
    /// <summary>
    /// Fills the account labels from one customer row joined to its rep. uType "C" takes the
    /// customer number from the session, while "R" and "RC" take it from txtCustomerCode; any other
    /// uType leaves the labels unchanged. Text that is not numeric becomes 0 through TryParse.
    /// lblTotalQty is set to "N/A", and the summary labels copy the outstanding amount and bill
    /// count.
    /// </summary>
    private void getCustData()
    {

        if (Session["uType"].ToString() == "C")
        {
            int customerCode;
            int.TryParse(Convert.ToString(Session["UserId"]), out customerCode);
            DataTable custNameData = QueryExecuteObject.dataTable("select Cus_Address, Cus_Street, Cus_Place, Cus_Pin, Cus_Mobile, Cus_CrLimit, Cus_CrDays, Cus_DueDays, Cus_outstand_amount, Cus_outstand_bill_count, R.rep_name from Customer_Master inner join rep_master R on R.rep_code=Cus_repcode where cus_code=" + customerCode);

            if (custNameData.Rows.Count > 0)
            {
                lblAddress.Text = custNameData.Rows[0]["Cus_Street"].ToString();
                lblArea.Text = custNameData.Rows[0]["Cus_Address"].ToString();
                lblMobile.Text = custNameData.Rows[0]["Cus_Mobile"].ToString();
                lblOutStandingAmt.Text = custNameData.Rows[0]["Cus_outstand_amount"].ToString();
                lblBillCount.Text = custNameData.Rows[0]["Cus_outstand_bill_count"].ToString();

                lblSalesMan.Text = custNameData.Rows[0]["rep_name"].ToString();
                lblTotalQty.Text = "N/A";
                lblPlace.Text = custNameData.Rows[0]["Cus_Place"].ToString();
                lblPincode.Text = custNameData.Rows[0]["Cus_Pin"].ToString();
                lblOSAmt.Text = lblOutStandingAmt.Text;
                lblBillCount1.Text = lblBillCount.Text;

            }
        }
        else if (Session["uType"].ToString() == "R")
        {
            int customerCode;
            int.TryParse(txtCustomerCode.Text, out customerCode);
            DataTable custData = QueryExecuteObject.dataTable("select Cus_Address, Cus_Street, Cus_Place, Cus_Pin, Cus_Mobile, Cus_CrLimit, Cus_CrDays, Cus_DueDays, Cus_outstand_amount, Cus_outstand_bill_count, R.rep_name from Customer_Master inner join rep_master R on R.rep_code=Cus_repcode where cus_code=" + customerCode);

            if (custData.Rows.Count > 0)
            {
                lblAddress.Text = custData.Rows[0]["Cus_Street"].ToString();
                lblMobile.Text = custData.Rows[0]["Cus_Mobile"].ToString();
                lblArea.Text = custData.Rows[0]["Cus_Address"].ToString();
                lblOutStandingAmt.Text = custData.Rows[0]["Cus_outstand_amount"].ToString();
                lblBillCount.Text = custData.Rows[0]["Cus_outstand_bill_count"].ToString();
                lblSalesMan.Text = custData.Rows[0]["rep_name"].ToString();
                lblTotalQty.Text = "N/A";
                lblPlace.Text = custData.Rows[0]["Cus_Place"].ToString();
                lblPincode.Text = custData.Rows[0]["Cus_Pin"].ToString();
                lblOSAmt.Text = lblOutStandingAmt.Text;
                lblBillCount1.Text = lblBillCount.Text;
            }
        }
        else if (Session["uType"].ToString() == "RC")
        {
            int customerCode;
            int.TryParse(txtCustomerCode.Text, out customerCode);
            DataTable custData1 = QueryExecuteObject.dataTable("select Cus_Address, Cus_Street, Cus_Place, Cus_Pin, Cus_Mobile, Cus_CrLimit, Cus_CrDays, Cus_DueDays, Cus_outstand_amount, Cus_outstand_bill_count, R.rep_name from Customer_Master inner join rep_master R on R.rep_code=Cus_repcode where cus_code=" + customerCode);

            if (custData1.Rows.Count > 0)
            {
                lblAddress.Text = custData1.Rows[0]["Cus_Street"].ToString();
                lblMobile.Text = custData1.Rows[0]["Cus_Mobile"].ToString();
                lblArea.Text = custData1.Rows[0]["Cus_Address"].ToString();
                lblOutStandingAmt.Text = custData1.Rows[0]["Cus_outstand_amount"].ToString();
                lblBillCount.Text = custData1.Rows[0]["Cus_outstand_bill_count"].ToString();
                lblSalesMan.Text = custData1.Rows[0]["rep_name"].ToString();
                lblTotalQty.Text = "N/A";
                lblPlace.Text = custData1.Rows[0]["Cus_Place"].ToString();
                lblPincode.Text = custData1.Rows[0]["Cus_Pin"].ToString();
                lblOSAmt.Text = lblOutStandingAmt.Text;
                lblBillCount1.Text = lblBillCount.Text;

            }
        }
    }
    /// <summary>
    /// Both delete buttons only open the popup with a question; the removal itself happens in
    /// DeleteModelRecord or DeleteModelExpRecord.
    /// </summary>
    protected void DeleteRecord(object sender, EventArgs e)
    {
        DisplayError("Do you want to Delete this all Record", true);
    }

    protected void DeleteExpRecord(object sender, EventArgs e)
    {
        DisplayError("Do you want to Delete this all Record", true);
    }
    /// <summary>
    /// Removes every cart row.
    /// </summary>
    protected void DeleteModelRecord(object sender, EventArgs e)
    {
        deleteRow(false);

    }
    /// <summary>
    /// Removes only rows whose expiry age is at or under AllowExpiryDaysSA while that rule is
    /// enabled.
    /// </summary>
    protected void DeleteModelExpRecord(object sender, EventArgs e)
    {
        deleteRow(true);

    }

    /// <summary>
    /// With deleteExpiryItem false, every row is deleted. With true and the expiry rule enabled,
    /// rows whose age exceeds AllowExpiryDaysSA are kept; with the rule disabled, true still
    /// deletes every row. It ends by rewriting the cart cookie and resetting the status cookie,
    /// which also drops any failed-order sequence number.
    /// </summary>
    private void deleteRow(bool deleteExpiryItem)
    {

        for (int i = 0; i < gvProducts.Rows.Count; i++)
        {
            bool deletProceed = true;
            if (deleteExpiryItem && WebCommon.AllowExpiryDaysSA > 0 && WebCommon.WODontAllowdExpiryItem.Equals(1))
            {
                int expAge = 0;
                Label lblLifePeriod = (Label)gvProducts.Rows[i].FindControl("lblExpage");
                int.TryParse(lblLifePeriod.Text, out expAge);
                if (WebCommon.AllowExpiryDaysSA < expAge)
                {
                    deletProceed = false;
                }
            }

            if (deletProceed)
            {
                // DeleteRow raises RowDeleting, and gvProducts_RowDeleting removes the matching
                // session row and rebinds. Row positions therefore shift, and setting i to -1
                // restarts the scan at row 0 after the increment.
                gvProducts.DeleteRow(i);
                i = -1;
            }
        }

        // An expiry-only delete that empties the grid is treated as a full delete so the totals
        // get zeroed.
        if (gvProducts.Rows.Count.Equals(0))
        {
            deleteExpiryItem = false;
        }
        if (!deleteExpiryItem)
        {
            // Full reset: a new empty table, zeroed labels and hidden action buttons.
            SetInitialRow();

            lblOrderValue.Text = "0.00";
            lblstockorder.Text = "0";

            IblTotalItem.Text = "0";
            IblTotalQty.Text = "0.00";
            btnPlaceOrder.Visible = false;
            btnDelete.Visible = false;
            btnExpDelete.Visible = false;
        }
        btnExpDelete.Visible = false;
        cookiessave();

        lblErrorMsg.Visible = false;
        SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.none, "");
    }

    /// <summary>
    /// The redirect gives a fresh GET, so Page_Load reloads the cart from the cookie.
    /// </summary>
    protected void Refresh_Click(object sender, EventArgs e)
    {
        Response.Redirect("OrderPage.aspx");
    }
    /// <summary>
    /// Loads active customers, ordered by name, into ddlCustomer. For "C" users the list is hidden
    /// and the code is their own UserID. When txtCustomerCode matches a list value, Customer.Text
    /// takes that customer's display text, replacing any name taken from the query string.
    /// </summary>
    private void BindCustomer()
    {
        try
        {
            DataTable dtCus = QueryExecuteObject.dataTable("Select Cus_Name, Cus_Mobile, Cus_Place, Cus_Code from customer_master where cus_activemode = 1 order by Cus_Name");
            ddlCustomer.DataSource = dtCus;
            ddlCustomer.DataBind();
            if (Session["uType"].ToString() == "C")
            {
                txtCustomerCode.Text = Session["UserID"].ToString();
                ddlCustomer.Visible = false;
            }
            if (!txtCustomerCode.Text.Equals("") && ddlCustomer.Items.FindByValue(txtCustomerCode.Text) != null)
            {
                ddlCustomer.SelectedValue = txtCustomerCode.Text;
                Customer.Text = ddlCustomer.SelectedItem.Text;
            }
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
        }
    }
    /// <summary>
    /// The customer id is read from txtCustomerCode, replacing the CusID argument. Empty or
    /// non-numeric text makes Convert.ToInt32 throw, which is logged and shown in the popup. For
    /// each row read, the non-empty address, place and mobile are joined with "&lt;/br&gt;".
    /// </summary>
    public void GetCustomerData(int CusID)
    {
        try
        {
            using (SqlConnection oCon = new SqlConnection(WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection)))
            {
                oCon.Open();
                using (SqlCommand cmd = new SqlCommand("getCustomerMasterData_WO", oCon))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    CusID = Convert.ToInt32(txtCustomerCode.Text);
                    cmd.Parameters.Add(new SqlParameter("@CustId", CusID));
                    cmd.Parameters.Add(new SqlParameter("@custtimestamp", Convert.ToInt64("0")));

                    if (oCon.State != ConnectionState.Open)
                    {
                        oCon.Open();
                    }
                    using (SqlDataReader oReader = cmd.ExecuteReader())
                    {
                        while (oReader.Read())
                        {
                            string Desc;
                            Desc = "";
                            if (oReader["cus_address"].ToString() != "")
                            {
                                Desc = Desc + oReader["cus_address"].ToString() + "</br>";
                            }
                            if (oReader["cus_place"].ToString() != "")
                            {
                                Desc = Desc + oReader["cus_place"].ToString() + "</br>";
                            }
                            if (oReader["cus_mobile"].ToString() != "")
                            {
                                Desc = Desc + oReader["cus_mobile"].ToString() + "</br>";
                            }
                        }
                    }

                    if (oCon.State != ConnectionState.Closed)
                    {
                        oCon.Close();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
        }
    }
    private void BindProduct()
    {
        try
        {
            DataTable dtProduct = QueryExecuteObject.dataTable("Select top 10 Prod_Code, Prod_Name from Product_Master order by Prod_Name");
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
        }
    }
    /// <summary>
    /// Defines the cart schema used by every other method. Every column is a string, so numbers are
    /// converted wherever they are read. Storing the empty table in the session and binding it
    /// clears the cart; on error the method returns null.
    /// </summary>
    private DataTable SetInitialRow()
    {
        try
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("Row_Number", typeof(string)));//0
            dt.Columns.Add(new DataColumn("Product_Code", typeof(string)));//1
            dt.Columns.Add(new DataColumn("Product_Name", typeof(string)));//2
            dt.Columns.Add(new DataColumn("Quantity", typeof(string)));//3
            dt.Columns.Add(new DataColumn("Free", typeof(string)));//4
            dt.Columns.Add(new DataColumn("Offer", typeof(string)));//5
            dt.Columns.Add(new DataColumn("Price", typeof(string)));//6
            dt.Columns.Add(new DataColumn("MRP", typeof(string)));//7
            dt.Columns.Add(new DataColumn("Total", typeof(string)));//8
            dt.Columns.Add(new DataColumn("Tax", typeof(string)));//9
            dt.Columns.Add(new DataColumn("CompanyID", typeof(string)));//10
            dt.Columns.Add(new DataColumn("Stock", typeof(string)));//11
            dt.Columns.Add(new DataColumn("prod_expiry_age", typeof(string)));//12

            Session["CurrentTable"] = dt;
            gvProducts.DataSource = dt;
            gvProducts.DataBind();

            return dt;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
            return null;
        }
    }
    /// <summary>
    /// Adds the product described by txtProductCode, with the quantity in txtQuantity, to
    /// Session["CurrentTable"], or merges it into an existing row with the same code. It then
    /// recomputes the totals and rebinds the grid. addNewItem is true for user adds, which turns on
    /// the expiry refusal; cookie reloads pass false. It returns false with a message for an
    /// inactive user, a blank product, a quantity under 1, a zero total, an expiry refusal, the
    /// item limit, or a missing session table.
    /// </summary>
    private bool AddRowWithData(bool addNewItem)
    {
        try
        {
            lblError.Text = "";
            string isActive = Session["isactive"].ToString().ToLower();
            if (isActive.Equals("false"))
            {
                lblErrorMsg.Visible = true;
                lblErrorMsg.Text = "Access denied. Please contact distributor.";
                return false;
            }


            if (Product.Text.Trim().Replace(" ", "").Equals(""))
            {
                lblErrorMsg.Visible = true;
                lblErrorMsg.Text = "Please select the product name.";
                return false;
            }
            int qty = 0;
            // Text that is not numeric leaves qty at 0 and is refused below, and the browser field
            // is cleared by script.
            int.TryParse(txtQuantity.Text, out qty);
            if (qty < 1)
            {
                lblErrorMsg.Visible = true;
                lblErrorMsg.Text = "Please enter the quantity value graterthan zero.";
                ScriptManager.RegisterStartupScript(this.Page, this.Page.GetType(), "myScript", "document.getElementById('" + txtQuantity.ClientID + "').value = '';", true);
                txtQuantity.Focus();
                return false;
            }
            string[] ProductVal = txtProductCode.Text.Split('~');
            int prodCode = Convert.ToInt32(ProductVal[0]);
            // This is the total before tax: quantity 3 at price 10.50 gives 31.50. A zero price
            // makes it 0 and the row is refused.
            decimal total = (decimal)qty * Convert.ToDecimal(ProductVal[2]);
            if (total <= 0)
            {
                lblErrorMsg.Visible = true;
                lblErrorMsg.Text = "Unable to add row, Due to price value is zero.";
                ScriptManager.RegisterStartupScript(this.Page, this.Page.GetType(), "myScript", "document.getElementById('" + txtQuantity.ClientID + "').value = '';", true);
                txtQuantity.Focus();
                return false;
            }

            if (WebCommon.AllowExpiryDaysSA > 0 && WebCommon.WODontAllowdExpiryItem.Equals(1))
            {
                if (addNewItem)
                {
                    int expAge = 0;
                    int.TryParse(ProductVal[9], out expAge);
                    // With a limit of 30, age 20 produces "... expiry with in 20 days. Item allow
                    // only more than 30 days."; a negative age shortens the message to "...
                    // expiry.".
                    if (expAge <= WebCommon.AllowExpiryDaysSA)
                    {
                        string alertMessage = ProductVal[1] + " expiry with in " + expAge + " days. Item allow only more than " + WebCommon.AllowExpiryDaysSA + " days.";
                        if (expAge < 0)
                        {
                            alertMessage = ProductVal[1] + " expiry.";
                        }

                        ScriptManager.RegisterClientScriptBlock(Page, this.GetType(), "alertMessage", "alert('" + alertMessage + "').value = '';", true);
                        txtProductCode.Focus();
                        return false;
                    }
                }
            }
            if (Session["CurrentTable"] != null)
            {
                DataTable dtCurrentTable = (DataTable)Session["CurrentTable"];
                // Matches on Product_Code as text, the same way codes are stored in the table.
                DataRow[] rows = dtCurrentTable.Select("Product_Code='" + prodCode.ToString() + "'");
                int rowsCount = rows.Length;
                if (rowsCount.Equals(0))
                {

                    // Only rows for a new code count toward maxItemAllowed; merging into an
                    // existing row never hits the limit.
                    if (!checkMaximumItemAllowed(false, false))
                    {
                        return false;
                    }
                    int rowNum = dtCurrentTable.Rows.Count;
                    DataRow drCurrentRow = null;
                    drCurrentRow = dtCurrentTable.NewRow();
                    drCurrentRow["Row_Number"] = rowNum + 1;
                    drCurrentRow["Product_Code"] = prodCode;
                    drCurrentRow["Product_Name"] = ProductVal[1];

                    drCurrentRow["Quantity"] = qty;
                    drCurrentRow["Free"] = "0";
                    drCurrentRow["MRP"] = ProductVal[3];
                    drCurrentRow["Price"] = ProductVal[2];
                    // Tax is a percentage, so 31.50 with tax 12 becomes 31.50 + 3.78 = 35.28,
                    // rounded to two decimals.
                    drCurrentRow["Total"] = Math.Round(total + (total * Convert.ToDecimal(ProductVal[7]) / 100), 2);
                    drCurrentRow["Tax"] = ProductVal[7];
                    // GetProductData and the reload query turn an empty offer into "NA", which is
                    // stored back as empty here.
                    drCurrentRow["Offer"] = ProductVal[6].Replace("NA", "");
                    drCurrentRow["CompanyID"] = ProductVal[8];
                    drCurrentRow["Stock"] = ProductVal[4];
                    drCurrentRow["prod_expiry_age"] = ProductVal[9];
                    dtCurrentTable.Rows.Add(drCurrentRow);
                }
                else
                {
                    // On a merge the quantities add and the total is recomputed with the row's
                    // stored tax. For example, 2 existing plus 3 at 10.50 with tax 12 gives 52.50
                    // + 6.30 = 58.80.
                    int orderQty = 0;
                    int.TryParse(rows[0]["Quantity"].ToString(), out orderQty);
                    total = ((decimal)orderQty + qty) * Convert.ToDecimal(ProductVal[2]);
                    rows[0]["Quantity"] = orderQty + qty;
                    rows[0]["Total"] = Math.Round(total + (total * Convert.ToDecimal(rows[0]["Tax"].ToString()) / 100), 2);
                }


                dtCurrentTable.AcceptChanges();
                Session["CurrentTable"] = dtCurrentTable;

                #region sumOfGrid
                // Totals are rebuilt from every row. sumtotal is the order value, and stockInTotal
                // only counts rows whose Stock is above zero.
                int sumQty = 0;
                decimal sumtotal = 0, stockInTotal = 0;
                for (int _row = 0; _row < dtCurrentTable.Rows.Count; _row++)
                {

                    sumQty += Convert.ToInt32(dtCurrentTable.Rows[_row]["Quantity"]);
                    sumtotal += Convert.ToDecimal(dtCurrentTable.Rows[_row]["Total"]);
                    if (Convert.ToDecimal(dtCurrentTable.Rows[_row]["Stock"]) > 0)
                    {
                        stockInTotal += Convert.ToDecimal(dtCurrentTable.Rows[_row]["Total"]);
                    }
                }
                lblOrderValue.Text = sumtotal.ToString();
                lblstockorder.Text = stockInTotal.ToString();
                IblTotalItem.Text = dtCurrentTable.Rows.Count.ToString();
                IblTotalQty.Text = sumQty.ToString();
                // Place Order and Delete are shown only while the order value is positive.
                if (sumtotal > 0)
                {
                    lblErrorMsg.Text = "";
                    btnPlaceOrder.Visible = true;
                    btnDelete.Visible = true;
                }
                else
                {
                    btnPlaceOrder.Visible = false;
                    btnDelete.Visible = false;
                }

                #endregion
                gvProducts.DataSource = dtCurrentTable;
                gvProducts.DataBind();
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Copies product code, name, quantity and free values from Session["CurrentTable"] into the
    /// grid's row controls in table order. It writes to the label when the column renders one and
    /// to the textbox otherwise. The grid must hold at least as many rows as the table; exceptions
    /// are logged and shown.
    /// </summary>
    private void SetPreviousData()
    {
        try
        {
            int rowIndex = 0;
            if (Session["CurrentTable"] != null)
            {
                DataTable dt = (DataTable)Session["CurrentTable"];
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Label lblHCode = (Label)gvProducts.Rows[rowIndex].Cells[1].FindControl("lblProductCode");
                        Label lblHName = (Label)gvProducts.Rows[rowIndex].Cells[1].FindControl("lblProductName");


                        lblHCode.Text = dt.Rows[i]["Product_Code"].ToString();
                        lblHName.Text = dt.Rows[i]["Product_Name"].ToString();

                        Label lblHQty = (Label)gvProducts.Rows[rowIndex].Cells[2].FindControl("lblQuantity");
                        if (lblHQty == null)
                        {
                            TextBox txtQty = (TextBox)gvProducts.Rows[rowIndex].Cells[2].FindControl("txtQuantity");
                            txtQty.Text = dt.Rows[i]["Quantity"].ToString();
                        }
                        else
                        {
                            lblHQty.Text = dt.Rows[i]["Quantity"].ToString();

                        }

                        Label lblHFree = (Label)gvProducts.Rows[rowIndex].Cells[3].FindControl("lblFree");
                        if (lblHFree == null)
                        {
                            TextBox txtFree = (TextBox)gvProducts.Rows[rowIndex].Cells[3].FindControl("txtFree");
                            txtFree.Text = dt.Rows[i]["Free"].ToString();
                        }
                        else
                        {
                            lblHFree.Text = dt.Rows[i]["Free"].ToString();
                        }

                        rowIndex++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
        }

    }
    /// <summary>
    /// Compares the grid's bound row count with WebCommon.maxItemAllowed; a limit of 0 or less
    /// disables the check. With cookiesItemLoad false, the row about to be added is counted, so a
    /// limit of 10 with 10 rows refuses the add; with true, only the rows already loaded are
    /// checked. Returns false whenever the limit is exceeded. dontShowAlert suppresses only the
    /// alert, not the button and label changes.
    /// </summary>
    private bool checkMaximumItemAllowed(bool cookiesItemLoad, bool dontShowAlert)
    {
        bool forContinue = true;
        lblErrorMsg.Visible = false;
        lblErrorMsg.Text = string.Empty;
        if (WebCommon.maxItemAllowed > 0)
        {
            int gridItemTotalCount = gvProducts.Rows.Count;
            if (!cookiesItemLoad)
            {
                gridItemTotalCount += 1;
            }
            if (WebCommon.maxItemAllowed < gridItemTotalCount)
            {
                string alertMessage = "Please Save. Maximum " + WebCommon.maxItemAllowed + " items allowed for each order.";
                if (cookiesItemLoad)
                {
                    alertMessage = "Maximum " + WebCommon.maxItemAllowed + " items allowed for each order. Please delete the above " + WebCommon.maxItemAllowed + " items.";
                }
                if (!dontShowAlert)
                {
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), "alertMessage", "alert('" + alertMessage + "');", true);
                }
                // After a refused new add the grid itself is still within the limit, so Place
                // Order stays available; a reloaded cart over the limit hides it.
                if (gvProducts.Rows.Count <= WebCommon.maxItemAllowed)
                {
                    btnPlaceOrder.Visible = true;
                }
                else
                {
                    btnPlaceOrder.Visible = false;
                }

                // Both branches return false; the customer prompt is only added for non-"C" users
                // who have no customer code.
                if (Session["uType"].ToString() != "C" && txtCustomerCode.Text.Trim().Replace(" ", "").Equals(""))
                {
                    lblErrorMsg.Text = "Please select the Customer.";
                    lblErrorMsg.Visible = true;
                    forContinue = false;
                }
                else
                {
                    forContinue = false;
                }
            }
            else
            {
                // Within the limit, any non-empty grid can be placed.
                if (gvProducts.Rows.Count > 0)
                {
                    btnPlaceOrder.Visible = true;
                    lblErrorMsg.Visible = false;
                }
            }
        }

        return forContinue;
    }
    #endregion
    #region Button Event
    /// <summary>
    /// A customer must be chosen first. On success the entry boxes are cleared both on the server
    /// and through startup scripts, focus returns to the product box and the cart cookie is
    /// updated.
    /// </summary>
    protected void btnAdd_Click(object sender, EventArgs e)
    {
        if (Customer.Text.Trim().Replace(" ", "").Equals(""))
        {
            lblErrorMsg.Visible = true;
            lblErrorMsg.Text = "Please select the customer name.";
            btnPlaceOrder.Visible = false;
            return;
        }
        bool isAdd = AddRowWithData(true);
        if (!isAdd)
        {
            return;
        }
        txtProductCode.Text = "";
        txtQuantity.Text = "";
        string myScript = string.Format("javascript:document.getElementById('{0}').value='';", txtQuantity.ClientID);
        ScriptManager.RegisterStartupScript(this, typeof(string), "Qty", myScript, true);
        string Script2 = string.Format("javascript:document.getElementById('{0}').value='';", txtProductCode.ClientID);
        ScriptManager.RegisterStartupScript(this, typeof(string), "Prod", Script2, true);
        string Script3 = string.Format("javascript:document.getElementById('{0}').value='';", Product.ClientID);
        ScriptManager.RegisterStartupScript(this, typeof(string), "ProdVal", Script3, true);

        Product.Focus();
        cookiessave();
    }
    /// <summary>
    /// Persists only Product_Code and Quantity, renamed "C" and "Q" to keep the cookie short, so
    /// two rows serialize as [{"C":"101","Q":"3"},{"C":"205","Q":"1"}]. The cookie expires after 20
    /// days. Session["CurrentTable"] must exist; a failure is only logged, which leaves the
    /// response carrying the cookie added first with an empty value.
    /// </summary>
    private void cookiessave()
    {
        try
        {

            myCookie.Value = "";
            Response.Cookies.Add(myCookie);
            string newCookie = "";

            DataTable dt = (DataTable)Session["CurrentTable"];


            DataView view = new DataView(dt);
            DataTable target = view.ToTable("Selected", false, "Product_Code", "Quantity");
            target.Columns["Product_Code"].ColumnName = "C";
            target.Columns["Quantity"].ColumnName = "Q";

            newCookie = JsonConvert.SerializeObject(target);
            myCookie.Value = newCookie;

            myCookie.Expires = DateTime.Now.AddDays(20);
            Response.Cookies.Add(myCookie);
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
        }


    }

    #endregion
    #region Post Event
    /// <summary>
    /// Deletes the session row at the grid's row index, which relies on grid rows and table rows
    /// being in the same order. It then renumbers Row_Number from 1, recomputes totals, rewrites
    /// the cookie and rebinds. An order whose value drops to zero also resets the status cookie,
    /// dropping any failed-order sequence number.
    /// </summary>
    protected void gvProducts_RowDeleting(object sender, GridViewDeleteEventArgs e)
    {
        try
        {
            int rowIndex = e.RowIndex;
            DataTable dt = (DataTable)Session["CurrentTable"];
            dt.Rows[rowIndex].Delete();
            dt.AcceptChanges();

            Session["CurrentTable"] = dt;

            int sumQty = 0;
            decimal sumtotal = 0, stockInTotal = 0;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i]["Row_Number"] = i + 1;

                sumQty += Convert.ToInt32(dt.Rows[i]["Quantity"]);
                sumtotal += Convert.ToDecimal(dt.Rows[i]["Total"]);
                if (Convert.ToDecimal(dt.Rows[i]["Stock"]) > 0)
                {
                    stockInTotal += Convert.ToDecimal(dt.Rows[i]["Total"]);
                }
            }
            lblOrderValue.Text = sumtotal.ToString();
            lblstockorder.Text = stockInTotal.ToString();
            IblTotalItem.Text = dt.Rows.Count.ToString();
            IblTotalQty.Text = sumQty.ToString();
            if (sumtotal > 0)
            {
                btnPlaceOrder.Visible = true;
                btnDelete.Visible = true;
            }
            else
            {
                btnPlaceOrder.Visible = false;
                btnDelete.Visible = false;
                SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.none, "");
            }

            cookiessave();

            gvProducts.DataSource = dt;
            gvProducts.DataBind();
            checkMaximumItemAllowed(true, true);
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            DisplayError(ex.Message, true);
        }
    }
    #endregion
    /// <summary>
    /// Every message opens the popup through the ShowPopup script. failed true puts the text in
    /// lblPassErr and false puts it in lblError; the other label is cleared so only one message
    /// shows.
    /// </summary>
    public void DisplayError(string sMsg, bool failed)
    {
        ClientScript.RegisterStartupScript(this.GetType(), "alert", "ShowPopup();", true);
        lblError.Text = "";
        lblPassErr.Text = "";
        if (failed)
        {
            lblPassErr.Text = sMsg;
        }
        else
        {
            lblError.Text = sMsg;
        }
    }
    #endregion
    #region Other Method
    /// <summary>
    /// Copies the chosen customer's name and code into the boxes that btnAdd_Click,
    /// btnPlaceOrder_Click and getCustData read.
    /// </summary>
    protected void ddlCustomer_SelectedIndexChanged(object sender, EventArgs e)
    {
        Customer.Text = ddlCustomer.SelectedItem.Text;
        txtCustomerCode.Text = ddlCustomer.SelectedValue;
        GetCustomerData(0);

    }
    #endregion

    #region New Code

    /// <summary>
    /// Converts each session cart row into an OrderContract for custCode and the session user, and
    /// records any uType other than "C" as "R". The free quantity travels in OrderNo and later
    /// becomes TransactionData.Free. Any item at or under the expiry limit aborts the whole list
    /// with an exception, so nothing is saved until expired items are deleted. Errors are rethrown
    /// with their message only, and a missing session table yields an empty list.
    /// </summary>
    public List<OrderContract> ProductFromGrid(int custCode)
    {
        List<OrderContract> OrderList = new List<OrderContract>();
        try
        {
            if (Session["CurrentTable"] != null)
            {
                string strGeneratedBy = Session["uType"].ToString();
                if (strGeneratedBy != "C")
                {
                    strGeneratedBy = "R";
                }
                string strUserId = Session["UserID"].ToString();
                int intUserId = Convert.ToInt32(strUserId);
                DataTable dtOrder = (DataTable)Session["CurrentTable"];
                foreach (DataRow dr in dtOrder.Rows)
                {
                    if (WebCommon.AllowExpiryDaysSA > 0 && WebCommon.WODontAllowdExpiryItem.Equals(1))
                    {
                        int expAge = 0;
                        int.TryParse(dr["prod_expiry_age"].ToString(), out expAge);
                        if (expAge <= WebCommon.AllowExpiryDaysSA)
                        {
                            throw new Exception("Expiry product not allowed. Please delete and try again.");
                        }
                    }
                    OrderContract Order = new OrderContract();
                    Order.BillNo = 0;
                    Order.Custcompanyid = 0;
                    Order.CustomerCode = custCode;
                    Order.DateTime = System.DateTime.Now;
                    Order.OrderCount = Convert.ToInt32(dr["Quantity"]);
                    Order.OrderNo = string.IsNullOrEmpty(dr["Free"].ToString()) ? 0 : Convert.ToInt32(dr["Free"]);
                    Order.OrderRemark = "";
                    Order.prodcompanyid = 0;
                    Order.ProductCode = Convert.ToInt32(dr["Product_Code"]);
                    Order.ProductMRP = Convert.ToDouble(dr["MRP"]);
                    Order.ProductSaleRate = Convert.ToDouble(dr["Price"]);
                    Order.prodcompanyid = Convert.ToInt32(dr["CompanyID"]);
                    Order.UserId = intUserId;
                    Order.GeneratedBy = strGeneratedBy;
                    OrderList.Add(Order);
                }


            }

        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }

        return OrderList;
    }
    /// <summary>
    /// Places the cart as one transaction per product company. Every outcome, success or failure,
    /// is written to the status cookie in the finally block before redirecting back to this page.
    /// </summary>
    protected void btnPlaceOrder_Click(object sender, EventArgs e)
    {
        Exception excp = null;
        TransactionHeaderData headerData = null;
        try
        {
            int custCode = 0;
            int.TryParse(txtCustomerCode.Text, out custCode);
            // Non-"C" users need a customer. Clearing the code when the name box is empty catches
            // a name that was erased after a customer was chosen.
            if (Session["uType"].ToString() != "C")
            {
                if (Customer.Text == "")
                {
                    txtCustomerCode.Text = "";
                }
                if (txtCustomerCode.Text.Trim().Replace(" ", "").Equals(""))
                {
                    throw new Exception("Please select the customer.");
                }
            }
            #region Place The Order
            List<OrderContract> ord_list = ProductFromGrid(custCode);
            // Forms one group per product company, each saved as its own transaction. Items from
            // companies 3, 7 and 3 give two groups, [3,3] and [7], in order of first appearance.
            List<List<OrderContract>> result = ord_list.GroupBy(u => u.prodcompanyid)
                              .Select(grp => grp.ToList())
                              .ToList();
            GlobalVariables.ConnectionString = WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection);
            GlobalVariables.TranYear = new DatabaseUtil().GetValue("Select top 1 fyd_tranyear from FinancialYear_details where fyd_isdefault=1", "2016_2017", true).ToString();

            string logging = WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.WriteLogDataCollection);

            foreach (List<OrderContract> order_list in result)
            {


                int rSno = 0;


                headerData = new TransactionHeaderData();

                ObservableCollection<TransactionData> transactionsDataSer = new ObservableCollection<TransactionData>();
                SaveData saveData = null;

                // After a failed attempt that already got a sequence number, the same sequence is
                // saved in modify mode instead of creating another one.
                if (pageCommonVariable.orderStatus == WebCommon.orderStatusLevel.generationFiled && pageCommonVariable.orderSeqNo > 0)
                {
                    saveData = new SaveData(SaveData.SaveMode.modify);
                }
                else
                {
                    saveData = new SaveData(SaveData.SaveMode.add);
                }
                headerData.ClearData();

                string headerDataString = "";
                string transactionDataString = "";
                // A "/" in a custom date format is the culture's date separator; the Replace
                // forces slashes where that separator is "-".
                headerData.BillDate = System.DateTime.Now.ToString("dd/MM/yyyy").Replace("-", "/");
                headerData.Seqno = pageCommonVariable.orderSeqNo;
                // Header fields are overwritten for each item. Every item in a group shares
                // customer, user and company, so the last item's values stand for the whole group.
                foreach (OrderContract order in order_list)
                {

                    rSno++;
                    TransactionData transData = new TransactionData();
                    GlobalVariables.companyCode = order.prodcompanyid;
                    headerData.Code = order.CustomerCode;
                    headerData.Remarks = order.OrderRemark;
                    headerData.DrName = "W";
                    headerData.Name = "";
                    headerData.CompanyCode = order.prodcompanyid;
                    headerData.UserCode = order.UserId;
                    headerData.GeneratedBy = order.GeneratedBy;

                    #region Transaction

                    transData.ProductCode = order.ProductCode;
                    transData.Qty = order.OrderCount.ToString();
                    transData.Free = order.OrderNo.ToString();
                    transData.PRate = 0;
                    transData.Rate = decimal.Parse(order.ProductSaleRate.ToString());
                    transData.SRate = decimal.Parse(order.ProductSaleRate.ToString());
                    transData.MRPRate = decimal.Parse(order.ProductMRP.ToString());
                    // Two lookups per item supply the product's base unit and sales tax from
                    // Product_Masters.
                    transData.BaseUnit = db.Product_Masters.Where(a => a.Prod_Code == order.ProductCode).Select(a => a.Prod_BaseUnit).FirstOrDefault();
                    transData.TaxCode = db.Product_Masters.Where(a => a.Prod_Code == order.ProductCode).Select(a => a.Prod_Recent_SalTax).FirstOrDefault();
                    transData.Sno = rSno;
                    transData.RowSerial = rSno;
                    transactionsDataSer.Add(transData);


                    // Each row goes through SaveCurrentRow before the group's totals and
                    // transaction are saved below.
                    saveData.SaveCurrentRow((int)TransactionType.WebOrder, headerData, transData, true, true);

                    // When WriteLogDataCollection is "1", every public property of each row is
                    // dumped as "Name = value,", one line per row.
                    if (logging.Equals("1"))
                    {
                        string detailDataString = "";
                        foreach (System.Reflection.PropertyInfo proInfo in transData.GetType().GetProperties())
                        {
                            detailDataString += proInfo.Name + " = " + proInfo.GetValue(transData, null) + ",";
                        }
                        transactionDataString += detailDataString + System.Environment.NewLine;
                    }

                    #endregion
                }

                if (transactionsDataSer.Count > 0)
                {
                    if (logging.Equals("1"))
                    {

                        foreach (System.Reflection.PropertyInfo proInfo in headerData.GetType().GetProperties())
                        {
                            headerDataString += proInfo.Name + " = " + proInfo.GetValue(headerData, null) + ",";
                        }
                    }
                    #region Place Order
                    // Totals are calculated over the whole group before the transaction is saved.
                    saveData.CalculateTotal((int)TransactionType.WebOrder, headerData, transactionsDataSer, true, true, false);
                    saveData.SaveTransaction((int)TransactionType.WebOrder, headerData, transactionsDataSer, true);
                    #endregion
                    if (logging.Equals("1"))
                    {
                        try
                        {
                            // Logging failures are swallowed so that writing the log cannot turn a
                            // saved order into an error.
                            Log.writeInformation(System.Environment.NewLine + "Sales Order Header" + System.Environment.NewLine + headerDataString + System.Environment.NewLine + "Sales Order Detail" + System.Environment.NewLine + transactionDataString);
                        }
                        catch
                        {
                        }
                    }

                }

            }
            try
            {
                // The cart cookie is emptied only after every group has saved; an exception skips
                // this, so the cart reloads after the redirect.
                myCookie.Value = "";
                Response.Cookies.Add(myCookie);
            }
            catch
            {
            }
            #endregion
        }
        catch (Exception ex)
        {
            excp = ex;
        }
        finally
        {
            // headerData is the last group's header, so its Seqno and Billno decide the outcome.
            // Success needs both above 0 and no exception. On failure the message distinguishes a
            // sequence that got no bill number from other errors.
            if (headerData != null)
            {
                if (headerData.Seqno > 0 && headerData.Billno > 0 && excp == null)
                {
                    SavePleaceOrderStatusCookies(headerData.Seqno, headerData.Billno, WebCommon.orderStatusLevel.generationSuccess, "");
                }
                else if (excp != null)
                {

                    string errMessage = "";
                    if (headerData.Seqno > 0)
                    {
                        if (headerData.Billno.Equals(0))
                        {
                            errMessage = "Order number not generated. Please try again save process. Error is " + excp.Message;
                        }
                        else
                        {
                            errMessage = "Error in save process. Error is " + excp.Message;
                        }
                    }
                    else
                    {
                        errMessage = "Error in save process. Error is " + excp.Message;
                    }


                    SavePleaceOrderStatusCookies(headerData.Seqno, headerData.Billno, WebCommon.orderStatusLevel.generationFiled, errMessage);
                    Log.writeLog(excp);
                }
            }
            else if (excp != null)
            {
                // Covers a failure before any header existed, for example a missing customer or an
                // expired item found by ProductFromGrid.
                SavePleaceOrderStatusCookies(0, 0, WebCommon.orderStatusLevel.generationFiled, excp.Message);
                Log.writeLog(excp);
            }

            // Non-"C" users get their customer name and code back in the query string, which
            // cookiesDataLoadInGrid restores. Redirect(url, false) lets the response continue
            // instead of ending it.
            if (Session["uType"].ToString() != "C")
            {
                Response.Redirect("OrderPage.aspx?CustomerName=" + HttpUtility.UrlEncode(Customer.Text) + "&CustomerCode=" + txtCustomerCode.Text);
            }
            else
            {
                Response.Redirect("OrderPage.aspx", false);
            }

        }
    }


    #endregion

    /// <summary>
    /// Handles a quantity edit inside a grid row; the textbox's naming container gives the row
    /// index, which is used as the session table index. Values below 1, or text that is not
    /// numeric, restore the previous quantity. Otherwise the total is quantity times price plus the
    /// tax percent: 4 at 25 with tax 5 gives 100 + 5 = 105.00. Totals, button visibility and the
    /// cookie are then refreshed.
    /// </summary>
    protected void txtQuantity_TextChanged(object sender, EventArgs e)
    {
        decimal tax = 0; int qty = 0;
        try
        {
            TextBox txt = (TextBox)sender;
            GridViewRow gr = (GridViewRow)txt.NamingContainer;
            int rowIndex = gr.RowIndex;
            if (Session["CurrentTable"] != null)
            {
                DataTable dt = (DataTable)Session["CurrentTable"];
                int.TryParse(txt.Text, out qty);
                if (qty < 1)
                {
                    txt.Text = dt.Rows[rowIndex]["Quantity"].ToString();
                    return;
                }

                dt.Rows[rowIndex]["Quantity"] = qty;
                // "tax" resolves to the Tax column because DataTable column lookups fall back to a
                // case-insensitive match.
                tax = (Convert.ToDecimal(dt.Rows[rowIndex]["tax"]) / 100); //For changing tax value
                decimal sub = (decimal)qty * Convert.ToDecimal(dt.Rows[rowIndex]["Price"]);
                dt.Rows[rowIndex]["Total"] = Math.Round(sub + (sub * tax), 2);
                Session["CurrentTable"] = dt;

                gvProducts.DataSource = dt;
                gvProducts.DataBind();
                cookiessave();
                int sumQty = 0;
                decimal sumtotal = 0, stockInTotal = 0;
                for (int _row = 0; _row < dt.Rows.Count; _row++)
                {

                    sumQty += Convert.ToInt32(dt.Rows[_row]["Quantity"]);
                    sumtotal += Convert.ToDecimal(dt.Rows[_row]["Total"]);
                    if (Convert.ToDecimal(dt.Rows[_row]["Stock"]) > 0)
                    {
                        stockInTotal += Convert.ToDecimal(dt.Rows[_row]["Total"]);
                    }
                }
                lblOrderValue.Text = sumtotal.ToString();
                lblstockorder.Text = stockInTotal.ToString();
                IblTotalItem.Text = dt.Rows.Count.ToString();
                IblTotalQty.Text = sumQty.ToString();
                if (sumtotal > 0)
                {
                    btnPlaceOrder.Visible = true;
                    btnDelete.Visible = true;
                }
                else
                {
                    btnPlaceOrder.Visible = false;
                    btnDelete.Visible = false;
                }
            }
        }
        catch (Exception exe)
        {
            Log.writeLog(exe);
            DisplayError(exe.Message, true);
        }
    }

    /// <summary>
    /// Page method for the product autocomplete. It returns distinct product names containing the
    /// typed text anywhere, with the text passed as a parameter.
    /// </summary>
    [System.Web.Services.WebMethod]
    public static List<string> GetAutoCompleteData(string products)
    {
        List<string> result = new List<string>();

        using (SqlConnection con = new SqlConnection(WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection)))
        {
            using (SqlCommand cmd = new SqlCommand("select DISTINCT Prod_Name from Product_Master where Prod_Name LIKE '%'+@SearchText+'%'", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("@SearchText", products);
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    result.Add(dr["Prod_Name"].ToString());
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Looks up one product by exact name and returns its fields joined with "~" in column order,
    /// matching the ProductVal indexes in AddRowWithData; it returns "" when no product matches.
    /// </summary>
    [System.Web.Services.WebMethod]
    public static string GetProductData(string product)
    {
        using (SqlConnection con = new SqlConnection(WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection)))
        {
            using (SqlCommand cmd = new SqlCommand("Select top 1 Prod_Code, Prod_Name, Prod_Recent_SalRate, Prod_Recent_MRP, isnull(Qty,0) as Qty, Prod_MfrShortName, case when Offer='' then 'NA' else Offer end as Offer, tax, Prod_CompanyID, prod_expiry_age from QryGetWebProduct where Prod_Name=@Product", con))
            {
                con.Open();
                cmd.Parameters.AddWithValue("@Product", product);
                SqlDataReader dr = cmd.ExecuteReader();
                return dr.Read() ? string.Join("~", Enumerable.Range(0, dr.FieldCount).Select(i => dr[i].ToString())) : "";
            }
        }
    }

    /// <summary>
    /// Writes "seqNo~orderNo~status~message" with status "success", "failed" or "none", so (57, 0,
    /// generationFiled, "Timeout") gives "57~0~failed~Timeout", expiring in 20 days. Line breaks in
    /// the message are removed. The three values are mirrored into pageCommonVariable, which
    /// btnPlaceOrder_Click reads to choose add or modify mode. Errors are only logged.
    /// </summary>
    private void SavePleaceOrderStatusCookies(long seqNo, long orderNo, WebCommon.orderStatusLevel status, string exceptionMessage)
    {
        try
        {
            if (_placeOrderStatusCookie == null)
            {
                _placeOrderStatusCookie = new HttpCookie(cookiesNameSetting.placedOrderStatusCookieName);
            }
            string statusText = "none";
            if (status == WebCommon.orderStatusLevel.generationSuccess)
            {
                statusText = "success";
            }
            else if (status == WebCommon.orderStatusLevel.generationFiled)
            {
                statusText = "failed";
            }

            _placeOrderStatusCookie.Value = seqNo + "~" + orderNo + "~" + statusText + "~" + exceptionMessage.Replace("\r", "").Replace("\n", " ");
            _placeOrderStatusCookie.Expires = DateTime.Now.AddDays(20);
            Response.Cookies.Add(_placeOrderStatusCookie);
            pageCommonVariable.OrderNo = orderNo;
            pageCommonVariable.orderSeqNo = seqNo;
            pageCommonVariable.orderStatus = status;
        }
        catch (Exception exe)
        {
            Log.writeLog(exe);
        }
    }
}
