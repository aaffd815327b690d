/*
 * Stand-in for the EWS managed API that works on the tenant data file (STANDIN_TENANT): each call
 * checks the Admin sign-in, acts on the impersonated mailbox and traces its request and response.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2016
    }

    public enum ConnectingIdType
    {
        SmtpAddress
    }

    [Flags]
    public enum TraceFlags
    {
        None = 0,
        EwsRequest = 1,
        EwsResponse = 2
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public class WebCredentials
    {
        internal readonly string UserName;
        internal readonly string Password;

        public WebCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }

    public class ImpersonatedUserId
    {
        internal readonly string Id;

        /// <summary>
        /// idType is ignored and the id is always matched as an address, whereas the EWS managed
        /// API keeps it as IdType, choosing between SMTP address, principal name and SID.
        /// </summary>
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }
    }

    // The sign-in was refused: only the tenant's Admin is accepted.
    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message)
        {
        }
    }

    // The call named a mailbox, group or saved search folder that the tenant does not hold.
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message)
        {
        }
    }

    public class ExchangeService
    {
        private string _path;
        private JObject _tenant;
        private DateTime _loadedAt;

        /// <summary>
        /// The requested version is dropped, whereas the EWS managed API keeps it as
        /// RequestedServerVersion and sends it with every request; here every version reads the
        /// same tenant data file.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public WebCredentials Credentials { get; set; }

        /// <summary>
        /// Url is only written into the request trace and no call goes to it, unlike the EWS
        /// managed API, which sends each request to this endpoint.
        /// </summary>
        public Uri Url { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public bool TraceEnabled { get; set; }

        public ITraceListener TraceListener { get; set; }

        public TraceFlags TraceFlags { get; set; }

        // A blank address is refused before any request, as a group without an address can't be named.
        public ExpandGroupResults ExpandGroup(string address)
        {
            if (string.IsNullOrEmpty(address))
                throw new ArgumentException("The group address is null or empty.", "address");
            Begin("ExpandGroup", false, new XElement("Group", address));
            var group = Find("Groups", address, "EmailAddress");
            if (group == null)
                throw new ServiceResponseException("The tenant has no group with the address '" + address + "'.");

            var members = new Collection<EmailAddress>();
            foreach (var member in List(group, "Members").Select(m => (string)m))
            {
                var user = Find("Users", member, "UserPrincipalName", "SignInName");
                var contact = Find("Contacts", member, "WindowsEmailAddress");
                var inner = Find("Groups", member, "EmailAddress");
                var type = user != null ? MailboxType.Mailbox : contact != null ? MailboxType.Contact : inner != null ? MailboxType.PublicGroup : MailboxType.OneOff;
                var name = (string)(user ?? contact ?? inner ?? new JObject())["DisplayName"] ?? member;
                members.Add(new EmailAddress { Address = member, Name = name, MailboxType = type });
            }
            End("ExpandGroup", members.Select(m => new XElement("Member", Attr("Address", m.Address), Attr("Name", m.Name), Attr("MailboxType", m.MailboxType))));
            return new ExpandGroupResults { Members = members };
        }

        // Any id binds: a well-known folder, or a plain folder named by the id.
        public IList<GetFolderResponse> BindToFolders(IEnumerable<FolderId> folderIds, PropertySet propertySet)
        {
            var folders = folderIds.Select(i => new Folder(this) { Id = i, DisplayName = i.Name }).ToList();
            Begin("BindToFolders", true, folders.Select(f => new XElement("FolderId", f.Id)), PropertySet.Describe(propertySet));
            End("BindToFolders", folders.Select(f => f.Describe()));
            return folders.Select(f => new GetFolderResponse { Folder = f }).ToList();
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            var user = Begin("FindItems", true, new XElement("ParentFolder", parentFolderId), view.Describe(), Restriction(searchFilter));
            var items = ItemsIn(user, parentFolderId, view.Traversal == ItemTraversal.Associated);
            return Found("FindItems", items.Where(i => searchFilter == null || searchFilter.Matches(i)).ToList(), view);
        }

        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            var list = items.ToList();
            Begin("LoadPropertiesForItems", true, new XElement("Items", new XAttribute("Count", list.Count)), PropertySet.Describe(propertySet));
            list.ForEach(i => i.LoadProperties(propertySet));
            End("LoadPropertiesForItems", list.Select(i => i.Describe()));
        }

        // Only SearchFolders has subfolders here: the mailbox's saved search folders.
        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, SearchFilter searchFilter, FolderView view)
        {
            var user = Begin("FindFolders", true, new XElement("ParentFolder", parentFolderName), view.Describe(), Restriction(searchFilter));
            var folders = SearchFolders(user).Where(f => parentFolderName == WellKnownFolderName.SearchFolders)
                .Select(f => (Folder)new SearchFolder(this) { Id = new FolderId((string)f["Id"]), DisplayName = (string)f["DisplayName"] });

            bool more;
            var page = view.Page(folders.Where(f => searchFilter == null || searchFilter.Matches(f)).ToList(), out more);
            End("FindFolders", new XElement("Folders", new XAttribute("MoreAvailable", more), page.Select(f => f.Describe())));
            return new FindFoldersResults(page);
        }

        // Traces the request, then checks the sign-in and, for a call that acts on a mailbox, finds its user.
        internal JToken Begin(string operation, bool actsOnMailbox, params object[] request)
        {
            Trace(TraceFlags.EwsRequest, "Request", operation, new object[] { Attr("Url", Url), request });
            if (_tenant == null)
            {
                _path = Path.GetFullPath(Environment.GetEnvironmentVariable("STANDIN_TENANT") ?? throw new InvalidOperationException("STANDIN_TENANT is not set."));
                _tenant = JObject.Parse(File.ReadAllText(_path));
                _loadedAt = DateTime.Now;
            }

            var admin = _tenant["Admin"] ?? new JObject();
            // The credentials are compared with the file's Admin entry, the user name ignoring
            // case and the password exactly, instead of being sent for the server to check. In
            // both cases a refused sign-in surfaces as ServiceRequestException.
            if (Credentials == null || Credentials.Password != (string)admin["Password"]
                || !string.Equals(Credentials.UserName, (string)admin["UserName"], StringComparison.OrdinalIgnoreCase))
                throw new ServiceRequestException("The tenant refused the sign-in of '" + (Credentials == null ? "" : Credentials.UserName) + "'.");

            var user = actsOnMailbox ? Find("Users", MailboxAddress, "UserPrincipalName", "SignInName") : null;
            if (actsOnMailbox && user == null)
                throw new ServiceResponseException("The tenant has no mailbox for '" + MailboxAddress + "'.");
            return user;
        }

        internal void End(string operation, params object[] response)
        {
            Trace(TraceFlags.EwsResponse, "Response", operation, response);
        }

        internal FindItemsResults<Item> Found(string operation, List<Item> matches, ItemView view)
        {
            bool more;
            var page = view.Page(matches, out more);
            End(operation, new XElement("Items", new XAttribute("TotalCount", matches.Count), new XAttribute("MoreAvailable", more), page.Select(i => i.Describe())));
            return new FindItemsResults<Item>(page, more);
        }

        // The root folder's associated items are the user's Greetings; the VoiceMail folder's items are its VoiceMail.
        internal List<Item> ItemsIn(JToken user, FolderId folder, bool associated)
        {
            var wanted = associated ? WellKnownFolderName.Root : WellKnownFolderName.VoiceMail;
            return List(user, associated ? "Greetings" : "VoiceMail").Where(e => folder.Name == wanted.ToString()).Select(e =>
            {
                var itemClass = (string)e["ItemClass"] ?? "";
                var item = itemClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) ? new EmailMessage(this) : new Item(this);
                item.ItemClass = itemClass;
                item.Subject = (string)e["Subject"];
                // DateTimeCreated is not stored but set AgeDays back from the moment the file was
                // first read: an item with AgeDays 3, read at noon, shows as created at noon three
                // days earlier. The EWS managed API returns the time the server recorded.
                item.DateTimeCreated = _loadedAt.AddDays(-((double?)e["AgeDays"] ?? 0));
                item.IsAssociated = associated;
                item.FilePath = e["File"] == null ? null : Path.Combine(Path.GetDirectoryName(_path), (string)e["File"]);
                if (item is EmailMessage)
                    ((EmailMessage)item).InternetMessageId = (string)e["InternetMessageId"];
                return item;
            }).ToList();
        }

        // Saved search folders live in "<tenant file>.searchfolders.json", keyed by UserPrincipalName in lower case.
        internal IEnumerable<JToken> SearchFolders(JToken user)
        {
            return List(ReadStore(), Key(user));
        }

        internal void AddSearchFolder(JToken user, FolderId id, string displayName)
        {
            var store = ReadStore();
            var list = store[Key(user)] as JArray ?? new JArray();
            list.Add(new JObject { { "DisplayName", displayName }, { "Id", id.Name } });
            store[Key(user)] = list;
            File.WriteAllText(_path + ".searchfolders.json", store.ToString());
        }

        private static string Key(JToken user)
        {
            return ((string)user["UserPrincipalName"]).ToLowerInvariant();
        }

        internal static XAttribute Attr(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        internal static XElement Restriction(SearchFilter searchFilter)
        {
            return searchFilter == null ? null : new XElement("Restriction", searchFilter.ToXml());
        }

        private string MailboxAddress
        {
            get { return ImpersonatedUserId != null ? ImpersonatedUserId.Id : Credentials == null ? null : Credentials.UserName; }
        }

        private static IEnumerable<JToken> List(JToken parent, string name)
        {
            return parent[name] as JArray ?? Enumerable.Empty<JToken>();
        }

        private JToken Find(string list, string address, params string[] fields)
        {
            return List(_tenant, list).FirstOrDefault(e => fields.Any(f => string.Equals((string)e[f], address, StringComparison.OrdinalIgnoreCase)));
        }

        private JObject ReadStore()
        {
            var file = _path + ".searchfolders.json";
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        private void Trace(TraceFlags flag, string element, string operation, object[] content)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & flag) != 0)
                TraceListener.Trace(flag.ToString(), new XElement(element, new XAttribute("Operation", operation), Attr("Mailbox", MailboxAddress), content).ToString());
        }
    }
}
