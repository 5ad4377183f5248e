/*
 * Names the header keys used on RPC messages as constants; the constructor does nothing, since
 * every member is const.
 */
namespace SecGateConnector.dratalinApi
{
    public class RpcHeaders
    {
        public const string Command = "command";
        public const string AccessToken = "access_token";
        public const string RefreshToken = "refresh_token";
        public const string ResponseStatus = "response_status";
        public const string MessageType = "message_type";

        public RpcHeaders()
        {

        }
    }
}
