namespace SollaVo;

/// <summary>Contact actions the tools share.</summary>
internal static class ContactActions
{
    /// <summary>Keeps a copy in My requests, its type the text's first line less a closing " request"
    /// (the "Repair request" wizard saves type "Repair", as the visit booking saves "Visit"), then
    /// hands the text to WhatsApp. An empty text just opens the chat.</summary>
    public static void ChatText(MainWindow a, string text)
    {
        if (text.Length > 0) AppStore.AddRequest(System.Text.RegularExpressions.Regex.Replace(text.Split('\n')[0], " request$", ""), text);
        a.Wa(text);
    }
}
