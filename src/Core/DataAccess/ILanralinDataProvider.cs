using System.Xml;

namespace Lanralin.Core.DataAccess
{
    /// <summary>
    /// A data provider that the core server loads and asks for fields and items.
    /// </summary>
    public interface ILanralinDataProvider
    {
        bool Initialize(ICoreServer server);
        string GetName();
        XmlElement GetStatus(string userId, XmlDocument doc);
        bool SupportParmLess { get; }
        object GetData(string userId, Item i, Field f, Context context = null);
        object GetFieldInfo(string userId, Field f);
        FieldInfoList GetAllFields(string userId);
        ItemInfo GetItemInfo(string userId, string symbol);
        ItemInfoList GetAllItems(string userId);
        string GetAttribute();
        void Close();
    }
}
