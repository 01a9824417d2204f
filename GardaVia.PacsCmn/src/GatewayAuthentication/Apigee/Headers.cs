/*
 * Constant names of the request headers sent to the gateway.
 */
namespace GardaVia.PacsCmn.GatewayAuthentication.Apigee
{
    public static class Headers
    {
        public const string RequestId = "VALLEMEX-RequestId";
        public const string RequestTimestamp = "VALLEMEX-RequestTimestamp";
        public const string AppId = "VALLEMEX-AppID";
    }
}
