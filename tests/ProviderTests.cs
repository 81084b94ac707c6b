using System.Linq;
using Lanralin.Core;
using Lanralin.Core.FastCalc;
using Xunit;

namespace FastCalc.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void CatalogHoldsOneEntryForEachCalculatorCode()
        {
            var provider = new FastCalcProvider();
            Assert.True(provider.Initialize(null));

            var symbols = provider.GetAllFields("u").Select(f => f.Symbol).OrderBy(s => s);
            Assert.Equal(new FastCalculators(null).Keys.OrderBy(s => s), symbols);
        }
    }
}
