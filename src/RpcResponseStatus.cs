namespace SecGateConnector.dratalinApi
{
    /// <summary>
    /// Every member has an explicit number. Casting a received int outside this set yields an
    /// unnamed value, so check it with Enum.IsDefined before switching on it. Processing (102)
    /// means the request is still running, so a client waiting for a result must keep reading after
    /// it.
    /// </summary>
    public enum RpcResponseStatus
    {
        /// <summary>
        /// The processing response message type indicates the RPC server is still processing the request.
        /// </summary>
        Processing = 102,

        /// <summary>
        /// The Ok response message type indicates the request has been successfully processed.
        /// </summary>
        OK = 200,

        /// <summary>
        /// The not found response message indicates that the requested data can't be found.
        /// </summary>
        NotFound = 400,

        /// <summary>
        /// The access token status has expired or is invalid and you need to use your refresh token to generate a new access token.
        /// </summary>
        AccessTokenInvalidOrExpired = 401,

        /// <summary>
        /// The refresh token has expired or is invalid and user is requested to log back in.
        /// </summary>
        RefreshTokenInvalidOrExpired = 402,

        /// <summary>
        /// The username or password are invalid (response is returned from the Authentication command only).
        /// </summary>
        UsernameOrPasswordInvalid = 403,
        
        /// <summary>
        /// Indicates the client has refreshed their AccessToken via opening a new session (only relevant to the Hybrid Upload Connector).
        /// </summary>
        RequestTimeout = 408,

        /// <summary>
        /// The user doesn't have sufficient access or is missing required claim (response is returned from the Authentication command only).
        /// </summary>
        AccessDenied = 423,

        /// <summary>
        /// Validating of the data has failed on server-side (leads to exception).
        /// </summary>
        Error = 500
    }
}
