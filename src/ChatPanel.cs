namespace SollaVo;

// SKELETON: the AI chat helper replaces this file.
public class ChatPanel : System.Windows.Controls.Grid
{
    public ChatPanel(MainWindow w) { }
    public static bool FileAccess;
    public static void Prune() { }
    public void Ask(string q) { }
    public void AccessChanged() { }
    public void FillSide() { }
    public void ClearAll() { }
}
