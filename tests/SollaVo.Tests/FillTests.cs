/*
 * Checks that AppStore.Fill treats a whitespace value as blank, dropping bracketed blocks and
 * using the text after the bar.
 */
using SollaVo;
using Xunit;

public class FillTests
{
    [Fact]
    public void OptionalBlockDropsWhenItsValueIsBlank()
    {
        var v = new Dictionary<string, string> { ["a"] = "4", ["b"] = " " };
        Assert.Equal("Cams: 4", AppStore.Fill("Cams: {a}[, disk {b}]", v));
        Assert.Equal("x-none", AppStore.Fill("x-{b|none}", v));
    }
}
