namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// AAD and Azure constants.
    /// </summary>
    public static class AuthenticationConstants
    {
        /// <summary>
        /// The Client Id is used by the application to uniquely identify itself to the authentication endpoint.
        /// </summary>
        public const string ClientId = "<client-id>";

        /// <summary>
        /// The redirect URI is the URI that the identity provider will send the OAuth access code response to.
        /// </summary>
        public const string ReplyUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

        /// <summary>
        /// The resource of Graph api.
        /// </summary>
        public const string GraphResource = "https://graph.microsoft.com/";
    }
}
