/*
 * Keeps AI chats in the app store under "chats", lists them, shows the open one and sends it to a
 * remote service. Each chat is a JSON object with id, title, ts (last use), cr (creation) and
 * msgs; each message has r ("u" or "a"), text c, ts, and optionally att, files or err. The open
 * chat `cur` is a detached copy: Save, Delete, Pin and ClearAll write to the store, and FillSide
 * re-reads `cur` from it. Send adds the user's message, saves it and awaits Post, which sends the
 * whole history with the attachments' text and images. It then appends and saves the reply, unless
 * the chat was deleted while it waited.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SollaVo;

/// <summary>Tab 2, Ixreto AI: saved chats on the left, the open chat, and the input bar.</summary>
public class ChatPanel : Grid
{
    // AI service: POST {"messages":[{"role":"user"|"assistant","content":text}], "files":Attachments.FilesBlock text,
    // "images":[data URLs]} -> 200 {"reply":text, "files":[{"name","data":base64}] (optional)}; otherwise {"error":text}.
    public static string Url = "https://sync.example/api/ai-chat.php";
    /// <summary>
    /// One client serves every request; a reply slower than 90 s cancels with
    /// TaskCanceledException, which Send reports as "no reply in time".
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Kept in the app store so it persists; AccessChanged is what applies a new value to this
    /// panel.
    /// </summary>
    public static bool FileAccess { get => AppStore.GetB("fileAccess"); set => AppStore.Set("fileAccess", value); }

    // Drops chats last used more than `chatKeep` days ago; pinned chats stay. 0 keeps everything.
    public static void Prune()
    {
        // A missing or non-numeric setting leaves days at 0, which keeps everything.
        int.TryParse(AppStore.Get("chatKeep", "0"), out var days);
        if (days <= 0) return;
        // Cut-off in Unix milliseconds: 30 days gives Now() minus 2,592,000,000, and an unpinned
        // chat whose ts is below that is dropped.
        var cut = Now() - days * 86400000L;
        var all = AppStore.List("chats");
        var keep = all.Where(c => AppStore.GetBool(c?["pin"]) || AppStore.Num(c?["ts"]) >= cut).ToList();
        // Writes only when something was dropped; each kept node is re-parsed because a JsonNode
        // that already has a parent cannot be added to a new array.
        if (keep.Count < all.Count) AppStore.SaveList("chats", new JsonArray(keep.Select(c => JsonNode.Parse(c!.ToJsonString())).ToArray()));
    }
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    readonly MainWindow w;
    /// <summary>
    /// side holds the chat list, msgs the bubbles of the open chat.
    /// </summary>
    readonly StackPanel side = UiKit.Col(), msgs = UiKit.Col();
    readonly ScrollViewer scroll;
    readonly Screens.Field box = new("Ask Ixreto AI anything…");
    readonly WrapPanel tray = UiKit.Wrap();
    readonly FrameworkElement attach;
    readonly TextBlock syncLabel = UiKit.CreateText("", 13.5, UiKit.MUTED, 700, false);
    /// <summary>
    /// Files chosen for the next message, capped at Attachments.MaxFiles; Send moves them into the
    /// message and empties the list.
    /// </summary>
    readonly List<AttItem> pending = new();
    JsonObject? cur;      // the open chat; null = a new chat not saved yet
    bool busy;            // a reply is being waited for

    public ChatPanel(MainWindow w)
    {
        this.w = w;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        ColumnDefinitions.Add(new ColumnDefinition());

        var left = new DockPanel { Margin = new Thickness(14, 14, 8, 14) };
        // Only forgets the open chat; nothing is stored until the first Send.
        var add = UiKit.Primary("New chat", "i-new", () => { cur = null; FillSide(); Show(); box.Box.Focus(); });
        DockPanel.SetDock(add, Dock.Top); left.Children.Add(add);
        var sync = UiKit.MakeTappable(new Border { Padding = new Thickness(10, 12, 10, 4), Background = Brushes.Transparent, Child = Line("i-shield", syncLabel) }, () => Screens.SyncDialog(w), lift: false);
        DockPanel.SetDock(sync, Dock.Bottom); left.Children.Add(sync);
        left.Children.Add(new ScrollViewer { Content = side, Margin = new Thickness(0, 12, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Children.Add(left);

        var right = new DockPanel { Margin = new Thickness(8, 14, 14, 14) };
        var bar = UiKit.Col(); DockPanel.SetDock(bar, Dock.Bottom);
        bar.Children.Add(tray);
        var input = new DockPanel();
        attach = UiKit.MakeTappable(new Border { Padding = new Thickness(10), Background = Brushes.Transparent, Child = UiKit.Ico("i-clip", 22, UiKit.MUTED), ToolTip = "Attach photos or documents" }, Attach);
        DockPanel.SetDock(attach, Dock.Left); input.Children.Add(attach);
        var send = UiKit.Primary("Send", "i-send", Send); send.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(send, Dock.Right); input.Children.Add(send);
        input.Children.Add(box);
        bar.Children.Add(input);
        right.Children.Add(bar);
        // PreviewKeyDown sees Enter before the text box does, so Enter sends instead of adding a
        // newline; modifiers are not checked, so Shift+Enter sends too.
        box.Box.PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Send(); }
            // Ctrl+V with a picture on the clipboard attaches it as a photo; text pastes as usual.
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && FileAccess && Clipboard.ContainsImage())
            { e.Handled = true; if (pending.Count < Attachments.MaxFiles) Added(new[] { Attachments.FromBitmap(Clipboard.GetImage()) }); else w.Toast("Up to " + Attachments.MaxFiles + " files per message"); }
        };
        scroll = new ScrollViewer { Content = msgs, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) };
        right.Children.Add(scroll);
        Grid.SetColumn(right, 1); Children.Add(right);

        // Must come after attach is built, since AccessChanged sets its visibility.
        AccessChanged();
        FillSide();
    }

    static FrameworkElement Line(string icon, TextBlock t)
    {
        var r = UiKit.Row(); r.Children.Add(UiKit.WithMargin(UiKit.Ico(icon, 18, UiKit.SuccessColor), 0, 0, 8, 0)); r.Children.Add(t); return r;
    }

    /// <summary>
    /// Always starts a fresh unsaved chat and puts the question in the box.
    /// </summary>
    public void Ask(string q)
    {
        cur = null; Show();
        box.Text = q;
        // Behind the AI PIN the question waits in the box; once the PIN is entered it is shown there to send.
        if (!Lock.HasPin || w.AiUnlocked) Send();
    }

    public void AccessChanged()
    {
        // Turning access off also drops any pending attachments, and Show redraws so the welcome
        // text matches the setting.
        var on = FileAccess;
        attach.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) { pending.Clear(); FillTray(); }
        Show();
    }

    // Refills the chat list and re-reads the open chat (a sync merge, prune or clear may have changed it).
    public void FillSide()
    {
        var all = AppStore.List("chats").OfType<JsonObject>().ToList();
        // Skipped while a reply is awaited, so cur stays the same object that Send is appending
        // to.
        if (cur != null && !busy)
        {
            var id = AppStore.ToDisplayString(cur["id"]);
            var now = all.FirstOrDefault(c => AppStore.ToDisplayString(c["id"]) == id);
            // A chat no longer in the store (deleted, pruned or cleared) closes; otherwise cur
            // becomes a fresh copy, so later edits don't touch the stored node.
            cur = now == null ? null : (JsonObject)JsonNode.Parse(now.ToJsonString())!;
            Show();
        }
        syncLabel.Text = ChatSync.IsEnabled ? "Encrypted sync is on" : "Sync across devices";
        side.Children.Clear();
        if (all.Count == 0) side.Children.Add(UiKit.WithMargin(UiKit.CreateText("Your chats appear here.", 13.5, UiKit.FAINT, 500), 6, 8, 6, 0));
        // Pinned chats first, then the most recently used.
        foreach (var c in all.OrderByDescending(c => AppStore.GetBool(c["pin"])).ThenByDescending(c => AppStore.Num(c["ts"])))
        {
            var id = AppStore.ToDisplayString(c["id"]);
            bool pin = AppStore.GetBool(c["pin"]), open = cur != null && AppStore.ToDisplayString(cur["id"]) == id;
            var row = new DockPanel();
            var del = UiKit.MakeTappable(new Border { Padding = new Thickness(6), Background = Brushes.Transparent, Child = UiKit.Ico("i-trash", 16, UiKit.FAINT), ToolTip = "Delete" }, () => Delete(id), lift: false);
            var pn = UiKit.MakeTappable(new Border { Padding = new Thickness(6), Background = Brushes.Transparent, Child = UiKit.Ico("i-pin", 16, pin ? UiKit.BRAND : UiKit.FAINT), ToolTip = pin ? "Unpin" : "Pin" }, () => Pin(id), lift: false);
            DockPanel.SetDock(del, Dock.Right); DockPanel.SetDock(pn, Dock.Right);
            row.Children.Add(del); row.Children.Add(pn);
            var t = UiKit.Col();
            t.Children.Add(UiKit.CreateText(Title(c), 14, open ? UiKit.BRAND : UiKit.TEXT, 700, false));
            // ts is in Unix milliseconds, shown in local time.
            t.Children.Add(UiKit.CreateText(DateTimeOffset.FromUnixTimeMilliseconds((long)AppStore.Num(c["ts"])).LocalDateTime.ToString("d MMM, h:mm tt"), 12, UiKit.FAINT, 500, false));
            row.Children.Add(t);
            var item = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 8, 4, 8), Margin = new Thickness(0, 0, 0, 4), Child = row,
                Background = open ? UiKit.ToBrush(UiKit.BRAND_SOFT) : Brushes.Transparent };
            // The tap looks the chat up in the store by id, because the captured row data may be
            // stale after a later refill.
            side.Children.Add(UiKit.MakeTappable(item, () => { var o = AppStore.List("chats").FirstOrDefault(x => AppStore.ToDisplayString(x?["id"]) == id); if (o != null) { cur = (JsonObject)JsonNode.Parse(o.ToJsonString())!; FillSide(); Show(); } }, lift: false));
        }
    }
    static string Title(JsonObject c) { var t = AppStore.ToDisplayString(c["title"]); return t.Length > 0 ? t : "New chat"; }

    public void ClearAll()
    {
        AppStore.SaveList("chats", new JsonArray());
        cur = null; pending.Clear(); FillTray();
        FillSide(); Show();
    }

    void Delete(string id)
    {
        // Every kept node is re-parsed so it can join the new array.
        AppStore.SaveList("chats", new JsonArray(AppStore.List("chats").Where(c => AppStore.ToDisplayString(c?["id"]) != id).Select(c => JsonNode.Parse(c!.ToJsonString())).ToArray()));
        if (cur != null && AppStore.ToDisplayString(cur["id"]) == id) cur = null;
        FillSide(); Show();
        w.Toast("Chat deleted");
    }

    void Pin(string id)
    {
        // Parses a copy of the whole list so its nodes can be edited and saved back.
        var all = JsonNode.Parse(AppStore.List("chats").ToJsonString())!.AsArray();
        var now = Now();
        // The edit time moves so a sync carries the pin to other devices.
        foreach (var c in all.OfType<JsonObject>().Append(cur).OfType<JsonObject>().Where(c => AppStore.ToDisplayString(c["id"]) == id))
        { if (AppStore.GetBool(c["pin"])) c.Remove("pin"); else c["pin"] = true; c["ts"] = now; }
        AppStore.SaveList("chats", all);
        FillSide();
    }

    // Writes this chat into the store (new chats go first).
    static void Save(JsonObject chat)
    {
        var id = AppStore.ToDisplayString(chat["id"]);
        // The chat goes first as a parsed copy, and any stored entry with the same id is skipped,
        // so saving moves it to the top without duplicating it.
        var all = new JsonArray { JsonNode.Parse(chat.ToJsonString()) };
        foreach (var c in AppStore.List("chats")) if (AppStore.ToDisplayString(c?["id"]) != id) all.Add(JsonNode.Parse(c!.ToJsonString()));
        AppStore.SaveList("chats", all);
    }

    // ---------- the open chat ----------

    void Show()
    {
        msgs.Children.Clear();
        // With no chat, or a chat with no messages, the welcome panel is shown instead of bubbles.
        if (cur?["msgs"] is not JsonArray ms || ms.Count == 0)
        {
            var hi = UiKit.Col(); hi.Margin = new Thickness(0, 60, 0, 0); hi.HorizontalAlignment = HorizontalAlignment.Center;
            hi.Children.Add(UiKit.Center(UiKit.Badge("i-spark", UiKit.BRAND, 64)));
            var h = UiKit.Heading("Ixreto AI", 24); h.TextAlignment = TextAlignment.Center; h.Margin = new Thickness(0, 14, 0, 4); hi.Children.Add(h);
            var p = UiKit.Paragraph(FileAccess ? "Ask anything, or attach a photo, PDF, Word, Excel or text file." : "Ask anything about cameras, repairs and our shop.");
            p.TextAlignment = TextAlignment.Center; hi.Children.Add(p);
            msgs.Children.Add(hi);
        }
        else foreach (var m in ms.OfType<JsonObject>()) msgs.Children.Add(Bubble(m));
        // The typing dots appear only when the open chat is the one awaiting a reply. Ids are
        // compared because cur may be a reloaded copy.
        if (busy && cur != null && waiting != null && AppStore.ToDisplayString(cur["id"]) == AppStore.ToDisplayString(waiting["id"])) msgs.Children.Add(UiKit.WithMargin(EffectFactory.Typing(), 0, 6, 0, 6));
        scroll.ScrollToEnd();
    }
    JsonObject? waiting;

    FrameworkElement Bubble(JsonObject m)
    {
        // r "u" marks the user's messages; err marks a failed reply, drawn in red.
        bool me = AppStore.ToDisplayString(m["r"]) == "u", err = AppStore.GetBool(m["err"]);
        var col = UiKit.Col();
        if (m["att"] is JsonArray atts) foreach (var a in atts.OfType<JsonObject>())
        {
            var th = AppStore.ToDisplayString(a["th"]);
            // Only image attachments try a thumbnail from th; when Attachments.Bitmap gives null,
            // a chip is drawn instead.
            var bmp = AppStore.ToDisplayString(a["k"]) == "img" ? Attachments.Bitmap(th) : null;
            if (bmp != null)
            {
                var img = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new System.Windows.Controls.Image { Source = bmp, MaxHeight = 180, MaxWidth = 260, Stretch = Stretch.Uniform } };
                // Tapping a thumbnail opens the attachment's stored file (f) through View.
                col.Children.Add(UiKit.MakeTappable(img, () => View(AppStore.ToDisplayString(a["f"]))));
            }
            else col.Children.Add(UiKit.WithMargin(Chip(AppStore.ToDisplayString(a["k"]) == "img" ? "i-img" : "i-file", AppStore.ToDisplayString(a["n"]), me), 0, 0, 0, 6));
        }
        var text = AppStore.ToDisplayString(m["c"]);
        if (text.Length > 0) col.Children.Add(UiKit.CreateText(text, 14.5, me ? Colors.White : err ? UiKit.RED : UiKit.TEXT, 500));
        // Files a reply carries: saved with a Save as window while file access is on.
        if (m["files"] is JsonArray fs) foreach (var f in fs.OfType<JsonObject>())
        {
            // GetFileName keeps only the last segment of the name the service sent, so the dialog
            // suggests a bare file name.
            var name = Path.GetFileName(AppStore.ToDisplayString(f["name"]));
            var c = Chip("i-down", name + (FileAccess ? "  ·  Save as…" : "  (turn on file access to save)"), me);
            c.Margin = new Thickness(0, 8, 0, 0);
            col.Children.Add(FileAccess ? UiKit.MakeTappable(c, () => SaveAs(name, AppStore.ToDisplayString(f["data"])), lift: false) : c);
        }
        // User bubbles sit on the right with a 60-unit gap on the left; replies mirror that on the
        // left.
        var b = new Border { Child = col, CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(me ? 60 : 0, 6, me ? 0 : 60, 6),
            HorizontalAlignment = me ? HorizontalAlignment.Right : HorizontalAlignment.Left, Background = UiKit.ToBrush(me ? UiKit.BRAND : UiKit.SURF) };
        if (!me) { b.BorderBrush = UiKit.ToBrush(UiKit.LINE); b.BorderThickness = new Thickness(1); }
        return b;
    }

    static Border Chip(string icon, string text, bool me)
    {
        var r = UiKit.Row();
        r.Children.Add(UiKit.WithMargin(UiKit.Ico(icon, 16, me ? Colors.White : UiKit.BRAND), 0, 0, 6, 0));
        r.Children.Add(UiKit.CreateText(text, 13, me ? Colors.White : UiKit.TEXT, 700, false));
        return new Border { Child = r, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Left,
            Background = UiKit.ToBrush(me ? Color.FromArgb(51, 255, 255, 255) : UiKit.SURF2) };
    }

    static void View(string full)
    {
        // The file opens only when Attachments.ViewCopy returns a path and Sec.ViewableFile
        // accepts it; otherwise nothing happens.
        var p = Attachments.ViewCopy(full);
        if (p != null && Sec.ViewableFile(p)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
    }

    void SaveAs(string name, string data)
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = "All files|*.*" };
        if (d.ShowDialog(Window.GetWindow(this)) != true) return;
        // The data is the base64 string from the reply; a malformed string or a failed write ends
        // in a toast with the exception message.
        try { File.WriteAllBytes(d.FileName, Convert.FromBase64String(data)); w.Toast("Saved " + Path.GetFileName(d.FileName)); }
        catch (Exception e) { w.Toast("Couldn't save: " + e.Message); }
    }

    // ---------- attachments ----------

    void Attach()
    {
        if (!FileAccess) return;
        if (pending.Count >= Attachments.MaxFiles) { w.Toast("Up to " + Attachments.MaxFiles + " files per message"); return; }
        var d = new Microsoft.Win32.OpenFileDialog { Filter = Attachments.Filter, Multiselect = true };
        if (d.ShowDialog(Window.GetWindow(this)) != true) return;
        // Files beyond the room left are dropped with a toast: with MaxFiles 5, 3 pending and 4
        // chosen, the first 2 are kept.
        var paths = d.FileNames.Take(Attachments.MaxFiles - pending.Count).ToList();
        if (paths.Count < d.FileNames.Length) w.Toast("Up to " + Attachments.MaxFiles + " files per message");
        LoadFiles(paths);
    }
    /// <summary>
    /// Loading runs off the UI thread; the await resumes on it, so Added can touch pending and the
    /// tray.
    /// </summary>
    async void LoadFiles(List<string> paths) => Added(await Task.Run(() => paths.Select(Attachments.Load).ToList()));

    void Added(IEnumerable<AttItem> items)
    {
        // Failed loads are reported by name and skipped; the cap is checked again because a
        // clipboard image may have been added meanwhile.
        foreach (var a in items)
            if (a.Error.Length > 0) w.Toast(a.Name + ": " + a.Error);
            else if (pending.Count < Attachments.MaxFiles) pending.Add(a);
        FillTray();
    }

    void FillTray()
    {
        tray.Children.Clear();
        foreach (var a in pending)
        {
            var c = Chip(a.Kind == "img" ? "i-img" : "i-file", a.Name + "  ✕", false);
            c.Margin = new Thickness(0, 0, 8, 8); c.ToolTip = "Remove";
            // Each chip captures its own item, so a tap removes only that file.
            tray.Children.Add(UiKit.MakeTappable(c, () => { pending.Remove(a); FillTray(); }, lift: false));
        }
    }

    // ---------- send ----------

    async void Send()
    {
        var q = box.Text.Trim();
        // Ignored while a reply is awaited, and when there is neither text nor a file.
        if (busy || (q.Length == 0 && pending.Count == 0)) return;
        var now = Now();
        // The first message creates the chat with a new id; cr keeps the creation time and ts the
        // last use.
        var chat = cur ??= new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["title"] = "", ["ts"] = now, ["cr"] = now, ["msgs"] = new JsonArray() };
        // The title comes from the first text, or the first file's name, cut to 60 characters: a
        // 75-character question becomes its first 60 characters plus "…".
        if (AppStore.ToDisplayString(chat["title"]).Length == 0) { var t = q.Length > 0 ? q : pending[0].Name; chat["title"] = t.Length > 60 ? t[..60] + "…" : t; }
        var m = new JsonObject { ["r"] = "u", ["c"] = q, ["ts"] = now };
        if (pending.Count > 0) m["att"] = new JsonArray(pending.Select(a => (JsonNode)Attachments.ToJson(a)).ToArray());
        chat["msgs"]!.AsArray().Add(m); chat["ts"] = now;
        // The box and tray are cleared before the request, so the message shows as sent at once.
        box.Text = ""; pending.Clear(); FillTray();
        Save(chat);
        // waiting marks this chat for the typing indicator in Show.
        busy = true; waiting = chat;
        FillSide(); Show();

        JsonObject reply;
        try { reply = await Post(chat); }
        catch (Exception e) { reply = new JsonObject { ["r"] = "a", ["c"] = "Sorry, Ixreto AI could not answer right now (" + (e is TaskCanceledException ? "no reply in time" : e.Message) + "). Please try again.", ["err"] = true }; }
        busy = false; waiting = null;
        // A chat deleted (or cleared) while waiting is not brought back by its reply.
        if (chat != cur && !AppStore.List("chats").Any(c => AppStore.ToDisplayString(c?["id"]) == AppStore.ToDisplayString(chat["id"]))) return;
        // The timestamp is cloned because a node can have only one parent.
        reply["ts"] = Now(); chat["ts"] = reply["ts"]!.DeepClone();
        chat["msgs"]!.AsArray().Add(reply);
        Save(chat);
        FillSide(); Show();
    }

    // The whole conversation goes each time (the service keeps nothing), with the text of every file in it.
    static async Task<JsonObject> Post(JsonObject chat)
    {
        var hist = new JsonArray(); var atts = new List<AttItem>();
        foreach (var m in chat["msgs"]!.AsArray().OfType<JsonObject>())
        {
            // Attachments from every message are gathered, so earlier turns' files go again with
            // each request.
            if (m["att"] is JsonArray a) atts.AddRange(a.Where(x => x != null).Select(x => Attachments.FromJson(x!)));
            var c = AppStore.ToDisplayString(m["c"]);
            // Error replies and empty texts are left out; "u" maps to user, anything else to
            // assistant.
            if (!AppStore.GetBool(m["err"]) && c.Length > 0) hist.Add(new JsonObject { ["role"] = AppStore.ToDisplayString(m["r"]) == "u" ? "user" : "assistant", ["content"] = c });
        }
        var body = new JsonObject { ["messages"] = hist, ["files"] = Attachments.FilesBlock(atts),
            ["images"] = new JsonArray(atts.Where(a => a.DataUrl.Length > 0).Select(a => (JsonNode)a.DataUrl).ToArray()) };
        using var rq = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        rq.Headers.UserAgent.ParseAdd("SollaVo-Windows/" + AppStore.Version);
        using var r = await Http.SendAsync(rq);
        var t = await r.Content.ReadAsStringAsync();
        // A body that isn't a JSON object becomes an empty object, so the check below falls back
        // to the status code.
        JsonObject j; try { j = JsonNode.Parse(t) as JsonObject ?? new JsonObject(); } catch { j = new JsonObject(); }
        var reply = AppStore.ToDisplayString(j["reply"]);
        // A 500 with {"error":"quota"} throws "quota"; a 200 without a reply throws "server error
        // 200".
        if (!r.IsSuccessStatusCode || reply.Length == 0) { var e = AppStore.ToDisplayString(j["error"]); throw new Exception(e.Length > 0 ? e : "server error " + (int)r.StatusCode); }
        var o = new JsonObject { ["r"] = "a", ["c"] = reply };
        // The file list is cloned because its nodes belong to the parsed response.
        if (j["files"] is JsonArray fs && fs.Count > 0) o["files"] = fs.DeepClone();
        return o;
    }
}
