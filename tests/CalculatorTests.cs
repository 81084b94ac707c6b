/*
 * Checks the calculated fields family by family. Each test builds item values as XML through
 * Host.Item and starts a provider over them with Host.Start, or uses Host.Calc to compute one
 * field from one item's values plus any extra XML the field needs. It then compares the answer
 * with a value worked out by hand. Several tests load more than one item because a field reads
 * another item. Ratios are compared to nine decimals through Number, and exact results are
 * compared directly.
 */
using System;
using Lanralin.Core;
using Lanralin.Core.FastCalc;
using Xunit;

namespace FastCalc.Tests
{
    /// <summary>
    /// The calculated fields, by family, and the rules that they rest on.
    /// </summary>
    public class CalculatorTests
    {
        /// <summary>
        /// Item 9999301 has a weekly yield of 103 / 100 - 1 = 0.03, and the risk-ratio tests
        /// subtract that yield from the fund's yield.
        /// </summary>
        const string Index = "<Item Symbol='9999301'><last>103</last><rate_week>100</rate_week></Item>";

        static double Number(object value)
        {
            return Convert.ToDouble(value);
        }

        /// <summary>
        /// A null expected value stands for NotAvailable.
        /// </summary>
        static void AssertValue(object expected, object result)
        {
            // Assert.Same checks identity, so the result must be the shared NotAvailable instance
            // and not merely an equal value.
            if (expected == null)
                Assert.Same(CoreResult.NotAvailable, result);
            else
                Assert.Equal(expected, result);
        }

        [Fact]
        public void PriceChangesAgainstTheBase()
        {
            // With base 100 and last 102, PercentChange stays a fraction (0.02) while Change is
            // the difference 2. ask_pcg is 3 because its catalog multiplier of 100 scales 0.03
            // into a percent. The spread is (103 / 101 - 1) × 100, about 1.98.
            var provider = Host.Start(Host.Item("1", "<base>100</base><last>102</last><bid>101</bid><ask>103</ask>"));

            Assert.Equal(0.02, Number(provider.Get("1", "PercentChange")), 9);
            Assert.Equal(2.0, Number(provider.Get("1", "Change")), 9);
            Assert.Equal(3.0, Number(provider.Get("1", "ask_pcg")), 9);
            Assert.Equal((103 / 101.0 - 1) * 100, Number(provider.Get("1", "buy_sell_spread_pcg")), 9);
        }

        [Fact]
        public void PriceChangesWithAMissingPrice()
        {
            // A missing ask gives 0 but a missing high gives NotAvailable, so these fields do not
            // share one rule for an absent price.
            var provider = Host.Start(Host.Item("1", "<base>100</base>"));

            Assert.Equal(0.0, provider.Get("1", "ask_pcg"));
            Assert.Same(CoreResult.NotAvailable, provider.Get("1", "high_pcg"));
        }

        [Fact]
        public void AverageRate()
        {
            // 5000 / 200 = 25 comes back as 2500, and average_rate_pcg is 2500 / 2000 - 1 = 0.25,
            // shown as 25.
            var provider = Host.Start(Host.Item("1", "<TradesCount>3</TradesCount><value>5000</value><volume>200</volume><base>2000</base>"));

            Assert.Equal(2500.0, provider.Get("1", "average_rate"));
            Assert.Equal(25.0, Number(provider.Get("1", "average_rate_pcg")), 9);
        }

        /// <summary>
        /// With one trade, the rate is the open when open_vol is positive, else the close when
        /// close_vol is positive, else last. With more trades it is value / volume, which gives 25
        /// with no ×100 for type 46, and 0 rather than NotAvailable when there is no volume.
        /// </summary>
        [Theory]
        [InlineData("<TradesCount>1</TradesCount><open_vol>5</open_vol><open>120</open><close_vol>3</close_vol><close>130</close>", 120.0)]
        [InlineData("<TradesCount>1</TradesCount><open_vol>0</open_vol><close_vol>3</close_vol><close>130</close><last>140</last>", 130.0)]
        [InlineData("<TradesCount>1</TradesCount><open_vol>0</open_vol><close_vol>0</close_vol><last>140</last>", 140.0)]
        [InlineData("<TradesCount>3</TradesCount><value>5000</value><volume>200</volume><sec_type_code>46</sec_type_code>", 25.0)]
        [InlineData("<TradesCount>3</TradesCount><value>5000</value>", 0.0)]
        public void AverageRateRules(string values, double expected)
        {
            Assert.Equal(expected, Host.Calc(values, "average_rate"));
        }

        [Fact]
        public void AverageRateOfAnIndexItemIsZero()
        {
            // Symbol 9995001 counts as an index item, so the one-trade rule that would give 140
            // gives 0 instead.
            var provider = Host.Start(Host.Item("9995001", "<TradesCount>1</TradesCount><last>140</last>"));

            Assert.Equal(0.0, provider.Get("9995001", "average_rate"));
        }

        [Fact]
        public void OrderBookValueInNis()
        {
            // Item 1 gives 250 × 400 = 100000, reported as 1000. Item 2, of type 46, gives 10 × 30
            // = 300 undivided, the same type exemption seen in average_rate.
            var provider = Host.Start(Host.Item("1", "<ask>250</ask><askq>400</askq>")
                + Host.Item("2", "<bid2>10</bid2><bidq2>30</bidq2><sec_type_code>46</sec_type_code>"));

            Assert.Equal(1000.0, provider.Get("1", "askq_nis"));
            Assert.Equal(300.0, provider.Get("2", "bidq2_nis"));
        }

        [Fact]
        public void PeriodYields()
        {
            // The weekly yield is 110 / 100 - 1, and yield_1year_ago is 121 / 110 - 1. The 5-year
            // start rate is 121 / 1.1^5 (equally 110 / 1.1^4), so the compound yearly yield is
            // exactly 0.1. prev_trade_pcg is 105 / 100 - 1 = 5 %.
            var provider = Host.Start(Host.Item("1", "<last>110</last><rate_week>100</rate_week><rate_year>121</rate_year>"
                + "<rate_1year_ago>110</rate_1year_ago><rate_5year_ago>75.1314800901578</rate_5year_ago>"
                + "<prev_trade_lastrate>105</prev_trade_lastrate><prev_trade_base>100</prev_trade_base>"));

            Assert.Equal(0.1, Number(provider.Get("1", "yield_week")), 9);
            Assert.Equal(0.1, Number(provider.Get("1", "yield_1year_ago")), 9);
            Assert.Equal(0.1, Number(provider.Get("1", "yield_average_5year")), 9);
            Assert.Equal(5.0, Number(provider.Get("1", "prev_trade_pcg")), 9);
        }

        [Fact]
        public void YieldRules()
        {
            // a zero start rate gives no value
            Assert.Same(CoreResult.NotAvailable, Host.Calc("<last>110</last><rate_week>0</rate_week>", "yield_week"));
            // yield_qtd falls back to yield_qtd_internal without a quarter start rate
            Assert.Equal(0.07, Host.Calc("<last>110</last><yield_qtd_internal>0.07</yield_qtd_internal>", "yield_qtd"));
            // With a quarter start rate the yield is computed, (110 - 100) / 100 = 0.1. The
            // fallback above returns 0.07 exactly, since it is compared with no precision.
            Assert.Equal(0.1, Number(Host.Calc("<last>110</last><rate_qtr>100</rate_qtr>", "yield_qtd")), 9);
        }

        /// <summary>
        /// The change is the difference 5 - 3 = 2, not a ratio. A missing last gives NotAvailable,
        /// yet a zero last with no base still gives 0.
        /// </summary>
        [Theory]
        [InlineData("<tase_yield_last>5</tase_yield_last><tase_yield_base>3</tase_yield_base>", 2.0)]
        [InlineData("<tase_yield_last>0</tase_yield_last>", 0.0)]
        [InlineData("<tase_yield_base>3</tase_yield_base>", null)]
        [InlineData("", null)]
        public void TaseYieldChange(string values, double? expected)
        {
            AssertValue(expected, Host.Calc(values, "tase_yield_chg"));
        }

        [Fact]
        public void DistanceFromPeriodLowsAndHighs()
        {
            // Distances are ratios to the extreme minus one: 95 / 100 - 1 = -0.05 and 95 / 50 - 1
            // = 0.9.
            var provider = Host.Start(Host.Item("1", "<last>95</last><high_week>100</high_week><low_ytd>50</low_ytd>"));

            Assert.Equal(-0.05, Number(provider.Get("1", "last_2high_week")), 9);
            Assert.Equal(0.9, Number(provider.Get("1", "last_2low_ytd")), 9);
        }

        [Fact]
        public void RiskRatiosAgainstTheIndexItem()
        {
            // The fund's weekly yield is 0.10, from its NAV rates 110 / 100 and equally from last
            // over rate_week.
            var provider = Host.Start(Index + Host.Item("1", "<fund_nav_rate>110</fund_nav_rate><nav_rate_week>100</nav_rate_week>"
                + "<std_week>0.05</std_week><last>110</last><rate_week>100</rate_week><beta_week>0.5</beta_week>"));

            // (0.10 - 0.03) / 0.05 and (0.10 - 0.03) / 0.5
            Assert.Equal(1.4, Number(provider.Get("1", "sharp_week")), 9);
            Assert.Equal(0.14, Number(provider.Get("1", "trainer_week")), 9);
        }

        [Fact]
        public void RiskRatiosBelowTheThresholdOrWithoutTheIndexAreZero()
        {
            // A zero std and a negative beta give 0 instead of a division. Item 2 has a 30-day
            // std, but the index item holds no 30-day rate, so sharp_30 is 0 too.
            var provider = Host.Start(Index + Host.Item("1", "<fund_nav_rate>110</fund_nav_rate><nav_rate_week>100</nav_rate_week>"
                + "<std_week>0</std_week><last>110</last><rate_week>100</rate_week><beta_week>-1</beta_week>")
                + Host.Item("2", "<fund_nav_rate>110</fund_nav_rate><nav_rate_30>100</nav_rate_30><std_30>0.05</std_30>"));

            Assert.Equal(0.0, provider.Get("1", "sharp_week"));
            Assert.Equal(0.0, provider.Get("1", "trainer_week"));
            Assert.Equal(0.0, provider.Get("2", "sharp_30"));
        }

        [Fact]
        public void Classification()
        {
            var provider = Host.Start(Host.Item("1234", "<sec_type_code>43</sec_type_code><official_symbol>ABC</official_symbol>"
                + "<trend_rate_vs_book>xB</trend_rate_vs_book><sector>a,b</sector><internal_isin>IL0011</internal_isin>"));

            // Type code 43 maps to a Hebrew type name, to "stock" in English and to Tel Aviv as
            // the trade place.
            Assert.Equal("מנית ת\"א 35", provider.Get("1234", "sec_type"));
            Assert.Equal("stock", provider.Get("1234", "sec_type_eng"));
            Assert.Equal("תל אביב", provider.Get("1234", "trade_place"));
            // The trend code xB maps to the Hebrew word for buy.
            Assert.Equal("קניה", provider.Get("1234", "rate_vs_book"));
            // The commas of the sector list become spaces, and isin copies internal_isin
            // unchanged.
            Assert.Equal("a b", provider.Get("1234", "industry"));
            Assert.Equal("IL0011", provider.Get("1234", "isin"));
            // Symbol comes back as the int 1234, not a string, so the expected value must be an
            // int.
            Assert.Equal(1234, provider.Get("1234", "Symbol"));
        }

        [Fact]
        public void PublicChecks()
        {
            Stubs.StubCoreServer server;
            // The items carry only a Name, so IsCall and IsFuture must decide from it: "ABC C 100"
            // is a call and "TAF DEC" a future.
            Host.Start(Host.Item("1", "", "Name='ABC C 100'") + Host.Item("2", "", "Name='TAF DEC'"), out server);
            // The instance checks read item names through the server handed in here, while
            // IsLanralinIndex and IsTradedInIsrael are static and read no item data.
            var calculators = new FastCalculators(server);

            Assert.True(FastCalculators.IsLanralinIndex(new Item("9995000")));
            Assert.False(FastCalculators.IsLanralinIndex(new Item("9999000")));
            Assert.True(calculators.IsCall("u", new Item("1")));
            Assert.False(calculators.IsFuture("u", new Item("1")));
            Assert.True(calculators.IsFuture("u", new Item("2")));
            // A trade place list counts as Israeli when it includes Tel Aviv; New York alone does
            // not.
            Assert.True(FastCalculators.IsTradedInIsrael("תל אביב,ניו-יורק"));
            Assert.False(FastCalculators.IsTradedInIsrael("ניו-יורק"));
        }

        /// <summary>
        /// For foreign type 23, the place comes from the symbol's suffix, and lower-case ".o" and
        /// ".de" still match. An unlisted suffix such as ".TO" gives the Hebrew word for abroad.
        /// </summary>
        [Theory]
        [InlineData(".o", "ניו-יורק")]
        [InlineData(".LI", "לונדון")]
        [InlineData(".de", "גרמניה")]
        [InlineData(".TO", "חול")]
        public void TradePlaceOfForeignTypesBySuffix(string suffix, string expected)
        {
            Assert.Equal(expected, Host.Calc("<sec_type_code>23</sec_type_code><official_symbol>ABC" + suffix + "</official_symbol>", "trade_place"));
        }

        [Fact]
        public void TradePlaceWithAnArbitrageCodeGivesBoth()
        {
            // The arbitrage code points at item 2, whose ".O" symbol adds New York after Tel Aviv,
            // joined by a comma in the form IsTradedInIsrael reads.
            Assert.Equal("תל אביב,ניו-יורק", Host.Calc("<sec_type_code>43</sec_type_code><official_symbol>ABC</official_symbol>"
                + "<internal_arbitrage_sec_code>2</internal_arbitrage_sec_code>", "trade_place",
                Host.Item("2", "<sec_type_code>23</sec_type_code><official_symbol>ABC.O</official_symbol>")));
        }

        /// <summary>
        /// A "C" name gives a call, and a "P" name gives a put unless the exercise price is zero,
        /// which makes it a forward.
        /// </summary>
        [Theory]
        [InlineData("C 100", "<internal_exercise_price>50</internal_exercise_price>", "opt call")]
        [InlineData("P 100", "<internal_exercise_price>0</internal_exercise_price>", "forward")]
        [InlineData("P 100", "<internal_exercise_price>50</internal_exercise_price>", "opt put")]
        public void SecTypeEngOfType46(string name, string values, string expected)
        {
            var provider = Host.Start(Host.Item("1", "<sec_type_code>46</sec_type_code>" + values, "Name='" + name + "'"));

            Assert.Equal(expected, provider.Get("1", "sec_type_eng"));
        }

        /// <summary>
        /// A zero last counts as missing: the chain falls to final_internal, then base, and gives
        /// NotAvailable when all are absent.
        /// </summary>
        [Theory]
        [InlineData("<last>5</last><final_internal>6</final_internal><base>7</base>", 5.0)]
        [InlineData("<last>0</last><final_internal>6</final_internal><base>7</base>", 6.0)]
        [InlineData("<base>7</base>", 7.0)]
        [InlineData("", null)]
        public void LastKnownFallbackChain(string values, double? expected)
        {
            AssertValue(expected, Host.Calc(values, "last_known"));
        }

        [Fact]
        public void LookupsAcrossItems()
        {
            // Item 1 points at item 2 through both its arbitrage and its underlying code, and the
            // bond figures come back with item 2's values. arbitrage_sec_code is the string "2"
            // and chained_fund_name is item 1's own name.
            var provider = Host.Start(Host.Item("1", "<internal_arbitrage_sec_code>2</internal_arbitrage_sec_code>"
                + "<etf_underlyin_code>2</etf_underlyin_code><name>Fund A</name>")
                + Host.Item("2", "<yield_bruto>3.5</yield_bruto><duration_bruto>4.2</duration_bruto>"));

            Assert.Equal("2", provider.Get("1", "arbitrage_sec_code"));
            Assert.Equal(3.5, provider.Get("1", "yield_bruto"));
            Assert.Equal(4.2, provider.Get("1", "duration_bruto"));
            Assert.Equal("Fund A", provider.Get("1", "chained_fund_name"));
        }

        /// <summary>
        /// The first existing symbol wins in the order .RT, .CS, .RD, then the bare code. A
        /// seven-digit code gives nothing although 7000000.RT exists, and code 0 gives nothing
        /// although item 0 exists.
        /// </summary>
        [Theory]
        [InlineData("70000001.RT 70000001.CS 70000001.RD 70000001", "70000001", "70000001.RT")]
        [InlineData("70000001.CS 70000001.RD 70000001", "70000001", "70000001.CS")]
        [InlineData("70000001.RD 70000001", "70000001", "70000001.RD")]
        [InlineData("70000001", "70000001", "70000001")]
        [InlineData("7000000.RT", "7000000", null)]
        [InlineData("0", "0", null)]
        public void ArbitrageSecCode(string items, string code, string expected)
        {
            string data = Host.Item("1", "<internal_arbitrage_sec_code>" + code + "</internal_arbitrage_sec_code>");
            // Each symbol becomes an item with no values; only its existence matters to the
            // lookup.
            foreach (var symbol in items.Split(' '))
                data += Host.Item(symbol, "");

            AssertValue(expected, Host.Start(data).Get("1", "arbitrage_sec_code"));
        }

        [Fact]
        public void IndexRefNamesTheWeightFieldsWithAPositiveWeight()
        {
            // Only w1 and w2 count: a positive weight and a source equal to m2kweigh.csv in any
            // case. Each name loses its Hebrew prefix but keeps the following space, and the names
            // are joined with ", ", hence " A,  B".
            Assert.Equal(" A,  B", Host.Calc("<w1>2</w1><w2>1</w2><w3>5</w3><w4>0</w4>", "index_ref",
                "<Field Symbol='w1' Name='משקל במדד A' Source='m2kweigh.csv'/><Field Symbol='w2' Name='משקל במדד B' Source='M2KWEIGH.CSV'/>"
                + "<Field Symbol='w3' Name='משקל במדד C' Source='other.csv'/><Field Symbol='w4' Name='משקל במדד D' Source='m2kweigh.csv'/>"));
        }

        [Fact]
        public void LastToOfficialRateChoosesTheRepresentativeItem()
        {
            const string index = "ItemType='SecurityIndex' ";
            // Each currency item is compared with its own representative rate. $USD gives 4 / 3.2
            // - 1 = 0.25, EUR gives 4.4 / 4 - 1 = 0.1, and the bank rate gives 1.1 / 1 - 1 = 0.1.
            var provider = Host.Start(Host.Item("9999806", "<last>3.2</last>") + Host.Item("9999889", "<last>4</last>")
                + Host.Item("9999764", "<last>1</last>")
                + Host.Item("1", "<sec_type_code>26</sec_type_code><last>4</last>", index + "Name='$USD'")
                + Host.Item("70030986", "<sec_type_code>26</sec_type_code><last>4.4</last>", index + "Name='EUR'")
                + Host.Item("3", "<sec_type_code>26</sec_type_code><last>1.1</last>", index + "Name='ריבית בנק'")
                + Host.Item("4", "<sec_type_code>20</sec_type_code><last>4</last>", index + "Name='$USD'")
                + Host.Item("5", "<sec_type_code>26</sec_type_code><last>4</last>", "Name='$USD'"));

            Assert.Equal(0.25, Number(provider.Get("1", "last_2official_rate")), 9);
            Assert.Equal(0.1, Number(provider.Get("70030986", "last_2official_rate")), 9);
            Assert.Equal(0.1, Number(provider.Get("3", "last_2official_rate")), 9);
            // A type other than 26, or an item that is not a SecurityIndex, gives NaN; a boxed NaN
            // equals NaN through Double.Equals, unlike the == operator.
            Assert.Equal(double.NaN, provider.Get("4", "last_2official_rate"));
            Assert.Equal(double.NaN, provider.Get("5", "last_2official_rate"));
        }

        [Fact]
        public void FundAndCompanyFigures()
        {
            // The fees add to 0.5 + 1.25, and the current ratio is 200 / 100 = 2. The quick ratio
            // drops inventory: (200 - 50) / 100 = 1.5. Item 1 holds both multiplier spellings and
            // takes internal_underlyine_mult, while item 2 has only the other spelling.
            var provider = Host.Start(Host.Item("1", "<fund_trust_fee>0.5</fund_trust_fee><fund_management_fee>1.25</fund_management_fee>"
                + "<current_assets>200</current_assets><currentliabilities>100</currentliabilities><inventory>50</inventory>"
                + "<internal_underlyine_mult>10</internal_underlyine_mult><internal_underlying_mult>20</internal_underlying_mult>"
                + "<sec_type_code>46</sec_type_code><internal_exercise_price>1000</internal_exercise_price>"
                + "<fund_stock_exposure_code>4</fund_stock_exposure_code>", "ItemType='SecurityOption'")
                + Host.Item("2", "<internal_underlying_mult>20</internal_underlying_mult><internal_exercise_price_nominal>7</internal_exercise_price_nominal>"));

            Assert.Equal(1.75, provider.Get("1", "fund_management_trust_fee"));
            Assert.Equal(2.0, provider.Get("1", "current_ratio"));
            Assert.Equal(1.5, provider.Get("1", "quick_ratio"));
            Assert.Equal(10.0, provider.Get("1", "underlying_mult"));
            Assert.Equal(20.0, provider.Get("2", "underlying_mult"));
            Assert.Equal(1000.0, provider.Get("1", "exercise_price_nominal"));
            Assert.Equal(7.0, provider.Get("2", "exercise_price_nominal"));
            // Exposure code 4 maps to the int 120; the other codes follow the same table.
            Assert.Equal(120, provider.Get("1", "fund_max_stock_exposure"));
        }

        /// <summary>
        /// Only an issuer number typed as Int32, such as 891 or 950, multiplies 2.5 by 1000. Issuer
        /// 1000, or 891 left as text, leaves 2.5.
        /// </summary>
        [Theory]
        [InlineData("<issuer_num Type='System.Int32'>891</issuer_num>", 2500.0)]
        [InlineData("<issuer_num Type='System.Int32'>950</issuer_num>", 2500.0)]
        [InlineData("<issuer_num Type='System.Int32'>1000</issuer_num>", 2.5)]
        [InlineData("<issuer_num>891</issuer_num>", 2.5)]
        public void FaceValueIssuerRule(string issuer, double expected)
        {
            Assert.Equal(expected, Host.Calc("<internal_capital_fortune>2.5</internal_capital_fortune>" + issuer, "face_value"));
        }

        [Theory]
        [InlineData("1", 10)]
        [InlineData("6", 999)]
        public void FundMaxStockExposureCodes(string code, int expected)
        {
            Assert.Equal(expected, Host.Calc("<fund_stock_exposure_code>" + code + "</fund_stock_exposure_code>", "fund_max_stock_exposure"));
        }

        [Fact]
        public void FundMaxStockExposureOfAnUnknownCodeIsNaN()
        {
            Assert.Equal(double.NaN, Host.Calc("<fund_stock_exposure_code>7</fund_stock_exposure_code>", "fund_max_stock_exposure"));
        }

        [Fact]
        public void Dates()
        {
            // The warrant date is read as yyyyMMdd and the conversion date as dd/MM/yyyy.
            var provider = Host.Start(Host.Item("1", "<internal_expiration_date_warrant>20271215</internal_expiration_date_warrant>"
                + "<internal_convert_next_date>15/06/2027</internal_convert_next_date>"));

            Assert.Equal(new DateTime(2027, 12, 15), provider.Get("1", "expiration_date"));
            Assert.Equal(new DateTime(2027, 6, 15), provider.Get("1", "convert_next_date"));
        }

        /// <summary>
        /// The warrant date wins over the exchange date. An empty warrant date falls back, the
        /// exchange date may also be yyyyMMdd, and a hyphenated warrant date with nothing to fall
        /// back on gives NotAvailable.
        /// </summary>
        [Theory]
        [InlineData("<internal_expiration_date_warrant>20271215</internal_expiration_date_warrant><internal_expiration_date_bursa>01/01/2028</internal_expiration_date_bursa>", "2027-12-15")]
        [InlineData("<internal_expiration_date_warrant></internal_expiration_date_warrant><internal_expiration_date_bursa>01/01/2028</internal_expiration_date_bursa>", "2028-01-01")]
        [InlineData("<internal_expiration_date_bursa>20280101</internal_expiration_date_bursa>", "2028-01-01")]
        [InlineData("<internal_expiration_date_warrant>2027-12-15</internal_expiration_date_warrant>", null)]
        public void ExpirationDatePrefersTheWarrantDate(string values, string expected)
        {
            AssertValue(expected == null ? null : (object)DateTime.Parse(expected), Host.Calc(values, "expiration_date"));
        }
    }
}
