/*
 * Turns files the user picks or pastes into AttItem records for a chat: images become a JPEG data
 * URL plus protected full-size and thumbnail files, and documents become plain text. Load first
 * rejects oversized files and program content, then routes by extension to image handling or to
 * text extraction for PDF, Word, Excel, PowerPoint or plain text, and tidies and caps the result.
 * Photo bytes go through Write, which puts them on disk protected or, when protection returns
 * null, into the shared Mem dictionary that LoadPhoto checks first. Bitmap, ViewCopy and FromJson
 * all read photos back through LoadPhoto, and FilesBlock splits a character budget evenly across
 * document texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SollaVo {
  static class Attachments {
    /// <summary>
    /// Extensions routed to image decoding; callers lower-case the extension first, so matching is
    /// effectively case-insensitive.
    /// </summary>
    static readonly string[] ImgExt = {".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".jfif", ".tif", ".tiff"};
    // plain text we read ONLY after verifying the content really is text (not a renamed program)
    static readonly string[] TextExt = {".txt", ".md", ".csv", ".json", ".html", ".htm", ".xml", ".log", ".ini", ".yml", ".yaml", ".js", ".ts", ".py", ".java", ".cs", ".php", ".css", ".sql", ".c", ".cpp", ".h", ".kt", ".sh", ".bat"};
    /// <summary>
    /// These extensions are refused by BadContent before any content sniffing.
    /// </summary>
    static readonly string[] Programs = {".exe", ".msi", ".dll", ".scr", ".com", ".lnk", ".apk", ".jar", ".cpl", ".sys", ".msix", ".appx"};
    public const int MaxFiles = 3;
    /// <summary>
    /// MaxBytes is checked against the file length in Load; MaxText caps extracted text in
    /// characters.
    /// </summary>
    public const long MaxBytes = 15 * 1024 * 1024;
    public const int MaxText = 120000;
    /// <summary>
    /// Uses the file-dialog filter format of alternating label and semicolon-separated patterns,
    /// separated by '|'.
    /// </summary>
    public const string Filter = "Photos and documents|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.pdf;*.docx;*.xlsx;*.pptx;*.csv;*.txt;*.md;*.json;*.html;*.htm;*.xml;*.log;*.doc;*.xls|All files|*.*";

    // memory-only cache for photos that could not be encrypted to disk
    static readonly Dictionary<string, byte[]> Mem = new(StringComparer.OrdinalIgnoreCase);
    public static string AttDir => Path.Combine(AppStore.Dir, "att");
    public static bool IsImage(string path) => ImgExt.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Does not throw for read or parse failures: each one ends up in a.Error. Name is set before
    /// the try, and Size is set before the size check, so even refused items report both.
    /// </summary>
    public static AttItem Load(string path) {
      var a = new AttItem { Name = Path.GetFileName(path) };
      // Exception messages longer than 140 characters are replaced by a generic one before they
      // reach a.Error.
      try {
        var fi = new FileInfo(path);
        a.Size = fi.Length;
        if (fi.Length > MaxBytes) { a.Error = "File is larger than 15 MB"; return a; }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Runs before extension routing, so a program renamed to an image or text extension is
        // still refused.
        string deny = BadContent(path, ext);            // programs are NEVER attached
        if (deny != null) { a.Error = deny; return a; }
        // Images return here, so they skip Kind "doc", Tidy and the text cap.
        if (ImgExt.Contains(ext)) { Image(File.ReadAllBytes(path), a); return a; }
        a.Kind = "doc";
        // Legacy Office formats throw a message asking for the x-format. Unknown extensions are
        // read as UTF-8 only when LooksText finds no NUL byte in the first 4 KB.
        string text = ext switch {
          ".pdf" => Pdf(File.ReadAllBytes(path)),
          ".docx" => Docx(path),
          ".xlsx" => Xlsx(path),
          ".pptx" => Pptx(path),
          ".doc" or ".xls" or ".ppt" => throw new Exception("Old Office format: please save it as " + ext + "x and attach again"),
          _ => (!TextExt.Contains(ext) && !LooksText(path)) ? throw new Exception("This file type can't be read. Try PDF, Word, Excel, PowerPoint, text or a photo")
             : ReadText(path)
        };
        text = Tidy(text);
        // Fewer than 3 characters after Tidy counts as no text. For a PDF this is also the path
        // taken when Pdf returns "" for mostly unreadable output.
        if (text.Length < 3) { a.Error = ext == ".pdf" ? "No text found (scanned PDF). Please attach a photo or screenshot of the page instead" : "No readable text found in this file"; return a; }
        // Example: a 130000-character text keeps its first 120000 characters plus the cut marker.
        a.Text = text.Length > MaxText ? text.Substring(0, MaxText) + "\n…(cut)" : text;
      } catch (Exception ex) { a.Error = ex.Message.Length > 140 ? "Couldn't read this file" : ex.Message; }
      return a;
    }

    /// <summary>
    /// The pasted bitmap is encoded to PNG in memory so Image can decode it along the same path as
    /// a file. Size is therefore the PNG length, while the stored copies are JPEG.
    /// </summary>
    public static AttItem FromBitmap(BitmapSource bmp) {
      var a = new AttItem { Name = "Pasted photo " + DateTime.Now.ToString("HHmmss") + ".jpg" };
      try {
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream(); enc.Save(ms); a.Size = ms.Length;
        Image(ms.ToArray(), a);
      } catch (Exception ex) { a.Error = ex.Message; }
      return a;
    }

    /// <summary>
    /// Stores two JPEGs: a full copy whose longest side is at most 1280 at quality 82, which also
    /// becomes the data URL, and a thumbnail of at most 360 at quality 80.
    /// </summary>
    static void Image(byte[] data, AttItem it) {
      it.Kind = "img";
      var full = Jpeg(Decode(data, 1280), 82);
      it.DataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(full);   // never written in plain text
      Directory.CreateDirectory(AttDir);
      // The base name is UTC ticks plus the absolute hash of the display name. The full copy adds
      // "_f.jpg" and the thumbnail adds ".jpg".
      var baseName = Path.Combine(AttDir, DateTime.UtcNow.Ticks + "_" + Math.Abs(it.Name.GetHashCode()));
      it.FullPath = baseName + "_f.jpg"; Write(it.FullPath, full);
      it.ThumbPath = baseName + ".jpg"; Write(it.ThumbPath, Jpeg(Decode(data, 360), 80));
    }

    /// <summary>
    /// If ProtectBytes returns null, the bytes are kept only in Mem under this path and nothing is
    /// written. Otherwise any older Mem entry is removed so that LoadPhoto reads the disk copy.
    /// </summary>
    public static void Write(string path, byte[] data) {
      byte[] p = Sec.ProtectBytes(data);
      lock (Mem) {
        if (p == null) Mem[path] = data;      // in-memory session: no plain attachment file on disk
        else Mem.Remove(path);
      }
      if (p == null) return;                  // keep photos in memory; no plain-text attachment file
      // Writing to .tmp and then moving over the target keeps the path from ever holding a
      // half-written file.
      var tmp = path + ".tmp"; File.WriteAllBytes(tmp, p); File.Move(tmp, path, true);
    }
    /// <summary>
    /// Mem is checked first, so memory-only photos win over any file at the same path. Protected
    /// files are unprotected. An unprotected file is re-protected in place, but its plain bytes are
    /// still returned. Any failure yields null.
    /// </summary>
    public static byte[] LoadPhoto(string path) {
      if (string.IsNullOrEmpty(path)) return null;
      lock (Mem) if (Mem.TryGetValue(path, out var cached)) return cached;
      try {
        if (!File.Exists(path)) return null;
        var raw = File.ReadAllBytes(path);
        if (Sec.IsProtectedBytes(raw)) return Sec.UnprotectBytes(raw);
        var enc = Sec.ProtectBytes(raw);       // migrate any older plain cache
        if (enc != null) { try { var tmp = path + ".tmp"; File.WriteAllBytes(tmp, enc); File.Move(tmp, path, true); } catch { } }
        return raw;
      } catch { return null; }
    }
    /// <summary>
    /// OnLoad reads the whole stream during EndInit, and Freeze lets the image be used from other
    /// threads.
    /// </summary>
    public static BitmapImage Bitmap(string path) {
      var data = LoadPhoto(path); if (data == null) return null;
      var img = new BitmapImage();
      img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.StreamSource = new MemoryStream(data); img.EndInit();
      img.Freeze(); return img;
    }
    /// <summary>
    /// Writes the readable bytes to a new temp .jpg with 12 random hex characters in its name and
    /// returns that path. The file is left for the caller.
    /// </summary>
    public static string ViewCopy(string path) {
      var data = LoadPhoto(path); if (data == null) return null;
      var tmp = Path.Combine(Path.GetTempPath(), "SollaVo-View-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".jpg");
      File.WriteAllBytes(tmp, data);
      return tmp;
    }

    /// <summary>
    /// The pixel size is read first, then only one decode dimension is set so WPF keeps the aspect
    /// ratio. Example: 4000x3000 with max 1280 sets DecodePixelWidth 1280 and gives 1280x960. A
    /// 900x600 image stays at full size.
    /// </summary>
    static BitmapSource Decode(byte[] data, int max) {
      using var src = new MemoryStream(data);
      var meta = BitmapFrame.Create(src, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
      int w = meta.PixelWidth, h = meta.PixelHeight;
      var img = new BitmapImage();
      img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
      img.StreamSource = new MemoryStream(data);
      if (Math.Max(w, h) > max) { if (w >= h) img.DecodePixelWidth = max; else img.DecodePixelHeight = max; }
      img.EndInit(); img.Freeze(); return img;
    }
    /// <summary>
    /// Converting to Bgr24 drops any alpha channel, so the encoder gets a plain 24-bit frame.
    /// </summary>
    static byte[] Jpeg(BitmapSource s, int q) {
      var enc = new JpegBitmapEncoder { QualityLevel = q };
      var conv = new FormatConvertedBitmap(s, PixelFormats.Bgr24, null, 0); enc.Frames.Add(BitmapFrame.Create(conv));
      using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }

    /// <summary>
    /// Samples at most the first 4096 bytes. The int cast is in range because Load has already
    /// rejected files over 15 MB. An empty file gives an empty buffer and counts as text.
    /// </summary>
    static bool LooksText(string path) {
      var buf = new byte[Math.Min(4096, (int)new FileInfo(path).Length)];
      using (var fs = File.OpenRead(path)) fs.ReadExactly(buf, 0, buf.Length);
      return buf.Count(x => x == 0) == 0;          // no NUL bytes → treat as text
    }
    static string ReadText(string path) => File.ReadAllText(path, Encoding.UTF8);

    /// <summary>
    /// Normalises line endings, strips trailing spaces and tabs before newlines, and collapses
    /// blank runs. Example: "a \t\r\n\n\n\nb" becomes "a\n\nb".
    /// </summary>
    static string Tidy(string t) {
      t = t.Replace("\r", "").Replace("\0", "");
      t = Regex.Replace(t, @"[ \t]+\n", "\n");
      t = Regex.Replace(t, @"\n{3,}", "\n\n");
      return t.Trim();
    }

    /// <summary>
    /// Returns a user-facing refusal message, or null to allow the file. A short file may yield
    /// fewer than 8 bytes, so each signature check first tests n.
    /// </summary>
    static string BadContent(string path, string ext) {
      if (Programs.Contains(ext)) return "Programs can't be attached";
      var head = new byte[8]; int n;
      using (var fs = File.OpenRead(path)) n = fs.Read(head, 0, 8);
      if (n >= 2 && head[0] == 0x4D && head[1] == 0x5A) return "Programs can't be attached";                 // MZ = exe
      if (n >= 4 && head[0] == 0x7F && head[1] == 0x45 && head[2] == 0x4C && head[3] == 0x46) return "Programs can't be attached"; // ELF
      // Compares the first four bytes with the zip local-file signature, which OOXML files must
      // carry.
      bool zip = n >= 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04;
      // A .pdf must start with the fixed four-byte PDF signature.
      if (ext == ".pdf") { if (n < 4 || head[0] != 0x25 || head[1] != 0x50 || head[2] != 0x44 || head[3] != 0x46) return "This is not a real PDF file"; }
      if (ext == ".docx" || ext == ".xlsx" || ext == ".pptx") { if (!zip) return "This is not a real " + ext + " file"; }
      return null;
    }

    // ---- OOXML (.docx / .xlsx / .pptx = zip + XML) ----
    static ZipArchive OpenZip(string path) {
      // Sums the declared uncompressed sizes and refuses archives with more than 20000 entries or
      // over 200 MB in total before any entry is read. It disposes the archive itself because the
      // caller never receives it.
      var z = ZipFile.OpenRead(path);
      long total = 0; foreach (var e in z.Entries) total += e.Length;
      if (z.Entries.Count > 20000 || total > 200L * 1024 * 1024) { z.Dispose(); throw new Exception("This file is too big to read"); }
      return z;
    }
    /// <summary>
    /// Returns null for a missing entry, so each caller chooses between failing (Docx) and skipping
    /// (Xlsx).
    /// </summary>
    static string Entry(ZipArchive z, string name) {
      var e = z.GetEntry(name); if (e == null) return null;
      using var r = new StreamReader(e.Open(), Encoding.UTF8); return r.ReadToEnd();
    }
    /// <summary>
    /// Strips every tag first and decodes entities afterwards. Decoding first would turn &amp;lt;
    /// text into tags that would then be stripped.
    /// </summary>
    static string Xml(string s) => WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", ""));

    /// <summary>
    /// Tabs, breaks, paragraph ends, cell ends and row ends become whitespace before the tags are
    /// stripped. The last two replacements merge a paragraph end followed by a cell end ("\n\t" to
    /// "\t") and a cell end before a row end ("\t\n" to "\n").
    /// </summary>
    static string Docx(string path) {
      using var z = OpenZip(path);
      var x = Entry(z, "word/document.xml") ?? throw new Exception("Not a Word document");
      x = Regex.Replace(x, @"<w:tab\s*/>", "\t");
      x = Regex.Replace(x, @"<w:br\s*/>", "\n");
      x = Regex.Replace(x, @"</w:p>", "\n");
      x = Regex.Replace(x, @"</w:tc>", "\t");
      x = Regex.Replace(x, @"</w:tr>", "\n");
      return Regex.Replace(Regex.Replace(Xml(x), @"\n\t", "\t"), @"\t\n", "\n");
    }
    static string Pptx(string path) {
      using var z = OpenZip(path);
      var sb = new StringBuilder(); int i = 1;
      // Slides are sorted by their number as an integer, so slide10 follows slide2. The header
      // counter i counts the slides in that order.
      foreach (var e in z.Entries.Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$")).OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value))) {
        using var r = new StreamReader(e.Open()); var x = r.ReadToEnd();
        x = Regex.Replace(x, @"</a:p>", "\n");
        sb.Append("--- Slide ").Append(i++).Append(" ---\n").Append(Xml(x)).Append('\n');
      }
      return sb.ToString();
    }
    /// <summary>
    /// The i-th sheet name in workbook.xml labels the i-th sheet file in numeric order; sheets
    /// without a name fall back to "SheetN". Rows are joined with tabs, one line per row.
    /// </summary>
    static string Xlsx(string path) {
      using var z = OpenZip(path);
      var shared = new List<string>();
      var sst = Entry(z, "xl/sharedStrings.xml");
      if (sst != null) foreach (Match m in Regex.Matches(sst, @"<si>(.*?)</si>", RegexOptions.Singleline)) shared.Add(Xml(m.Groups[1].Value));
      var names = new List<string>();
      var wb = Entry(z, "xl/workbook.xml");
      if (wb != null) foreach (Match m in Regex.Matches(wb, @"<sheet [^>]*name=""([^""]*)""")) names.Add(WebUtility.HtmlDecode(m.Groups[1].Value));
      var sb = new StringBuilder(); int si = 0;
      foreach (var e in z.Entries.Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$")).OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value))) {
        using var r = new StreamReader(e.Open()); var x = r.ReadToEnd();
        sb.Append("--- Sheet: ").Append(si < names.Count ? names[si] : "Sheet" + (si + 1)).Append(" ---\n"); si++;
        foreach (Match row in Regex.Matches(x, @"<row[^>]*>(.*?)</row>", RegexOptions.Singleline)) {
          var cells = new List<string>();
          // Matches both self-closing and full cell elements. Group 1 holds the attributes and
          // group 2 the body, which is empty for self-closing cells.
          foreach (Match c in Regex.Matches(row.Groups[1].Value, @"<c ([^>]*?)(?:/>|>(.*?)</c>)", RegexOptions.Singleline)) {
            string attrs = c.Groups[1].Value, body = c.Groups[2].Value, val = "";
            var v = Regex.Match(body, @"<v>(.*?)</v>", RegexOptions.Singleline);
            // Example: t="s" with <v>2</v> shows shared[2]. An out-of-range index falls through to
            // the last branch and shows the raw number instead.
            if (attrs.Contains("t=\"s\"") && v.Success && int.TryParse(v.Groups[1].Value, out int idx) && idx < shared.Count) val = shared[idx];
            else if (attrs.Contains("t=\"inlineStr\"")) val = Xml(body);
            else if (v.Success) val = WebUtility.HtmlDecode(v.Groups[1].Value);
            // Newlines inside a cell become spaces so each row stays on one line.
            cells.Add(val.Replace("\n", " "));
          }
          while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
          if (cells.Count > 0) sb.Append(string.Join("\t", cells)).Append('\n');
          // This break leaves only the current sheet's rows; later sheets still add their headers
          // and rows, and Load cuts the result at MaxText.
          if (sb.Length > MaxText) break;
        }
      }
      return sb.ToString();
    }

    // ---- PDF ----
    // Text-based PDFs (exported from Word/Excel/a website) contain the real text.
    // Scanned PDFs are images — there's no text to find, and we say so plainly.
    static string Pdf(byte[] raw) {
      // Latin-1 maps each byte to one char, so string indexes match indexes in raw, which the
      // Array.Copy below relies on.
      var lat = Encoding.Latin1;
      var s = lat.GetString(raw);
      if (!s.StartsWith("%PDF")) throw new Exception("Not a PDF file");

      var streams = new List<string>();
      int idx = 0;
      while (true) {
        int st = s.IndexOf("stream", idx, StringComparison.Ordinal);
        if (st < 0) break;
        // A match that is the tail of "endstream" is skipped.
        if (st >= 3 && s.Substring(st - 3, 3) == "end") { idx = st + 6; continue; }   // "endstream"
        // look at the object's own dictionary: back to its " obj" marker, or the fixed previous window
        int objMark = s.LastIndexOf(" obj", st, Math.Min(st, 4000), StringComparison.Ordinal);
        string dict = objMark >= 0 ? s.Substring(objMark, st - objMark) : s.Substring(Math.Max(0, st - 600), Math.Min(st, 600));
        int dataStart = st + 6;
        // The stream data begins after the keyword and its CRLF or LF.
        if (dataStart < s.Length && s[dataStart] == '\r') dataStart++;
        if (dataStart < s.Length && s[dataStart] == '\n') dataStart++;
        int end = s.IndexOf("endstream", dataStart, StringComparison.Ordinal);
        // A stream without "endstream" ends the scan.
        if (end < 0) break;
        idx = end + 9;
        // Image, font and fax/JBIG2 streams carry no page text and are skipped before any
        // decoding.
        if (Regex.IsMatch(dict, @"/Subtype\s*/Image|/DCTDecode|/JPXDecode|/FontFile|/Length1|/Length2|/Length3|/CCITTFax|/JBIG2")) continue;
        var data = new byte[end - dataStart]; Array.Copy(raw, dataStart, data, 0, data.Length);
        // The filter is either a single name or an array; the names are applied in the order
        // listed.
        var fm = Regex.Match(dict, @"/Filter\s*(\[[^\]]*\]|/\w+)");
        var filters = !fm.Success ? new List<string>()
          : Regex.Matches(fm.Groups[1].Value, @"/(\w+)").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
        bool ok = true;
        foreach (var f in filters) {
          try {
            if (f == "FlateDecode" || f == "Fl") {
              using (var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
              using (var o = new MemoryStream()) {
                try { z.CopyTo(o); } catch { if (o.Length == 0) throw; }   // keep partial output if the end is cut off
                data = o.ToArray();
              }
            } else if (f == "ASCII85Decode" || f == "A85") data = A85(data);
            else if (f == "ASCIIHexDecode" || f == "AHx") {
              // Non-hex characters are dropped and an odd final digit is padded with 0, so "4"
              // reads as 0x40.
              string hx = Regex.Replace(lat.GetString(data), "[^0-9A-Fa-f]", ""); if (hx.Length % 2 == 1) hx += "0";
              data = Enumerable.Range(0, hx.Length / 2).Select(i => Convert.ToByte(hx.Substring(i * 2, 2), 16)).ToArray();
            } else { ok = false; break; }      // image/font/unknown filter
          } catch { ok = false; break; }
        }
        // A stream with an unknown filter or a failed decode is dropped entirely.
        if (!ok) continue;
        streams.Add(lat.GetString(data));
        // Collection stops after 4001 decoded streams.
        if (streams.Count > 4000) break;
      }

      // build the font → text map (ToUnicode) for this PDF
      var map = new Dictionary<int, string>();
      // Set when any source code in a bfchar or bfrange has 4 or more hex digits, which makes Str
      // read 2-byte codes.
      bool two = false;
      foreach (var cmap in streams.Where(x => x.Contains("beginbfchar") || x.Contains("beginbfrange"))) {
        foreach (Match blk in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
          foreach (Match m in Regex.Matches(blk.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>")) {
            if (m.Groups[1].Value.Length >= 4) two = true;
            map[Convert.ToInt32(m.Groups[1].Value, 16)] = Utf16(m.Groups[2].Value);
          }
        foreach (Match blk in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
          foreach (Match m in Regex.Matches(blk.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<([0-9A-Fa-f]+)>|\[([^\]]*)\])")) {
            if (m.Groups[1].Value.Length >= 4) two = true;
            int lo = Convert.ToInt32(m.Groups[1].Value, 16), hi = Convert.ToInt32(m.Groups[2].Value, 16);
            // Ranges spanning more than 5000 codes are ignored.
            if (hi - lo > 5000) continue;
            if (m.Groups[4].Success) {
              var start = Utf16(m.Groups[4].Value);
              if (start.Length == 0) continue;
              // Only the last UTF-16 unit is incremented. Example: <0041><0043><0061> maps 0x41,
              // 0x42 and 0x43 to "a", "b" and "c".
              for (int i = lo; i <= hi; i++) map[i] = start.Substring(0, start.Length - 1) + (char)(start[start.Length - 1] + (i - lo));
            } else {
              int i = lo;
              // In the array form, each listed string is assigned to successive codes starting at
              // lo.
              foreach (Match item in Regex.Matches(m.Groups[5].Value, @"<([0-9A-Fa-f]+)>")) map[i++] = Utf16(item.Groups[1].Value);
            }
          }
      }

      // collect the text of each BT…ET block in stream order
      var sb = new StringBuilder();
      // Text comes only from BT…ET blocks, in stream order. Operator groups: 1 is the string or
      // array, 2 the show operator, 3 and 4 the Td operands, 5 Td or TD, and 6 T*.
      foreach (var c in streams) {
        if (!c.Contains("BT")) continue;
        foreach (Match bt in Regex.Matches(c, @"BT(.*?)ET", RegexOptions.Singleline)) {
          foreach (Match op in Regex.Matches(bt.Groups[1].Value,
            @"(\[(?:[^\]\\]|\\.)*\]|\((?:[^()\\]|\\.|\((?:[^()\\]|\\.)*\))*\)|<[0-9A-Fa-f\s]*>)\s*(TJ|Tj|'|"")|(-?\d*\.?\d+)\s+(-?\d*\.?\d+)\s+(Td|TD)|(T\*)", RegexOptions.Singleline)) {
            if (op.Groups[6].Success) { sb.Append('\n'); continue; }
            if (op.Groups[5].Success) {
              double dy = 0; double.TryParse(op.Groups[4].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dy);
              // A vertical move starts a new line and a horizontal one adds a space. Example: "0
              // -14 Td" gives a newline and "50 0 Td" gives a space.
              if (Math.Abs(dy) > 0.1) sb.Append('\n'); else sb.Append(' ');
              continue;
            }
            string arr = op.Groups[1].Value, fn = op.Groups[2].Value;
            // The ' and " operators move to the next line before showing text.
            if (fn == "'" || fn == "\"") sb.Append('\n');
            if (fn == "TJ") {
              // TJ arrays mix strings with spacing adjustments; only a gap below -180, such as
              // -250, becomes a space, while -50 adds nothing.
              foreach (Match m in Regex.Matches(arr, @"\((?:[^()\\]|\\.|\((?:[^()\\]|\\.)*\))*\)|<[0-9A-Fa-f\s]*>|-?\d*\.?\d+", RegexOptions.Singleline)) {
                var tk = m.Value;
                if (tk[0] == '(' || tk[0] == '<') sb.Append(Str(tk, map, two));
                else { double adj; if (double.TryParse(tk, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out adj) && adj < -180) sb.Append(' '); }
              }
            } else sb.Append(Str(arr, map, two));
          }
          // Each text block ends with a newline.
          sb.Append('\n');
        }
        if (sb.Length > MaxText) break;
      }
      var outText = sb.ToString();
      // Counts letters, digits, whitespace and punctuation. Example: 100 output characters with
      // only 50 such characters fall below the 60% rule, and "" is returned.
      var readable = outText.Count(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || char.IsPunctuation(c));
      if (outText.Length > 0 && readable < outText.Length * 0.6) return ""; // mostly unreadable (image/scan or broken font)
      // Runs of two or more spaces left by the gap and move rules collapse to one.
      return Regex.Replace(outText, @"[ ]{2,}", " ");
    }

    /// <summary>
    /// Reads each group of five characters ('!' to 'u') as a base-85 number and writes it as four
    /// big-endian bytes. A 'z' at a group start gives four zero bytes, and other characters outside
    /// that range are ignored.
    /// </summary>
    static byte[] A85(byte[] src) {
      var o = new List<byte>(); uint acc = 0; int n = 0; bool opened = false;
      foreach (var c in src) {
        char ch = (char)c;
        // The '~' of a "<~" prefix is skipped; any other '~' ends the data.
        if (ch == '~') { if (opened) { opened = false; continue; } break; }
        if (char.IsWhiteSpace(ch)) continue;
        if (ch == '<' && n == 0 && o.Count == 0) { opened = true; continue; }
        if (ch == 'z' && n == 0) { o.AddRange(new byte[] {0, 0, 0, 0}); continue; }
        if (ch < '!' || ch > 'u') continue;
        acc = acc * 85 + (uint)(ch - 33); n++;
        if (n == 5) { o.Add((byte)(acc >> 24)); o.Add((byte)(acc >> 16)); o.Add((byte)(acc >> 8)); o.Add((byte)acc); acc = 0; n = 0; }
      }
      // A final partial group is padded with 'u' (84), and n-1 bytes are kept: three trailing
      // characters yield two bytes. A lone single character yields nothing.
      if (n > 1) { for (int i = n; i < 5; i++) acc = acc * 85 + 84; for (int i = 0; i < n - 1; i++) o.Add((byte)(acc >> (24 - 8 * i))); }
      return o.ToArray();
    }
    /// <summary>
    /// Turns hex into big-endian UTF-16. An odd byte count gets a leading zero byte, so "41"
    /// becomes bytes 00 41, which is "A". A trailing lone hex digit is ignored.
    /// </summary>
    static string Utf16(string hex) {
      hex = Regex.Replace(hex, @"\s", "");
      var bs = new List<byte>();
      for (int i = 0; i + 1 < hex.Length; i += 2) bs.Add(Convert.ToByte(hex.Substring(i, 2), 16));
      if (bs.Count % 2 == 1) bs.Insert(0, 0);
      return Encoding.BigEndianUnicode.GetString(bs.ToArray());
    }
    // parse a PDF string token (text, <hex>, \ escapes, octal) and map character codes
    static string Str(string tok, Dictionary<int, string> map, bool two) {
      // Hex tokens use 4 digits per code when a 2-byte map exists, otherwise 2. Literal strings
      // are unescaped code by code.
      var codes = new List<int>();
      if (tok[0] == '<') {
        string hx = Regex.Replace(tok.Substring(1, tok.Length - 2), @"\s", ""); if (hx.Length % 2 == 1) hx += "0";
        int size = two && map.Count > 0 ? 4 : 2;
        for (int i = 0; i + size <= hx.Length; i += size) codes.Add(Convert.ToInt32(hx.Substring(i, size), 16));
      } else {
        string b = tok.Substring(1, tok.Length - 2);
        for (int i = 0; i < b.Length; i++) {
          char ch = b[i];
          if (ch != '\\') { codes.Add(ch); continue; }
          if (++i >= b.Length) break; ch = b[i];
          switch (ch) {
            case '\n': case '\r': break;            // escaped line break = nothing
            case 'n': codes.Add(10); break;
            case 't': codes.Add(9); break;
            case 'r': case 'b': case 'f': break;
            default:
              if (ch >= '0' && ch <= '7') {
                // Reads up to three octal digits and keeps the low byte, so "\101" gives 65. The
                // i-- undoes the extra step before the for loop advances again.
                int v = 0; int k = 0; while (k++ < 3 && i < b.Length && b[i] >= '0' && b[i] <= '7') { v = v * 8 + (b[i] - '0'); i++; }
                i--; codes.Add(v & 255);
              } else codes.Add(ch);                 // \( \) \\ are just themselves
              break;
          }
        }
        // a 2-byte font's literal string: group the bytes in pairs
        if (two && map.Count > 0 && codes.Count % 2 == 0) {
          // Example: codes 0x00, 0x41 become the single code 0x0041.
          var g = new List<int>(); for (int i = 0; i + 1 < codes.Count; i += 2) g.Add(codes[i] * 256 + codes[i + 1]);
          codes = g;
        }
      }
      var sb = new StringBuilder();
      foreach (var code in codes) {
        // Mapped codes use their Unicode text. Unmapped codes are shown as Latin-1 or raw chars
        // only when there is no map or the font is single-byte. Control codes other than tab and
        // newline are dropped.
        if (map.Count > 0 && map.TryGetValue(code, out var t)) sb.Append(t);
        else if (map.Count == 0 || !two) { if (code >= 32 || code == 10 || code == 9) sb.Append(code < 256 ? Encoding.Latin1.GetString(new[] {(byte)code}) : ((char)code).ToString()); }
      }
      return sb.ToString();
    }

    // ---- (de)serialise for chat persistence (text only; photos re-read by path) ----
    public static JsonObject ToJson(AttItem a) => new JsonObject { ["n"] = a.Name, ["k"] = a.Kind, ["th"] = a.ThumbPath, ["f"] = a.FullPath,
      ["t"] = a.Text.Length > 40000 ? a.Text.Substring(0, 40000) : a.Text };
    /// <summary>
    /// Every field is read through AppStore.ToDisplayString, and Text arrives as ToJson saved it,
    /// so at most 40000 characters. For images the data URL is rebuilt from the full-size photo
    /// through LoadPhoto and stays unset if it cannot be read.
    /// </summary>
    public static AttItem FromJson(JsonNode j) {
      var a = new AttItem { Name = AppStore.ToDisplayString(j["n"]), Kind = AppStore.ToDisplayString(j["k"]), ThumbPath = AppStore.ToDisplayString(j["th"]), FullPath = AppStore.ToDisplayString(j["f"]), Text = AppStore.ToDisplayString(j["t"]) };
      if (a.Kind == "img") {
        try {
          var data = LoadPhoto(a.FullPath);
          if (data != null) a.DataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(data);
        } catch { }
      }
      return a;
    }

    // text block handed to the AI for the current question
    public static string FilesBlock(IEnumerable<AttItem> items, int budget = 22000) {
      // Images and documents with empty text are left out; with no documents, the result is "".
      var docs = items.Where(x => x.Kind == "doc" && x.Text.Length > 0).ToList();
      if (docs.Count == 0) return "";
      // Integer split of the budget: 22000 over 3 documents gives each 7333 characters.
      int each = budget / docs.Count;
      var sb = new StringBuilder();
      foreach (var a in docs) {
        var t = a.Text.Length > each ? a.Text.Substring(0, each) + "\n…(file continues; only the first part is shown)" : a.Text;
        sb.Append("=== FILE: ").Append(a.Name).Append(" ===\n").Append(t).Append("\n\n");
      }
      // Trim removes the blank lines after the last file.
      return sb.ToString().Trim();
    }
  }
}
