// Stands in for the core server that loads FastCalcProvider, which can't be had here: it answers
// the provider's ICoreServer calls from an XML file of raw item values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Lanralin.Core;
using Lanralin.Core.DataAccess;

namespace Stubs
{
    /// <summary>
    /// A plain stand-in for the core server, loaded from a file of raw item values:
    /// &lt;CoreData&gt; holds &lt;Field Symbol Name Source/&gt; core fields and
    /// &lt;Item Symbol Name ItemType&gt; items, each child element of an item one raw field.
    /// </summary>
    public class StubCoreServer : ICoreServer
    {
        private Dictionary<string, ItemInfo> m_Items = new Dictionary<string, ItemInfo>();
        private Dictionary<string, Dictionary<string, object>> m_Values = new Dictionary<string, Dictionary<string, object>>();
        private FieldInfoList m_Fields = new FieldInfoList();
        private Dictionary<string, ILanralinDataProvider> m_Providers = new Dictionary<string, ILanralinDataProvider>();

        /// <summary>
        /// Loads the items and core fields of the document.
        /// </summary>
        public StubCoreServer(XmlDocument doc)
        {
            foreach (XmlElement el in doc.DocumentElement.SelectNodes("Field"))
            {
                m_Fields.Add(new FieldInfo(el.GetAttribute("Symbol"), el.GetAttribute("Name")) { Source = el.GetAttribute("Source") });
            }

            foreach (XmlElement el in doc.DocumentElement.SelectNodes("Item"))
            {
                string symbol = el.GetAttribute("Symbol");
                string itemType = el.GetAttribute("ItemType");
                m_Items[symbol] = new ItemInfo(symbol)
                {
                    Name = el.GetAttribute("Name"),
                    ItemType = itemType.Length == 0 ? ItemType.None : (ItemType)Enum.Parse(typeof(ItemType), itemType)
                };

                var values = new Dictionary<string, object>();
                foreach (XmlNode node in el.ChildNodes)
                {
                    var value = node as XmlElement;
                    if (value == null)
                        continue;
                    string typeName = value.GetAttribute("Type");
                    values[value.Name] = typeName.Length == 0
                        ? value.InnerText
                        : Convert.ChangeType(value.InnerText, Type.GetType(typeName, true), CultureInfo.InvariantCulture);
                }
                m_Values[symbol] = values;
            }
        }

        /// <summary>
        /// Registers a provider under its name; fields that the file lacks are asked of it.
        /// </summary>
        public void Register(ILanralinDataProvider provider)
        {
            m_Providers[provider.GetName()] = provider;
        }

        /// <summary>
        /// The item's raw value where the file holds one, else the first answer other than
        /// NotFound of the registered providers, else NotFound.
        /// </summary>
        public object GetData(string userId, string itemId, string fieldId, Context context, string attr)
        {
            Dictionary<string, object> values;
            object value;
            if (m_Values.TryGetValue(itemId, out values) && values.TryGetValue(fieldId, out value))
                return value;

            foreach (var provider in m_Providers.Values)
            {
                value = provider.GetData(userId, new Item(itemId), new Field(fieldId), context);
                if (value != CoreResult.NotFound)
                    return value;
            }
            return CoreResult.NotFound;
        }

        public object GetData(string userId, Item item, Field field, Context context)
        {
            return GetData(userId, item.Symbol, field.Symbol, context, null);
        }

        public ItemInfo GetItemInfo(string symbol)
        {
            ItemInfo info;
            return m_Items.TryGetValue(symbol, out info) ? info : null;
        }

        public FieldInfoList GetCoreFields()
        {
            return m_Fields;
        }
    }
}
