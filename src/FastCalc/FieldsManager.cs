/*
 * Reads field definitions from the XML file FastFields.ace and keeps them in a dictionary keyed by
 * lower-cased symbol. Initialize calls LoadFields, which turns each element child of the root into
 * a FastField through CreateFieldInfo, filling in defaults for absent or unparsable attributes and
 * skipping duplicates. GetFieldInfo and GetFields read that dictionary, so Initialize must have
 * returned true before either is called. A failed load returns false and leaves the stored
 * dictionary unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Misc;
using System.Xml;

namespace Lanralin.Core.FastCalc
{
    class FieldsManager
    {
        string m_FileName = "FastFields.ace";
        /// <summary>
        /// Null until Initialize succeeds, and replaced as a whole on each successful Initialize.
        /// </summary>
        private Dictionary<string, FieldInfo> m_FieldsDictionary;
        internal bool Initialize()
        {
            Dictionary<string, FieldInfo> fieldsDictionary = LoadFields(); 
            // A missing file or root element ends here and leaves the earlier dictionary, or null,
            // in place.
            if (fieldsDictionary == null) 
                return false;
            m_FieldsDictionary = fieldsDictionary;
            Logger.WriteInfo("FastCalc: Loaded {0} fields from {1} OK", fieldsDictionary.Keys.Count, m_FileName);
            return true;
        }
        internal FieldInfo GetFieldInfo( string symbol )
        {
            FieldInfo fieldInfo;    
            // The symbol is lower-cased before lookup, as the keys are stored.
            if (m_FieldsDictionary.TryGetValue(symbol.FastToLower(), out fieldInfo))
                return fieldInfo;
            return null;
        }

        /// <summary>
        /// Copies the current values into a new list, so changing the list leaves the dictionary
        /// alone, though the FieldInfo objects are shared.
        /// </summary>
        internal FieldInfoList GetFields()
        {
            var result = new FieldInfoList();
            result.AddRange(m_FieldsDictionary.Values);
            return result; 
        }
        /// <summary>
        /// Returns null only when Symbol is absent or empty, and every other attribute falls back
        /// to a default.
        /// </summary>
        private FieldInfo CreateFieldInfo(XmlElement el )
        {
            string symbol = el.GetAttribute("Symbol");
            if (string.IsNullOrEmpty(symbol))
            {
                Logger.WriteError("FastCalc: Loading {0}, Symbol missing for a field - field ignored", m_FileName);
                return null;
            }

            var caption = el.GetAttribute("Caption");
            var sCategory = el.GetAttribute("Category");
            FieldCategory category = 0;
            // Enum.TryParse leaves 0 in category when the text is neither a member name nor a
            // number, so unknown categories become 0.
            Enum.TryParse<FieldCategory>(sCategory, out category);

            string upd = el.GetAttribute("Upd");
            if (upd == null)
                upd = string.Empty;
            string sCalculated = el.GetAttribute("Calculated");
            bool isCalculated = false;
            if ( !string.IsNullOrEmpty(sCalculated))
            {
                bool.TryParse(sCalculated, out isCalculated); 
            }
            string sDataType = el.GetAttribute("DataType");
            // An unresolved type name gives null, and a null type counts as numeric below because
            // it is neither string nor DateTime.
            Type dataType = Type.GetType(sDataType);
            string header = el.GetAttribute("Header");

            var sWidth = el.GetAttribute("Width");
            int width;
            if (!int.TryParse(sWidth, out width))
                width = 0;
            StanceType stanceType = 0;
            Enum.TryParse<StanceType>(el.GetAttribute("StanceType"), out stanceType);
            // An unknown StanceType becomes 0, and CompareField is passed as read, which is empty
            // when absent.
            var stance = new Stance(stanceType, el.GetAttribute("CompareField"));

            Formatter formatter = new Formatter(el.GetAttribute("Format")); 
            // An empty Format falls back to the default formatter for the data type.
            if ( string.IsNullOrEmpty( formatter.FormatString ) )
            {
                formatter = Formatter.GetDefault(dataType); 
            }
            AggFunc aggFunc = 0;
            Enum.TryParse<AggFunc>(el.GetAttribute("AggFunc"), out aggFunc);
            string sRTL = el.GetAttribute("RTL");
            // Every type other than string and DateTime counts as numeric, bool included, so Int32
            // gives true and DateTime gives false.
            bool isNumeric = dataType != typeof(string) && dataType != typeof(DateTime);
            
            bool rtl = false;
            // An absent RTL attribute sets direction by type: text and date fields become
            // right-to-left. A value that is not "true" or "false" leaves it false.
            if (string.IsNullOrEmpty(sRTL))
                rtl = !isNumeric;
            else
                bool.TryParse(sRTL, out rtl);
            // Alignment is never read from the element, so each field is centered.
            FieldAlignment align = FieldAlignment.Centered;
            double multiplier = 1; 
            var sMultiplier = el.GetAttribute("Multiplier");
            // A value that is not a number keeps the multiplier at 1.
            if (!String.IsNullOrEmpty(sMultiplier) && !double.TryParse( sMultiplier, out multiplier ))
                multiplier = 1;

            // Namespace and Source are always empty here, and only the OpenT category marks a
            // field as internal.
            var result = new FastField(symbol, caption) { NameSpace = string.Empty, Header = header ,Source = string.Empty
                , DataType = dataType , Formatter = formatter , Multiplier = multiplier
                , AggFunc = aggFunc
                , Width = width
                , Stance = stance
                , RightToLeft = rtl
                , Align = align 
                , IsInternal = category == FieldCategory.OpenT 
        };
            return result;
        }


        /// <summary>
        /// Returns null only when the file yields no document or root, while a root with no usable
        /// elements yields an empty dictionary that Initialize still accepts.
        /// </summary>
        private Dictionary<string, FieldInfo> LoadFields()
        {
            Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
            XmlDocument doc = Misc.Misc.ReadFromFile(m_FileName);
            if (doc == null || doc.DocumentElement == null)
            {
                Logger.WriteError("FastCalc: failed to load fields from {0}", m_FileName);
                return null;
            }
            foreach (XmlNode el in doc.DocumentElement.ChildNodes )
            {
                // Only element children become fields, so comments and text nodes are skipped.
                var elm = el as XmlElement; 
                if (elm != null)
                {
                    var fieldInfo = CreateFieldInfo(elm);
                    // Duplicate symbols keep the first definition. Keys are stored lower-cased,
                    // as GetFieldInfo looks them up, so matching ignores case.
                    if (fieldInfo != null)
                        if (fields.ContainsKey(fieldInfo.Symbol.FastToLower()))
                            Logger.WriteError("FastCalc: Field {0} already defined in {1}", fieldInfo.Symbol, m_FileName);
                        else
                            fields.Add(fieldInfo.Symbol.FastToLower(), fieldInfo); 

                }
            }

            return fields;
        }

        /// <summary>
        /// Adds to FieldInfo a Multiplier that stays 1.0 unless the Multiplier attribute parses as
        /// a number.
        /// </summary>
        internal class FastField:FieldInfo
        {
            double m_Multiplier = 1.0; 
            internal FastField(string symbol, string name) :base(symbol, name) {}
            internal double Multiplier { get { return m_Multiplier; } set { m_Multiplier = value; } }
        }

    }
}
