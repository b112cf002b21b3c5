using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SollaVo;

/// <summary>The app's one window: tabs, pushed pages, layers, overlays and toasts.</summary>
public partial class MainWindow : Window
{
    public ChatPanel? ai;
    public bool AiUnlocked { get; set; }
    public bool Instant;
    public Action<string, bool>? UpdStatus;
    public FrameworkElement? TopPage => null;
    public JsonObject Settings => new();

    public void ShowTab(int index) { }
    public void Push(string title, FrameworkElement body, bool scroll) { }
    public void ClosePage(FrameworkElement page) { }
    public void CloseAllPages() { }
    public ScrollViewer? TopScroll() => null;
    public void FullWidthTop() { }
    public void ShowOverlay(FrameworkElement card, bool sheet) { }
    public void Sheet(string title, FrameworkElement body) { }
    public void Dialog(string icon, Color color, string title, string message, string okText, Action onOk, string cancelText = "Cancel", Action? onCancel = null) { }
    public void CloseOverlay() { }
    public void LockOverlay() { }
    public void UnlockOverlay() { }
    public void AddLayer(UIElement layer) { }
    public void RemoveLayer(UIElement layer) { }
    public void Toast(string text) { }
    public void Rebuild(Action then) { }
    public void Open(string url) { }
    public void Wa(string message) { }
    public void Call(string? number = null) { }
    public void CallSheet() { }
    public void Maps() { }
    public void Copy(string text) { }
    public void Share(string text) { }
    public void OpenFolder(string path) { }
    public void Bill(string plan) { }
    public void Nav(string target, string title) { }
    public void Onboarding() { }
    public void CheckUpdate(bool manual) { }
    public IntPtr SnapHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) => IntPtr.Zero;
    public static FrameworkElement Scroll(StackPanel body, double maxWidth) => body;
}
