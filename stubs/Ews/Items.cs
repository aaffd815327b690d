/*
 * Stand-in for the EWS managed API that works on the tenant data file: items, views and results.
 * A greeting's audio loads as extended property 0x7C09, a voicemail's MIME as MimeContent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using static Microsoft.Exchange.WebServices.Data.ExchangeService;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ItemTraversal
    {
        Shallow,
        Associated
    }

    public enum MailboxType
    {
        Mailbox,
        PublicGroup,
        Contact,
        OneOff
    }

    public class Item : IPropertyBag
    {
        internal readonly ExchangeService Service;
        /// <summary>
        /// DateTimeCreated is an internal field seen only by filters, whereas the EWS managed API
        /// exposes it as a public property of Item.
        /// </summary>
        internal DateTime DateTimeCreated;
        internal bool IsAssociated;
        internal string FilePath;

        internal Item(ExchangeService service)
        {
            Service = service;
            ExtendedProperties = new ExtendedPropertyCollection();
        }

        public string ItemClass { get; internal set; }

        public string Subject { get; internal set; }

        /// <summary>
        /// MimeContent stays null until a load names it, whereas the EWS managed API throws
        /// ServiceObjectPropertyException when a property that was not loaded is read.
        /// </summary>
        public MimeContent MimeContent { get; private set; }

        public ExtendedPropertyCollection ExtendedProperties { get; private set; }

        public void Load(PropertySet propertySet)
        {
            Service.Begin("Item.Load", true, Describe(), PropertySet.Describe(propertySet));
            LoadProperties(propertySet);
            Service.End("Item.Load", Describe());
        }

        /// <summary>
        /// Any other property in the set is left unloaded, unlike the EWS managed API, which
        /// fetches every property the set names.
        /// </summary>
        internal void LoadProperties(PropertySet propertySet)
        {
            if (FilePath != null && !IsAssociated && propertySet.Contains(ItemSchema.MimeContent))
                MimeContent = new MimeContent { Content = File.ReadAllBytes(FilePath) };
            if (FilePath != null && IsAssociated && propertySet.Any(p => p.Name == "0x7C09:Binary"))
                ExtendedProperties.Set(File.ReadAllBytes(FilePath));
        }

        internal XElement Describe()
        {
            var bytes = MimeContent != null ? MimeContent.Content : ExtendedProperties.Select(p => (byte[])p.Value).FirstOrDefault();
            return new XElement("Item", Attr("ItemClass", ItemClass), Attr("Subject", Subject), Attr("LoadedBytes", bytes == null ? (int?)null : bytes.Length));
        }

        object IPropertyBag.GetValue(PropertyDefinitionBase property)
        {
            return property == ItemSchema.ItemClass ? ItemClass : property == ItemSchema.DateTimeCreated ? (object)DateTimeCreated : null;
        }
    }

    public class EmailMessage : Item
    {
        internal EmailMessage(ExchangeService service) : base(service)
        {
        }

        public string InternetMessageId { get; internal set; }
    }

    public class MimeContent
    {
        public byte[] Content { get; internal set; }
    }

    public class ExtendedProperty
    {
        public object Value { get; internal set; }
    }

    public class ExtendedPropertyCollection : ReadOnlyCollection<ExtendedProperty>
    {
        internal ExtendedPropertyCollection() : base(new List<ExtendedProperty>())
        {
        }

        // The greeting audio is the only extended property, so a load replaces what was there.
        internal void Set(byte[] value)
        {
            Items.Clear();
            Items.Add(new ExtendedProperty { Value = value });
        }
    }

    public class FindItemsResults<TItem> : ReadOnlyCollection<TItem> where TItem : Item
    {
        internal FindItemsResults(IList<TItem> items, bool moreAvailable) : base(items)
        {
            MoreAvailable = moreAvailable;
        }

        public new IList<TItem> Items
        {
            get { return base.Items; }
        }

        public bool MoreAvailable { get; private set; }
    }

    public abstract class PagedView
    {
        internal PagedView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }

        public int Offset { get; set; }

        public PropertySet PropertySet { get; set; }

        internal List<T> Page<T>(List<T> all, out bool moreAvailable)
        {
            var page = all.Skip(Offset).Take(PageSize).ToList();
            moreAvailable = Offset + page.Count < all.Count;
            return page;
        }

        internal XElement Describe()
        {
            var traversal = this is ItemView ? (object)((ItemView)this).Traversal : null;
            return new XElement("View", Attr("PageSize", PageSize), Attr("Offset", Offset), Attr("Traversal", traversal), PropertySet.Describe(PropertySet));
        }
    }

    public class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize)
        {
        }

        public ItemTraversal Traversal { get; set; }
    }

    public class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize)
        {
        }
    }

    public class EmailAddress
    {
        public string Name { get; internal set; }

        public string Address { get; internal set; }

        public MailboxType MailboxType { get; internal set; }
    }

    public class ExpandGroupResults
    {
        public Collection<EmailAddress> Members { get; internal set; }
    }
}
