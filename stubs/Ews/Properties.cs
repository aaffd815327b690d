/*
 * Stand-in for the EWS managed API that works on the tenant data file: property definitions, sets
 * and search filters, really evaluated (a missing value never matches; strings ignore case).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using static Microsoft.Exchange.WebServices.Data.ExchangeService;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    public enum MapiPropertyType
    {
        Binary
    }

    public enum ContainmentMode
    {
        Substring
    }

    public enum ComparisonMode
    {
        Exact,
        IgnoreCase
    }

    public enum LogicalOperator
    {
        And,
        Or
    }

    internal interface IPropertyBag
    {
        object GetValue(PropertyDefinitionBase property);
    }

    public abstract class PropertyDefinitionBase
    {
        internal string Name;
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType type)
        {
            Name = "0x" + tag.ToString("X4") + ":" + type;
        }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
        public static readonly PropertyDefinition DateTimeCreated = new PropertyDefinition("DateTimeCreated");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
    }

    public class PropertySet : Collection<PropertyDefinitionBase>
    {
        private readonly BasePropertySet _baseSet;

        /// <summary>
        /// basePropertySet is only written to the trace and does not change what loads. In the EWS
        /// managed API, IdOnly limits a load to the id, and FirstClassProperties adds the
        /// first-class properties.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) : base(additionalProperties.ToList())
        {
            _baseSet = basePropertySet;
        }

        public static PropertySet FirstClassProperties
        {
            get { return new PropertySet(BasePropertySet.FirstClassProperties); }
        }

        internal static XElement Describe(PropertySet set)
        {
            return set == null ? null : new XElement("PropertySet", new XAttribute("Base", set._baseSet), set.Select(p => new XElement("Property", p.Name)));
        }
    }

    public abstract class SearchFilter
    {
        private readonly PropertyDefinitionBase _property;
        private readonly object _value;
        private readonly Func<object, bool> _test;

        private SearchFilter(PropertyDefinitionBase property, object value, Func<object, bool> test)
        {
            _property = property;
            _value = value;
            _test = test;
        }

        /// <summary>
        /// Filters run here in memory against the object's own values, whereas the EWS managed API
        /// sends them to the server as a restriction and gets back only the matching items.
        /// </summary>
        internal virtual bool Matches(IPropertyBag target)
        {
            var actual = target.GetValue(_property);
            return actual != null && _value != null && _test(actual);
        }

        internal virtual XElement ToXml()
        {
            return new XElement(GetType().Name, Attr("Property", _property.Name), Attr("Value", _value));
        }

        private static int Compare(object actual, object value)
        {
            if (actual is string)
                return string.Compare((string)actual, Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            return ((IComparable)actual).CompareTo(Convert.ChangeType(value, actual.GetType(), CultureInfo.InvariantCulture));
        }

        public class ContainsSubstring : SearchFilter
        {
            /// <summary>
            /// containmentMode is ignored and every value is matched as a substring, whereas the
            /// EWS managed API also offers full-string, prefix and word-prefix containment.
            /// </summary>
            public ContainsSubstring(PropertyDefinitionBase propertyDefinition, string value, ContainmentMode containmentMode, ComparisonMode comparisonMode)
                : base(propertyDefinition, value, a => a is string && ((string)a).IndexOf(value, comparisonMode == ComparisonMode.IgnoreCase
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0)
            {
            }
        }

        public class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value, a => Compare(a, value) == 0)
            {
            }
        }

        public class IsGreaterThanOrEqualTo : SearchFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value, a => Compare(a, value) >= 0)
            {
            }
        }

        public class IsLessThanOrEqualTo : SearchFilter
        {
            public IsLessThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value, a => Compare(a, value) <= 0)
            {
            }
        }

        public class SearchFilterCollection : SearchFilter
        {
            private readonly List<SearchFilter> _filters = new List<SearchFilter>();
            private readonly LogicalOperator _operator;

            public SearchFilterCollection(LogicalOperator logicalOperator) : base(null, null, null)
            {
                _operator = logicalOperator;
            }

            public void Add(SearchFilter searchFilter)
            {
                _filters.Add(searchFilter);
            }

            internal override bool Matches(IPropertyBag target)
            {
                return _operator == LogicalOperator.And ? _filters.All(f => f.Matches(target)) : _filters.Any(f => f.Matches(target));
            }

            internal override XElement ToXml()
            {
                return new XElement(_operator.ToString(), _filters.Select(f => f.ToXml()));
            }
        }
    }
}
