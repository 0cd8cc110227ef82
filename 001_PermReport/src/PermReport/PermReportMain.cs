/*
 * Builds a permission report for a SharePoint site through the client object model. One lazily
 * created ClientContext serves every call, and Web, List and paging-position objects are cached in
 * dictionaries between calls. getWebProp loads the current web, climbing toward the site root when
 * loading fails, and fills WebProperty trees whose subwebs, roles and optional groups come from
 * setWebPropFromSPWeb and setPermissionFromRoleAssignments. getListsInWeb opens a web by URL and
 * caches it. getListPerms then reads lists of a cached web, and getItemPermsInList pages through a
 * list that getListPerms cached, 500 rows per call. GetGroupsWithMember expands only the group
 * names that callers put into SPGroupNamesForListCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.SharePoint.Client;
using System.Security.Cryptography.X509Certificates;

namespace PermReport
{
    /// <summary>
    /// Owns the client context and the caches, and Dispose releases the context. The methods share
    /// state, so a web must pass through getWebProp, getListsInWeb or setWebPropFromSPWeb before
    /// getListPerms or GetGroupsWithMember can find it in _webs.
    /// </summary>
    public class PermReportMain : IDisposable
    {
        #region Private Member Variables

        /// <summary>
        /// Starting URL for the first context only; later contexts may use a shorter URL that
        /// getWebProp picks while climbing toward the site root.
        /// </summary>
        private string _url;
        private string _username;
        private string _password;
        /// <summary>
        /// A non-empty domain makes createContext use NetworkCredential instead of
        /// MsOnlineClientContext whenever a user name is set.
        /// </summary>
        private string _domain;
        /// <summary>
        /// When true, createContext adds a handler that sets the X-FORMS_BASED_AUTH_ACCEPTED header
        /// to f on every request the context sends.
        /// </summary>
        private bool _isMixedAuth = false;

        /// <summary>
        /// Other code reads this through ctx, which creates it on first use; getWebProp disposes
        /// and replaces it when it moves to a parent URL.
        /// </summary>
        private ClientContext _ctx = null;
        /// <summary>
        /// Set by createContext to the URL that each new context was built with.
        /// </summary>
        private string currentContextUrl = null;
        /// <summary>
        /// Web objects keyed by ServerRelativeUrl exactly as the server returns it, so keys are
        /// case-sensitive even though other comparisons here lower-case URLs. Entries are
        /// overwritten with the most recently loaded Web, which carries whatever properties its
        /// last load requested.
        /// </summary>
        private Dictionary<string, Web> _webs = new Dictionary<string, Web>();
        // remove duplication
        public Dictionary<string, string> SPGroupNamesForListCheck = new Dictionary<string, string>();
        // <Web-ServerRelativeUrl, <List-ServerRelativeUrl, List>>
        private Dictionary<string, Dictionary<string, List>> _lists = new Dictionary<string, Dictionary<string, List>>();
        /// <summary>
        /// Maps each paging token handed to callers of getItemPermsInList to the server position
        /// where the next page starts; a token is removed as soon as it is used.
        /// </summary>
        private Dictionary<Guid, ListItemCollectionPosition> _lstItemPos = new Dictionary<Guid, ListItemCollectionPosition>();

        #endregion Private Member Variables

        #region Public Properteis

        /// <summary>
        /// Creates the context from _url on first access; later accesses return the same object
        /// until getWebProp swaps it.
        /// </summary>
        private ClientContext ctx
        {
            get
            {
                if (_ctx == null)
                {
                    createContext(_url);
                }

                return _ctx;
            }
        }

        internal string ServerRootUrl
        {
            get
            {
                return new Uri(ctx.Url).GetLeftPart(UriPartial.Authority);
            }
        }

        #endregion Public Properteis

        #region Constractor

        /// <summary>
        /// Sets every credential field; a non-empty domain leads createContext to
        /// NetworkCredential.
        /// </summary>
        internal PermReportMain(string url, string username, string password, string domain, bool isMixedAuth)
        {
            _url = url;
            _username = username;
            _password = password;
            _domain = domain;
            _isMixedAuth = isMixedAuth;
        }

        /// <summary>
        /// No user name is stored, so createContext falls back to the process's default
        /// credentials.
        /// </summary>
        public PermReportMain(string url, bool isMixedAuth)
        {
            _url = url;
            _isMixedAuth = isMixedAuth;
        }

        /// <summary>
        /// No domain is set and mixed auth stays false, so createContext builds an
        /// MsOnlineClientContext from the user name and password.
        /// </summary>
        public PermReportMain(string url, string username, string password)
        {
            _url = url;
            _username = username;
            _password = password;
        }

        #endregion Constractor

        #region Public Method

        /// <summary>
        /// Goes through the ctx property, so on an instance that never sent a request this first
        /// builds a context via createContext and then disposes it.
        /// </summary>
        public void Dispose()
        {
            if (ctx != null)
            {
                ctx.Dispose();
            }
        }

        /// <summary>
        /// Returns the report node for the site root web (Root true) or for a given web
        /// (CurrentWebUrl, which must already be a key in _webs or the lookup throws before the
        /// try). All loads are queued on ctx and sent in one ExecuteQuery. An exception that no
        /// more specific handler below takes moves the context one URL level up and retries; null
        /// comes back when no level is left.
        /// </summary>
        public WebProperty getWebProp(bool Root, bool withGroups, string CurrentWebUrl)
        {
            Program.DebugLog("Function getWebProp(" + Root.ToString() + ") start.");
            WebProperty ret = null;

            // Only the root web's server-relative URL is requested; Root mode compares it with the
            // current web to check that the context points at the site root.
            Site topSite = ctx.Site;
            ctx.Load(topSite, s => s.RootWeb.ServerRelativeUrl);

            // With no URL, the context's own web is used, which is the web at the context URL.
            Web currentWeb = (CurrentWebUrl == null ? ctx.Web : _webs[CurrentWebUrl]);
            ctx.Load(currentWeb
                                , w => w.Title
                                , w => w.ServerRelativeUrl
                                , w => w.HasUniqueRoleAssignments
                                , w => w.RoleAssignments.Include(
                                    rol => rol.Member.LoginName,
                                    rol => rol.Member.PrincipalType,
                                    rol => rol.Member.Title,
                                    rol => rol.RoleDefinitionBindings.Include(
                                        rdf => rdf.Name,
                                        rdf => rdf.RoleTypeKind,
                                        rdf => rdf.BasePermissions
                                    )
                                )
                        );

            // Queues child webs down to four levels below the current web, each with only title,
            // URL and inheritance flag. Their role assignments are loaded later, one web at a
            // time, by setWebPropFromSPWeb.
            if (Root)
            {   // root web

                ctx.Load(currentWeb
                            , w1 => w1.Title
                            , w1 => w1.ServerRelativeUrl
                            , w1 => w1.HasUniqueRoleAssignments
                            , w1 => w1.Webs.Include(
                                w2 => w2.Title,
                                w2 => w2.ServerRelativeUrl,
                                w2 => w2.HasUniqueRoleAssignments,
                                w2 => w2.Webs.Include(
                                    w3 => w3.Title,
                                    w3 => w3.ServerRelativeUrl,
                                    w3 => w3.HasUniqueRoleAssignments,
                                    w3 => w3.Webs.Include(
                                        w4 => w4.Title,
                                        w4 => w4.ServerRelativeUrl,
                                        w4 => w4.HasUniqueRoleAssignments,
                                        w4 => w4.Webs.Include(
                                            w5 => w5.Title,
                                            w5 => w5.ServerRelativeUrl,
                                            w5 => w5.HasUniqueRoleAssignments
                                        )
                                    )
                                )
                            )
                );
            }
            // /root web

            try
            {
                Program.DebugLog("Function getWebProp 'ExecuteQuery' start.");
                // Sends everything queued above in one round trip; failures here land in the catch
                // blocks below.
                ctx.ExecuteQuery();
                try { Program.DebugLog("Function getWebProp 'ExecuteQuery' end.\t" + currentWeb.ServerRelativeUrl + "\t" + (Root ? "Root" : "")); }
                catch { }

                // currentWeb.Webs is loaded only in Root mode or when an earlier load put it on a
                // cached Web. Otherwise enumerating it throws CollectionNotInitializedException,
                // which is ignored here.
                try
                {
                    foreach (Web subWeb in currentWeb.Webs)
                    {
                        if (_webs.ContainsKey(subWeb.ServerRelativeUrl) == false)
                        {
                            _webs.Add(subWeb.ServerRelativeUrl, subWeb);
                            Program.DebugLog("Function getWebProp '_webs.Add(1)' end.\t" + subWeb.ServerRelativeUrl + "\t" + (Root ? "Root" : ""));
                        }
                    }
                }
                catch (CollectionNotInitializedException)
                {

                }

                if (Root == true)
                {   // is root site

                    //add root site
                    if (topSite.RootWeb.ServerRelativeUrl.ToLower() != currentWeb.ServerRelativeUrl.ToLower())
                    {
                        Program.DebugLog("The root web is [" + topSite.RootWeb.ServerRelativeUrl + "]. but current web is [" + currentWeb.ServerRelativeUrl + "].");
                        throw new Exception();
                    }
                    Program.DebugLog("The root web and current web is [" + currentWeb.ServerRelativeUrl + "].");

                    // setWebPropFromSPWeb also walks the loaded child webs recursively, so ret
                    // already holds the subweb tree before roles are added.
                    ret = setWebPropFromSPWeb(currentWeb, withGroups);

                    /////// get permissions     
                    Program.DebugLog("Call function 'setPermissionFromRoleAssignments(\"" + currentWeb.ServerRelativeUrl + "\")'.");
                    ret.Roles = setPermissionFromRoleAssignments(currentWeb, "Root Web : " + currentWeb.Title + " - " + currentWeb.ServerRelativeUrl + ", ");
                }
                else
                {   // is SubWeb

                    Program.DebugLog("Check hash table contains web[" + currentWeb.ServerRelativeUrl + "].");
                    if (_webs.ContainsKey(currentWeb.ServerRelativeUrl) == false)
                    {
                        Program.DebugLog("Add web[" + currentWeb.ServerRelativeUrl + "] to hash table.");
                        // The non-root web is cached under its server URL, so later calls can pass
                        // that URL back as CurrentWebUrl.
                        _webs.Add(currentWeb.ServerRelativeUrl, currentWeb);
                        Program.DebugLog("Function getWebProp '_webs.Add(2)' end.\t" + currentWeb.ServerRelativeUrl + "\t" + (Root ? "" : ""));
                    }
                    else
                    {
                        Program.DebugLog("Reset web[" + currentWeb.ServerRelativeUrl + "] to hash table.");
                        _webs[currentWeb.ServerRelativeUrl] = currentWeb;
                        Program.DebugLog("Function getWebProp '_webs.Set(2)' end.\t" + currentWeb.ServerRelativeUrl + "\t" + (Root ? "" : ""));
                    }
                    Program.DebugLog("Create return value.");
                    ret = setWebPropFromSPWeb(currentWeb, withGroups);
                }

                // Direct children get their own role lists here. Their entries from the recursive
                // build are swapped for these by case-insensitive URL, while deeper descendants
                // keep the entries built without roles.
                if (Root == true || CurrentWebUrl != null)
                {   // is root site (or current web loaded by parameter)

                    Program.DebugLog("Call function 'setPermissionFromRoleAssignments(\"" + currentWeb.ServerRelativeUrl + "\")'.");
                    // Checked first because a Web taken from _webs may not have Webs loaded, and
                    // enumerating it would throw.
                    if (currentWeb.IsObjectPropertyInstantiated("Webs") == true)
                    {
                        foreach (Web subWeb in currentWeb.Webs)
                        {
                            WebProperty webProp = setWebPropFromSPWeb(subWeb, withGroups);

                            /////// get permissions     
                            Program.DebugLog("Call function 'setPermissionFromRoleAssignments(\"" + currentWeb.ServerRelativeUrl + "\")'.");
                            webProp.Roles = setPermissionFromRoleAssignments(subWeb, "Web : " + webProp.Title + " - " + webProp.ServerRelativeUrl + ", ");

                            if (ret.subWebs.Any(n => n.ServerRelativeUrl.ToLower() == subWeb.ServerRelativeUrl.ToLower()))
                            {
                                WebProperty existsItem = ret.subWebs.Single(n => n.ServerRelativeUrl.ToLower() == subWeb.ServerRelativeUrl.ToLower());
                                ret.subWebs.Remove(existsItem);
                            }
                            ret.subWebs.Add(webProp);
                            Program.DebugLog("Function setWebPropFromSPWeb 'webProps.subWebs.Add' end.\t" + subWeb.ServerRelativeUrl + "\t");
                        }
                    }
                }
                else
                {
                    //// get permissions

                    Program.DebugLog("Call function 'setPermissionFromRoleAssignments(\"" + currentWeb.ServerRelativeUrl + "\")'.");
                    // Reached only for a non-root call without CurrentWebUrl, that is the
                    // context's own web, which is labelled Root Web in UsedBy.
                    ret.Roles = setPermissionFromRoleAssignments(currentWeb, "Root Web : " + currentWeb.Title + " - " + currentWeb.ServerRelativeUrl + ", ");
                }
            }
            catch (WebException webEx)
            {
                // Only a protocol error such as 401 is rethrown. Other WebException statuses are
                // logged, and the method goes on to return ret as it stands, possibly null.
                Program.DebugLog("WebException(STOP) : " + webEx.ToString());

                //webEx.Status == WebExceptionStatus.ProtocolError : 401 Unauthorized.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
            }
            catch (UnauthorizedAccessException unAuthEx)
            {
                // Access failures and unloaded collections are rethrown, so they never trigger the
                // climb to a parent URL in the last catch.
                Program.DebugLog("UnauthorizedAccessException(STOP) : " + unAuthEx.ToString());
                throw;
            }
            catch (ServerUnauthorizedAccessException servUnathEx)
            {
                Program.DebugLog("ServerUnauthorizedAccessException(STOP) : " + servUnathEx.ToString());
                throw;
            }
            catch (CollectionNotInitializedException collInitEx)
            {
                Program.DebugLog("CollectionNotInitializedException(STOP) : " + collInitEx.ToString());
                throw;
            }
            catch (Exception ex)
            {
                Program.DebugLog("Exception(CONTINUE) : " + ex.ToString());
                //upper web is not exists.

                // get URL one level higher. 
                string nextUrl = ctx.Url.Substring(0, ctx.Url.TrimEnd("/".ToCharArray()).LastIndexOf('/')) + "/";
                Program.DebugLog("Next url = \"" + nextUrl + "\")");
                // check url
                if (nextUrl.ToLower() == "http://" || nextUrl.ToLower() == "https://")
                {
                    // Nothing is left to climb to, so null goes back to the caller.
                    Program.DebugLog("Next url is too short.");
                    ret = null;
                }
                else
                {
                    Program.DebugLog("createContext(\"" + nextUrl + "\")");
                    // get data
                    _ctx.Dispose();
                    // The old context is disposed first. The new one keeps the same credentials
                    // and header handler, and ctx returns it for all later calls.
                    createContext(nextUrl);
                    Program.DebugLog("re-call getWebProp");
                    // Recursion repeats the whole load at the parent URL with the same arguments,
                    // one level at a time, until a load succeeds, an exception is rethrown or the
                    // URL runs out.
                    ret = getWebProp(Root, withGroups, CurrentWebUrl);
                }
            }

            Program.DebugLog("Function getWebProp(" + Root.ToString() + ") end.");
            return ret;
        }

        /// <summary>
        /// Lists every list of the web at the full URL url, with flags callers can use to filter
        /// hidden, catalog or application lists. The opened Web replaces any cached entry in _webs,
        /// so later getListPerms calls for this web use it.
        /// </summary>
        public List<ListProperty> getListsInWeb(string url, bool withGroup)
        {
            List<ListProperty> ret = new List<ListProperty>();
            Web currentWeb = ctx.Site.OpenWeb(url.Replace(ServerRootUrl, string.Empty));

            ctx.Load(currentWeb, w => w.Title, w => w.ServerRelativeUrl,
                w => w.Lists.Include(
                        l => l.Title, l => l.RootFolder.ServerRelativeUrl
                        , l => l.ItemCount, l => l.HasUniqueRoleAssignments
                        , l => l.BaseTemplate, l => l.BaseType, l => l.Hidden, l => l.IsApplicationList, l => l.IsCatalog, l => l.IsSiteAssetsLibrary
                    )
            );

            // With withGroup, the site groups are fetched in the same round trip. Their members
            // need a second one, because each group is loaded only after
            // CanCurrentUserViewMembership is known.
            if (withGroup == true)
            {
                ctx.Load(currentWeb, w => w.SiteGroups.Include(
                        grp => grp.Id
                        , grp => grp.Title, grp => grp.Description, grp => grp.LoginName, grp => grp.PrincipalType, grp => grp.CanCurrentUserViewMembership

                    )
                );
            }

            ctx.ExecuteQuery();

            // The groups and members end up only on the cached Web object; the returned list holds
            // no group data.
            if (withGroup == true)
            {
                foreach (Group grp in currentWeb.SiteGroups)
                {
                    if (grp.CanCurrentUserViewMembership == true)
                    {
                        ctx.Load(grp, g => g.Users.Include(
                                            usr => usr.Title, usr => usr.LoginName, usr => usr.PrincipalType, usr => usr.Email
                                       )
                        );
                    }
                }

                ctx.ExecuteQuery();
            }

            if (_webs.ContainsKey(currentWeb.ServerRelativeUrl) == false)
            {
                _webs.Add(currentWeb.ServerRelativeUrl, currentWeb);
                Program.DebugLog("Function getListsInWeb '_webs.Add(4)' end.\t" + currentWeb.ServerRelativeUrl + "\t");
            }
            else
            {
                _webs[currentWeb.ServerRelativeUrl] = currentWeb;
                Program.DebugLog("Function getListsInWeb '_webs.Set(4)' end.\t" + currentWeb.ServerRelativeUrl + "\t");
            }

            foreach (List list in currentWeb.Lists)
            {
                ret.Add(new ListProperty()
                {
                    Title = list.Title,
                    ServerRelativeUrl = list.RootFolder.ServerRelativeUrl,
                    FullUrl = ServerRootUrl + list.RootFolder.ServerRelativeUrl,
                    HasUniqueRoleAssignments = list.HasUniqueRoleAssignments,
                    ItemCount = list.ItemCount,
                    IsLibrary = (list.BaseType == BaseType.DocumentLibrary),
                    BaseTemplate = list.BaseTemplate,
                    BaseType = list.BaseType.ToString(),
                    Hidden = list.Hidden,
                    IsApplicationList = list.IsApplicationList,
                    IsCatalog = list.IsCatalog,
                    IsSiteAssetsLibrary = list.IsSiteAssetsLibrary
                });
            }

            return ret;
        }
        /// <summary>
        /// Returns the list's unique roles and its display form per content type. WebUrl must be a
        /// key in _webs. ListUrl may be the full URL of the list or of any page or file inside it,
        /// since the list is found by path prefix.
        /// </summary>
        internal ListPermissions getListPerms(string WebUrl, string ListUrl)
        {
            ListPermissions ret = null;
            List list = null;

            Web web = _webs[WebUrl];
            string targetListUrl = System.Uri.UnescapeDataString(ListUrl.Replace(ServerRootUrl, string.Empty)).TrimEnd(new char[] { '/' }).ToLower() + "/";

            // The first call for a web loads all its lists with roles and content types in one
            // round trip and caches them; later calls for the same WebUrl reuse that data without
            // contacting the server.
            if (_lists.ContainsKey(WebUrl) == false)
            {
                // cache some of list info.
                ListCollection lists = web.Lists;
                ctx.Load(lists, lsts => lsts.Include(
                                            lst => lst.RootFolder.ServerRelativeUrl
                                            , lst => lst.HasUniqueRoleAssignments
                                            , lst => lst.Id
                                            , lst => lst.Title
                                            , lst => lst.DefaultDisplayFormUrl
                                            , lst => lst.ItemCount
                                            , lst => lst.BaseType
                                            , lst => lst.BaseTemplate
                                            , lst => lst.Hidden
                                            , lst => lst.IsApplicationList
                                            , lst => lst.IsCatalog
                                            , lst => lst.IsSiteAssetsLibrary
                                            , lst => lst.RoleAssignments.Include(
                                                rol => rol.Member.LoginName,
                                                rol => rol.Member.PrincipalType,
                                                rol => rol.Member.Title,
                                                rol => rol.RoleDefinitionBindings.Include(
                                                    rdf => rdf.Name,
                                                    rdf => rdf.RoleTypeKind,
                                                    rdf => rdf.BasePermissions
                                                )
                                            )
                                            , lst => lst.ContentTypes.Include(
                                                cty => cty.Id
                                                , cty => cty.DisplayFormUrl
                                            )
                                         )
                );
                ctx.ExecuteQuery();

                // Keyed by lower-cased root folder path, the same key that getItemPermsInList
                // rebuilds from ListPermissions.ServerRelativeUrl.
                Dictionary<string, List> lstList = new Dictionary<string, List>();
                foreach (List lst in lists)
                {
                    if (_lists.ContainsKey(lst.RootFolder.ServerRelativeUrl.ToLower()) == false)
                    {
                        // cache
                        lstList.Add(lst.RootFolder.ServerRelativeUrl.ToLower(), lst);
                    }
                }

                // Cached under WebUrl as given, so callers must pass the same spelling each time
                // to hit the cache.
                _lists.Add(WebUrl, lstList);
            }

            // get the specified list
            KeyValuePair<string, List> target = _lists[WebUrl].Single(n =>
            {
                // ture : list url is child of listurl.
                return targetListUrl.StartsWith(n.Key.ToLower() + "/");
            });

            // Single above needs exactly one list whose root folder path plus a slash prefixes the
            // target. With /sites/a/docs and /sites/a/docs2, the slash keeps docs2/file from
            // matching docs. No match or several matches throw InvalidOperationException.
            list = target.Value;
            if (list == null)
            {
                throw new Exception("List[" + targetListUrl + "] not found");
            }

            // Roles come from role assignments loaded in the cached batch, so they reflect the
            // state at the time the web's lists were first cached.
            ret = new ListPermissions()
            {
                ServerRelativeUrl = list.RootFolder.ServerRelativeUrl,
                SiteTitle = web.Title,
                Title = list.Title,
                Id = list.Id,
                IsLibrary = (list.BaseType == BaseType.DocumentLibrary),
                BaseTemplate = list.BaseTemplate,
                BaseType = list.BaseType.ToString(),
                Hidden = list.Hidden,
                IsApplicationList = list.IsApplicationList,
                IsCatalog = list.IsCatalog,
                IsSiteAssetsLibrary = list.IsSiteAssetsLibrary
            };

            /////// get permissions     
            ret.Roles = setPermissionFromRoleAssignments(list, "List : " + list.Title + " - " + list.RootFolder.ServerRelativeUrl + ", ");

            ret.DispFormUrlByContentType.Clear();
            // Each content type maps to its own display form, or to the list's default form when
            // its DisplayFormUrl is empty; getItemPermsInList builds item links from this map.
            foreach (ContentType ct in list.ContentTypes)
            {
                string dispFormUrl = list.DefaultDisplayFormUrl;
                if (string.IsNullOrEmpty(ct.DisplayFormUrl) == false)
                {
                    dispFormUrl = ct.DisplayFormUrl;
                }

                ret.DispFormUrlByContentType.Add(ct.Id.ToString(), dispFormUrl);
            }

            return ret;
        }
        // over 5000 patch
        // Since ver 2.0.2.0
        internal List<ItemPermission> getItemPermsInList(string WebUrl, ListPermissions listPerm, ref Guid NextPageToken)
        {
            // Returns one page of at most 500 items, folders included, from every folder level of
            // a list that getListPerms cached for WebUrl. NextPageToken is Guid.Empty for the
            // first page and is set to a fresh token while more pages remain. For example, 1200
            // items take three calls returning 500, 500 and 200, and the last call sets the token
            // back to Empty.
            List<ItemPermission> ret = new List<ItemPermission>();
            // Throws KeyNotFoundException unless getListPerms ran for this WebUrl and listPerm
            // came from it.
            List list = _lists[WebUrl][listPerm.ServerRelativeUrl.ToLower()];

            ListItemCollectionPosition currentPosition = null;

            // A token is single-use: it is removed here, so passing it a second time throws.
            if (NextPageToken != Guid.Empty)
            {
                currentPosition = _lstItemPos[NextPageToken];
                _lstItemPos.Remove(NextPageToken);
            }

            // RecursiveAll returns items and folders from all subfolders, and RowLimit sets the
            // page size.
            var camlQuery = new CamlQuery()
            {
                ListItemCollectionPosition = currentPosition,
                ViewXml = "<View Scope='RecursiveAll'><RowLimit>500</RowLimit></View>"
            };

            ListItemCollection items = list.GetItems(camlQuery);

            ctx.Load(items
                         , itms => itms.ListItemCollectionPosition
                         , itms => itms.Include(
                            itm => itm.Id
                            , itm => itm.HasUniqueRoleAssignments
                            , itm => itm.FileSystemObjectType
                            , itm => itm.DisplayName
                            , itm => itm["FileRef"]
                            , itm => itm["FileLeafRef"]
                            , itm => itm.ContentType.Id
                            , itm => itm.RoleAssignments.Include(
                                rol => rol.Member.LoginName,
                                rol => rol.Member.PrincipalType,
                                rol => rol.Member.Title,
                                rol => rol.RoleDefinitionBindings.Include(
                                    rdf => rdf.Name,
                                    rdf => rdf.RoleTypeKind,
                                    rdf => rdf.BasePermissions
                                )
                            )
                          )
                        );
            ctx.ExecuteQuery();

            // Null after the last page; otherwise the position from which the next call continues.
            currentPosition = items.ListItemCollectionPosition;

            foreach (ListItem itm in items)
            {
                ItemPermission ip = new ItemPermission();
                ip.ID = itm.Id;
                ip.IsFolder = (itm.FileSystemObjectType == FileSystemObjectType.Folder ? true : false);
                // Libraries show the file name, and other lists show the item's display name.
                ip.TitleOrFileName = (listPerm.IsLibrary == true ? (string)itm["FileLeafRef"] : itm.DisplayName);
                // Folders and library files link to their own path (FileRef). List items link to
                // the display form of their content type plus ?ID=, e.g.
                // /sites/a/Lists/Tasks/DispForm.aspx?ID=7. An item whose content type is missing
                // from the map makes the lookup throw.
                ip.ServerRelativeUrl = (itm.FileSystemObjectType == FileSystemObjectType.Folder || listPerm.IsLibrary == true ? (string)itm["FileRef"] : (listPerm.DispFormUrlByContentType[itm.ContentType.Id.ToString()] + "?ID=" + itm.Id));

                /////// get permissions     
                ip.Roles = setPermissionFromRoleAssignments(itm, "Item : " + ip.TitleOrFileName + " - " + ip.ServerRelativeUrl + ", ");

                ret.Add(ip);
            }

            if (currentPosition == null)
            {
                NextPageToken = Guid.Empty;
            }
            else
            {
                // Stores the position under a new token, so the caller keeps only a Guid between
                // calls.
                NextPageToken = Guid.NewGuid();

                _lstItemPos.Add(NextPageToken, currentPosition);
            }

            return ret;
        }

        #endregion Public Method

        #region Private Method

        /// <summary>
        /// Builds _ctx for url with credentials picked in order: no user name uses default
        /// credentials, a domain uses NetworkCredential, and otherwise MsOnlineClientContext takes
        /// the user name and password. Called on first use of ctx and when getWebProp climbs to a
        /// parent URL.
        /// </summary>
        private void createContext(string url)
        {
            if (string.IsNullOrEmpty(_username))
            {
                _ctx = new ClientContext(url);
                currentContextUrl = url;
                _ctx.Credentials = System.Net.CredentialCache.DefaultCredentials;
            }
            else if (string.IsNullOrEmpty(_domain) == false)
            {
                _ctx = new ClientContext(url);
                currentContextUrl = url;
                _ctx.Credentials = new NetworkCredential(_username, _password, _domain);
            }
            else
            {
                _ctx = new MsOnlineClientContext(url, _username, _password);
                currentContextUrl = url;


            }

            // Set a handler that fires before the CSOM HttpRequest.
            if (_isMixedAuth == true)
            {
                // Runs before each request this context sends; _ctx is already assigned, so ctx
                // returns it rather than building another.
                ctx.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
                {
                    e.WebRequestExecutor.RequestHeaders.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
                };
            }
        }

        /// <summary>
        /// Builds a WebProperty for web and, through recursion, for each child web whose Webs
        /// collection was loaded, storing each Web in _webs. Roles are not set here; callers add
        /// them with setPermissionFromRoleAssignments, which relies on the role assignments ensured
        /// below.
        /// </summary>
        private WebProperty setWebPropFromSPWeb(Web web, bool withGroups)
        {
            WebProperty ret;


            // Reading Count probes whether role assignments were loaded. If not, the catch loads
            // them with title, URL and inheritance flag in a separate round trip. Child webs from
            // getWebProp's Root load take this path, so each costs one extra request.
            try
            {
                int bkupLength = web.RoleAssignments.Count;
            }
            catch (CollectionNotInitializedException)
            {
                ctx.Load(web
                    , w => w.Title
                    , w => w.ServerRelativeUrl
                    , w => w.HasUniqueRoleAssignments
                    , w => w.RoleAssignments.Include(
                        rol => rol.Member.LoginName,
                        rol => rol.Member.PrincipalType,
                        rol => rol.Member.Title,
                        rol => rol.RoleDefinitionBindings.Include(
                            rdf => rdf.Name,
                            rdf => rdf.RoleTypeKind,
                            rdf => rdf.BasePermissions
                        )
                    )
                );
                Program.DebugLog("Function setWebPropFromSPWeb 'ExecuteQuery' start.");
                ctx.ExecuteQuery();
                try { Program.DebugLog("Function setWebPropFromSPWeb 'ExecuteQuery' end.\t" + web.ServerRelativeUrl); }
                catch { }
            }


            ret = new WebProperty()
            {
                Title = web.Title,
                FullUrl = ServerRootUrl + web.ServerRelativeUrl,
                ServerRelativeUrl = web.ServerRelativeUrl,
                HasUniqueRoleAssignments = web.HasUniqueRoleAssignments
            };
            Program.DebugLog("Function setWebPropFromSPWeb 'new WebProperty(1)' end.\t" + web.ServerRelativeUrl + "\t");

            // Group data costs two round trips per web: one for the groups and one for the members
            // of every group the caller may view.
            if (withGroups == true)
            {
                try
                {
                    ctx.Load(web, w => w.SiteGroups.Include(
                        grp => grp.Id
                        , grp => grp.Title, grp => grp.Description, grp => grp.LoginName, grp => grp.PrincipalType, grp => grp.CanCurrentUserViewMembership

                    )
                );
                    Program.DebugLog("Function setWebPropFromSPWeb 'ExecuteQuery' for site groups start.");
                    ctx.ExecuteQuery();

                    Program.DebugLog("Function setWebPropFromSPWeb 'ExecuteQuery' for site groups end.");

                    // Users are only queued here; the single ExecuteQuery below fetches all
                    // groups' members at once.
                    foreach (Group grp in web.SiteGroups)
                    {
                        try
                        {
                            if (grp.CanCurrentUserViewMembership == true)
                            {
                                ctx.Load(grp, g => g.Users.Include(
                                                    usr => usr.Title, usr => usr.LoginName, usr => usr.PrincipalType, usr => usr.Email
                                               )
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.DebugLog(string.Format("Error at Getting Group members. Web:{0}, Gruup:{1}, Error:{2}", web.Title, grp.Title, ex.Message));
                        }
                    }

                    Program.DebugLog("Function setWebPropFromSPWeb 'ExecuteQuery' for group members start.");
                    ctx.ExecuteQuery();
                    Program.DebugLog("Function setWebPropFromSPWeb 'ExecuteQuery' for group members end.");
                }
                catch (Exception ex)
                {
                    // Any failure while loading groups or members aborts this web with a wrapped
                    // exception, unlike per-group copy errors below, which are only logged.
                    throw new Exception("Error at Getting SiteGroups.", ex);
                }

                // A group that fails while being copied is logged and left out of ret.Groups.
                foreach (Group grp in web.SiteGroups)
                {
                    try
                    {
                        GroupProperty groupProp = new GroupProperty()
                        {
                            GroupName = grp.Title,
                            Description = grp.Description,
                            ID = grp.Id,
                            CanViewMembership = grp.CanCurrentUserViewMembership,
                            UsedBy = "Web : " + web.Title + " = " + web.ServerRelativeUrl + ", "
                        };

                        if (grp.CanCurrentUserViewMembership == true)
                        {
                            foreach (User grpUser in grp.Users)
                            {
                                groupProp.Members.Add(new GroupMemberProperty()
                                {
                                    Name = grpUser.Title,
                                    Address = grpUser.Email,
                                    AccountName = grpUser.LoginName,
                                    TypeName = grpUser.PrincipalType.ToString()
                                });
                            }

                        }
                        ret.Groups.Add(groupProp);
                    }
                    catch (Exception ex)
                    {
                        Program.DebugLog(string.Format("Error at Adding Group members. Web:{0}, Gruup:{1}, Error:{2}", web.Title, grp.Title, ex.Message));
                    }
                }

            }

            // Keeps _webs pointing at this object, which now has role assignments loaded.
            if (_webs.ContainsKey(web.ServerRelativeUrl) == false)
            {
                _webs.Add(web.ServerRelativeUrl, web);
                Program.DebugLog("Function setWebPropFromSPWeb '_webs.Add(3)' end.\t" + web.ServerRelativeUrl + "\t");
            }
            else
            {
                _webs[web.ServerRelativeUrl] = web;
                Program.DebugLog("Function setWebPropFromSPWeb '_webs.Set(3)' end.\t" + web.ServerRelativeUrl + "\t");
            }

            // Recursion follows only Webs collections that were loaded; at the deepest loaded
            // level, enumeration throws CollectionNotInitializedException and that branch ends. A
            // child already in ret.subWebs under the same case-insensitive URL is replaced.
            try
            {
                foreach (Web subWeb in web.Webs)
                {
                    WebProperty webProp = setWebPropFromSPWeb(subWeb, withGroups);

                    if (ret.subWebs.Any(n => n.ServerRelativeUrl.ToLower() == subWeb.ServerRelativeUrl.ToLower()))
                    {
                        WebProperty existsItem = ret.subWebs.Single(n => n.ServerRelativeUrl.ToLower() == subWeb.ServerRelativeUrl.ToLower());
                        ret.subWebs.Remove(existsItem);
                    }

                    ret.subWebs.Add(webProp);
                    Program.DebugLog("Function setWebPropFromSPWeb 'webProps.subWebs.Add' end.\t" + subWeb.ServerRelativeUrl + "\t");

                }
            }
            catch (CollectionNotInitializedException)
            {
            }


            return ret;
        }
        /// <summary>
        /// Turns an object's role assignments into Role entries, or returns null when the object
        /// inherits its permissions. HasUniqueRoleAssignments and RoleAssignments, with member and
        /// binding fields, must already be loaded; the callers here load them first.
        /// </summary>
        private static List<Role> setPermissionFromRoleAssignments(SecurableObject secObj, string UsedBy)
        {
            List<Role> ret = null;

            // Inherited permissions yield null, while unique permissions with no assignments yield
            // an empty list.
            if (secObj.HasUniqueRoleAssignments == true)
            {
                ret = new List<Role>();
                foreach (RoleAssignment role in secObj.RoleAssignments)
                {
                    Role r = new Role()
                    {
                        Name = role.Member.Title,
                        ObjType = role.Member.PrincipalType.ToString(),
                        ACLs = new string[role.RoleDefinitionBindings.Count],
                        Account = role.Member.LoginName,
                        UsedBy = UsedBy
                    };

                    // ACLs holds the names of the permission levels bound to the member, in
                    // binding order; a member with Read and Contribute gives [Read, Contribute].
                    for (int i = 0; i < role.RoleDefinitionBindings.Count; i++)
                    {
                        r.ACLs[i] = role.RoleDefinitionBindings[i].Name;
                    }

                    ret.Add(r);
                }
            }

            return ret;
        }
        /// <summary>
        /// Returns the site groups of an already cached web whose titles are keys of
        /// SPGroupNamesForListCheck, with members where the current user may view them. The member
        /// load for all matched groups shares one round trip.
        /// </summary>
        internal List<GroupProperty> GetGroupsWithMember(WebProperty web)
        {
            List<GroupProperty> ret = new List<GroupProperty>();

            try
            {
                ctx.Load(_webs[web.ServerRelativeUrl]
                  , w => w.SiteGroups.Include(
                      grp => grp.Id
                      , grp => grp.Title
                      , grp => grp.Description
                      , grp => grp.LoginName
                      , grp => grp.PrincipalType
                      , grp => grp.CanCurrentUserViewMembership
                  )
              );
                ctx.ExecuteQuery();
            }
            catch (Exception ex)
            {
                // A failed group load is logged without rethrowing, and the loop below then reads
                // whatever SiteGroups the cached Web already holds.
                Program.DebugLog(string.Format("Error at GetGroupsWithMember - Getting Groups. Web:{0}, Error:{1}", web.Title, ex.Message));
            }

            foreach (Group grp in _webs[web.ServerRelativeUrl].SiteGroups)
            {
                try
                {
                    // Members are requested only for listed names the user can view; other groups
                    // add nothing to the batch.
                    if (SPGroupNamesForListCheck.ContainsKey(grp.Title) == true && grp.CanCurrentUserViewMembership == true)
                    {
                        ctx.Load(grp, g => g.Users.Include(
                                            usr => usr.Title, usr => usr.LoginName, usr => usr.PrincipalType, usr => usr.Email
                                       )
                        );
                    }
                }
                catch (Exception ex)
                {
                    Program.DebugLog(string.Format("Error at GetGroupsWithMember - Getting Group members. Web:{0}, Gruup:{1}, Error:{2}", web.Title, grp.Title, ex.Message));
                }
            }

            ctx.ExecuteQuery();
            foreach (Group grp in _webs[web.ServerRelativeUrl].SiteGroups)
            {
                try
                {
                    // UsedBy comes from the dictionary value for the group title. Listed groups
                    // the user cannot view are still returned, with an empty Members list.
                    if (SPGroupNamesForListCheck.ContainsKey(grp.Title) == true)
                    {
                        GroupProperty groupProp = new GroupProperty()
                        {
                            GroupName = grp.Title,
                            Description = grp.Description,
                            ID = grp.Id,
                            CanViewMembership = grp.CanCurrentUserViewMembership,
                            UsedBy = SPGroupNamesForListCheck[grp.Title]
                        };

                        if (grp.CanCurrentUserViewMembership == true)
                        {
                            foreach (User grpUser in grp.Users)
                            {
                                groupProp.Members.Add(new GroupMemberProperty()
                                {
                                    Name = grpUser.Title,
                                    Address = grpUser.Email,
                                    AccountName = grpUser.LoginName,
                                    TypeName = grpUser.PrincipalType.ToString()
                                });
                            }

                        }
                        ret.Add(groupProp);
                    }
                }
                catch (Exception ex)
                {
                    Program.DebugLog(string.Format("Error at GetGroupsWithMember - Set Group members. Web:{0}, Gruup:{1}, Error:{2}", web.Title, grp.Title, ex.Message));
                }
            }
            return ret;
        }
        #endregion Private Method

        #region Prop Classes

        /// <summary>
        /// One SharePoint group in the report. UsedBy names where the group was found, and Members
        /// stays empty when membership can't be viewed.
        /// </summary>
        public class GroupProperty
        {
            public int ID;
            public string GroupName;
            public string Description;
            public bool CanViewMembership;
            public string UsedBy;
            public List<GroupMemberProperty> Members = new List<GroupMemberProperty>();
        }

        /// <summary>
        /// A group member; Address holds the user's email and TypeName the principal type as text.
        /// </summary>
        public class GroupMemberProperty
        {
            public string Name;
            public string Address;
            public string AccountName;
            public string TypeName;
        }

        /// <summary>
        /// Report node for a web. Roles is null when the web inherits permissions or when roles
        /// were not filled for this node, and subWebs holds at most one entry per case-insensitive
        /// URL.
        /// </summary>
        public class WebProperty
        {
            public string Title;
            public string FullUrl;
            public string ServerRelativeUrl;
            public bool HasUniqueRoleAssignments;
            public List<Role> Roles;
            public List<WebProperty> subWebs = new List<WebProperty>();
            public List<GroupProperty> Groups = new List<GroupProperty>();
        }

        /// <summary>
        /// List summary from getListsInWeb; BaseType is the enum name as text, and IsLibrary marks
        /// document libraries.
        /// </summary>
        public class ListProperty
        {
            public string Title;
            public string FullUrl;
            public string ServerRelativeUrl;
            public bool HasUniqueRoleAssignments;
            public int ItemCount;
            public bool IsLibrary;
            public int BaseTemplate;
            public string BaseType;
            public bool Hidden;
            public bool IsApplicationList;
            public bool IsCatalog;
            public bool IsSiteAssetsLibrary;
        }

        /// <summary>
        /// One role assignment; UsedBy carries the label built by the caller, such as List : title
        /// - url, and ACLs holds the permission level names.
        /// </summary>
        public class Role
        {
            public string Name;
            public string ObjType;
            public string Account;
            public string[] ACLs;
            public string UsedBy;
        }

        /// <summary>
        /// One item or folder from getItemPermsInList; Roles is null when the item inherits.
        /// </summary>
        public class ItemPermission
        {
            public string ServerRelativeUrl;
            public string TitleOrFileName;
            public bool IsFolder;
            public List<Role> Roles;

            /// <summary>
            /// Stays -1 unless filled from a list item.
            /// </summary>
            public int ID = -1;
        }

        /// <summary>
        /// List-level result of getListPerms, which getItemPermsInList reads back for the cache
        /// key, the library flag and the form map.
        /// </summary>
        public class ListPermissions
        {
            public string ServerRelativeUrl;
            public string Title;
            public Guid Id;
            public string SiteTitle;
            public List<Role> Roles;
            public bool IsLibrary;
            public int BaseTemplate;
            public string BaseType;
            public bool Hidden;
            public bool IsApplicationList;
            public bool IsCatalog;
            public bool IsSiteAssetsLibrary;

            // for item urt
            public Dictionary<string, string> DispFormUrlByContentType = new Dictionary<string, string>();
        }


        #endregion
    }
}
