using DraraTo.App.Services;

namespace DraraTo.Tests;

public class LocalizerTests
{
    [Fact]
    public void PickingALanguageFromTheMenuSwitchesTheTextsAndArabicReadsRightToLeft()
    {
        var localizer = new Localizer("en");
        string english = localizer["done.title"];
        int changes = 0;
        // Subscribed after construction, so changes counts only the switch to German: one event
        // for one switch.
        localizer.LanguageChanged += () => changes++;

        localizer.SetLanguage("de");

        Assert.Equal(("de", 1), (localizer.CurrentCode, changes));
        Assert.NotEqual(english, localizer["done.title"]);
        Assert.False(localizer.IsRightToLeft);
        localizer.SetLanguage("ar");
        Assert.True(localizer.IsRightToLeft);
    }
}
