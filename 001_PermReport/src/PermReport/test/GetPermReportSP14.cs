/*
 * Signs a SharePoint client context in through a WS-Trust token service using the current Windows
 * identity, then attaches the resulting FedAuth cookie to each request it sends. Before every
 * request, the handler checks a static token cache. If the cache is empty or expired, GetSamlToken
 * calls GetStsResponse for an issued-token response over Windows transport. It then posts that
 * response to the site's _trust/ endpoint as a wsignin1.0 form and keeps the FedAuth cookie from
 * the reply. The contract client and body writer below carry the request message to the service.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.SharePoint.Client;

namespace PermReport.test
{
    public class ClaimsClientContext : ClientContext
    {
        private string _sharePointSiteUrl;
        private string _loginStsUrl;

        /// <summary>
        /// Keeps only scheme and authority and drops any path, so a site URL under /sites/x yields
        /// the bare root with a trailing slash; a non-default port stays because Authority includes
        /// it.
        /// </summary>
        private string SharePointRootUrl
        {
            get
            {
                Uri uri = new Uri(_sharePointSiteUrl);
                return string.Format("{0}://{1}/", uri.Scheme, uri.Authority);
            }
        }

        /// <summary>
        /// Adds a trailing slash on read so the value ends in exactly one slash whether or not the
        /// caller gave one.
        /// </summary>
        private string SharePointSiteUrl
        {
            get
            {
                if (!_sharePointSiteUrl.EndsWith("/"))
                {
                    return _sharePointSiteUrl + "/";
                }
                return _sharePointSiteUrl;
            }
            set
            {
                _sharePointSiteUrl = value;
            }
        }

        public string SharePointSiteRealm { get; set; }

        /// <summary>
        /// Normalised like the site URL because GetStsResponse appends "adfs/services/..." straight
        /// onto it.
        /// </summary>
        private string LoginStsUrl
        {
            get
            {
                if (!_loginStsUrl.EndsWith("/"))
                {
                    return _loginStsUrl + "/";
                }
                return _loginStsUrl;
            }
            set
            {
                _loginStsUrl = value;
            }
        }

        /// <summary>
        /// Static, so one token and one expiry are shared by every instance in the process,
        /// whatever site each was built for.
        /// </summary>
        private static string IssuedSamlToken { get; set; }
        /// <summary>
        /// Set by this code to one hour after fetching; it is not read from the token itself.
        /// </summary>
        private static DateTime IssuedSamlTokenExpireDate { get; set; }

        /// <summary>
        /// The base constructor receives the URL before these null checks run.
        /// </summary>
        public ClaimsClientContext(string sharePointSiteUrl, string sharePointSiteRealm, string loginStsUrl)
            : base(sharePointSiteUrl)
        {
            if (sharePointSiteUrl == null)
            {
                throw new ArgumentNullException("sharePointSiteUrl");
            }

            if (sharePointSiteRealm == null)
            {
                throw new ArgumentNullException("sharePointSiteRealm");
            }

            if (loginStsUrl == null)
            {
                throw new ArgumentNullException("loginStsUrl");
            }

            SharePointSiteUrl = sharePointSiteUrl;
            SharePointSiteRealm = sharePointSiteRealm;
            LoginStsUrl = loginStsUrl;

            // We don't know if SharePoint is a Windows or Forms authentication site,
            // try to use Windows auth here if possible.
            Credentials = CredentialCache.DefaultCredentials;

            // Subscribing here makes the handler run before every request this context executes.
            ExecutingWebRequest += ClientContext_ExecutingWebRequest;
        }

        /// <summary>
        /// Same as the string overload, except the Uri is stored through ToString.
        /// </summary>
        public ClaimsClientContext(Uri sharePointSiteUrl, string sharePointSiteRealm, string loginStsUrl)
            : base(sharePointSiteUrl)
        {
            if (sharePointSiteUrl == null)
            {
                throw new ArgumentNullException("sharePointSiteUrl");
            }

            if (sharePointSiteRealm == null)
            {
                throw new ArgumentNullException("sharePointSiteRealm");
            }

            if (loginStsUrl == null)
            {
                throw new ArgumentNullException("loginStsUrl");
            }

            SharePointSiteUrl = sharePointSiteUrl.ToString();
            SharePointSiteRealm = sharePointSiteRealm;
            LoginStsUrl = loginStsUrl;

            // We don't know if SharePoint is a Windows or Forms authentication site,
            // try to use Windows auth here if possible.
            Credentials = CredentialCache.DefaultCredentials;

            ExecutingWebRequest += ClientContext_ExecutingWebRequest;
        }

        /// <summary>
        /// A fresh container is built on each call and replaces any container already on the
        /// request, so the FedAuth cookie is the only cookie sent.
        /// </summary>
        private void ClientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            // CompareTo returning zero or less means the expiry has been reached; a token fetched
            // at 10:00 is reused until 11:00, then fetched again.
            if ((IssuedSamlToken == null) || (IssuedSamlTokenExpireDate.CompareTo(DateTime.Now) <= 0))
            {
                IssuedSamlToken = GetSamlToken(LoginStsUrl, SharePointRootUrl, SharePointSiteRealm);
                IssuedSamlTokenExpireDate = DateTime.Now.AddHours(1);
            }

            // Secure limits the cookie to HTTPS requests, and Domain takes the host without its
            // port.
            Cookie samlToken = new Cookie("FedAuth", IssuedSamlToken);
            samlToken.Expires = IssuedSamlTokenExpireDate;
            samlToken.Path = "/";
            samlToken.Secure = true;
            samlToken.HttpOnly = true;
            samlToken.Domain = new Uri(SharePointSiteUrl).Host;
            CookieContainer cookieContainer = new CookieContainer();
            cookieContainer.Add(samlToken);

            e.WebRequestExecutor.WebRequest.CookieContainer = cookieContainer;
        }

        /// <summary>
        /// Builds the sign-in values from the site root: wctx points at Authenticate.aspx and the
        /// form is posted to _trust/.
        /// </summary>
        private static string GetSamlToken(string stsRootUri, string sharePointRootUrl, string sharePointRealm)
        {
            var sharePointSite = new
            {
                Wctx = sharePointRootUrl + "_layouts/Authenticate.aspx?Source=%2F",
                Wtrealm = sharePointRealm,
                Wreply = sharePointRootUrl + "_trust/"
            };

            // The token's AppliesTo is the site's realm.
            var response = GetStsResponse(stsRootUri, sharePointSite.Wtrealm);

            // The as-cast yields null for a non-HTTP scheme, which skips straight to the
            // empty-string return.
            var request = WebRequest.Create(sharePointSite.Wreply) as HttpWebRequest;
            if (request != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // HttpWebResponse fills its Cookies collection only when the request has a
                // CookieContainer.
                request.CookieContainer = new CookieContainer();
                // Keeps the examined response as the _trust/ reply itself, which sets FedAuth,
                // rather than the page it redirects to.
                request.AllowAutoRedirect = false;

                using (var requestStream = request.GetRequestStream())
                {
                    // The raw RSTR XML from the token service becomes the escaped wresult form
                    // field.
                    var buffer =
                        Encoding.UTF8.GetBytes(string.Format("wa=wsignin1.0&wctx={0}&wresult={1}",
                                                             Uri.EscapeDataString(sharePointSite.Wctx),
                                                             Uri.EscapeDataString(response)));
                    requestStream.Write(buffer, 0, buffer.Length);
                    requestStream.Close();
                }

                var authenticateResponse = request.GetResponse() as HttpWebResponse;
                if (authenticateResponse != null && authenticateResponse.Cookies != null && authenticateResponse.Cookies.Count > 0)
                {
                    // Returns the first FedAuth cookie found; any other cookies are ignored.
                    foreach (var cookie in authenticateResponse.Cookies.Cast<Cookie>().Where(cookie => cookie.Name == "FedAuth"))
                    {
                        return cookie.Value;
                    }
                }
            }

            // Reached when the request could not be created or the reply held no FedAuth cookie.
            return string.Empty;
        }

        /// <summary>
        /// Asks the token service at its Windows-transport endpoint for a token applying to the
        /// realm, with no proof key, and returns the response body as XML text.
        /// </summary>
        private static string GetStsResponse(string stsRootUri, string realm)
        {
            var rst = new RequestSecurityToken
            {
                RequestType = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue",
                AppliesTo = new EndpointAddress(realm),
                KeyType = "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey"
            };
            // Uses HTTPS transport security with Windows client authentication and no
            // message-level credentials or security context.
            var trustChannelClient = new WSTrustFeb2005ContractClient(
                new WSHttpBinding
                {
                    Security =
                    {
                        Mode = SecurityMode.Transport,
                        Message =
						{
							ClientCredentialType = MessageCredentialType.None,
                            EstablishSecurityContext = false
						},
                         Transport =
                         {
                             ClientCredentialType = HttpClientCredentialType.Windows
                         }
                    }
                },
                new EndpointAddress(stsRootUri + "adfs/services/trust/2005/windowstransport"));

            trustChannelClient.ClientCredentials.Windows.AllowNtlm = true;
            trustChannelClient.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Impersonation;
			// Sends the current process's network credentials, allowing NTLM and impersonation.
			trustChannelClient.ClientCredentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;

            Message message;
            try
            {
                // EndIssue on the just-started call blocks until the reply arrives, so this runs
                // synchronously.
                message = trustChannelClient.EndIssue(trustChannelClient.BeginIssue(
                    Message.CreateMessage(
                        MessageVersion.Default,
                        "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue",
                        new RequestBodyWriter(new WSTrustFeb2005RequestSerializer(), rst)), null, null));
            }
            finally
            {
                // Closing in finally releases the channel whether Issue succeeds or throws.
                trustChannelClient.Close();
            }

            // Reads the whole body, including its outer element, as a string; no message gives
            // null.
            return message == null ? null : message.GetReaderAtBodyContents().ReadOuterXml();
        }
    }

    /// <summary>
    /// Exposes the Feb 2005 issue contract by forwarding both halves of the async call to the
    /// channel.
    /// </summary>
    public class WSTrustFeb2005ContractClient : ClientBase<IWSTrustFeb2005Contract>, IWSTrustFeb2005Contract
    {
        public WSTrustFeb2005ContractClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress) { }

        public IAsyncResult BeginIssue(Message request, AsyncCallback callback, object state)
        {
            return Channel.BeginIssue(request, callback, state);
        }

        public Message EndIssue(IAsyncResult asyncResult)
        {
            return Channel.EndIssue(asyncResult);
        }
    }

    /// <summary>
    /// Passing false to the base marks the body as unbuffered, so it is written when the message is
    /// written.
    /// </summary>
    internal class RequestBodyWriter : BodyWriter
    {
        private readonly WSTrustRequestSerializer _serializer;
        private readonly RequestSecurityToken _rst;

        public RequestBodyWriter(WSTrustRequestSerializer serializer, RequestSecurityToken rst)
            : base(false)
        {
            if (serializer == null)
            {
                throw new ArgumentNullException("serializer");
            }

            _serializer = serializer;
            _rst = rst;
        }

        /// <summary>
        /// Serialises the stored request token in the Feb 2005 WS-Trust format directly into the
        /// message body.
        /// </summary>
        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            _serializer.WriteXml(_rst, writer, new WSTrustSerializationContext());
        }
    }
}
