/*
 * Signs a SharePoint client context in with a user name and password before any query runs. The
 * constructor first calls GetSecurityToken, which posts a WS-Trust Issue request with a
 * UsernameToken header to the endpoint in the MsOnlineStsUrl app setting and takes the
 * BinarySecurityToken from the reply. It then posts that token to the site root's sign-in form,
 * and the response's cookies land in one shared CookieContainer. Finally it hooks
 * ExecutingWebRequest so every later request of the context sends that container. A failed sign-in
 * throws out of the constructor.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml.Linq;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.SharePoint.Client;

namespace PermReport
{
    /// <summary>
    /// Office 365 (SharePoint Online) 用のクライアントコンテキスト。
    /// Microsoft Online のサインインサービスでユーザー名とパスワードからトークンを取得し、
    /// サイトで受け取った FedAuth と rtFa の Cookie をすべてのリクエストに付ける。
    /// </summary>
    public class MsOnlineClientContext : ClientContext
    {
        /// <summary>
        /// Namespace of the WS-Security elements, used both to build the request header and to find
        /// the token in the reply, so the two must agree.
        /// </summary>
        private static readonly XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        /// <summary>
        /// Shared by the sign-in POST and every request the context sends afterward; the cookies
        /// the sign-in response sets are what authenticate those later requests.
        /// </summary>
        private CookieContainer _cookies = new CookieContainer();

        public MsOnlineClientContext(string url, string username, string password)
            : base(url)
        {
            // Keeps only scheme, host and port plus a trailing slash, so a url naming a deep
            // subsite still requests its token for, and posts it to, the server root.
            Uri siteRoot = new Uri(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
            string token = GetSecurityToken(siteRoot, username, password);

            // トークンをサイトに渡し、FedAuth と rtFa の Cookie を受け取る
            var request = (HttpWebRequest)WebRequest.Create(new Uri(siteRoot, "_forms/default.aspx?wa=wsignin1.0"));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.CookieContainer = _cookies;
            // The request stops at this response instead of following a redirect, and the cookies
            // it sets are kept in _cookies.
            request.AllowAutoRedirect = false;
            // The body is the bare token text encoded as UTF-8.
            byte[] buffer = Encoding.UTF8.GetBytes(token);
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(buffer, 0, buffer.Length);
            }
            // Only the cookies are needed, so the response is closed at once; an error status here
            // throws a WebException out of the constructor.
            request.GetResponse().Close();

            // Registered after sign-in, so it runs for each request the base ClientContext later
            // executes and attaches the signed-in cookies.
            ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
            {
                e.WebRequestExecutor.WebRequest.CookieContainer = _cookies;
            };
        }

        /// <summary>
        /// WS-Trust Feb 2005 の Issue 要求を、WS-Security の UsernameToken ヘッダー付きで送り、
        /// 返されたトークンを返す。
        /// </summary>
        private static string GetSecurityToken(Uri siteRoot, string username, string password)
        {
            var rst = new RequestSecurityToken
            {
                RequestType = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue",
                AppliesTo = new EndpointAddress(siteRoot.AbsoluteUri),
                KeyType = "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey"
            };
            // The binding has no transport or message security; the credentials travel only in the
            // UsernameToken header added below.
            var trustChannelClient = new WSTrustFeb2005ContractClient(new WSHttpBinding(SecurityMode.None),
                new EndpointAddress(ConfigurationManager.AppSettings["MsOnlineStsUrl"]));

            Message message;
            try
            {
                Message request = Message.CreateMessage(MessageVersion.Default,
                    "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue",
                    new RequestBodyWriter(new WSTrustFeb2005RequestSerializer(), rst));
                request.Headers.Add(MessageHeader.CreateHeader("Security", wsse.NamespaceName,
                    new XElement(wsse + "UsernameToken", new XElement(wsse + "Username", username), new XElement(wsse + "Password", password))));
                // The Begin/End pair is used as one blocking call, and the reply message is kept
                // for parsing after the finally block.
                message = trustChannelClient.EndIssue(trustChannelClient.BeginIssue(request, null, null));
            }
            finally
            {
                // Runs whether the call succeeded or threw, so the client is torn down on both
                // paths.
                trustChannelClient.Abort();
            }

            // The whole body is parsed so the token element can be found at any depth.
            XElement reply = XElement.Parse(message.GetReaderAtBodyContents().ReadOuterXml());
            XElement token = reply.Descendants(wsse + "BinarySecurityToken").FirstOrDefault();
            // With no token, the message joins the text of every element whose local name is Text,
            // in any namespace, with no separator.
            if (token == null)
            {
                throw new UnauthorizedAccessException("Office 365 へのサインインに失敗しました: " + string.Concat(reply.Descendants().Where(d => d.Name.LocalName == "Text").Select(d => d.Value)));
            }
            return token.Value;
        }
    }
}
