/*
 * Defines the JSON data contracts the order service exchanges: Receipt and OrderContract lines,
 * wrapped in the LReceipt and LOrderContract lists for posting; userMaster, ProductMaster and
 * CustomerMaster rows returned by the lookups; and ServicePackApply for the update request and its
 * result. Each property is a DataMember, so its property name is its JSON key.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization;

[DataContract]
public class Receipt
{
    /// <summary>
    /// PlaceReceipt stores the server's current date instead of this value.
    /// </summary>
    [DataMember]
    public string MRDateTime { get; set; }

    [DataMember]
    public Int32 MRCustCode { get; set; }
 
    [DataMember]
    public double MRamount { get; set; }

    [DataMember]
    public string MRChqno { get; set; }

    [DataMember]
    public string MRChqDt { get; set; }

    [DataMember]
    public Int32 MRRNo { get; set; }

    [DataMember]
    public string MRRemark { get; set; }
 
    /// <summary>
    /// SyncStatus travels in the contract but PlaceReceipt does not read it.
    /// </summary>
    [DataMember]
    public string SyncStatus { get; set; }

    [DataMember]
    public Int32 UserId { get; set; }

    [DataMember]
    public Int32 MRcompanyid { get; set; }

}

[DataContract]
public class OrderContract
{
    [DataMember]
    public DateTime DateTime { get; set; }

    [DataMember]
    public string OrderRemark { get; set; }

    [DataMember]
    public double ProductMRP { get; set; }

    [DataMember]
    public double ProductSaleRate { get; set; }
 
    /// <summary>
    /// PlaceOrder groups adjacent lines with the same BillNo into one transaction.
    /// </summary>
    [DataMember]
    public Int32 BillNo { get; set; }

    [DataMember]
    public Int32 CustomerCode { get; set; }

    [DataMember]
    public Int32 OrderCount { get; set; }

    [DataMember]
    public Int32 OrderNo { get; set; }

    [DataMember]
    public Int32 ProductCode { get; set; }

    [DataMember]
    public string SyncStatus { get; set; }

    [DataMember]
    public Int32 UserId { get; set; }

    [DataMember]
    public string Visittype { get; set; }
 
    /// <summary>
    /// Chooses which configured company a line is saved under in PlaceOrder; a line whose id
    /// matches no configured company is not saved.
    /// </summary>
    [DataMember]
    public Int32 prodcompanyid { get; set; }

    [DataMember]
    public Int32 Custcompanyid { get; set; }

    [DataMember]
    public string GeneratedBy { get; set; }

}

/// <summary>
/// A null ListOrderContract makes PlaceOrder throw once a company id is processed, and the client
/// receives that as a fault.
/// </summary>
[DataContract]
public class LOrderContract
{
    [DataMember]
    public List<OrderContract> ListOrderContract
    { get; set; }

}

[DataContract]
public class LReceipt
{
    [DataMember]
    public List<Receipt> ListReceipt
    { get; set; }

}
[DataContract]
public class userMaster
{

    [DataMember]
    public int Uid
    { get; set; }
    [DataMember]
    public String Name
    { get; set; }
    [DataMember]
    public String Password
    { get; set; }
    [DataMember]
    public String birthday
    { get; set; }

}
[DataContract]
public class ProductMaster
{
    [DataMember]
    public int Prod_Code { get; set; }
    [DataMember]
    public String Prod_Name { get; set; }
    [DataMember]
    public double Prod_Recent_SalRate { get; set; }
    [DataMember]
    public double Prod_Recent_MRP { get; set; }
    [DataMember]
    public String Prod_MfrShortName { get; set; }
    [DataMember]
    public double stock { get; set; }
    /// <summary>
    /// GetProductDetails returns only rows whose timestamp compares greater than the value the
    /// client sends.
    /// </summary>
    [DataMember]
    public int Prodtimestamp { get; set; }
    [DataMember]
    public int prodcompanyid { get; set; }
    [DataMember]
    public string Offer { get; set; }
    [DataMember]
    public int PStatus { get; set; }

}
[DataContract]
public class CustomerMaster
{
    [DataMember]
    public int Cus_Code
    { get; set; }
    [DataMember]
    public String Cus_Name
    { get; set; }
    [DataMember]
    public String Cus_Street
    { get; set; }
    [DataMember]
    public String Cus_Address
    { get; set; }
    [DataMember]
    public String Cus_Place
    { get; set; }
    [DataMember]
    public String Cus_Mobile
    { get; set; }
    [DataMember]
    public String Cus_OfficePhone1
    { get; set; }
    [DataMember]
    public double Cus_CrLimit
    { get; set; }
    [DataMember]
    public int Custimestamp
    { get; set; }
    [DataMember]
    public int Custcompanyid
    { get; set; }
    [DataMember]
    public int CStatus
    { get; set; }
    /// <summary>
    /// Filled from the Cus_outstand_amount column.
    /// </summary>
    [DataMember]
    public double Outstanding
    { get; set; }
}

/// <summary>
/// The request needs only Version; the response repeats it with Error and ErrorMessage set.
/// </summary>
[DataContract]
public class ServicePackApply
{
     [DataMember(Name = "Version")]
    public string Version { get; set; }

    [DataMember(Name = "Error")]
    public bool Error { get; set; }

    [DataMember(Name = "ErrorMessage")]
    public string ErrorMessage { get; set; }
}
