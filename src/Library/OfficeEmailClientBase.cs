/*
 * Base of OfficeEmailClient: keeps the application's credentials and hands every operation a
 * GraphServiceClient that signs in as the application through MSAL's client-credentials flow.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System.Net.Http.Headers;

namespace ALVOVIA.MicrosoftGraph.Email.Library
{
    public abstract class OfficeEmailClientBase
    {
        private readonly string _appId;
        private readonly string _appSecret;
        private readonly string _tenantId;
        private IConfidentialClientApplication _app = null;
        private GraphServiceClient _client = null;

        /// <summary>
        /// Graph's address. Set it before the first operation to use another host, such as the
        /// stand-in on this machine.
        /// </summary>
        public string GraphUrl { get; set; } = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// The sign-in host; the tenant id is appended to it to form the authority. It must be
        /// https.
        /// </summary>
        public string LoginUrl { get; set; } = "https://login.microsoftonline.com";

        protected OfficeEmailClientBase(string appId, string appSecret, string tenantId)
        {
            _appId = appId;
            _appSecret = appSecret;
            _tenantId = tenantId;
        }

        /// <summary>
        /// The first call builds the client; each request then carries a bearer token that MSAL
        /// takes from its cache while it is valid and asks the authority for otherwise.
        /// </summary>
        protected GraphServiceClient GetClient()
        {
            if (_client == null)
            {
                // Instance discovery is off so that a sign-in host MSAL does not know is used as
                // it is given.
                _app = ConfidentialClientApplicationBuilder.Create(_appId)
                    .WithClientSecret(_appSecret)
                    .WithAuthority($"{LoginUrl.TrimEnd('/')}/{_tenantId}")
                    .WithInstanceDiscovery(false)
                    .Build();

                _client = new GraphServiceClient(GraphUrl, new DelegateAuthenticationProvider(async request =>
                {
                    var token = await _app.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" })
                        .ExecuteAsync();
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                }));
            }
            return _client;
        }
    }
}
