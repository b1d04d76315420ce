/*
 * Pins the tenor text RALMETECHelper builds from dates offset from today with the fixture's Day
 * helper, and checks that Copy returns a separate object with equal fields. It takes no fixture
 * through its constructor and calls only static helpers.
 */
using RALMETEC.Common.Model.Base;
using RALMETEC.Data.Plugin.Utils;
using Xunit;
using static RALMETEC.Data.Plugin.Tests.PluginsFixture;

namespace RALMETEC.Data.Plugin.Tests
{
    /// <summary>
    /// Tenor text and deep copy; dates are built from today, since ServerTime is today.
    /// </summary>
    public class TenorTests
    {
        [Fact]
        public void TenorTextAndCopy()
        {
            Assert.Equal("45D", RALMETECHelper.CalcLeftTenor(Day(0, 45)));
            Assert.Equal("3Y", RALMETECHelper.CalcTenor("", Day(3)));
            // With the option one year out and maturity three years out, the text shows the option
            // leg, then the two years that remain.
            Assert.Equal("1Y + 2Y", RALMETECHelper.SetShowTenor(new BondsInfoPo { MaturityDate = Day(3), OptionDate = decimal.Parse(Day(1)) }));
            var bond = new BondsInfoPo { BondID = "250001.IB", OptionDate = 20300101m };
            BondsInfoPo copy = RALMETECHelper.Copy(bond);
            Assert.NotSame(bond, copy);
            Assert.Equal(("250001.IB", (decimal?)20300101m), (copy.BondID, copy.OptionDate));
        }

        [Fact]
        public void TenorRules_DaysYearsFractionsPastAndBadInput()
        {
            Assert.Equal("0D", RALMETECHelper.CalcTenor("", Day(0)));
            // CalcLeftTenor writes whole years as 2.00Y, while CalcTenor gave 3Y above. 73 days is
            // one fifth of a 365-day year, which gives 2.20Y from both.
            Assert.Equal("2.00Y", RALMETECHelper.CalcLeftTenor(Day(2)));
            Assert.Equal("2.20Y", RALMETECHelper.CalcTenor("", Day(2, 73)));
            Assert.Equal("2.20Y", RALMETECHelper.CalcLeftTenor(Day(2, 73)));
            // A date one day in the past, a dashed date or non-date text gives an empty string
            // rather than an exception.
            Assert.Equal("", RALMETECHelper.CalcTenor("", Day(0, -1)));
            Assert.Equal("", RALMETECHelper.CalcLeftTenor(Day(-1)));
            Assert.Equal("", RALMETECHelper.CalcTenor("", "2030-01-01"));
            Assert.Equal("", RALMETECHelper.CalcLeftTenor("bad"));
            // With an explicit start date the count runs from that date instead of today, so 1 to
            // 5 January gives 4 days.
            Assert.Equal("4D", RALMETECHelper.CalcTenor("20300101", "20300105"));
        }

        [Fact]
        public void ShowTenorRules_EtsFutureOptionAndPastOption()
        {
            // With OptionType ETS, the maturity tenor is followed by N even though an option date
            // is set.
            Assert.Equal("3Y + N", RALMETECHelper.SetShowTenor(new BondsInfoPo { MaturityDate = Day(3), OptionType = "ETS", OptionDate = decimal.Parse(Day(1)) }));
            // An option date in the past is ignored, and so is a missing one.
            Assert.Equal("3Y", RALMETECHelper.SetShowTenor(new BondsInfoPo { MaturityDate = Day(3), OptionDate = decimal.Parse(Day(0, -1)) }));
            Assert.Equal("3Y", RALMETECHelper.SetShowTenor(new BondsInfoPo { MaturityDate = Day(3) }));
        }
    }
}
