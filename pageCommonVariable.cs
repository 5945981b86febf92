using GarreDor.Common;
using System.Web;


/// <summary>
/// Kept in the session, so each user has his own order status.
/// </summary>
public static class pageCommonVariable
{
    public static WebCommon.orderStatusLevel orderStatus { get { return (WebCommon.orderStatusLevel)(HttpContext.Current.Session["orderStatus"] ?? WebCommon.orderStatusLevel.Open); } set { HttpContext.Current.Session["orderStatus"] = value; } }
    public static long orderSeqNo { get { return (long)(HttpContext.Current.Session["orderSeqNo"] ?? 0L); } set { HttpContext.Current.Session["orderSeqNo"] = value; } }
    public static long OrderNo { get { return (long)(HttpContext.Current.Session["OrderNo"] ?? 0L); } set { HttpContext.Current.Session["OrderNo"] = value; } }
}
