using System.Windows;

namespace SollaVo;

/// <summary>App-wide handles: the main window that the admin panel draws into, and the shop's web views.</summary>
static class Store
{
    public static MainWindow Win = null!;
    // SKELETON: the admin helper writes these two.
    public static FrameworkElement AdminWeb(string url, string token) => new System.Windows.Controls.Grid();
    public static UIElement Block(MainWindow w) => new System.Windows.Controls.Grid();
}
