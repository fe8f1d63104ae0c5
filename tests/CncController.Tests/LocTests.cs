using CncController.Localization;
using Xunit;

namespace CncController.Tests;

public class LocTests
{
    [Fact]
    public void GetUsesHungarianThenEnglishThenKey()
    {
        try
        {
            Assert.Equal("Magyar", Loc.Get("Main_LangHu"));
            Strings.En["Test_OnlyEn"] = "english only";
            Assert.Equal("english only", Loc.Get("Test_OnlyEn"));
            Assert.Equal("No_Such_Key", Loc.Get("No_Such_Key"));
        }
        finally { Strings.En.Remove("Test_OnlyEn"); }
    }

    [Fact]
    public void FormatFillsPlaceholders()
    {
        Assert.Equal(string.Format(Strings.Hu["Cs_SzelMmHoronyszog"], 12.34, 40.0),
                     Loc.Format("Cs_SzelMmHoronyszog", 12.34, 40.0));
    }
}
