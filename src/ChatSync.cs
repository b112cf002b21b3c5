/*
 * Keeps the app's chat list in step across devices through one encrypted document per sync code on
 * a sync server. Enable derives the key and auth token, checks them with a "get", stores the
 * config and runs a first Sync. Dirty debounces local edits into SyncNow, which runs Sync: it
 * fetches and opens the blob, merges it with the local list by per-chat timestamps and tombstones,
 * writes remote changes back on the UI thread, and re-boxes and puts the document when anything
 * must go up. The static mem cache, the busy and applying flags and the Known set tie these calls
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;

namespace SollaVo;

// Cross-device encrypted chat sync. The user picks a sync code and a passphrase.
// The code is the server's bucket address (SHA-256 marked id); a 64-byte PBKDF2
// output splits into an AES-256-GCM key (first half) and a server auth token
// (second half), so the passphrase never leaves the device and the server sees
// only opaque blobs it cannot read.
// Conflict policy: last-writer-wins per chat on the `updated` clock, upsert by
// stable id, plus a locally remembered "known" set so the server's delete is
// reconciled without an inbox protocol.
internal static class ChatSync
{
    /// <summary>
    /// Changing this changes the key and auth derived from every code and passphrase, so previously
    /// created buckets would no longer match; the value written into each blob as "it" is not read
    /// back by Open.
    /// </summary>
    public const int Iter = 210_000;
    /// <summary>
    /// NewCode maps each random byte onto these 31 characters by modulo, and all of them survive
    /// Norm unchanged.
    /// </summary>
    private const string Alpha = "ABCDEFGHJKMNPQRSTUVWXYZ23456789"; // no 0/O/1/I
    public static string Url = "https://sync.example/api/chat-sync.php";

    /// <summary>
    /// Code is the normalized code, Id the hex bucket name, Auth the hex server token, Key the
    /// 32-byte AES key, Rev the revision returned by the last put, and Known the chat ids present
    /// in the merged remote map after the last run.
    /// </summary>
    public sealed class SyncConfig { public string Code, Id, Auth; public byte[] Key; public int Rev; public HashSet<string> Known = new(); }
    public static string LastError = "";
    /// <summary>
    /// Milliseconds since the Unix epoch; persisted with the config as "last".
    /// </summary>
    public static long LastSync;
    public static Action OnApplied; // fires on the UI thread after a remote merge
    /// <summary>
    /// applying makes Dirty ignore the chat-list write done by a merge; busy keeps SyncNow runs
    /// from overlapping, but Enable's first Sync does not set it.
    /// </summary>
    static volatile bool applying, busy;
    static System.Threading.Timer timer;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Once set, Get returns this object without reading storage, so Enable and Disable must keep
    /// it in step with the stored entry.
    /// </summary>
    static SyncConfig mem;
    public static SyncConfig Get()
    {
        if (mem != null) return mem;
        try
        {
            var b = AppStore.Get("chatSync", "");
            // A missing entry, a failed unprotect or any parse error makes Get return null, which
            // reads as sync being off.
            if (b.Length == 0) return null;
            var p = Sec.UnprotectRaw(Convert.FromBase64String(b));
            if (p == null) return null;
            var j = JsonNode.Parse(Encoding.UTF8.GetString(p)).AsObject();
            var c = new SyncConfig { Code = AppStore.ToDisplayString(j["code"]), Id = AppStore.ToDisplayString(j["id"]), Auth = AppStore.ToDisplayString(j["auth"]), Key = Convert.FromBase64String(AppStore.ToDisplayString(j["key"])), Rev = AppStore.GetInt(j["rev"]) };
            if (j["known"] is JsonArray a) foreach (var x in a) c.Known.Add(AppStore.ToDisplayString(x));
            // Read leniently: a missing or malformed "last" leaves LastSync as it was.
            try { LastSync = j["last"].GetValue<long>(); } catch { }
            return mem = c;
        }
        catch { return null; }
    }
    /// <summary>
    /// Persists every field, key included, as protected JSON; returns false only when
    /// Sec.ProtectRaw yields null.
    /// </summary>
    static bool Save(SyncConfig c)
    {
        var j = new JsonObject
        {
            ["code"] = c.Code, ["id"] = c.Id, ["auth"] = c.Auth,
            ["key"] = Convert.ToBase64String(c.Key), ["rev"] = c.Rev, ["last"] = LastSync,
            ["known"] = new JsonArray(c.Known.Select(x => (JsonNode)x).ToArray()),
        };
        var p = Sec.ProtectRaw(Encoding.UTF8.GetBytes(j.ToJsonString()));
        if (p == null) return false;
        OnUiThread(() => AppStore.Set("chatSync", Convert.ToBase64String(p)));
        return true;
    }
    /// <summary>
    /// Runs synchronously in both cases, since Dispatcher.Invoke blocks until the action finishes;
    /// Sync relies on this to read a value set inside the action. Without a WPF application the
    /// action runs on the caller's thread.
    /// </summary>
    static void OnUiThread(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) a(); else d.Invoke(a);
    }

    public static bool IsEnabled => Get() != null;
    public static string Code => Get() is { } c ? Group(c.Code) : "";

    // "ab34qc9f7hj2" -> "ab34-qc9f-7hj2"
    public static string Group(string c) => string.Join("-", Enumerable.Range(0, (c.Length + 3) / 4)
        .Select(i => c.Substring(i * 4, Math.Min(4, c.Length - i * 4))));
    /// <summary>
    /// Drops hyphens, spaces and non-ASCII letters, so "ab34-qc9f" becomes "AB34QC9F" and a grouped
    /// code entered again normalizes to the same value.
    /// </summary>
    public static string Norm(string c) => new((c ?? "").ToUpperInvariant()
        .Where(ch => (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')).ToArray());
    /// <summary>
    /// 20 characters, shown as five groups of four; Norm turns it back into 20, inside Enable's
    /// 16-32 range.
    /// </summary>
    public static string NewCode() => Group(new string(RandomNumberGenerator.GetBytes(20)
        .Select(x => Alpha[x % Alpha.Length]).ToArray()));

    // code + passphrase -> key + auth.
    public static SyncConfig Derive(string code, string pass)
    {
        // NFC normalization makes the same passphrase typed with composed or decomposed accents
        // derive the same bytes; the salt ties the output to this code.
        var d = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pass.Normalize(NormalizationForm.FormC)),
            Encoding.UTF8.GetBytes("shree-chat-sync-v1|" + code), Iter, HashAlgorithmName.SHA256, 64);
        // Id depends only on the code, so the bucket can be addressed before the passphrase is
        // checked; Key and Auth come from separate halves, so the token sent to the server reveals
        // nothing about the key.
        var c = new SyncConfig { Code = code, Key = d[..32].ToArray(),
            Auth = Convert.ToHexString(d[32..]).ToLowerInvariant(),
            Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("shree-chat-sync-id-v1|" + code))).ToLowerInvariant() };
        // Key and Auth hold their own copies, so the shared buffer can be cleared.
        CryptographicOperations.ZeroMemory(d);
        return c;
    }

    // Wire format: { v, alg, kdf, it, iv, ct } with ct = ciphertext||tag and AAD
    // = "shree-chat-sync-v1|" + id — that AAD binds scope + version to this bucket.
    public static string Box(SyncConfig c, JsonObject o)
    {
        // Every blob is encrypted under the same key, so each call needs a fresh random nonce.
        var iv = RandomNumberGenerator.GetBytes(12);
        var pt = Encoding.UTF8.GetBytes(o.ToJsonString());
        var ct = new byte[pt.Length]; var tag = new byte[16];
        using (var g = new AesGcm(c.Key, 16)) g.Encrypt(iv, pt, ct, tag, Encoding.UTF8.GetBytes("shree-chat-sync-v1|" + c.Id));
        // Open splits these bytes back apart, taking the last 16 as the tag.
        var all = new byte[ct.Length + 16];
        Buffer.BlockCopy(ct, 0, all, 0, ct.Length); Buffer.BlockCopy(tag, 0, all, ct.Length, 16);
        return new JsonObject { ["v"] = 1, ["alg"] = "A256GCM", ["kdf"] = "PBKDF2-SHA256", ["it"] = Iter,
            ["iv"] = Convert.ToBase64String(iv), ["ct"] = Convert.ToBase64String(all) }.ToJsonString();
    }
    public static JsonObject Open(SyncConfig c, string blob)
    {
        var w = JsonNode.Parse(blob).AsObject();
        // Only version 1 with A256GCM is accepted; anything else stops the sync with this message.
        if (AppStore.GetInt(w["v"]) != 1 || AppStore.ToDisplayString(w["alg"]) != "A256GCM") throw new Exception("Unknown sync data format");
        var iv = Convert.FromBase64String(AppStore.ToDisplayString(w["iv"]));
        var all = Convert.FromBase64String(AppStore.ToDisplayString(w["ct"]));
        // Anything shorter than the 16-byte tag cannot be a valid blob.
        if (all.Length < 16) throw new Exception("Damaged sync data");
        var pt = new byte[all.Length - 16];
        try
        {
            using var g = new AesGcm(c.Key, 16);
            // A tampered blob and a wrong key both fail authentication here, and both are reported
            // as a wrong passphrase.
            g.Decrypt(iv, all.AsSpan(0, pt.Length), all.AsSpan(pt.Length), pt, Encoding.UTF8.GetBytes("shree-chat-sync-v1|" + c.Id));
        }
        catch (CryptographicException) { throw new Exception("Wrong sync passphrase for this sync code"); }
        return JsonNode.Parse(Encoding.UTF8.GetString(pt)).AsObject();
    }

    /// <summary>
    /// Every request carries the bucket id and auth token, and extra adds op-specific fields. A
    /// body that is not a JSON object becomes an empty object, so callers simply see no "error";
    /// network failures and the 30-second timeout throw.
    /// </summary>
    static async Task<(int, JsonObject)> Call(SyncConfig c, string op, Action<JsonObject> extra = null)
    {
        var body = new JsonObject { ["op"] = op, ["id"] = c.Id, ["auth"] = c.Auth };
        extra?.Invoke(body);
        using var rq = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        rq.Headers.UserAgent.ParseAdd("SollaVo-Windows/" + AppStore.Version);
        // ConfigureAwait(false) resumes off the UI thread, which is why store access elsewhere
        // goes through OnUiThread.
        using var r = await Http.SendAsync(rq).ConfigureAwait(false);
        var t = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject j; try { j = JsonNode.Parse(t) as JsonObject ?? new JsonObject(); } catch { j = new JsonObject(); }
        return ((int)r.StatusCode, j);
    }

    // ---------- enable / disable ----------

    // null = enabled; otherwise a user-facing problem. Joins an existing bucket
    // (wrong passphrase -> 403, stays off) or creates one with the entered
    // passphrase, then merges everything and uploads.
    public static async Task<string> Enable(string codeIn, string pass)
    {
        try
        {
            var code = Norm(codeIn);
            if (code.Length < 16 || code.Length > 32) return "The sync code must have 16-32 letters or digits.";
            if ((pass ?? "").Length < 10) return "Please use a passphrase with at least 10 characters.";
            // The 210,000-iteration PBKDF2 runs on the thread pool so the caller's thread is not
            // blocked.
            var c = await Task.Run(() => Derive(code, pass)).ConfigureAwait(false);
            // 404 means no bucket yet and the entered passphrase creates it; 200 with a blob must
            // open with the derived key.
            var (st, r) = await Call(c, "get").ConfigureAwait(false);
            if (st == 403) return "Wrong passphrase for this sync code.";
            if (st != 200 && st != 404) { var e = AppStore.ToDisplayString(r["error"]); return e.Length > 0 ? e : "The sync server is not reachable right now."; }
            // Open throws on a wrong key, and the outer catch returns that message with sync left
            // off.
            if (st == 200 && r["blob"] != null) Open(c, AppStore.ToDisplayString(r["blob"])); // proves the passphrase
            if (!Save(c)) return "Windows could not store the sync key securely (DPAPI error). Sync stays off.";
            mem = c; LastError = "";
            // Sync is on from here: a failed first run is kept as LastError, as SyncNow does.
            try { await Sync(c, false).ConfigureAwait(false); } catch (Exception e) { LastError = e.Message; }
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    // Turn sync off on this computer. wipe=true also destroys the cloud copy.
    public static void Disable(bool wipe)
    {
        var c = Get();
        // Local config goes first; the remote delete is fire-and-forget and its failures are
        // ignored.
        mem = null; AppStore.Preferences.Remove("chatSync"); AppStore.Save();
        if (wipe && c != null) _ = Task.Run(async () => { try { await Call(c, "delete"); } catch { } });
    }

    // After a chat edit: one SyncNow 3 s later (edits in between push it back). A merge's own write does not count.
    public static void Dirty()
    {
        if (applying) return;
        // The callback runs on a thread-pool thread; an Infinite period makes each Change a
        // one-shot restart.
        timer ??= new System.Threading.Timer(_ => _ = SyncNow());
        timer.Change(3000, System.Threading.Timeout.Infinite);
    }

    public static async Task SyncNow()
    {
        var c = Get();
        // A request arriving during a run is dropped, not queued.
        if (c == null || busy) return;
        busy = true;
        try { await Sync(c, false).ConfigureAwait(false); LastError = ""; }
        catch (Exception e) { LastError = e.Message; }
        finally { busy = false; }
    }

    // last-writer-wins merge + push, retried once on a revision conflict.
    static long AsLong(JsonNode n) { try { return n.GetValue<long>(); } catch { try { return (long)n.GetValue<double>(); } catch { return 0; } } }

    /// <summary>
    /// Maps a local chat to the shared shape: "u" becomes user and every other role assistant,
    /// texts are cut to 100,000 characters, and missing message or creation times fall back to the
    /// chat's ts, which becomes the "updated" clock.
    /// </summary>
    static JsonObject ToWire(JsonObject c)
    {
        var ts = AsLong(c["ts"]);
        var ms = new JsonArray();
        if (c["msgs"] is JsonArray arr) foreach (var m in arr)
        {
            var txt = AppStore.ToDisplayString(m?["c"]);
            if (txt.Length == 0) continue; // pending image messages stay device-local
            ms.Add(new JsonObject { ["role"] = AppStore.ToDisplayString(m!["r"]) == "u" ? "user" : "assistant",
                ["text"] = txt.Length > 100000 ? txt[..100000] : txt, ["ts"] = m["ts"] != null ? AsLong(m["ts"]) : ts });
        }
        return new JsonObject { ["id"] = AppStore.ToDisplayString(c["id"]), ["title"] = AppStore.ToDisplayString(c["title"]), ["created"] = c["cr"] != null ? AsLong(c["cr"]) : ts,
            ["updated"] = ts, ["pinned"] = AppStore.GetBool(c["pin"]), ["agent"] = AppStore.ToDisplayString(c["agent"]), ["msgs"] = ms };
    }
    /// <summary>
    /// Reverse of ToWire; a missing "updated" becomes ts 0, and message timestamps are copied as
    /// they are, null when absent.
    /// </summary>
    static JsonObject FromWire(JsonObject w)
    {
        var id = AppStore.ToDisplayString(w["id"]);
        var c = new JsonObject { ["id"] = id, ["ts"] = AsLong(w["updated"]), ["cr"] = AsLong(w["created"]) };
        var t = AppStore.ToDisplayString(w["title"]); if (t.Length > 0) c["title"] = t;
        if (AppStore.GetBool(w["pinned"])) c["pin"] = true;
        if (AppStore.ToDisplayString(w["agent"]).Length > 0) c["agent"] = AppStore.ToDisplayString(w["agent"]);
        var ms = new JsonArray();
        if (w["msgs"] is JsonArray arr) foreach (var m in arr) if (m != null) ms.Add(new JsonObject { ["r"] = AppStore.ToDisplayString(m["role"]) == "user" ? "u" : "a", ["c"] = AppStore.ToDisplayString(m["text"]), ["ts"] = m["ts"]?.DeepClone() });
        c["msgs"] = ms; c["synced"] = true; // nothing local needs pushing after a merge
        return c;
    }

    static async Task Sync(SyncConfig c, bool retry)
    {
        // 404 means no bucket yet and is merged as an empty document.
        var (st, r) = await Call(c, "get").ConfigureAwait(false);
        if (st != 200 && st != 404)
        {
            var e = AppStore.ToDisplayString(r["error"]); throw new Exception(e.Length > 0 ? e : "Sync server error " + st);
        }
        var rev = AppStore.GetInt(r["rev"]);
        var doc = st == 200 && r["blob"] != null ? Open(c, AppStore.ToDisplayString(r["blob"])) : new JsonObject();
        var del = doc["deleted"] as JsonObject ?? new JsonObject(); // id -> ms
        var remote = new Dictionary<string, JsonObject>();
        // Each chat is re-parsed into a detached copy; entries without an id are dropped, and a
        // repeated id keeps the last one.
        if (doc["chats"] is JsonArray arr) foreach (var w in arr.OfType<JsonObject>()) { var id = AppStore.ToDisplayString(w["id"]); if (id.Length > 0) remote[id] = (JsonObject)JsonNode.Parse(w.ToJsonString())!; }

        var changed = false; var remotechg = false;
        JsonArray local = null;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Deep copy taken on the UI thread, so the merge never touches the live list.
        OnUiThread(() => local = JsonNode.Parse(AppStore.List("chats").ToJsonString()).AsArray());
        var localById = new Dictionary<string, JsonObject>();
        foreach (var x in local.OfType<JsonObject>()) localById[AppStore.ToDisplayString(x["id"])] = x;

        // Locally known but absent now => deleted on this device.
        foreach (var id in c.Known)
            if (!localById.ContainsKey(id) && remote.ContainsKey(id) && del[id] == null) { del[id] = now; changed = true; }

        var merged = new JsonArray();
        foreach (var (id, lc) in localById)
        {
            var ts = AsLong(lc["ts"]);
            // Tombstone at 1000 and local ts 900: the local chat is dropped. Local ts 1100 (edited
            // after the delete) survives and is pushed.
            if (del[id] != null && AsLong(del[id]) >= ts) { remotechg = true; continue; } // delete wins
            // A missing remote chat gets -1, so any local ts of 0 or more wins; equal clocks keep
            // the local copy unchanged.
            remote.TryGetValue(id, out var rw); var rts = rw == null ? -1 : AsLong(rw["updated"]);
            if (rw == null || ts > rts) { remote[id] = ToWire(lc); changed = true; merged.Add(JsonNode.Parse(lc.ToJsonString())); }
            else if (rts > ts) { merged.Add(FromWire(rw!)); remotechg = true; } // keep as local = original as synced
            else merged.Add(JsonNode.Parse(lc.ToJsonString()));
        }
        // Remote-only chats are added unless a tombstone at least as new covers them or they are
        // in Known, since a Known id missing locally was deleted here.
        foreach (var (id, rw) in remote)
            if (del[id] == null || AsLong(del[id]) < AsLong(rw["updated"]))
                if (!localById.ContainsKey(id) && !c.Known.Contains(id))
                { merged.Add(FromWire(rw)); remotechg = true; }

        // Tombstone bookkeeping: drop tombstones past 120 days; purge chats that
        // a tombstone kills from the remote map.
        foreach (var id in del.Select(kv => kv.Key).ToList())
        {
            // 120 days is 10,368,000,000 ms.
            if (now - AsLong(del[id]) > 120L * 86400000) { del.Remove(id); changed = true; continue; }
            // Tombstoned chats are removed from the remote map so they are not uploaded again.
            if (remote.TryGetValue(id, out var rw) && AsLong(del[id]) >= AsLong(rw["updated"])) { remote.Remove(id); changed = true; }
        }

        // The local list is rewritten only when remote data changed it; applying makes any Dirty
        // call during this save return early.
        if (remotechg) OnUiThread(() =>
        {
            applying = true;
            try { AppStore.SaveList("chats", merged); } finally { applying = false; }
            OnApplied?.Invoke();
        });

        if (changed)
        {
            // Newest first, so the trim loop drops the least recently updated chats until the
            // serialized document fits 2,400,000 characters or one chat remains.
            var keep = remote.Values.OrderByDescending(w => AsLong(w["updated"])).ToList();
            JsonObject Inner() => new JsonObject { ["v"] = 1, ["t"] = now, ["chats"] = new JsonArray(keep.Select(w => JsonNode.Parse(w.ToJsonString())!).ToArray()), ["deleted"] = JsonNode.Parse(del.ToJsonString())! };
            while (Inner().ToJsonString().Length > 2_400_000 && keep.Count > 1) keep.RemoveAt(keep.Count - 1);
            var blob = Box(c, Inner());
            // The put carries the revision read by the get; a 409 reruns the whole merge once from
            // a fresh get, and a second 409 falls through to the error below.
            var (pst, pr) = await Call(c, "put", j => { j["rev"] = rev; j["blob"] = blob; }).ConfigureAwait(false);
            if (pst == 409 && !retry) { await Sync(c, true).ConfigureAwait(false); return; }
            if (pst != 200) { var e = AppStore.ToDisplayString(pr["error"]); throw new Exception(e.Length > 0 ? e : "Sync server error " + pst); }
            c.Rev = AppStore.GetInt(pr["rev"]);
        }
        // Includes chats trimmed from the upload, since the remote map itself is not trimmed.
        c.Known = new HashSet<string>(remote.Keys);
        // Set even when nothing was pushed, so it records the last completed comparison.
        LastSync = now;
        // Sync turned off (or on again with a new code) while this run was waiting is not undone.
        OnUiThread(() => { if (mem == c) Save(c); });
    }
}
