using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
    /// <summary>
    /// A field known by its symbol.
    /// </summary>
    public class Field
    {
        public Field(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }

    /// <summary>
    /// The customisation parameters of a GetData request.
    /// </summary>
    public class Context
    {
    }

    public enum FieldCategory
    {
        None,
        OpenT
    }

    public enum StanceType
    {
        None
    }

    public enum AggFunc
    {
        None
    }

    public enum FieldAlignment
    {
        Centered
    }

    /// <summary>
    /// How a field's value stands against a compare field.
    /// </summary>
    public class Stance
    {
        public Stance(StanceType stanceType, string compareField)
        {
            StanceType = stanceType;
            CompareField = compareField;
        }

        public StanceType StanceType { get; private set; }
        public string CompareField { get; private set; }
    }

    /// <summary>
    /// The format string that a field's values are shown with.
    /// </summary>
    public class Formatter
    {
        public Formatter(string format)
        {
            FormatString = format;
        }

        public string FormatString { get; private set; }

        /// <summary>
        /// Gets the default formatter of a data type: text, dates, and numbers. A null type
        /// counts as numeric.
        /// </summary>
        public static Formatter GetDefault(Type dataType)
        {
            if (dataType == typeof(string))
                return new Formatter("{0}");
            if (dataType == typeof(DateTime))
                return new Formatter("{0:dd/MM/yyyy}");
            return new Formatter("{0:#,##0.##}");
        }
    }

    /// <summary>
    /// Information about a field.
    /// </summary>
    public class FieldInfo
    {
        public FieldInfo(string symbol, string name)
        {
            Symbol = symbol;
            Name = name;
        }

        /// <summary>
        /// Copies another field's information.
        /// </summary>
        public FieldInfo(FieldInfo other)
        {
            Symbol = other.Symbol;
            Name = other.Name;
            NameSpace = other.NameSpace;
            Header = other.Header;
            Source = other.Source;
            DataType = other.DataType;
            Formatter = other.Formatter;
            AggFunc = other.AggFunc;
            Width = other.Width;
            Stance = other.Stance;
            RightToLeft = other.RightToLeft;
            Align = other.Align;
            IsInternal = other.IsInternal;
        }

        public string Symbol { get; set; }
        public string Name { get; set; }
        public string NameSpace { get; set; }
        public string Header { get; set; }
        public string Source { get; set; }
        public Type DataType { get; set; }
        public Formatter Formatter { get; set; }
        public AggFunc AggFunc { get; set; }
        public int Width { get; set; }
        public Stance Stance { get; set; }
        public bool RightToLeft { get; set; }
        public FieldAlignment Align { get; set; }
        public bool IsInternal { get; set; }

        /// <summary>
        /// The symbol qualified by the name space where that is set.
        /// </summary>
        public string FullSymbol
        {
            get { return string.IsNullOrEmpty(NameSpace) ? Symbol : NameSpace + "." + Symbol; }
        }
    }

    /// <summary>
    /// A list of fields.
    /// </summary>
    public class FieldInfoList : List<FieldInfo>
    {
    }
}
