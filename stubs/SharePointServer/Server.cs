// Stand-in SharePoint server for PermReport's tests and tries: one site collection read from an XML file,
// answering the plain-XML queries of stubs/Microsoft.SharePoint.Client, and a stand-in for the
// Microsoft Online sign-in service (extSTS.srf and the wsignin1.0 cookie form). Usage:
//   mono SharePointServer.exe <port> <site.xml>        (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace SharePointServer
{
    internal class ServerError : Exception
    {
        public readonly string Type;
        public ServerError(string type, string message) : base(message) { Type = type; }
    }

    internal class Page : List<XElement>
    {
        public string Position;
    }

    internal static class Program
    {
        static XElement site;
        static List<XElement> all;
        static Dictionary<XElement, int> ids = new Dictionary<XElement, int>();
        static Dictionary<string, string> tokens = new Dictionary<string, string>();   // issued token or FedAuth cookie -> account
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SharePointServer.exe <port> <site.xml>");
                return 2;
            }
            site = XElement.Load(args[1]);
            all = site.DescendantsAndSelf().ToList();
            for (int i = 0; i < all.Count; i++) ids[all[i]] = i;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("SharePoint stand-in listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                finally { ctx.Response.Close(); }
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery);

            if (path.EndsWith("/extSTS.srf", StringComparison.OrdinalIgnoreCase))
            {
                Send(res, "application/soap+xml; charset=utf-8", IssueToken(XElement.Parse(body), res));
                return;
            }
            if (path.EndsWith("/_forms/default.aspx", StringComparison.OrdinalIgnoreCase) && req.QueryString["wa"] == "wsignin1.0")
            {
                string login;
                if (!tokens.TryGetValue(body.Trim(), out login)) { res.StatusCode = 403; return; }
                string fedAuth = Guid.NewGuid().ToString("N");
                tokens[fedAuth] = login;
                res.AppendHeader("Set-Cookie", "FedAuth=" + fedAuth + "; path=/");
                res.AppendHeader("Set-Cookie", "rtFa=" + Guid.NewGuid().ToString("N") + "; path=/");
                return;
            }

            int at = path.IndexOf("/_vti_bin/client.svc/ProcessQuery", StringComparison.OrdinalIgnoreCase);
            XElement web = at < 0 ? null : Webs().Where(w => Under(path.Substring(0, at), Url(w))).OrderByDescending(w => Url(w).Length).FirstOrDefault();
            if (web == null) { res.StatusCode = 404; return; }
            XElement user = SignedIn(req);
            if (user == null) { res.StatusCode = 401; res.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\""); return; }

            XElement answer;
            try
            {
                answer = new XElement("Response", XElement.Parse(body).Elements("Q").Select(q =>
                {
                    object target = null;
                    foreach (var step in q.Elements("P"))
                        target = step.Attribute("id") != null ? all[(int)step.Attribute("id")]
                               : Get(target as XElement ?? site, (string)step.Attribute("n"), step.Elements("a").Select(a => a.Value).ToArray(), web, user);
                    return Emit("O", target, q.Element("S"), web, user);
                }));
            }
            catch (Exception ex)
            {
                answer = new XElement("Error", new XAttribute("type", ex is ServerError ? ((ServerError)ex).Type : "ServerException"), ex.Message);
            }
            Send(res, "text/xml; charset=utf-8", answer);
        }

        static void Send(HttpListenerResponse res, string contentType, XElement x)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(x.ToString(SaveOptions.DisableFormatting));
            res.ContentType = contentType;
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Basic credentials, else the sign-in cookies, else the site's current Windows account.</summary>
        static XElement SignedIn(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Basic "))
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                return Account(pair[0], pair[1]);
            }
            var fedAuth = req.Cookies["FedAuth"];
            if (fedAuth != null)
            {
                string login;
                return req.Cookies["rtFa"] != null && tokens.TryGetValue(fedAuth.Value, out login) ? Principal(login) : null;
            }
            if ((bool?)site.Attribute("MixedMode") == true && req.Headers["X-FORMS_BASED_AUTH_ACCEPTED"] != "f") return null;
            return Principal((string)site.Attribute("WindowsAccount"));
        }

        static XElement Account(string login, string password)
        {
            return site.Elements("Account").FirstOrDefault(a => string.Equals((string)a.Attribute("LoginName"), login, StringComparison.OrdinalIgnoreCase)
                                                               && (string)a.Attribute("Password") == password);
        }

        /// <summary>WS-Trust Feb 2005 Issue with a WS-Security UsernameToken: a token for a cloud account, a SOAP fault otherwise.</summary>
        static XElement IssueToken(XElement envelope, HttpListenerResponse res)
        {
            Func<string, string> find = n => envelope.Descendants().Where(d => d.Name.LocalName == n).Select(d => d.Value).FirstOrDefault();
            var account = Account(find("Username"), find("Password"));
            if (account == null || (bool?)account.Attribute("Cloud") != true)
            {
                res.StatusCode = 500;
                return new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender")),
                    new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), "Invalid user name or password.")))));
            }
            // The issued token is a random hex string kept in tokens, so it means something only
            // to this server. The Microsoft Online sign-in service returns a signed compact token
            // instead.
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = (string)account.Attribute("LoginName");
            XNamespace a = "http://www.w3.org/2005/08/addressing", t = "http://schemas.xmlsoap.org/ws/2005/02/trust",
                wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
                new XElement(Soap + "Header", new XElement(a + "Action", t.NamespaceName + "/RSTR/Issue")),
                new XElement(Soap + "Body", new XElement(t + "RequestSecurityTokenResponse",
                    new XElement(t + "RequestedSecurityToken", new XElement(wsse + "BinarySecurityToken", new XAttribute("Id", "Compact0"), token)))));
        }

        /// <summary>Writes a value under the selection: text, an object with its selected fields, or a collection of them.</summary>
        static XElement Emit(string name, object value, XElement sel, XElement web, XElement user)
        {
            if (value == null) return new XElement(name, new XAttribute("nil", "true"));
            if (value is string) return new XElement(name, value);
            var fields = sel == null ? new XElement[0] : sel.Elements("F").ToArray();
            var x = value as XElement;
            if (x != null)
                return new XElement(name, ids.ContainsKey(x) ? new XAttribute("id", ids[x]) : null,
                    fields.Select(f => Emit((string)f.Attribute("n"), Get(x, (string)f.Attribute("n"), null, web, user), f, web, user)));
            var page = value as Page;
            return new XElement(name,
                fields.Where(f => (string)f.Attribute("n") == "ListItemCollectionPosition")
                      .Select(f => page == null || page.Position == null ? Emit("ListItemCollectionPosition", null, null, web, user)
                                   : new XElement("ListItemCollectionPosition", new XElement("PagingInfo", page.Position))),
                ((IEnumerable<XElement>)value).Select(e => Emit("_", e, sel, web, user)));
        }

        /// <summary>One property or method of a server object; what the site file does not compute is its attribute.</summary>
        static object Get(XElement x, string name, string[] args, XElement web, XElement user)
        {
            string type = x.Name.LocalName;
            bool isItem = type == "Folder" || type == "File" || type == "Item";
            switch (name)
            {
                case "Web": return web;
                case "Site": return site;
                case "RootWeb": return site.Element("Web");
                case "OpenWeb":
                    var opened = Webs().FirstOrDefault(w => Url(w).TrimEnd('/').Equals(args[0].TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
                    if (opened == null) throw new ServerError("ServerException", "Web not found: " + args[0]);
                    return opened;
                case "Webs": return x.Elements("Web");
                case "Lists": return x.Elements("List");
                case "SiteGroups": return site.Elements("Group");
                case "HasUniqueRoleAssignments": return x.Elements("Role").Any() ? "true" : "false";
                case "RoleAssignments": return x.AncestorsAndSelf().First(a => a.Elements("Role").Any() || a.Name == "Web").Elements("Role");
                case "Member": return Principal((string)x.Attribute("Principal"));
                case "RoleDefinitionBindings":
                    return ((string)x.Attribute("Levels") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => new XElement("RoleDefinition", new XAttribute("Name", l)));
                case "ServerRelativeUrl": return (string)x.Attribute(name) ?? Url(x);
                case "RootFolder": return new XElement("Folder", new XAttribute("ServerRelativeUrl", Url(x)));
                case "ItemCount": return Items(x).Count().ToString();
                case "DefaultDisplayFormUrl": return (string)x.Attribute(name) ?? Url(x) + "/DispForm.aspx";
                case "ContentTypes": return x.Elements("ContentType");
                case "GetItems": return GetItems(x, args[0], args[1]);
                case "Id": return isItem ? ItemId(x).ToString() : (string)x.Attribute("Id") ?? "";
                case "Title": return type == "Group" ? (string)x.Attribute("Name") : (string)x.Attribute("Title") ?? (string)x.Attribute("Name") ?? "";
                case "LoginName": return type == "Group" ? (string)x.Attribute("Name") : (string)x.Attribute("LoginName");
                case "PrincipalType": return type == "Group" ? "SharePointGroup" : (string)x.Attribute(name) ?? "User";
                case "FileSystemObjectType": return type == "Folder" ? "Folder" : "File";
                case "DisplayName": return (string)x.Attribute("Title") ?? (string)x.Attribute("Name");
                case "FileRef": return Url(x);
                case "FileLeafRef": return Url(x).Substring(Url(x).LastIndexOf('/') + 1);
                case "ContentType":
                    var list = x.Ancestors("List").First();
                    return list.Elements("ContentType").FirstOrDefault(c => (string)c.Attribute("Id") == (string)x.Attribute("ContentType"))
                        ?? (type == "Item" ? list.Elements("ContentType").FirstOrDefault() : null)
                        ?? new XElement("ContentType", new XAttribute("Id", type == "Folder" ? "0x0120" : "0x0101"));
                case "CanCurrentUserViewMembership": return CanView(x, user) ? "true" : "false";
                case "Users":
                    if (!CanView(x, user)) throw new ServerError("ServerUnauthorizedAccessException", "Access denied. You do not have permission to perform this action or access this resource.");
                    return x.Elements("Member").Select(m => Principal((string)m.Attribute("LoginName")));
                default: return (string)x.Attribute(name) ?? "";
            }
        }

        static IEnumerable<XElement> Webs() { return site.Descendants("Web"); }

        static bool Under(string path, string url)
        {
            path = path.TrimEnd('/').ToLowerInvariant() + "/";
            return path.StartsWith(url.TrimEnd('/').ToLowerInvariant() + "/");
        }

        /// <summary>Webs carry their server-relative URL; lists, folders and files add their name to their parent's.</summary>
        static string Url(XElement x)
        {
            switch (x.Name.LocalName)
            {
                case "Web": return (string)x.Attribute("ServerRelativeUrl");
                case "List": return Url(x.Parent).TrimEnd('/') + "/" + (string)x.Attribute("Url");
                case "Item": return Url(x.Ancestors("List").First()) + "/" + ItemId(x) + "_.000";
                default: return Url(x.Parent) + "/" + (string)x.Attribute("Name");
            }
        }

        static IEnumerable<XElement> Items(XElement list)
        {
            return list.Descendants().Where(d => d.Name == "Folder" || d.Name == "File" || d.Name == "Item");
        }

        static int ItemId(XElement item)
        {
            // IDs are positions in document order starting at 1, so the third folder, file or item
            // under a list gets ID 3. Real SharePoint item IDs stay fixed once assigned.
            return Items(item.Ancestors("List").First()).TakeWhile(i => i != item).Count() + 1;
        }

        /// <summary>Items in ID order after the paging position, at most RowLimit of them.</summary>
        static Page GetItems(XElement list, string viewXml, string pagingInfo)
        {
            // Only RowLimit is read from the view XML, and any Where, OrderBy or Scope is ignored.
            // Every folder, file and item anywhere below the list is returned. Real SharePoint
            // applies the CAML query, and without a recursive Scope it returns only the root
            // folder's contents.
            var limit = XElement.Parse(viewXml).Element("RowLimit");
            int rowLimit = limit == null ? int.MaxValue : (int)limit;
            int after = string.IsNullOrEmpty(pagingInfo) ? 0 : int.Parse(pagingInfo.Substring(pagingInfo.IndexOf("p_ID=") + 5));
            var rest = Items(list).Skip(after).ToList();
            var page = new Page();
            page.AddRange(rest.Take(rowLimit));
            if (rest.Count > rowLimit) page.Position = "Paged=TRUE&p_ID=" + (after + rowLimit);
            return page;
        }

        /// <summary>An account by login name, or a site group by name.</summary>
        static XElement Principal(string name)
        {
            return site.Elements("Account").FirstOrDefault(a => string.Equals((string)a.Attribute("LoginName"), name, StringComparison.OrdinalIgnoreCase))
                ?? site.Elements("Group").FirstOrDefault(g => (string)g.Attribute("Name") == name);
        }

        /// <summary>A group marked MembersOnly shows its members only to its members and its owner.</summary>
        static bool CanView(XElement group, XElement user)
        {
            string login = (string)user.Attribute("LoginName");
            return (bool?)group.Attribute("MembersOnly") != true || (string)group.Attribute("Owner") == login
                || group.Elements("Member").Any(m => string.Equals((string)m.Attribute("LoginName"), login, StringComparison.OrdinalIgnoreCase));
        }
    }
}
