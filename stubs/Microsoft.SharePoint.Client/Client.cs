// Stand-in for the SharePoint client library (Microsoft.SharePoint.Client): only the members PermReport calls.
// Load records what its expressions ask for; ExecuteQuery posts one plain-XML request to
// <Url>/_vti_bin/client.svc/ProcessQuery (answered by stubs/SharePointServer) and fills the objects from the answer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        private readonly Dictionary<ClientObject, XElement> _pending = new Dictionary<ClientObject, XElement>();
        private Site _site;
        private Web _web;

        public ClientContext(string webFullUrl) { Url = webFullUrl; }
        public ClientContext(Uri webFullUrl) : this(webFullUrl.ToString()) { }

        public string Url { get; private set; }
        public ICredentials Credentials { get; set; }
        public Site Site { get { return _site ?? (_site = new Site { Name = "Site" }); } }
        public Web Web { get { return _web ?? (_web = new Web { Name = "Web" }); } }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>Queues the properties that the expressions name; a second Load of the same object adds to the first.</summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            XElement sel;
            if (!_pending.TryGetValue(clientObject, out sel)) _pending[clientObject] = sel = new XElement("S");
            // With no expressions nothing is selected, so no scalar properties get filled. In the
            // real library, Load without retrievals fetches the object's default scalar
            // properties.
            foreach (var r in retrievals) Select(r, sel, null);
        }

        /// <summary>Each expression may read from its own lambda's parameter only; any other is not supported.</summary>
        private static XElement Select(Expression e, XElement sel, ParameterExpression own)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.Quote) e = ((UnaryExpression)e).Operand;
            if (e is LambdaExpression) return Select(((LambdaExpression)e).Body, sel, ((LambdaExpression)e).Parameters[0]);
            if (e == own) return sel;
            var m = e as MemberExpression;
            if (m != null) return Field(Select(m.Expression, sel, own), m.Member.Name);
            var call = e as MethodCallExpression;
            if (call != null && call.Method.Name == "get_Item")
                return Field(Select(call.Object, sel, own), (string)((ConstantExpression)call.Arguments[0]).Value);
            if (call != null && call.Method.Name == "Include")
            {
                var items = Select(call.Arguments[0], sel, own);
                foreach (var r in ((NewArrayExpression)call.Arguments[1]).Expressions) Select(r, items, null);
                return items;
            }
            throw new NotSupportedException("Unsupported expression: " + e);
        }

        private static XElement Field(XElement sel, string name)
        {
            var f = sel.Elements("F").FirstOrDefault(x => (string)x.Attribute("n") == name);
            if (f == null) sel.Add(f = new XElement("F", new XAttribute("n", name)));
            return f;
        }

        public void ExecuteQuery()
        {
            var batch = _pending.ToList();
            _pending.Clear();
            var body = new XElement("Request", batch.Select(p => new XElement("Q", Path(p.Key), p.Value)));

            var request = (HttpWebRequest)WebRequest.Create(Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Credentials = Credentials;
            request.PreAuthenticate = true;
            var handler = ExecutingWebRequest;
            if (handler != null) handler(this, new WebRequestEventArgs(new WebRequestExecutor(request)));

            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
            using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            XElement answer;
            using (var response = request.GetResponse())
            using (var s = response.GetResponseStream()) answer = XElement.Load(s);

            if (answer.Name == "Error")
            {
                if ((string)answer.Attribute("type") == "ServerUnauthorizedAccessException") throw new ServerUnauthorizedAccessException(answer.Value);
                throw new ServerException(answer.Value);
            }
            var results = answer.Elements().ToList();
            for (int i = 0; i < batch.Count; i++) batch[i].Key.Fill(results[i]);
        }

        private static IEnumerable<XElement> Path(ClientObject o)
        {
            if (o.ObjectId != null) return new[] { new XElement("P", new XAttribute("id", o.ObjectId)) };
            var step = new XElement("P", new XAttribute("n", o.Name), o.Args == null ? null : o.Args.Select(a => new XElement("a", a)));
            return o.Parent == null ? new[] { step } : Path(o.Parent).Concat(new[] { step });
        }

        public void Dispose() { }
    }

    /// <summary>An object on the server: addressed by the id the server gave it, or by the path that reached it.</summary>
    public class ClientObject
    {
        internal string ObjectId;
        internal ClientObject Parent;
        internal string Name;
        internal string[] Args;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        private readonly Dictionary<string, ClientObject> _children = new Dictionary<string, ClientObject>();

        public bool IsObjectPropertyInstantiated(string propertyName) { return Values.ContainsKey(propertyName); }

        protected T Get<T>(string name)
        {
            object v;
            // An unrequested property throws a plain InvalidOperationException here. The real
            // library throws PropertyOrFieldNotInitializedException, a subclass of it.
            if (!Values.TryGetValue(name, out v))
                throw new InvalidOperationException("The property or field '" + name + "' has not been initialized. It has not been requested or the request has not been executed.");
            var s = (string)v;
            var t = typeof(T);
            if (t == typeof(string)) return (T)v;
            if (s == "") return default(T);
            if (t.IsEnum) return (T)Enum.Parse(t, s);
            if (t == typeof(Guid)) return (T)(object)new Guid(s);
            if (t == typeof(ContentTypeId)) return (T)(object)new ContentTypeId(s);
            return (T)Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        /// <summary>An object-valued property: the loaded object, or one that names the path to it.</summary>
        protected T Obj<T>(string name) where T : ClientObject, new()
        {
            return (T)Child(typeof(T), name);
        }

        private ClientObject Child(Type t, string name)
        {
            object v;
            if (Values.TryGetValue(name, out v)) return (ClientObject)v;
            ClientObject c;
            if (!_children.TryGetValue(name, out c))
            {
                c = (ClientObject)Activator.CreateInstance(t);
                c.Parent = this;
                c.Name = name;
                _children[name] = c;
            }
            return c;
        }

        internal virtual void Fill(XElement e)
        {
            ObjectId = (string)e.Attribute("id") ?? ObjectId;
            foreach (var f in e.Elements().Where(x => x.Name != "_"))
            {
                string n = f.Name.LocalName;
                var p = GetType().GetProperty(n);
                if (p == null || !typeof(ClientObject).IsAssignableFrom(p.PropertyType)) { Values[n] = f.Value; continue; }
                if (f.Attribute("nil") != null) { Values[n] = null; continue; }
                var c = Child(p.PropertyType, n);
                c.Fill(f);
                Values[n] = c;
            }
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject, new()
    {
        private List<T> _items;

        private List<T> Items
        {
            get
            {
                if (_items == null) throw new CollectionNotInitializedException("The collection has not been initialized. It has not been requested or the request has not been executed.");
                return _items;
            }
        }

        public int Count { get { return Items.Count; } }
        public T this[int index] { get { return Items[index]; } }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal override void Fill(XElement e)
        {
            base.Fill(e);
            _items = e.Elements("_").Select(x => { var item = new T(); item.Fill(x); return item; }).ToList();
        }
    }

    public static class ClientObjectQueryableExtension
    {
        /// <summary>Only read inside Load expressions: names the properties to load for each element.</summary>
        public static IEnumerable<T> Include<T>(this ClientObjectCollection<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject, new()
        {
            return clientObjects;
        }
    }

    public class SecurableObject : ClientObject
    {
        public bool HasUniqueRoleAssignments { get { return Get<bool>("HasUniqueRoleAssignments"); } }
        public RoleAssignmentCollection RoleAssignments { get { return Obj<RoleAssignmentCollection>("RoleAssignments"); } }
    }

    public class Site : ClientObject
    {
        public Web RootWeb { get { return Obj<Web>("RootWeb"); } }
        public Web OpenWeb(string strUrl) { return new Web { Parent = this, Name = "OpenWeb", Args = new[] { strUrl } }; }
    }

    public class Web : SecurableObject
    {
        public string Title { get { return Get<string>("Title"); } }
        public string ServerRelativeUrl { get { return Get<string>("ServerRelativeUrl"); } }
        public WebCollection Webs { get { return Obj<WebCollection>("Webs"); } }
        public ListCollection Lists { get { return Obj<ListCollection>("Lists"); } }
        public GroupCollection SiteGroups { get { return Obj<GroupCollection>("SiteGroups"); } }
    }

    public class List : SecurableObject
    {
        public Guid Id { get { return Get<Guid>("Id"); } }
        public string Title { get { return Get<string>("Title"); } }
        public Folder RootFolder { get { return Obj<Folder>("RootFolder"); } }
        public int ItemCount { get { return Get<int>("ItemCount"); } }
        public int BaseTemplate { get { return Get<int>("BaseTemplate"); } }
        public BaseType BaseType { get { return Get<BaseType>("BaseType"); } }
        public bool Hidden { get { return Get<bool>("Hidden"); } }
        public bool IsApplicationList { get { return Get<bool>("IsApplicationList"); } }
        public bool IsCatalog { get { return Get<bool>("IsCatalog"); } }
        public bool IsSiteAssetsLibrary { get { return Get<bool>("IsSiteAssetsLibrary"); } }
        public string DefaultDisplayFormUrl { get { return Get<string>("DefaultDisplayFormUrl"); } }
        public ContentTypeCollection ContentTypes { get { return Obj<ContentTypeCollection>("ContentTypes"); } }

        public ListItemCollection GetItems(CamlQuery query)
        {
            var position = query.ListItemCollectionPosition;
            return new ListItemCollection { Parent = this, Name = "GetItems", Args = new[] { query.ViewXml, position == null ? "" : position.PagingInfo } };
        }
    }

    public class Folder : ClientObject
    {
        public string ServerRelativeUrl { get { return Get<string>("ServerRelativeUrl"); } }
    }

    public class ListItem : SecurableObject
    {
        public int Id { get { return Get<int>("Id"); } }
        public string DisplayName { get { return Get<string>("DisplayName"); } }
        public FileSystemObjectType FileSystemObjectType { get { return Get<FileSystemObjectType>("FileSystemObjectType"); } }
        public ContentType ContentType { get { return Obj<ContentType>("ContentType"); } }
        /// <summary>
        /// Field values always come back as the answer's text string here. The real ListItem
        /// indexer gives typed values such as DateTime or lookup values.
        /// </summary>
        public object this[string fieldName] { get { return Get<string>(fieldName); } }
    }

    public class ContentType : ClientObject
    {
        public ContentTypeId Id { get { return Get<ContentTypeId>("Id"); } }
        public string DisplayFormUrl { get { return Get<string>("DisplayFormUrl"); } }
    }

    public class ContentTypeId
    {
        private readonly string _value;
        public ContentTypeId(string value) { _value = value; }
        public override string ToString() { return _value; }
    }

    public class Principal : ClientObject
    {
        public int Id { get { return Get<int>("Id"); } }
        public string Title { get { return Get<string>("Title"); } }
        public string LoginName { get { return Get<string>("LoginName"); } }
        public PrincipalType PrincipalType { get { return Get<PrincipalType>("PrincipalType"); } }
    }

    public class User : Principal
    {
        public string Email { get { return Get<string>("Email"); } }
    }

    public class Group : Principal
    {
        public string Description { get { return Get<string>("Description"); } }
        public bool CanCurrentUserViewMembership { get { return Get<bool>("CanCurrentUserViewMembership"); } }
        public UserCollection Users { get { return Obj<UserCollection>("Users"); } }
    }

    public class RoleAssignment : ClientObject
    {
        public Principal Member { get { return Obj<Principal>("Member"); } }
        public RoleDefinitionBindingCollection RoleDefinitionBindings { get { return Obj<RoleDefinitionBindingCollection>("RoleDefinitionBindings"); } }
    }

    public class RoleDefinition : ClientObject
    {
        public string Name { get { return Get<string>("Name"); } }
        public RoleType RoleTypeKind { get { return Get<RoleType>("RoleTypeKind"); } }
        public BasePermissions BasePermissions { get { return Get<BasePermissions>("BasePermissions"); } }
    }

    /// <summary>
    /// Empty here, while the real BasePermissions holds permission bits and methods such as Has.
    /// </summary>
    public class BasePermissions
    {
    }

    public class WebCollection : ClientObjectCollection<Web> { }
    public class ListCollection : ClientObjectCollection<List> { }
    public class GroupCollection : ClientObjectCollection<Group> { }
    public class UserCollection : ClientObjectCollection<User> { }
    public class ContentTypeCollection : ClientObjectCollection<ContentType> { }
    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment> { }
    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition> { }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        public ListItemCollectionPosition ListItemCollectionPosition { get { return Obj<ListItemCollectionPosition>("ListItemCollectionPosition"); } }
    }

    public class ListItemCollectionPosition : ClientObject
    {
        public string PagingInfo { get { return Get<string>("PagingInfo"); } }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }

    /// <summary>
    /// Lacks the real enum's None (-1) and Unused (2) members.
    /// </summary>
    public enum BaseType { GenericList = 0, DocumentLibrary = 1, DiscussionBoard = 3, Survey = 4, Issue = 5 }
    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }
    public enum RoleType { None, Guest, Reader, Contributor, WebDesigner, Administrator, Editor }

    /// <summary>
    /// Only the message is kept here, while the real ServerException also exposes the server's
    /// error code and error type name.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class ServerUnauthorizedAccessException : ServerException
    {
        public ServerUnauthorizedAccessException(string message) : base(message) { }
    }

    public class CollectionNotInitializedException : InvalidOperationException
    {
        public CollectionNotInitializedException(string message) : base(message) { }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; private set; }
    }

    public class WebRequestExecutor
    {
        public WebRequestExecutor(HttpWebRequest request) { WebRequest = request; }
        public HttpWebRequest WebRequest { get; private set; }
        public WebHeaderCollection RequestHeaders { get { return WebRequest.Headers; } }
    }
}
