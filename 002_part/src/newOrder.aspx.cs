using GarreDor.Common;


/// <summary>
/// Static fields are shared by every request and user in the application domain.
/// </summary>
public static class pageCommonVariable
{
    public static WebCommon.orderStatusLevel orderStatus = WebCommon.orderStatusLevel.Open;
    public static long orderSeqNo = 0L;
    public static long OrderNo = 0L;
}
