/*
 * Implements the JSON order service over a SQL database reached through GarreDor.Common helpers.
 * Every public operation except WOServicePackApply first calls GlobalSetting, which loads the
 * connection string, company and financial year into shared static variables and the company list
 * into MultiCompany; the operation then maps query rows into DataContract objects or writes orders
 * and receipts. Failures are logged through Log.writeLog and rethrown as FaultException<string>
 * carrying the message, except in WOServicePackApply, which reports errors inside its response.
 * SqlText quote-escapes the string values pasted into inline SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ServiceModel;
using System.Data;

public class OrderService : IOrderService
{
    /// <summary>
    /// Comma-separated company id list; GlobalSetting replaces it with WebCommon.companyids, and it
    /// is pasted into SQL text and procedure parameters.
    /// </summary>
    string MultiCompany = "1";
    /// <summary>
    /// Runs at the start of each data operation so the static GlobalVariables hold the connection
    /// string, company and year before DatabaseUtil is used; these statics are shared across the
    /// process, not kept per request.
    /// </summary>
    public void GlobalSetting()
    {
        WebCommon.setConfigVariable();
        GarreDor.Common.GlobalVariables.ConnectionString = WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection);
        // Only the first listed id becomes companyCode: companyids "3,5" gives companyCode 3 while
        // MultiCompany keeps "3,5"; a non-numeric first entry throws FormatException.
        GarreDor.Common.GlobalVariables.companyCode = Convert.ToInt32(WebCommon.companyids.Split(',')[0]);
        // Reads the financial year flagged as default in FinancialYear_details.
        GarreDor.Common.GlobalVariables.TranYear = new GarreDor.Common.DatabaseUtil().GetValue("Select top 1 fyd_tranyear from FinancialYear_details where fyd_isdefault=1", "2016_2017", true).ToString();
        MultiCompany = WebCommon.companyids;
    }
    #region IOrderService Members


    public List<userMaster> GetUserDetails(string UserID)
    {
        DataTable dt = new DataTable();
        List<userMaster> LUser = new List<userMaster>();
        try
        {
            GlobalSetting();
            List<GarreDor.Common.KeyValuePair> lst = new List<GarreDor.Common.KeyValuePair>();
            lst.Add(new GarreDor.Common.KeyValuePair("@userid", UserID));
            lst.Add(new GarreDor.Common.KeyValuePair("@Companyid", MultiCompany));
            // The procedure's first result table is mapped row by row; a non-numeric Uid throws
            // and reaches the client as a fault.
            dt = new GarreDor.Common.DatabaseUtil().ExecuteDataSetProcedure("GetUserDetails", lst, true).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                userMaster User = new userMaster();
                User.Uid = int.Parse(dr["Uid"].ToString());
                User.Name = dr["Name"].ToString();
                User.Password = dr["Password"].ToString();
                User.birthday = dr["birthday"].ToString();
                LUser.Add(User);
            }
            return LUser;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            throw new FaultException<string>(ex.Message);
        }
    }

    public List<CustomerMaster> GetCustomerDetails(string CustID, string UserID)
    {
        DataTable dt = new DataTable();
        List<CustomerMaster> LCust = new List<CustomerMaster>();
        try
        {
            GlobalSetting();
            // Looks up whether this rep is limited to mapped customers; UserID is quote-escaped
            // because it is concatenated into the SQL.
            string rsval = new GarreDor.Common.DatabaseUtil().GetValue("Select rep_mapcustonly from rep_master  where rep_code='" + SqlText(UserID) + "'", "0", true).ToString();
            // The flag can come back as "True"/"False" text from a bit column or as "1"/"0", so
            // both forms are normalized to "1" or "0".
            if (rsval.ToLower().Equals("true"))
            {
                rsval = "1";
            }
            if (rsval.ToLower().Equals("false"))
            {
                rsval = "0";
            }
            List<GarreDor.Common.KeyValuePair> lst = new List<GarreDor.Common.KeyValuePair>();
            // @CustId is always 0; the CustID argument is sent as @custtimestamp instead.
            lst.Add(new GarreDor.Common.KeyValuePair("@CustId", 0));
            lst.Add(new GarreDor.Common.KeyValuePair("@custtimestamp", CustID));
            lst.Add(new GarreDor.Common.KeyValuePair("@Companyid", MultiCompany));
            // Only a rep whose flag is "1" passes its own code; any other value sends "0".
            if (rsval == "1")
            {
                lst.Add(new GarreDor.Common.KeyValuePair("@RepCode", UserID));
            }
            else
            {
                lst.Add(new GarreDor.Common.KeyValuePair("@RepCode", "0"));
            }
            dt = new GarreDor.Common.DatabaseUtil().ExecuteDataSetProcedure("getCustomerMasterData_WO", lst, true).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                CustomerMaster cust = new CustomerMaster();
                cust.Cus_Address = dr["Cus_Address"].ToString();
                // int.Parse and double.Parse fail on a DBNull column, which ToString turns into an
                // empty string, so one null numeric value aborts the whole list.
                cust.Cus_Code = int.Parse(dr["Cus_Code"].ToString());
                cust.Cus_CrLimit = double.Parse(dr["Cus_CrLimit"].ToString());
                cust.Cus_Mobile = dr["Cus_Mobile"].ToString();
                cust.Cus_Name = dr["Cus_Name"].ToString();
                cust.Cus_OfficePhone1 = dr["Cus_OfficePhone1"].ToString();
                cust.Cus_Place = dr["Cus_Place"].ToString();
                cust.Cus_Street = dr["Cus_Street"].ToString();
                cust.Custimestamp = int.Parse(dr["Custimestamp"].ToString());
                cust.Custcompanyid = int.Parse(dr["Cus_CompanyID"].ToString());
                cust.Outstanding = double.Parse(dr["Cus_outstand_amount"].ToString());
                cust.CStatus = int.Parse(dr["CStatus"].ToString());
                LCust.Add(cust);
            }
            return LCust;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            throw new FaultException<string>(ex.Message);
        }
    }

    public List<ProductMaster> GetProductDetails(string ProdID)
    {
        DataTable dt = new DataTable();
        List<ProductMaster> LProd = new List<ProductMaster>();
        try
        {
            GlobalSetting();
            // The row cap comes from DataSyncMaxRows, which value() turns into 2000 when unset or
            // 0. Company 0 is always included, so MultiCompany "3,5" yields "in (0,3,5)", and only
            // rows whose Prodtimestamp compares greater than ProdID are returned.
            dt = new GarreDor.Common.DatabaseUtil().ExecuteQuery("Select  top " + WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.DataSyncMaxRows) + " * from QryGetWebProduct where Prod_CompanyID in (0," + MultiCompany + ") and  Prodtimestamp>'" + SqlText(ProdID) + "'", true);
            foreach (DataRow dr in dt.Rows)
            {
                ProductMaster prod = new ProductMaster();
                prod.Prod_Code = int.Parse(dr["Prod_Code"].ToString());
                prod.Prod_MfrShortName = dr["Prod_MfrShortName"].ToString();
                prod.Prod_Name = dr["Prod_Name"].ToString();
                prod.Prod_Recent_MRP = double.Parse(dr["Prod_Recent_MRP"].ToString());
                prod.Prod_Recent_SalRate = double.Parse(dr["Prod_Recent_SalRate"].ToString());
                // stock is filled from the view's Qty column.
                prod.stock = double.Parse(dr["Qty"].ToString());
                prod.Prodtimestamp = int.Parse(dr["Prodtimestamp"].ToString());
                prod.PStatus = int.Parse(dr["PStatus"].ToString());
                prod.prodcompanyid = int.Parse(dr["Prod_companyid"].ToString());
                prod.Offer = dr["Offer"].ToString();
                LProd.Add(prod);
            }
            return LProd;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            throw new FaultException<string>(ex.Message);

        }
    }


    /// <summary>
    /// Inserts one MobReceipt row per receipt, each with its own statement; returns true unless a
    /// statement throws, which stops the loop without this method undoing earlier inserts.
    /// </summary>
    public bool PlaceReceipt(LReceipt Lrecpt)
    {
        bool bl = true;
        try
        {
            GlobalSetting();
            foreach (var details in Lrecpt.ListReceipt)
            {
                string s1 = "Insert into MobReceipt  (MR_Date,MR_Custcode,MR_amount,MR_chequeno,MR_chequedate,MR_RNo,MR_remark,MR_Userid,MR_companyid) values";
                // Server time, not the client's MRDateTime, is stored. In the custom format "/"
                // follows the culture's date separator, so Replace forces slashes where that
                // separator is "-".
                s1 += "('" + System.DateTime.Now.ToString("dd/MM/yyyy").Replace("-", "/") + "','";
                // The int and double fields cannot contain quotes; only the string fields pass
                // through SqlText.
                s1 += details.MRCustCode +"',";
                s1 += "'" + details.MRamount + "','" + SqlText(details.MRChqno) + "',";
                s1 += "'" + SqlText(details.MRChqDt) + "','" + details.MRRNo + "',";
                s1 += "'" + SqlText(details.MRRemark) + "','" + details.UserId + "',";
                s1 += "'" + details.MRcompanyid + "')";
                new GarreDor.Common.DatabaseUtil().ExecuteStatement(s1);
            }
            return bl;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            throw new FaultException<string>(ex.Message);
        }
    }

    /// <summary>
    /// Turns flat order lines into WebOrder transactions, one per company id and run of equal
    /// BillNo. The result ANDs every SaveTransaction result, so one failed save makes it false
    /// while later bills are still saved.
    /// </summary>
    public bool PlaceOrder(LOrderContract Lorder)
    {
        bool bl = true;
        int OldBillNo = 0;
        int Sno = 0;
        try
        {
            GlobalSetting();
            GarreDor.Common.TransactionHeaderData HD = new GarreDor.Common.TransactionHeaderData();
            System.Collections.ObjectModel.ObservableCollection<GarreDor.Common.TransactionData> TD = new System.Collections.ObjectModel.ObservableCollection<GarreDor.Common.TransactionData>();
            // Company ids come from the WOCompanyid configuration row as a comma list, with "1"
            // used when the query yields null; empty entries are skipped and non-numeric ones
            // throw.
            object rstScl = QueryExecuteObject.ExecuteScalar("select conf_company_id from configuration where conf_name='WOCompanyid' and conf_role_id=1");
            if (rstScl == null) { rstScl = "1"; }
            string[] arr = rstScl.ToString().Split(',');
            foreach (string cid in arr)
            {
                if (!string.IsNullOrEmpty(cid))
                {
                    GarreDor.Common.SaveData saveData = new GarreDor.Common.SaveData(GarreDor.Common.SaveData.SaveMode.add);
                    HD.ClearData();
                    // Lines are scanned in request order once per company, so each pass picks that
                    // company's lines out of a mixed list; HD is cleared at the start of each pass
                    // and TD is empty by then.
                    foreach (var order in Lorder.ListOrderContract)
                    {
                        if (order.prodcompanyid == int.Parse(cid))
                        {
                            // A change of BillNo closes the current bill. With bills 7, 7, 9 for
                            // one company, the two 7 lines get Sno 1 and 2, the 9 line flushes
                            // them as one transaction and restarts at Sno 1, and the final flush
                            // saves bill 9. Lines of one bill must be adjacent, and since an
                            // OldBillNo of 0 never triggers a flush, bill 0 followed by bill 5 is
                            // saved as one transaction.
                            if (OldBillNo != 0 && OldBillNo != order.BillNo)
                            {
                                // OldBillNo carries over from the previous company while TD is
                                // already empty, so this check stops an empty save.
                                if (TD.Count > 0)
                                {
                                    saveData.CalculateTotal((int)GarreDor.Common.TransactionType.WebOrder, HD, TD, true, true, false);
                                    bl &= saveData.SaveTransaction((int)GarreDor.Common.TransactionType.WebOrder, HD, TD, true);
                                    Sno = 0;
                                    HD.ClearData();
                                    TD.Clear();
                                }
                            }
                            Sno = Sno + 1;
                            GarreDor.Common.TransactionData TDt = new GarreDor.Common.TransactionData();
                            // Header fields are rewritten on every line, so the last line of a
                            // bill supplies its customer, remark, visit type and user.
                            HD.Code = order.CustomerCode;
                            HD.Remarks = order.OrderRemark;
                            HD.DrName = order.Visittype;
                            HD.Name = "";
                            HD.BillDate = System.DateTime.Now.ToString("dd/MM/yyyy").Replace("-", "/");
                            HD.CompanyCode = int.Parse(cid);
                            HD.UserCode = order.UserId;
                            HD.GeneratedBy = "R";
                            TDt.ProductCode = order.ProductCode;
                            TDt.Qty = order.OrderCount.ToString();
                            TDt.Free = "0";
                            TDt.PRate = 0;
                            TDt.Rate = Decimal.Parse(order.ProductSaleRate.ToString());
                            TDt.SRate = Decimal.Parse(order.ProductSaleRate.ToString());
                            TDt.MRPRate = Decimal.Parse(order.ProductMRP.ToString());
                            try
                            {
                                // Base unit and tax code come from product_master; a missing row
                                // or any failure falls back to 1 for both so the line is still
                                // saved.
                                System.Data.DataTable pDt = new GarreDor.Common.DatabaseUtil().ExecuteQuery("Select Prod_recent_saltax,prod_baseunit   from product_master where Prod_code='" + order.ProductCode.ToString() + "'", true);
                                if (pDt != null && pDt.Rows.Count > 0)
                                {
                                    TDt.BaseUnit = int.Parse(pDt.Rows[0]["prod_baseunit"].ToString());
                                    TDt.TaxCode = int.Parse(pDt.Rows[0]["Prod_recent_saltax"].ToString());
                                }
                                else
                                {
                                    TDt.BaseUnit = 1;
                                    TDt.TaxCode = 1;
                                }
                            }
                            catch
                            {
                                TDt.BaseUnit = 1;
                                TDt.TaxCode = 1;
                            }
                            // Sno and RowSerial number the lines from 1 within each bill.
                            TDt.Sno = Sno;
                            TDt.RowSerial = Sno;
                            TD.Add(TDt);
                            saveData.SaveCurrentRow((int)GarreDor.Common.TransactionType.WebOrder, HD, TDt, true, true);
                            OldBillNo = order.BillNo;
                        }
                    }
                    // Saves the last open bill for this company, which no BillNo change has
                    // closed.
                    if (TD.Count > 0)
                    {
                        saveData.CalculateTotal((int)GarreDor.Common.TransactionType.WebOrder, HD, TD, true, true, false);
                        bl &= saveData.SaveTransaction((int)GarreDor.Common.TransactionType.WebOrder, HD, TD, true);
                        Sno = 0;
                        HD.ClearData();
                        TD.Clear();
                    }
                }
            }
            return bl;
        }
        catch (Exception ex)
        {
            Log.writeLog(ex);
            throw new FaultException<string>(ex.Message);
        }
    }

    /// <summary>
    /// Downloads WOServicePack.exe for the requested version from the configured CrmUrl into the
    /// folder above the application and runs it, waiting for it to exit. Errors, including an empty
    /// or null Version, are logged and returned in Error and ErrorMessage instead of being thrown.
    /// </summary>
    public ServicePackApply WOServicePackApply(ServicePackApply sp)
    {
        ServicePackApply ssp = new ServicePackApply { Error = false, ErrorMessage = "", Version = sp.Version };
        try
        {
            if (sp.Version.Trim().Equals(""))
            {
                throw new Exception("Download version is empty.");
            }
            String uri = WebConfigINI.value(WebConfigINI.SectionName.GeneralConfig, WebConfigINI.SettingName.CrmUrl);
            // Escaping keeps the version a single path segment: version "5.1 b" becomes "5.1%20b".
            uri = uri + "/downloads/" + Uri.EscapeDataString(sp.Version) + "/WOServicePack.exe";
            string tempPath = WebConfigINI.path + "\\WOServicePack.exe";
            // Removing an older copy first means the existence check after DownloadFile reflects
            // this download.
            if (System.IO.File.Exists(tempPath))
            {
                System.IO.File.Delete(tempPath);
            }
            System.Net.WebClient adFile = new System.Net.WebClient();
            adFile.DownloadFile(uri, tempPath);
            if (System.IO.File.Exists(tempPath))
            {
                var proc1 = new System.Diagnostics.ProcessStartInfo();
                proc1.WorkingDirectory = WebConfigINI.path;
                proc1.FileName = tempPath;
                proc1.Arguments = "";
                proc1.CreateNoWindow = true;
                // Blocks the request until the installer exits; its exit code is not inspected.
                System.Diagnostics.Process.Start(proc1).WaitForExit();
            }
        }
        catch (Exception e)
        {
            ssp.Error = true;
            ssp.ErrorMessage = e.Message;
            Log.writeLog(e);
        }
        return ssp;
    }
    #endregion

    #region private

    #region private class

    #endregion

    #region private functions

    /// <summary>
    /// Doubles single quotes so the value stays inside a SQL string literal: O'Neil becomes
    /// O''Neil; null stays null, which string concatenation writes as nothing.
    /// </summary>
    private static string SqlText(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    #endregion

    #endregion

}
