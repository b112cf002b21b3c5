using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SollaVo;

/// <summary>
/// Hardening helpers: local encryption, link allow-list, capture protection, download checks.
/// </summary>
internal static class Sec
{
    const string PREFIX = "dpapi1:";

    /// <summary>
    /// This entropy must stay the same. Changing it makes every existing protected value impossible
    /// to decrypt.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("in.sollavo.windows.v1");
    /// <summary>
    /// This 4-byte header marks protected byte blobs, and the check tells them apart from plain
    /// data.
    /// </summary>
    static readonly byte[] BMagic = { (byte)'S', (byte)'I', (byte)'E', (byte)'1' };

    // Hosts we own.
    public static readonly string[] HOSTS = { "store.example" };
    public const string HOST = "store.example";
    public const string MAIN = "store.example";
    static readonly string[] Viewable = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
                                           ".pdf", ".txt", ".csv", ".log", ".md", ".json" };

    // ---- native ----
    [StructLayout(LayoutKind.Sequential)]
    struct BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref BLOB data, string desc, ref BLOB entropy,
                                         IntPtr reserved, IntPtr prompt, int flags, out BLOB output);
    [DllImport("crypt32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref BLOB data, IntPtr desc, ref BLOB entropy,
                                           IntPtr reserved, IntPtr prompt, int flags, out BLOB output);
    [DllImport("kernel32")] static extern IntPtr LocalFree(IntPtr h);
    [DllImport("user32", SetLastError = true)]
    static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    /// <summary>
    /// Without this flag, DPAPI could show a dialog in the middle of a save.
    /// </summary>
    const int UI_FORBIDDEN = 0x1; // CRYPTPROTECT_UI_FORBIDDEN → never pops a prompt

    static byte[] Run(byte[] input, bool protect)
    {
        // Both buffers are pinned so the GC cannot move them while crypt32 reads their addresses.
        var inPin = GCHandle.Alloc(input, GCHandleType.Pinned);
        var enPin = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            var inn = new BLOB { cbData = input.Length, pbData = inPin.AddrOfPinnedObject() };
            var ent = new BLOB { cbData = Entropy.Length, pbData = enPin.AddrOfPinnedObject() };
            var ok = protect
              ? CryptProtectData(ref inn, "SollaVo", ref ent, IntPtr.Zero, IntPtr.Zero, UI_FORBIDDEN, out var outBlob)
              : CryptUnprotectData(ref inn, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, UI_FORBIDDEN, out outBlob);
            // The error code is read right after the call, because SetLastError keeps it only
            // until the next API call.
            if (!ok) throw new InvalidOperationException("DPAPI " + Marshal.GetLastWin32Error());
            var out_ = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, out_, 0, outBlob.cbData);
            // The DPAPI output is allocated by the OS and must be released with LocalFree once it
            // has been copied.
            LocalFree(outBlob.pbData);
            return out_;
        }
        finally { inPin.Free(); enPin.Free(); }
    }

    /// <summary>Encrypt a string for disk. Returns null if DPAPI is unavailable.</summary>
    public static string? Protect(string plain)
    {
        // Output looks like "dpapi1:" followed by base64. Unprotect uses the prefix to tell it
        // apart from plain text.
        try { return PREFIX + Convert.ToBase64String(Run(Encoding.UTF8.GetBytes(plain), true)); }
        catch { Insecure("dpapi"); return null; }
    }

    // ---- the fail-safe ----
    public static volatile string? InsecureWhy;
    public static Action? OnInsecure;
    static bool notified;
    public static void Insecure(string why)
    {
        InsecureWhy = why;
        // The callback fires at most once per run, and InsecureWhy always holds the latest reason.
        // Exceptions thrown by the handler are swallowed.
        if (!notified && OnInsecure != null) { notified = true; try { OnInsecure(); } catch { } }
    }

    /// <summary>True if this is one of our encrypted blobs.</summary>
    public static bool IsProtectedBytes(byte[] b)
        => b != null && b.Length > 8 && b[0] == BMagic[0] && b[1] == BMagic[1] && b[2] == BMagic[2] && b[3] == BMagic[3];

    public static byte[]? ProtectBytes(byte[] plain)
    {
        try { var e = Run(plain, true); var o = new byte[4 + e.Length]; Buffer.BlockCopy(BMagic, 0, o, 0, 4); Buffer.BlockCopy(e, 0, o, 4, e.Length); return o; }
        catch { Insecure("dpapi"); return null; }
    }

    public static byte[]? UnprotectBytes(byte[] b)
    {
        // Data without the header is returned unchanged, so unencrypted files still load.
        if (!IsProtectedBytes(b)) return b;
        // A decryption failure gives null here instead of raising Insecure.
        try { return Run(b.AsSpan(4).ToArray(), false); }
        catch { return null; }
    }

    // ---- raw (no magic header) ----

    public static byte[]? ProtectRaw(byte[] plain) { try { return Run(plain, true); } catch { return null; } }
    public static byte[]? UnprotectRaw(byte[] enc) { try { return Run(enc, false); } catch { return null; } }

    /// <summary>Decrypt a string stored on disk. Leaves plain values untouched so old saves still load.</summary>
    public static string? Unprotect(string? stored)
    {
        // Values without the prefix pass through unchanged. A corrupt prefixed value throws,
        // unlike the byte variants.
        if (stored == null || !stored.StartsWith(PREFIX)) return stored;
        return Encoding.UTF8.GetString(Run(Convert.FromBase64String(stored[PREFIX.Length..]), false));
    }

    // ---- network allow-list ----

    /// <summary>A web link, or a hand-off to an app the user will see.</summary>
    public static bool SafeLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        url = url.Trim();
        foreach (var p in new[] { "https://", "http://", "tel:", "mailto:", "whatsapp://", "geo:" })
            if (url.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                if (p.StartsWith("http"))
                    return Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http") && u.Host.Length > 0;
                return true;
            }
        return false;
    }

    public static bool ViewableFile(string path)
        => Array.Exists(Viewable, e => e == Path.GetExtension(path ?? "").ToLowerInvariant());

    /// <summary>True only if this URL's host is one we own.</summary>
    public static bool OwnHost(string? h)
        => Array.Exists(HOSTS, x => x.Equals(h ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>Every place the same file can live, one per host we own.</summary>
    public static List<string> Mirrors(string url)
    {
        var paths = new List<string>();
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u)) return paths;
        // Keeps only the path. The query, fragment and original host are dropped, and every result
        // uses https.
        foreach (var h in HOSTS) paths.Add("https://" + h + u.AbsolutePath);
        return paths;
    }

    /// <summary>Ask the OS to keep our windows out of screenshots / screen-shares.</summary>
    public static void CaptureGuard(System.Windows.Window w, bool on)
    {
        try
        {
            // WDA_EXCLUDEFROMCAPTURE; where the OS refuses it, fall back to the older flag.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // 0x11 is WDA_EXCLUDEFROMCAPTURE. If that call fails, WDA_MONITOR is tried, but only
            // when turning protection on.
            if (hwnd != IntPtr.Zero && !SetWindowDisplayAffinity(hwnd, on ? 0x11u : 0) && on)
                SetWindowDisplayAffinity(hwnd, 0x1 /* WDA_MONITOR */);
        }
        catch { }
    }

    /// <summary>
    /// A download only comes from our own host, and only as a real installer. Anything else
    /// (a lookalike domain, a .ps1, an odd path) is dropped rather than opened.
    /// </summary>
    public static string? OwnDownload(string url, string file)
    {
        if (string.IsNullOrEmpty(url))
        {
            // file only: must be a bare filename under our downloads area
            var n = Path.GetFileName(file ?? "");
            // Letters, digits, '.', '-' and '_' are the only characters allowed, so a separator or
            // other symbol rejects the name.
            if (n.Length == 0 || n.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_')) return null;
            url = "https://store.example/downloads/" + n;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        // Only https on an owned host passes. The host comparison ignores case.
        if (u.Scheme != "https" || !OwnHost(u.Host)) return null;
        // The path must be under /downloads/ and end in .exe, so scripts and other file types are
        // rejected.
        if (!u.AbsolutePath.StartsWith("/downloads/") || !u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;
        return u.AbsoluteUri;
    }

    /// <summary>Sweep installers and viewer files older than ten minutes from the temp folder.</summary>
    public static void CleanTemp()
    {
        try
        {
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), "SollaVo-Update-*.exe"))
                try { if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromMinutes(10)) File.Delete(f); } catch { }
            var dir = Path.Combine(Path.GetTempPath(), "SollaVo-Update");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.exe"))
                    try { if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromMinutes(10)) File.Delete(f); } catch { }
            // viewer files too
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), "SollaVo-View-*.jpg"))
                try { if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromMinutes(10)) File.Delete(f); } catch { }
        }
        catch { }
    }
}
