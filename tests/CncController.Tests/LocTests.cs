/*
 * Checks Loc lookups: the current language's table first, then the other table, then the key
 * itself, and that Format matches string.Format over the Hungarian entry.
 */
using CncController.Localization;
using Xunit;

namespace CncController.Tests;

public class LocTests
{
    [Fact]
    public void GetUsesCurrentLanguageThenOtherTableThenKey()
    {
        try
        {
            Loc.Language = "hu";
            Assert.Equal("Magyar", Loc.Get("Main_LangHu"));
            Loc.Language = "en";
            // In English the English entry wins even where Hungarian has the key.
            Assert.Equal(Strings.En["Main_LangHu"], Loc.Get("Main_LangHu"));
            Assert.Equal("(custom)", Loc.Get("Cs_Egyeni"));

            Strings.Hu["Test_OnlyHu"] = "csak magyar";
            Assert.Equal("csak magyar", Loc.Get("Test_OnlyHu"));
            // A key in neither table comes back unchanged.
            Assert.Equal("No_Such_Key", Loc.Get("No_Such_Key"));
        }
        finally { Loc.Language = "hu"; Strings.Hu.Remove("Test_OnlyHu"); }
    }

    [Fact]
    public void FormatFillsPlaceholders()
    {
        Assert.Equal(string.Format(Strings.Hu["Cs_SzelMmHoronyszog"], 12.34, 40.0),
                     Loc.Format("Cs_SzelMmHoronyszog", 12.34, 40.0));
    }
}
