using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>
    /// An item (a security, an index, a currency) known by its symbol.
    /// </summary>
    public class Item
    {
        public Item(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }

    /// <summary>
    /// The kind of an item.
    /// </summary>
    public enum ItemType
    {
        None,
        SecurityIndex,
        SecurityOption,
        RestrictedSecurity
    }

    /// <summary>
    /// Information about an item that the server holds.
    /// </summary>
    public class ItemInfo : Item
    {
        /// <summary>
        /// The item that stands for no item.
        /// </summary>
        public static readonly ItemInfo Empty = new ItemInfo(string.Empty);

        public ItemInfo(string symbol) : base(symbol) {}

        public string Name { get; set; }
        public ItemType ItemType { get; set; }
    }

    /// <summary>
    /// A list of items.
    /// </summary>
    public class ItemInfoList : List<ItemInfo>
    {
    }
}
