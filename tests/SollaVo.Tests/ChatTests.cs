/*
 * Exercises attachment loading, the encrypted chat-sync blob and chat listing from disk. Each
 * input file is built in a per-instance temporary folder, which Dispose deletes. FileOf and Zip
 * write raw bytes or zip entries there and return the path passed to Attachments.Load. The loading
 * tests check both the extracted text and the error strings for refused files. The listing test
 * works in the AppStore folder that DataDir redirects.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using SollaVo;
using Xunit;

public class ChatTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("chattest").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string FileOf(string name, byte[] data) { var p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
    string Zip(string name, params (string path, string xml)[] entries)
    {
        var p = Path.Combine(dir, name);
        using var z = ZipFile.Open(p, ZipArchiveMode.Create);
        // Each writer is disposed before the next CreateEntry, because a zip archive in create
        // mode allows only one open entry at a time.
        foreach (var (path, xml) in entries) using (var w = new StreamWriter(z.CreateEntry(path).Open())) w.Write(xml);
        return p;
    }

    [Fact]
    public void LoadReadsTheTextOfPdfDocxXlsxAndTextFiles()
    {
        var ms = new MemoryStream();
        // The ZLibStream leaves ms open and must be disposed before ms.Length is read, since
        // disposing flushes the compressed tail that the /Length entry counts.
        using (var zs = new ZLibStream(ms, CompressionLevel.Optimal, true))
            zs.Write(Encoding.Latin1.GetBytes("BT /F1 12 Tf 72 700 Td (Invoice total 4500) Tj 0 -14 Td (Paid) Tj ET"));
        // A minimal PDF with one FlateDecode stream holding two Tj strings, separated by a Td move
        // downward, which Load must turn into two lines.
        var pdf = Encoding.Latin1.GetBytes($"%PDF-1.4\n4 0 obj\n<< /Length {ms.Length} /Filter /FlateDecode >>\nstream\n")
            .Concat(ms.ToArray()).Concat(Encoding.Latin1.GetBytes("\nendstream\nendobj\n%%EOF\n")).ToArray();
        var a = Attachments.Load(FileOf("bill.pdf", pdf));
        Assert.Equal(("", "doc"), (a.Error, a.Kind));
        Assert.Contains("Invoice total 4500\nPaid", a.Text);

        // The table cells come out tab-separated after the paragraph's newline, and the &amp;
        // entity is decoded.
        var docx = Zip("quote.docx", ("word/document.xml", "<w:document><w:body><w:p><w:r><w:t>Quote for 4 cameras</w:t></w:r></w:p>"
            + "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>Dome</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>2 &amp; 3</w:t></w:r></w:p></w:tc></w:tr></w:tbl></w:body></w:document>"));
        Assert.Equal("Quote for 4 cameras\nDome\t2 & 3", Attachments.Load(docx).Text);

        // A1 has t="s", so its value 0 indexes the shared string Dome; B1 is a plain number, and
        // the sheet heading uses the name from workbook.xml.
        var xlsx = Zip("prices.xlsx", ("xl/workbook.xml", "<workbook><sheets><sheet name=\"Prices\" sheetId=\"1\"/></sheets></workbook>"),
            ("xl/sharedStrings.xml", "<sst><si><t>Dome</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\"><v>2499</v></c></row></sheetData></worksheet>"));
        Assert.Equal("--- Sheet: Prices ---\nDome\t2499", Attachments.Load(xlsx).Text);

        // CRLF becomes LF, the three blank lines collapse to one, and the trailing spaces and
        // newline are trimmed.
        var txt = Attachments.Load(FileOf("notes.txt", Encoding.UTF8.GetBytes("Camera 3 offline\r\n\r\n\r\n\r\nsince Monday  \n")));
        Assert.Equal("Camera 3 offline\n\nsince Monday", txt.Text);
        // What the AI is sent for these files.
        Assert.StartsWith("=== FILE: quote.docx ===\nQuote for 4 cameras", Attachments.FilesBlock(new[] { Attachments.Load(docx), txt }));
    }

    [Fact]
    public void LoadRefusesProgramsFakesAndZipBombs()
    {
        var mz = new byte[] { 0x4D, 0x5A, 0x90, 0, 3, 0, 0, 0 };
        // Refusal goes by content as well as by extension: setup.exe with plain text inside fails,
        // and so does a readme.txt holding the mz bytes.
        Assert.Equal("Programs can't be attached", Attachments.Load(FileOf("setup.exe", Encoding.UTF8.GetBytes("hello"))).Error);
        Assert.Equal("Programs can't be attached", Attachments.Load(FileOf("readme.txt", mz)).Error);
        Assert.Equal("This is not a real PDF file", Attachments.Load(FileOf("bill.pdf", Encoding.UTF8.GetBytes("just text"))).Error);
        Assert.Equal("This is not a real .docx file", Attachments.Load(FileOf("quote.docx", Encoding.UTF8.GetBytes("just text"))).Error);

        var bomb = Path.Combine(dir, "bomb.xlsx");
        using (var z = ZipFile.Open(bomb, ZipArchiveMode.Create))
        using (var s = z.CreateEntry("xl/worksheets/sheet1.xml").Open()) { var mb = new byte[1 << 20]; for (int i = 0; i < 201; i++) s.Write(mb); }
        Assert.True(new FileInfo(bomb).Length < Attachments.MaxBytes);
        Assert.Equal("This file is too big to read", Attachments.Load(bomb).Error);
    }

    [Fact]
    public void SyncBlobOpensOnlyWithTheRightPassphrase()
    {
        // Both Derive calls use the same normalized code, so the only difference between the open
        // that succeeds and the one that throws is the passphrase.
        var code = ChatSync.Norm(ChatSync.NewCode());
        var doc = new JsonObject { ["v"] = 1, ["chats"] = new JsonArray(new JsonObject { ["id"] = "c1", ["title"] = "NVR setup" }) };
        var blob = ChatSync.Box(ChatSync.Derive(code, "correct horse battery"), doc);
        Assert.DoesNotContain("NVR setup", blob);
        Assert.Equal("NVR setup", ChatSync.Open(ChatSync.Derive(code, "correct horse battery"), blob)["chats"]![0]!["title"]!.GetValue<string>());
        var e = Assert.Throws<Exception>(() => ChatSync.Open(ChatSync.Derive(code, "wrong horse battery"), blob));
        Assert.Equal("Wrong sync passphrase for this sync code", e.Message);
    }

    [Fact]
    public void ChatsAfterAnUnreadableChatFileStillLoad()
    {
        if (!AppStore.Dir.StartsWith(Path.GetTempPath())) return; // a real data folder (Windows) is left alone
        var d = Directory.CreateDirectory(Path.Combine(AppStore.Dir, "chats")).FullName;
        // index.dat names both chats, but a.dat stops mid-JSON, so listing has to get past that
        // failure and still read b.dat into the second entry's msgs.
        File.WriteAllText(Path.Combine(d, "index.dat"), """[{"id":"a","title":"Broken"},{"id":"b","title":"NVR"}]""");
        File.WriteAllText(Path.Combine(d, "a.dat"), "[{\"r\":\"u\",");
        File.WriteAllText(Path.Combine(d, "b.dat"), """[{"r":"u","c":"Camera 3 offline"}]""");
        var chats = AppStore.List("chats");
        Assert.Equal(2, chats.Count);
        Assert.Equal("Camera 3 offline", chats[1]!["msgs"]![0]!["c"]!.GetValue<string>());
    }
}

static class DataDir
{
    // AppStore keeps its files in the user's data folder, which the tests take from a temporary one.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("sollavo").FullName);
}
