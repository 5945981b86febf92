/*
 * Declares the WCF REST contract for the order endpoints: three GET lookups take their arguments
 * from URI path segments and return JSON lists, and three POST operations take a bare JSON body.
 * OrderService implements every operation, and the types they exchange are the DataContract
 * classes in receipt.cs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;

[ServiceContract]
public interface IOrderService
{
    /// <summary>
    /// The {UserID} path segment is bound by name to the UserID parameter as a string.
    /// </summary>
    [OperationContract]
    [WebGet(UriTemplate = "/GetUserDetails/{UserID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    List<userMaster> GetUserDetails(string UserID);

    /// <summary>
    /// Both segments arrive as strings; the implementation sends CustID on as a customer timestamp
    /// filter, not as a customer code.
    /// </summary>
    [OperationContract]
    [WebGet(UriTemplate = "/GetCustomerDetails/{CustID}/{UserID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    List<CustomerMaster> GetCustomerDetails(string CustID, string UserID);

    [OperationContract]
    [WebGet(UriTemplate = "/GetProductDetails/{ProdID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
    List<ProductMaster> GetProductDetails(string ProdID);

    /// <summary>
    /// Bare body style means the posted JSON is the LOrderContract object itself, not wrapped in a
    /// parameter-named object.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "PlaceOrder", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
    bool PlaceOrder(LOrderContract order);
     [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "PlaceReceipt", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
    bool PlaceReceipt(LReceipt order);

    /// <summary>
    /// Returns the same type it receives, with Error and ErrorMessage filled in by the
    /// implementation.
    /// </summary>
    [OperationContract]
    [WebInvoke(Method = "POST", UriTemplate = "WOServicePackApply", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
    ServicePackApply WOServicePackApply(ServicePackApply sp);
}
