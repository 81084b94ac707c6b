// Stands in for the core server's start, which can't be had here: it loads FastCalcProvider
// into the stand-in server and asks it for fields.
using System;
using System.Globalization;
using System.Xml;

using Lanralin.Core;

namespace Stubs
{
    /// <summary>
    /// dotnet run --project stubs -- &lt;data.xml&gt; [&lt;item&gt; &lt;field&gt;...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: <data.xml> [<item> <field>...]");
                return 2;
            }

            var doc = new XmlDocument();
            doc.Load(args[0]);
            var server = new StubCoreServer(doc);
            var provider = new FastCalcProvider();
            if (!provider.Initialize(server))
            {
                Console.Error.WriteLine("The field catalog did not load.");
                return 1;
            }
            server.Register(provider);

            if (args.Length == 1)
            {
                foreach (var field in provider.GetAllFields("stub"))
                    Console.WriteLine("{0}\t{1}", field.Symbol, field.Name);
                return 0;
            }

            var item = new Item(args[1]);
            for (int i = 2; i < args.Length; i++)
            {
                var field = new Field(args[i]);
                var info = provider.GetFieldInfo("stub", field);
                var fieldInfo = info as FieldInfo;
                Console.WriteLine("{0}\t{1}\t{2}", args[i], fieldInfo != null ? fieldInfo.Name : info.ToString(),
                    Format(provider.GetData("stub", item, field)));
            }
            return 0;
        }

        private static string Format(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var formattable = value as IFormattable;
            if (formattable != null)
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
    }
}
