namespace SecGateConnector.dratalinApi
{
    /// <summary>
    /// The token names match RpcHeaders.AccessToken and RpcHeaders.RefreshToken. Per
    /// RpcResponseStatus, status 401 calls for using the refresh token, and 402 calls for logging
    /// in again.
    /// </summary>
    public class HandshakeResponse
    {
        /// <summary>
        /// Gets or sets the access token.
        /// </summary>
        /// <value>
        /// The access token.
        /// </value>
        public string AccessToken { get; set; }

        /// <summary>
        /// Gets or sets the refresh token.
        /// </summary>
        /// <value>
        /// The refresh token.
        /// </value>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Gets or sets the user data.
        /// </summary>
        /// <value>
        /// The user data.
        /// </value>
        public LoginSuccessfulMessage UserData { get; set; }


        /// <summary>
        /// userData comes first here, then the two token strings. Swapping accessToken and
        /// refreshToken would still compile.
        /// </summary>
        public HandshakeResponse(LoginSuccessfulMessage userData, string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            UserData = userData;
        }
    }
}
