using System.Windows;

namespace SollaVo;

/// <summary>The app's one window: tabs, pushed pages, layers, overlays and toasts.</summary>
public partial class MainWindow : Window
{
}
