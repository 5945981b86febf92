<%@ Page Language="C#" AutoEventWireup="true" Inherits="OrderPage" EnableEventValidation="false" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Web Order</title>
    <style>
        body { font-family: sans-serif; font-size: 14px; }
        fieldset { margin-bottom: 8px; }
        #popup { display: none; position: fixed; top: 30%; left: 30%; padding: 16px; background: #fff; border: 2px solid #555; }
    </style>
    <script>
        function ShowPopup() {
            var kind = sessionStorage.getItem('deleteKind');
            sessionStorage.removeItem('deleteKind');
            document.getElementById('<%= btnConfirmDelete.ClientID %>').style.display = kind === 'all' ? '' : 'none';
            document.getElementById('<%= btnConfirmExpDelete.ClientID %>').style.display = kind === 'expired' ? '' : 'none';
            document.getElementById('popup').style.display = 'block';
        }
        function findProducts(text) {
            if (text.length < 2) return;
            PageMethods.GetAutoCompleteData(text, function (names) {
                var list = document.getElementById('productList');
                list.innerHTML = '';
                names.forEach(function (name) {
                    var option = document.createElement('option');
                    option.value = name;
                    list.appendChild(option);
                });
            });
        }
        function chooseProduct(name) {
            PageMethods.GetProductData(name, function (record) {
                document.getElementById('<%= txtProductCode.ClientID %>').value = record;
            });
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <asp:Label ID="lblErrorMsg" runat="server" ForeColor="Red" Visible="false" />
        <fieldset>
            <legend>Customer</legend>
            <asp:DropDownList ID="ddlCustomer" runat="server" AutoPostBack="true" AppendDataBoundItems="true" DataTextField="Cus_Name" DataValueField="Cus_Code" OnSelectedIndexChanged="ddlCustomer_SelectedIndexChanged">
                <asp:ListItem Text="-- Select customer --" Value="" />
            </asp:DropDownList>
            <asp:TextBox ID="Customer" runat="server" ReadOnly="true" />
            <asp:TextBox ID="txtCustomerCode" runat="server" ReadOnly="true" Width="60" />
            <asp:Button ID="btnViewData" runat="server" Text="View customer" OnClick="btnViewData_Click" Visible="false" />
            <asp:ImageButton ID="btnShowCustInfo" runat="server" ImageUrl="images/blank.svg" AlternateText="Customer info" OnClientClick="return false;" />
            <asp:ImageButton ID="btnAccessDenied" runat="server" ImageUrl="images/blank.svg" AlternateText="Access denied" Visible="false" />
            <div>
                Address: <asp:Label ID="lblAddress" runat="server" />, <asp:Label ID="lblArea" runat="server" />, <asp:Label ID="lblPlace" runat="server" /> <asp:Label ID="lblPincode" runat="server" />
                Mobile: <asp:Label ID="lblMobile" runat="server" /> Rep: <asp:Label ID="lblSalesMan" runat="server" /> Total qty: <asp:Label ID="lblTotalQty" runat="server" />
                Outstanding: <asp:Label ID="lblOutStandingAmt" runat="server" /> in <asp:Label ID="lblBillCount" runat="server" /> bills
            </div>
            <asp:Label ID="lblOSAmtText" runat="server" Text="Outstanding amount:" /> <asp:Label ID="lblOSAmt" runat="server" />
            <asp:Label ID="lblBillCountText" runat="server" Text="Bill count:" /> <asp:Label ID="lblBillCount1" runat="server" />
        </fieldset>
        <fieldset>
            <legend>Product</legend>
            <asp:TextBox ID="Product" runat="server" list="productList" autocomplete="off" onkeyup="findProducts(this.value)" onchange="chooseProduct(this.value)" />
            <datalist id="productList"></datalist>
            <asp:TextBox ID="txtProductCode" runat="server" style="display:none" />
            Quantity: <asp:TextBox ID="txtQuantity" runat="server" Width="60" />
            <asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="btnAdd_Click" />
        </fieldset>
        <asp:GridView ID="gvProducts" runat="server" AutoGenerateColumns="false" ShowHeaderWhenEmpty="true" OnRowDeleting="gvProducts_RowDeleting" OnDataBound="gvProducts_DataBound">
            <Columns>
                <asp:TemplateField HeaderText="Code"><ItemTemplate><asp:Label ID="lblProductCode" runat="server" Text='<%# Eval("Product_Code") %>' /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="Product"><ItemTemplate><asp:Label ID="lblProductName" runat="server" Text='<%# Eval("Product_Name") %>' /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="Quantity"><ItemTemplate><asp:TextBox ID="txtQuantity" runat="server" Width="50" AutoPostBack="true" OnTextChanged="txtQuantity_TextChanged" Text='<%# Eval("Quantity") %>' /></ItemTemplate></asp:TemplateField>
                <asp:BoundField DataField="Price" HeaderText="Price" />
                <asp:BoundField DataField="MRP" HeaderText="MRP" />
                <asp:BoundField DataField="Tax" HeaderText="Tax %" />
                <asp:BoundField DataField="Total" HeaderText="Total" />
                <asp:BoundField DataField="Offer" HeaderText="Offer" />
                <asp:BoundField DataField="Stock" HeaderText="Stock" />
                <asp:TemplateField HeaderText="Expiry days"><ItemTemplate><asp:Label ID="lblExpage" runat="server" Text='<%# Eval("prod_expiry_age") %>' /></ItemTemplate></asp:TemplateField>
                <asp:CommandField ShowDeleteButton="true" />
            </Columns>
        </asp:GridView>
        <p>
            Order value: <asp:Label ID="lblOrderValue" runat="server" Text="0.00" />
            <asp:Label ID="lblstockorder1" runat="server" Text="Stock order value:" /> <asp:Label ID="lblstockorder" runat="server" Text="0" />
            Items: <asp:Label ID="IblTotalItem" runat="server" Text="0" />
            Quantity: <asp:Label ID="IblTotalQty" runat="server" Text="0" />
        </p>
        <asp:Button ID="btnPlaceOrder" runat="server" Text="Place order" OnClick="btnPlaceOrder_Click" Visible="false" />
        <asp:Button ID="btnDelete" runat="server" Text="Delete all" OnClick="DeleteRecord" OnClientClick="sessionStorage.setItem('deleteKind', 'all');" Visible="false" />
        <asp:Button ID="btnExpDelete" runat="server" Text="Delete expired" OnClick="DeleteExpRecord" OnClientClick="sessionStorage.setItem('deleteKind', 'expired');" Visible="false" />
        <asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="Refresh_Click" />
        <div id="popup">
            <asp:Label ID="lblError" runat="server" ForeColor="Green" />
            <asp:Label ID="lblPassErr" runat="server" ForeColor="Red" />
            <p>
                <asp:Button ID="btnConfirmDelete" runat="server" Text="Yes" OnClick="DeleteModelRecord" />
                <asp:Button ID="btnConfirmExpDelete" runat="server" Text="Yes" OnClick="DeleteModelExpRecord" />
                <input type="button" value="Close" onclick="document.getElementById('popup').style.display = 'none';" />
            </p>
        </div>
    </form>
</body>
</html>
