namespace BRADAZA.Core.Dtos
{
    /// <summary>
    /// Settings read once from the app's config file at start-up and shared as a singleton.
    /// </summary>
    public class AppConfigDto
    {
        public string ApiHostName { get; set; }
        public string MzcHostName { get; set; }
        public string MzcClientId { get; set; }
        public string MzcRedirectPath { get; set; }
        public string CognitoHostName { get; set; }
        public string CognitoClientId { get; set; }
        public string CognitoRedirectPath { get; set; }
        public string HelpLinkUrl { get; set; }
        public string PortalLinkUrl { get; set; }
        public string ApiVersion { get; set; }
        public string AuthentApiVersion { get; set; }
        public string IxtanixAccountHostName { get; set; }
        public string IxtanixAccountClientId { get; set; }
        public string IxtanixAccountRedirectPath { get; set; }
    }
}
