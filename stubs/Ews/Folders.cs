/*
 * Stand-in for the EWS managed API that works on the tenant data file: folders. A search folder
 * keeps its parameters in memory and evaluates its filter over its root folders on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using static Microsoft.Exchange.WebServices.Data.ExchangeService;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName
    {
        Root,
        SearchFolders,
        VoiceMail
    }

    public enum SearchFolderTraversal
    {
        Shallow
    }

    // A well-known folder's name, or a saved search folder's generated id.
    public class FolderId
    {
        internal readonly string Name;

        internal FolderId(string name)
        {
            Name = name;
        }

        public static implicit operator FolderId(WellKnownFolderName folderName)
        {
            return new FolderId(folderName.ToString());
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Folder : IPropertyBag
    {
        internal readonly ExchangeService Service;

        internal Folder(ExchangeService service)
        {
            Service = service;
        }

        public FolderId Id { get; internal set; }

        public string DisplayName { get; set; }

        public int TotalCount { get; private set; }

        public void Load()
        {
            TotalCount = Contents(Service.Begin("Folder.Load", true, Describe())).Count;
            Service.End("Folder.Load", Describe(new XAttribute("TotalCount", TotalCount)));
        }

        internal virtual List<Item> Contents(JToken user)
        {
            return Service.ItemsIn(user, Id, false);
        }

        internal XElement Describe(params object[] content)
        {
            return new XElement(GetType().Name, Attr("Id", Id), Attr("DisplayName", DisplayName), content);
        }

        /// <summary>
        /// Only DisplayName is visible to search filters here; any other property reads as null and
        /// never matches, whereas EWS evaluates restrictions on the server over the folder's real
        /// properties.
        /// </summary>
        object IPropertyBag.GetValue(PropertyDefinitionBase property)
        {
            return property == FolderSchema.DisplayName ? DisplayName : null;
        }
    }

    public class SearchFolder : Folder
    {
        public SearchFolder(ExchangeService service) : base(service)
        {
        }

        public SearchFolderParameters SearchParameters { get; } = new SearchFolderParameters();

        public void Save(WellKnownFolderName parentFolderName)
        {
            var user = Service.Begin("SearchFolder.Save", true, new XElement("ParentFolder", parentFolderName), Describe(Parameters()));
            Id = new FolderId(Guid.NewGuid().ToString("N"));
            Service.AddSearchFolder(user, Id, DisplayName);
            Service.End("SearchFolder.Save", Describe());
        }

        /// <summary>
        /// Update only re-checks that the mailbox holds this folder and stores nothing, so changed
        /// SearchParameters live only in this object; in the EWS managed API, Update writes the
        /// changed folder back to the server.
        /// </summary>
        public void Update()
        {
            Contents(Service.Begin("SearchFolder.Update", true, Describe(Parameters())));
            Service.End("SearchFolder.Update", Describe());
        }

        public FindItemsResults<Item> FindItems(ItemView view)
        {
            var user = Service.Begin("SearchFolder.FindItems", true, Describe(), view.Describe());
            return Service.Found("SearchFolder.FindItems", Contents(user), view);
        }

        // The items of the distinct root folders that pass the filter, once the mailbox is known to hold this folder.
        internal override List<Item> Contents(JToken user)
        {
            if (Id == null || !Service.SearchFolders(user).Any(f => (string)f["Id"] == Id.Name))
                throw new ServiceResponseException("The mailbox has no saved search folder '" + Id + "'.");
            var filter = SearchParameters.SearchFilter;
            return SearchParameters.RootFolderIds.GroupBy(f => f.Name).SelectMany(g => Service.ItemsIn(user, g.First(), false))
                .Where(i => filter == null || filter.Matches(i)).ToList();
        }

        private XElement Parameters()
        {
            return new XElement("SearchParameters", new XAttribute("Traversal", SearchParameters.Traversal),
                SearchParameters.RootFolderIds.Select(f => new XElement("RootFolderId", f)), Restriction(SearchParameters.SearchFilter));
        }
    }

    public class SearchFolderParameters
    {
        internal SearchFolderParameters()
        {
        }

        public Collection<FolderId> RootFolderIds { get; } = new Collection<FolderId>();

        public SearchFolderTraversal Traversal { get; set; }

        public SearchFilter SearchFilter { get; set; }
    }

    public class GetFolderResponse
    {
        public Folder Folder { get; internal set; }
    }

    public class FindFoldersResults : ReadOnlyCollection<Folder>
    {
        internal FindFoldersResults(IList<Folder> folders) : base(folders)
        {
        }
    }
}
