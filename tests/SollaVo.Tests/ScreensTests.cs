/*
 * Tests Hours.UntilChange against closures and opening hours, and Estimators.Compute against a
 * wizard template, by setting AppStore's static Shop and Content. Times go through Ist: UTC moved
 * 330 minutes ahead and cut to minutes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using SollaVo;
using Xunit;

public class ScreensTests
{
    static string Ist(DateTime utc) => utc.AddMinutes(330).ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);

    [Fact]
    public void UntilChangeDuringAClosureRunsToItsEnd()
    {
        AppStore.Shop = new JsonObject();
        var now = DateTime.UtcNow;
        Hours.Set(new JsonArray { new JsonObject { ["from"] = Ist(now.AddHours(-1)), ["until"] = Ist(now.AddHours(3)) } });
        // Ist drops the seconds of now plus three hours, so between 179 and 180 minutes remain.
        Assert.InRange(Hours.UntilChange().TotalMinutes, 179, 180);
    }

    [Fact]
    public void UntilChangeAfterClosingWaitsForTomorrowsOpening()
    {
        Hours.Set(new JsonArray());
        var ist = DateTime.UtcNow.AddMinutes(330);
        // In the hour 0 no closing hour can precede now (0 reads as unset): today's opening is waited for.
        bool early = ist.Hour == 0;
        AppStore.Shop = new JsonObject { ["open"] = 1, ["close"] = early ? 2 : ist.Hour };
        // Closing at the current hour means the shop is already shut, so the next change is 01:00
        // tomorrow; the window allows for time passing before the call.
        var expect = ist.Date.AddDays(early ? 0 : 1).AddHours(1) - ist;
        Assert.InRange((Hours.UntilChange() - expect).TotalSeconds, -5, 0.5);
    }

    [Fact]
    public void ComputeFillsTheWizardsAnswer()
    {
        AppStore.Content = JsonNode.Parse("""{"wizards":{"quote":{"answer":"{place}: {cams} cameras.{area? Visit in {area}.:}"}}}""")!.AsObject();
        Assert.Equal("Home: 4 cameras. Visit in Navrangpura.", Estimators.Compute("quote", new() { ["place"] = "Home", ["cams"] = "4", ["area"] = "Navrangpura" }));
    }
}
