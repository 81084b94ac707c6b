using System;
using System.IO;
using System.Linq;
using Lanralin.Core;
using Lanralin.Core.FastCalc;
using Stubs;
using Xunit;

namespace FastCalc.Tests
{
    /// <summary>
    /// The provider as the server sees it.
    /// </summary>
    public class ProviderTests
    {
        [Fact]
        public void InitializeLoadsTheCatalogAndTheHostReachesTheProviderByItsName()
        {
            StubCoreServer server;
            // One trade with open volume makes average_rate the open, 120, so average_rate_pcg is
            // 120 / 100 - 1 = 0.2, scaled to 20.
            var provider = Host.Start(Host.Item("1", "<TradesCount>1</TradesCount><open_vol>5</open_vol><open>120</open><base>100</base>"), out server);

            Assert.Equal("fastcalc", provider.GetName());
            // average_rate_pcg reads average_rate, which the server gets from the provider.
            Assert.Equal(20.0, (double)server.GetData("u", "1", "average_rate_pcg", null, null), 9);
        }

        [Fact]
        public void InitializeFailsWhenTheCatalogCannotBeLoaded()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "FastFields.ace");
            // With the catalog moved away, Initialize must report failure rather than throw.
            File.Move(path, path + ".away");
            try
            {
                Assert.False(new FastCalcProvider().Initialize(null));
            }
            finally
            {
                File.Move(path + ".away", path);
            }
        }

        [Fact]
        public void CatalogHoldsOneEntryForEachCalculatorCode()
        {
            var provider = Host.Start("");

            var symbols = provider.GetAllFields("u").Select(f => f.Symbol).OrderBy(s => s);
            // Sorting both sides makes this compare sets of symbols. A calculator without a
            // catalog entry, an entry without a calculator, or a duplicate on either side breaks
            // the equality.
            Assert.Equal(new FastCalculators(null).Keys.OrderBy(s => s), symbols);
        }

        [Fact]
        public void GetFieldInfoDescribesAFieldAndAnswersNotFoundForAnUnknownOne()
        {
            var provider = Host.Start("");

            // The catalog gives ask_pcg the double type, the default double format and the
            // multiplier 100 that turns its ratio into a percent.
            var info = (FieldsManager.FastField)provider.GetFieldInfo("u", new Field("ask_pcg"));
            Assert.Equal("Ask % change", info.Name);
            Assert.Equal(typeof(double), info.DataType);
            Assert.Equal(Formatter.GetDefault(typeof(double)).FormatString, info.Formatter.FormatString);
            Assert.Equal(100.0, info.Multiplier);

            // symbols are looked up lower-cased
            Assert.Equal("percentchange", ((FieldInfo)provider.GetFieldInfo("u", new Field("PercentChange"))).Symbol);
            Assert.Same(CoreResult.NotFound, provider.GetFieldInfo("u", new Field("no_such_field")));
        }

        [Fact]
        public void ACatalogSymbolWithCapitalsIsFoundAndComputed()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "FastFields.ace");
            string catalog = File.ReadAllText(path);
            // A capitalised symbol in the catalog is still found by a mixed-case request and keeps
            // its capitals, so matching ignores case on both sides.
            File.WriteAllText(path, catalog.Replace("Symbol=\"percentchange\"", "Symbol=\"PercentChange\""));
            try
            {
                var provider = Host.Start(Host.Item("1", "<base>100</base><last>102</last>"));

                Assert.Equal("PercentChange", ((FieldInfo)provider.GetFieldInfo("u", new Field("PercentChange"))).Symbol);
                Assert.Equal(0.02, (double)provider.Get("1", "PercentChange"), 9);
            }
            finally
            {
                File.WriteAllText(path, catalog);
            }
        }

        [Fact]
        public void GetDataComputesAFieldScaledByItsMultiplier()
        {
            var provider = Host.Start(Host.Item("1", "<base>100</base><close>110</close>"));

            // (110 - 100) / 100 = 0.1, scaled by 100. A leading underscore resolves to the same
            // field.
            Assert.Equal(10.0, (double)provider.Get("1", "close_pcg"), 9);
            Assert.Equal(10.0, (double)provider.Get("1", "_close_pcg"), 9);
        }

        [Fact]
        public void GetDataErrorResults()
        {
            var provider = Host.Start(Host.Item("1", "<sec_type_code>1e12</sec_type_code>"));

            // A null item or a null field is rejected before any lookup.
            Assert.Same(CoreResult.InvalidParameters, provider.GetData("u", null, new Field("close_pcg")));
            Assert.Same(CoreResult.InvalidParameters, provider.GetData("u", new Item("1"), null));
            Assert.Same(CoreResult.NotFound, provider.Get("1", "no_such_field"));
            // too large for an int: sec_type's conversion throws
            Assert.Same(CoreResult.CalcError, provider.Get("1", "sec_type"));
            Assert.Same(CoreResult.NotAvailable, provider.Get("1", "current_ratio"));
        }

        [Fact]
        public void TradePlaceIsKeptUntilOnDaily()
        {
            var provider = Host.Start(Host.Item("1", "<sec_type_code>43</sec_type_code><official_symbol>ABC</official_symbol>"));
            Assert.Equal("תל אביב", provider.Get("1", "trade_place"));

            // The calculators' server is static: a second provider moves every calculator to a
            // server where the item's values changed.
            Host.Start(Host.Item("1", "<sec_type_code>23</sec_type_code><official_symbol>ABC.O</official_symbol>"));
            // The Tel Aviv value computed before is still returned, although the new server's data
            // would give New York.
            Assert.Equal("תל אביב", provider.Get("1", "trade_place"));

            provider.OnDaily();
            // After OnDaily the place is computed again from the new values: type 23 with ".O"
            // gives New York.
            Assert.Equal("ניו-יורק", provider.Get("1", "trade_place"));
        }
    }
}
