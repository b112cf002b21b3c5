namespace SollaVo;

/// <summary>Contact actions the tools share.</summary>
internal static class Conactions
{
    /// <summary>Keeps a copy in My requests, headed by the text's first line, then hands the text to
    /// WhatsApp, as the visit booking and the warranty claim do. An empty text just opens the chat.</summary>
    public static void ChatText(MainWindow a, string text)
    {
        if (text.Length > 0) AppStore.AddRequest(text.Split('\n')[0], text);
        a.Wa(text);
    }
}
