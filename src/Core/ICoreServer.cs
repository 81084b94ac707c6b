namespace Lanralin.Core
{
    /// <summary>
    /// The core server, as a provider sees it.
    /// </summary>
    public interface ICoreServer
    {
        /// <summary>
        /// Gets a field's value for an item.
        /// </summary>
        object GetData(string userId, string itemId, string fieldId, Context context, string attr);

        /// <summary>
        /// Gets a field's value for an item.
        /// </summary>
        object GetData(string userId, Item item, Field field, Context context);

        /// <summary>
        /// Gets information about an item, or null for an unknown symbol.
        /// </summary>
        ItemInfo GetItemInfo(string symbol);

        /// <summary>
        /// Gets the fields that the server itself holds.
        /// </summary>
        FieldInfoList GetCoreFields();
    }
}
