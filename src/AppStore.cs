using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Text.RegularExpressions;
namespace SollaVo;
static class AppStore
{
    public static string Lang = "en", Version = "10.5.0"; public static int Code = 142;
    public static readonly string Dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SollaVo");
    static string PFile => Path.Combine(Dir, "settings.json");
    public static JsonObject Content, Shop, Icons, Preferences;
    public static string Res(string path) { using var sr = new StreamReader(System.Windows.Application.GetResourceStream(new System.Uri("pack://application:,,,/assets/" + path)).Stream, Encoding.UTF8); return sr.ReadToEnd(); }
    public static void Init()
    {
        Content = JsonNode.Parse(Res("content.json")).AsObject(); Icons = JsonNode.Parse(Res("icons.json")).AsObject(); Shop = Content["shop"].AsObject();
        bool migrate = false;
        // Any read, decrypt or parse failure starts from empty preferences. A file without the
        // "dpapi1:" prefix is read and then rewritten encrypted below.
        try { Directory.CreateDirectory(Dir); var raw = File.Exists(PFile) ? File.ReadAllText(PFile) : null; migrate = raw != null && !raw.StartsWith("dpapi1:"); Preferences = raw != null ? JsonNode.Parse(Sec.Unprotect(raw)).AsObject() : new JsonObject(); } catch { Preferences = new JsonObject(); }
        if (migrate) Save();
        Sec.CleanTemp(); Lang = Get("lang", "en"); UiKit.TextSize(int.TryParse(Get("textSize", "1"), out var ts) ? ts : 1);
        var av = typeof(AppStore).Assembly.GetName().Version; if (av != null) Version = $"{av.Major}.{av.Minor}" + (av.Build > 0 ? "." + av.Build : "");
    }
    public static string Get(string k, string def = "") => Preferences[k] is JsonValue v && v.TryGetValue(out string s) ? s : def;
    public static bool GetB(string k) => Preferences[k] is JsonValue v && v.TryGetValue(out bool b) && b;
    public static void Set(string k, JsonNode v) { Preferences[k] = v; Save(); }
    public static void Save()
    {
        // Writes to a temp file and moves it over the target, so a crash leaves either the old or
        // the new file. If encryption fails, nothing is written.
        try { var enc = Sec.Protect(Preferences.ToJsonString()); if (enc == null) return; var tmp = PFile + ".tmp"; File.WriteAllText(tmp, enc); File.Move(tmp, PFile, true); } catch { }
    }
    public static string ToDisplayString(JsonNode n) { if (n is JsonValue v) return v.TryGetValue(out string s) ? s : v.ToJsonString(); if (n is JsonObject o) return LocalizeNode(o); return n == null ? "" : n.ToJsonString(); }
    public static string LocalizeNode(JsonNode n)
    {
        // An empty or missing translation falls back to the "en" entry.
        if (n is JsonObject o) { var s = ToDisplayString(o[Lang]); return s.Length > 0 ? s : ToDisplayString(o["en"]); }
        return ToDisplayString(n);
    }
    public static double Num(JsonNode n) { try { return n.GetValue<double>(); } catch { return 0; } }
    /// <summary>
    /// Non-integer numbers are truncated toward zero, so 3.9 gives 3; anything unreadable gives 0.
    /// </summary>
    public static int GetInt(JsonNode n) { try { return n.GetValue<int>(); } catch { return (int)Num(n); } }
    public static string GetShopString(string k) => ToDisplayString(Shop[k]);
    public static JsonArray GetArray(string k) => Content[k] as JsonArray; public static JsonObject GetObject(string k) => Content[k] as JsonObject;
    public static string Translate(string k) { var d = Content["T"].AsObject();
        // Lookup order is the current language, then "en", then the key itself.
        return d[Lang] is JsonObject o && o[k] != null ? ToDisplayString(o[k]) : d["en"][k] == null ? k : ToDisplayString(d["en"][k]); }
    public static bool GetBool(JsonNode n) => n is JsonValue v && v.TryGetValue(out bool b) && b;
    // ---- chat store: one encrypted file per chat plus an encrypted index of chat metadata.
    // A chat's message file is rewritten only when its content hash changes.
    static readonly Dictionary<string, string> chatHash = new();
    static string OldChatFile => Path.Combine(Dir, "chats.dat");
    static string ChatDir => Path.Combine(Dir, "chats");
    static string SafeId(string id) => Regex.Replace(id ?? "", "[^A-Za-z0-9_-]", "");
    static string Hash(string s) { using var h = System.Security.Cryptography.SHA256.Create(); return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }
    static void WriteAtomic(string path, string data) { var tmp = path + ".tmp"; File.WriteAllText(tmp, data); File.Move(tmp, path, true); }
    static JsonArray ReadChats()
    {
        var arr = new JsonArray();
        var idx = Path.Combine(ChatDir, "index.dat");
        if (!File.Exists(idx))
        {   // No index yet: import the previous single-file store or the copy kept in the preferences into the per-chat layout
            try
            {   JsonArray legacy = null;
                if (File.Exists(OldChatFile)) { var raw = Sec.Unprotect(File.ReadAllText(OldChatFile)); if (raw != null) legacy = JsonNode.Parse(raw)!.AsArray(); }
                else if (Preferences["chats"] is JsonArray pc) legacy = JsonNode.Parse(pc.ToJsonString())!.AsArray();
                // Old copies are removed only after the per-chat layout has been written in full,
                // so a failed import is retried on the next start.
                if (legacy != null && WriteChats(legacy)) { try { File.Delete(OldChatFile); } catch { } if (Preferences.Remove("chats")) Save(); }
            } catch { }
        }
        try
        {
            if (File.Exists(idx))
                foreach (var n in JsonNode.Parse(Sec.Unprotect(File.ReadAllText(idx)) ?? "[]")!.AsArray())
                {
                    if (n == null) continue; var id = SafeId(ToDisplayString(n["id"])); if (id.Length == 0) continue;
                    var c = JsonNode.Parse(n.ToJsonString())!.AsObject(); var f = Path.Combine(ChatDir, id + ".dat"); var msgs = new JsonArray();
                    // The hash is taken from the stored text, so an unchanged chat is not
                    // rewritten on the next save. A file that can't be read or parsed loads as no
                    // messages with the hash of none, so it is kept unless the chat changes.
                    if (File.Exists(f)) { try { var raw = Sec.Unprotect(File.ReadAllText(f)); msgs = JsonNode.Parse(raw)!.AsArray(); chatHash[id] = Hash(raw); } catch { chatHash[id] = Hash("[]"); } }
                    c["msgs"] = msgs; arr.Add(c);
                }
        }
        catch { }
        return arr;
    }
    // Returns false if any part could not be encrypted/written so the caller can surface it (unlike the rest of this store, which is fail-silent) rather than drop data.
    static bool WriteChats(JsonArray all)
    {
        try
        {
            Directory.CreateDirectory(ChatDir);
            var index = new JsonArray(); var kept = new HashSet<string>(); bool ok = true;
            foreach (var n in all)
            {
                // Ids are stripped to letters, digits, '_' and '-' before use as file names;
                // entries that end up empty are skipped.
                if (n is not JsonObject c) continue; var id = SafeId(ToDisplayString(c["id"])); if (id.Length == 0) continue; kept.Add(id);
                var json = c["msgs"] is JsonArray m ? m.ToJsonString() : "[]"; var h = Hash(json); var fpath = Path.Combine(ChatDir, id + ".dat");
                // The file is rewritten when the hash is unknown, differs, or the file has
                // vanished. The hash is recorded only after a successful write, so a failed write
                // is retried on the next save.
                if (!chatHash.TryGetValue(id, out var have) || have != h || !File.Exists(fpath))
                {
                    // A failed encryption aborts the whole write before the index is replaced, so
                    // the old index keeps pointing at the old files.
                    var enc = Sec.Protect(json); if (enc == null) return false;
                    try { WriteAtomic(fpath, enc); chatHash[id] = h; } catch { ok = false; }
                }
                var lite = new JsonObject();
                foreach (var kv in c) if (kv.Key != "msgs") lite[kv.Key] = kv.Value == null ? null : JsonNode.Parse(kv.Value.ToJsonString())!;
                index.Add(lite);
            }
            var ie = Sec.Protect(index.ToJsonString());
            if (ie == null) return false;
            WriteAtomic(Path.Combine(ChatDir, "index.dat"), ie);
            // Runs after the new index is written, so any .dat file whose id is no longer listed
            // is removed and its hash forgotten.
            foreach (var f in Directory.GetFiles(ChatDir, "*.dat"))
            {
                var name = Path.GetFileNameWithoutExtension(f);
                if (name != "index" && !kept.Contains(name)) { try { File.Delete(f); } catch { } chatHash.Remove(name); }
            }
            return ok;
        }
        catch { return false; }
    }
    static JsonArray chatCache; // Chats are read from disk once and then kept in memory.
    public static JsonArray List(string k) { if (k == "chats") return chatCache ?? (chatCache = ReadChats()); return Preferences[k] as JsonArray ?? new JsonArray(); }
    public static void SaveList(string k, JsonArray a)
    {
        // The cache holds a deep copy, so later edits to the caller's array don't change it. Write
        // failures are reported rather than thrown.
        if (k == "chats") { chatCache = JsonNode.Parse(a.ToJsonString())!.AsArray(); if (!WriteChats(chatCache)) Sec.Insecure("chats"); ChatSync.Dirty(); return; }
        Preferences[k] = JsonNode.Parse(a.ToJsonString())!; Save();
    }
    public static bool IsFav(string id) => List("favs").Any(o => ToDisplayString(o?["id"]) == id);
    public static void ToggleFav(string id, string t, string s)
    {
        var f = List("favs"); var n = new JsonArray(); bool has = false;
        // Saving without the matching id removes it; otherwise the id is appended, so each call
        // toggles.
        foreach (var o in f) { if (ToDisplayString(o?["id"]) == id) has = true; else n.Add(JsonNode.Parse(o.ToJsonString())!); }
        if (!has) n.Add(new JsonObject { ["id"] = id, ["t"] = t, ["s"] = s });
        SaveList("favs", n);
    }
    public static void AddRequest(string type, string text)
    {
        var items = List("reqs");
        var a = new JsonArray { new JsonObject { ["type"] = type, ["text"] = text, ["at"] = System.DateTimeOffset.Now.ToUnixTimeMilliseconds() } };
        // The new entry goes first, followed by up to 40 older ones, so at most 41 are kept.
        foreach (var o in items.Take(40)) a.Add(JsonNode.Parse(o.ToJsonString()));
        SaveList("reqs", a);
    }
    public static List<string> ToStringList(JsonNode a) => a is JsonArray ar ? ar.Select(ToDisplayString).ToList() : new();
    public static string Fill(string tpl, Dictionary<string, string> v)
    {
        // Optional [ ] block - dropped entirely when any placeholder inside it is empty - the bit {x|y} can't express
        string valueOf(string k) => v.TryGetValue(k, out var x) ? (x ?? "").Trim() : "";
        var sb = new StringBuilder();
        for (int i = 0; i < tpl.Length;)
        {
            char c = tpl[i];
            if (c == '[')
            {
                // An unmatched '[' ends bracket handling: the rest of the template is copied
                // through unchanged.
                int close = tpl.IndexOf(']', i); if (close < 0) { sb.Append(tpl[i..]); break; }
                var inner = tpl.Substring(i + 1, close - i - 1);
                // The block is kept only when every {name inside it resolves to a non-blank value;
                // a block with no placeholders is always kept. Kept text is filled recursively, so
                // nested braces and brackets still work.
                if (Regex.Matches(inner, @"\{(\w+)").All(m => valueOf(m.Groups[1].Value).Length > 0)) sb.Append(Fill(inner, v));
                i = close + 1; continue;
            }
            if (c == '{')
            {
                int depth = 1, j = i + 1;
                // Braces are matched by depth, so {a?{b}:c} is taken whole. If the template ends
                // first, j stops at its length and the body loses its last character (a closing
                // '{' gives an empty body).
                while (j < tpl.Length && depth > 0) { if (tpl[j] == '{') depth++; else if (tpl[j] == '}') depth--; j++; }
                var body = tpl.Substring(i + 1, Math.Max(0, j - i - 2));
                int qm = body.IndexOf('?'), pipe = body.IndexOf('|');
                // Only a word-character key before '?' makes a conditional, so {x|y?} or {?a} fall
                // through to the fallback or plain-key cases.
                if (qm > 0 && Regex.IsMatch(body[..qm], @"^\w+$"))
                {
                    var key = body[..qm]; var opts = body[(qm + 1)..];
                    // Split NESTED selectors at the branch's ':' (e.g. {r?Return Window:dt?:clock}) - the inner branch's ':' has '}' before it
                    int d = 0, split = -1, last = -1;
                    // A ':' counts as the branch split only at depth 0 and right after a '}', so a
                    // nested selector's own ':' stays inside the yes branch; with no such ':', the
                    // last ':' at depth 0 is used, so one in a nested no branch stays inside it.
                    for (int k = 0; k < opts.Length; k++) { var ch = opts[k]; if (ch == '{') d++; else if (ch == '}') d--; else if (ch == ':' && d == 0) { if (k > 0 && opts[k - 1] == '}') { split = k; break; } last = k; } }
                    if (split < 0) split = last;
                    var yes = split >= 0 ? opts[..split] : opts;
                    var no = split >= 0 ? opts[(split + 1)..] : "";
                    sb.Append(Fill(valueOf(key).Length > 0 ? yes : no, v));
                }
                else if (pipe > 0)
                {
                    // {name|fallback} prints the trimmed value, or the fallback text as written,
                    // which is not filled further.
                    var x = valueOf(body[..pipe]); sb.Append(x.Length > 0 ? x : body[(pipe + 1)..]);
                }
                else sb.Append(valueOf(body));
                i = j; continue;
            }
            sb.Append(c); i++;
        }
        return sb.ToString();
    }
}
