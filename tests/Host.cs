using System.Xml;
using Lanralin.Core;
using Stubs;
using Xunit;

// FastCalculators keeps the server in a static field, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastCalc.Tests
{
    /// <summary>
    /// Joins a FastCalcProvider to the stand-in server as the start in stubs/ does.
    /// </summary>
    internal static class Host
    {
        public static FastCalcProvider Start(string data, out StubCoreServer server)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<CoreData>" + data + "</CoreData>");
            server = new StubCoreServer(doc);
            var provider = new FastCalcProvider();
            Assert.True(provider.Initialize(server));
            server.Register(provider);
            return provider;
        }

        public static FastCalcProvider Start(string data)
        {
            StubCoreServer server;
            return Start(data, out server);
        }

        /// <summary>
        /// An item of the stand-in's data file, with its raw values.
        /// </summary>
        public static string Item(string symbol, string values, string attributes = "")
        {
            return "<Item Symbol='" + symbol + "' " + attributes + ">" + values + "</Item>";
        }

        public static object Get(this FastCalcProvider provider, string item, string field)
        {
            return provider.GetData("u", new Item(item), new Field(field));
        }

        /// <summary>
        /// GetData of a field of item "1", whose raw values are given.
        /// </summary>
        public static object Calc(string values, string field, string moreItems = "")
        {
            return Start(Item("1", values) + moreItems).Get("1", field);
        }
    }
}
