using System;
using System.Collections.Generic;
using System.Xml;

using Lanralin.Core.DataAccess;
using Lanralin.Core.Server;
using Lanralin.Core.FastCalc;

using Lanralin.Core;


namespace Lanralin.Core
{
    /// <summary>
    /// The FastCalcProvider is a data provider that declares calculated fields and calculates them
    /// with the fast calculators
    /// </summary>
    public class FastCalcProvider : ILanralinDataProvider, ICoreNotify
    {
        #region Event handlers

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="server">The Core Server.</param>
        /// <returns></returns>
        public bool Initialize(ICoreServer server)
        {
            // The server is kept in a static, so the last provider initialized sets it for every
            // instance.
            CoreServer = server;
            // Calculators are still created when field loading fails; the caller sees the failure
            // only through the returned flag.
            bool result = m_FieldsManager.Initialize();
            m_Calculators = new FastCalculators(server);

            return result;
        }

        /// <summary>
        /// Gets the name that the provider should be registered under.
        /// </summary>
        /// <returns></returns>
        public string GetName()
        {
            return "fastcalc";
        }

        /// <summary>
        /// Get provider status information
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public System.Xml.XmlElement GetStatus(string userId, System.Xml.XmlDocument doc)
        {
            return null;
        }

        /// <summary>
        /// Gets whether the provider support parameterless GetData
        /// </summary>
        public bool SupportParmLess
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// get a data object
        /// </summary>
        /// <param name="userId">the user requesting</param>
        /// <param name="i">the item</param>
        /// <param name="f">the field</param>
        /// <param name="context">customization parameters</param>
        /// <returns></returns>
        public object GetData(string userId, Item i, Field f, Context context = null)
        {

            if (i == null || f == null)
            {   // no item or no field specified
                return CoreResult.InvalidParameters;
            }


            // A leading underscore is stripped so "_X" resolves to the same entry as "X"; the new
            // Field carries only the symbol, so any other members of the incoming field are not
            // kept.
            if(f.Symbol != null && f.Symbol.StartsWith("_"))
            {
                f = new Field(f.Symbol.Remove(0,1));
            }

            // get field informatio from fields manager
            FieldsManager.FastField fInf = m_FieldsManager.GetFieldInfo(f.Symbol) as FieldsManager.FastField; 

            // Fields that are not fast fields are reported as not found even when the fields
            // manager knows them.
            if (fInf == null)
            {
                return CoreResult.NotFound;
            }
            
            // The symbol comes from the field info, not from the request, so the calculators
            // receive the name as the fields manager stores it.
            object result = m_Calculators.Calculate(userId, fInf.Symbol, i);
            
            // Only a boxed double is scaled; ints, strings and error results pass through
            // unchanged. For example, with a multiplier of 100 a result of 0.25 becomes 25.
            if(result is double)
            {
                // A multiplier of exactly 1.0 leaves the value untouched and skips the
                // multiplication.
                if(fInf.Multiplier != 1.0)
                {
                    result = fInf.Multiplier * (double)result;
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// get information about a field
        /// </summary>
        /// <param name="userId">the user</param>
        /// <param name="f">the field</param>
        /// <returns></returns>
        public object GetFieldInfo(string userId, Field f)
        {
            // Unlike GetData, the symbol is used as given, so an underscore-prefixed name is
            // looked up without being stripped, and a null field throws here instead of returning
            // InvalidParameters.
            FieldInfo fInfo = m_FieldsManager.GetFieldInfo(f.Symbol);
            if(fInfo == null)
            {
                return CoreResult.NotFound;
            }
            
            return fInfo;
        }

        /// <summary>
        /// get a list of the fields
        /// </summary>
        /// <param name="userId">the user</param>
        /// <returns>information about the fast calc fields</returns>
        public FieldInfoList GetAllFields(string userId)
        {
            return m_FieldsManager.GetFields();
        }

        /// <summary>
        /// get information about an item
        /// </summary>
        /// <param name="userId">the user</param>
        /// <param name="symbol">the symbol of the item</param>
        /// <returns>null - this provider does not support items...</returns>
        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        /// <summary>
        /// get a list of all items
        /// </summary>
        /// <param name="userId">the user</param>
        /// <returns>null - this provider does not support items..</returns>
        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }

        /// <summary>
        /// notifies that a user has logged
        /// </summary>
        /// <param name="user"></param>
        /// <param name="software"></param>
        /// <param name="version"></param>
        public void OnUserLogin(string user, string software, string version)
        {
        }

        /// <summary>
        /// notifies that a user has logged off
        /// </summary>
        /// <param name="user">the user</param>
        /// <param name="token">security token supplied at login</param>
        public void OnUserLogoff(string user, string token)
        {
        }

        /// <summary>
        /// do nothing
        /// </summary>
        /// <param name="msg">the message</param>
        public void OnNotification(string msg)
        {
        }

        /// <summary>
        /// the daily refresh: trade places are worked out afresh
        /// </summary>
        public void OnDaily()
        {
            m_Calculators.OnDaily();
        }

        /// <summary>
        /// get a convenient attribute of the field
        /// </summary>
        /// <returns>null</returns>
        public string GetAttribute()
        {
            return null;
        }

        public void Close()
        {
        }
        
        #endregion

        #region private

        FieldsManager m_FieldsManager = new FieldsManager();
        /// <summary>
        /// Stays null until Initialize runs, so GetData must not be called before it.
        /// </summary>
        FastCalculators m_Calculators = null;

        #endregion
        
        public static ICoreServer CoreServer;

    }
}
