// Declarations of the controls of OrderPage.aspx, which the precompiled code-behind uses.

public partial class OrderPage
{
    protected global::System.Web.UI.WebControls.TextBox Customer;
    protected global::System.Web.UI.WebControls.TextBox txtCustomerCode;
    protected global::System.Web.UI.WebControls.TextBox Product;
    protected global::System.Web.UI.WebControls.TextBox txtProductCode;
    protected global::System.Web.UI.WebControls.TextBox txtQuantity;
    protected global::System.Web.UI.WebControls.DropDownList ddlCustomer;
    protected global::System.Web.UI.WebControls.Button btnViewData;
    protected global::System.Web.UI.WebControls.Button btnPlaceOrder;
    protected global::System.Web.UI.WebControls.Button btnDelete;
    protected global::System.Web.UI.WebControls.Button btnExpDelete;
    protected global::System.Web.UI.WebControls.ImageButton btnShowCustInfo;
    protected global::System.Web.UI.WebControls.ImageButton btnAccessDenied;
    protected global::System.Web.UI.WebControls.GridView gvProducts;
    protected global::System.Web.UI.WebControls.Label lblErrorMsg;
    protected global::System.Web.UI.WebControls.Label lblOrderValue;
    protected global::System.Web.UI.WebControls.Label lblstockorder;
    protected global::System.Web.UI.WebControls.Label lblstockorder1;
    protected global::System.Web.UI.WebControls.Label IblTotalItem;
    protected global::System.Web.UI.WebControls.Label IblTotalQty;
    protected global::System.Web.UI.WebControls.Label lblOSAmtText;
    protected global::System.Web.UI.WebControls.Label lblOSAmt;
    protected global::System.Web.UI.WebControls.Label lblBillCountText;
    protected global::System.Web.UI.WebControls.Label lblBillCount1;
    protected global::System.Web.UI.WebControls.Label lblAddress;
    protected global::System.Web.UI.WebControls.Label lblArea;
    protected global::System.Web.UI.WebControls.Label lblMobile;
    protected global::System.Web.UI.WebControls.Label lblPlace;
    protected global::System.Web.UI.WebControls.Label lblPincode;
    protected global::System.Web.UI.WebControls.Label lblOutStandingAmt;
    protected global::System.Web.UI.WebControls.Label lblBillCount;
    protected global::System.Web.UI.WebControls.Label lblSalesMan;
    protected global::System.Web.UI.WebControls.Label lblTotalQty;
    protected global::System.Web.UI.WebControls.Label lblError;
    protected global::System.Web.UI.WebControls.Label lblPassErr;
}
