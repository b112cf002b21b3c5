using System.Windows;

namespace SollaVo;

/// <summary>The festival countdown on Home: the next closure still to come in the list Hours reads.</summary>
internal static class Fest
{
    /// <summary>Null when no closure is coming, and Home then skips the card.</summary>
    public static FrameworkElement? Card(MainWindow w)
    {
        if (Hours.Next() is not { } n) return null;
        int days = (int)Math.Ceiling(n.left.TotalDays);
        var card = UiKit.Card(Screens.IconRow("i-cal", Hours.Label(n.c), "Closed in " + days + (days == 1 ? " day" : " days") + " · opens " + Hours.When(n.c), UiKit.ParseColor("#ea580c")), 18, 22);
        card.Margin = new Thickness(0, 0, 0, 18);
        return card;
    }
}
