/*
 * Builds the repair job card list screen and holds shared plumbing for the admin panel: parallel
 * key and caption tables, a dropdown wrapper keyed by value, a list-page shell, and a small PDF
 * writer. The repairs screen rebuilds its status chips and rows on every load, and the chosen
 * status lives in a captured local. Pdf records each drawing call twice, as PDF content-stream
 * text for the current page and as an operation kept for display. PageVisual turns the operations
 * into a WPF canvas, Doc scales those canvases into a printable FixedDocument, and Bytes writes
 * the content streams out as a PDF file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SollaVo;

internal static partial class AdminPanel
{
	/// <summary>Repair job cards, filtered by status</summary>
	static void RRepairs()
	{
		// Current status filter key, where empty means all statuses; the Load closure and the chip
		// callback both capture it, so a chip pick changes the next query.
		var st = "";
		ListPage p = null;
		// The New link appears only when Can allows 'a' on repairs, which ACTS pairs with "Add";
		// false leaves out the day-period chip bar.
		p = new ListPage("Repair job cards",
			Can("repairs", 'a') ? Link("New", () => Web("Repair job card", "Transaction/Service/Repair job card")) : null, false);
		p.Load = () =>
		{
			Wait(p.Box);
			// With st empty the request is admin/repairs; with st "ready" it becomes
			// admin/repairs?status=ready.
			Run("admin/repairs" + (st.Length == 0 ? "" : "?status=" + st), null, j =>
			{
				// Each load rebuilds the whole box, chips included, so old rows and chips must go
				// first.
				p.Box.Children.Clear();
				var states = GetObject(j, "states");
				var cnt = GetObject(j, "counts");
				// vals and labels are parallel, and the leading empty key is the "All" chip.
				var vals = new List<string> { "" };
				var labels = new List<string> { "All" };
				if (states != null)
					foreach (var kv in states)
					{
						// A status gets a chip only if its count is nonzero or it is the current
						// filter, so the chosen chip stays visible even at zero; states {ready:
						// "Ready"} with counts {ready: 3} gives "Ready (3)".
						var n = GetLong(cnt, kv.Key);
						if (n != 0 || kv.Key == st) { vals.Add(kv.Key); labels.Add(kv.Value + " (" + n + ")"); }
					}
				// Picking a chip stores its key in st and calls Load again, which refetches and
				// redraws everything.
				p.Box.Children.Add(Chips(vals.ToArray(), labels.ToArray(), st, v => { st = v; p.Load(); }));
				var rows = GetArray(j, "repairs");
				Empty(p.Box, rows, "No repair job cards.");
				foreach (var r in Each(rows))
				{
					var status = GetString(r, "status");
					var c = GetObject(r, "customer");
					// Name and phone come from the nested customer object when there is one,
					// otherwise from the row itself; if both are blank, the trimmed text is empty
					// and the subtitle starts with the issue.
					var who = c != null ? GetString(c, "name") + " " + GetString(c, "phone") : GetString(r, "name") + " " + GetString(r, "phone");
					// The quote shows only when positive; delivered and ready get the success
					// colour, cancelled and declined faint, and any other status blue.
					p.Box.Children.Add(Item(GetString(r, "no") + " · " + GetString(r, "device"),
						(who.Trim().Length > 0 ? who.Trim() + " · " : "") + GetString(r, "issue") + " · " + DayOf(GetLong(r, "created")),
						GetLong(r, "quote") > 0 ? Money(GetLong(r, "quote")) : null, GetString(r, "statusLabel", status),
						(status == "delivered" || status == "ready") ? UiKit.SuccessColor
						: (status == "cancelled" || status == "declined") ? Theme2.FAINT : Theme2.BLUE));
				}
			});
		};
		// First fetch; later loads come only from chip picks.
		p.Load();
	}

	// ── Shared plumbing ─────────────────────────────────────────────────────

	/// <summary>Screens opened over the shell</summary>
	static readonly List<FrameworkElement> open = new();
	/// <summary>
	/// lastTouch starts at type initialisation in UTC; LockAfter is a ten-minute span.
	/// </summary>
	static DateTime lastTouch = DateTime.UtcNow;
	static readonly TimeSpan LockAfter = TimeSpan.FromMinutes(10);
	static readonly CultureInfo IndiaCulture = new("en-IN");

	/// <summary>
	/// One client is built by MakeClient and shared by the whole static class.
	/// </summary>
	static readonly HttpClient Http = MakeClient();
	/// <summary>
	/// DAYS keys are day counts as strings, matched by index to DAYL; ListPage.Days defaults to
	/// "30", which is one of the keys.
	/// </summary>
	static readonly string[] DAYS = { "1", "7", "30", "90", "365" };
	static readonly string[] DAYL = { "Today", "7 days", "30 days", "90 days", "1 year" };

	/// <summary>What the picker can count — key, caption.</summary>
	static readonly string[][] METRICS =
	{
		new[] { "sales", "Total sales" }, new[] { "billSales", "Counter bill sales" },
		new[] { "orderSales", "Online order sales" }, new[] { "bills", "Bills made" },
		new[] { "orders", "Bills + orders" }, new[] { "onlineOrders", "Online orders" },
		new[] { "avg", "Average sale" }, new[] { "open", "Open orders" },
		new[] { "sold", "Units sold" }, new[] { "customers", "Customers" },
		new[] { "stockValue", "Stock value" }, new[] { "stockUnits", "Units in stock" },
		new[] { "lowStock", "Low-stock products" }, new[] { "outStock", "Out of stock" }
	};

	/// <summary>Widget kinds and the one-line description each gets in the picker.</summary>
	static readonly string[][] WTYPES =
	{
		new[] { "kpi", "Number card" }, new[] { "chart", "Sales chart" },
		new[] { "quick", "Quick actions" }, new[] { "popular", "Best sellers" },
		new[] { "stock", "Low stock list" }, new[] { "recent", "New online orders" },
		new[] { "bills", "Latest bills" }, new[] { "due", "Money to receive" },
		new[] { "tasks", "My tasks" }
	};

	/// <summary>Number-card colours, shown by name, saved as #RRGGBB.</summary>
	static readonly string[] COLORS = { "#D6202A", "#2563EB", "#059669", "#7C3AED", "#EA580C", "#0891B2", "#DB2777", "#475569" };
	/// <summary>
	/// COLORL names COLORS by the same index, so both arrays must keep the same order and length.
	/// </summary>
	static readonly string[] COLORL = { "Red", "Blue", "Green", "Purple", "Orange", "Teal", "Pink", "Grey" };
	static readonly string[] DayFilterLabels = { "Today", "Last 7 days", "Last 30 days", "Last 90 days", "Last 1 year" };

	/// <summary>Report sections — key, caption, icon.</summary>
	static readonly string[][] SECTIONS =
	{
		new[] { "bills", "Sales bills", "i-file" }, new[] { "orders", "Online orders", "i-bag" },
		new[] { "parties", "Parties (customers & suppliers)", "i-head" },
		new[] { "items", "Products & stock", "i-list" }, new[] { "vouchers", "Receipts & payments", "i-send" },
		new[] { "stock", "Purchases (stock in)", "i-down" }, new[] { "expenses", "Expenses", "i-clip" },
		new[] { "cash", "Cash & bank book", "i-safe" }, new[] { "accounts", "Receivable & payable", "i-cal" },
		new[] { "tasks", "Tasks & task dashboard", "i-check" }, new[] { "admin", "Admin users & rights", "i-shield" },
		new[] { "audit", "Activity log", "i-clock" }
	};

	/// <summary>The GST rates offered for items and bill lines.</summary>
	static readonly string[] GstValues = { "0", "0.1", "0.25", "1", "1.5", "3", "5", "6", "12", "18", "28", "40" };

	/* Number words for amounts in words. */
	static readonly string[] ONES = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
		"Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
	/// <summary>
	/// TENS is indexed by the tens digit; the first two slots are empty because values below twenty
	/// come from ONES.
	/// </summary>
	static readonly string[] TENS = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
	/// <summary>
	/// OrderStatuses and OrderStatusLabels are parallel; the same holds for TdsCodes and TdsLabels, VoucherKinds
	/// and VoucherKindLabels, and ACTS and ACTL.
	/// </summary>
	static readonly string[] OrderStatuses = { "new", "confirmed", "ready", "dispatched", "completed", "cancelled" };
	static readonly string[] OrderStatusLabels = { "New", "Confirmed", "Ready", "Dispatched", "Completed", "Cancelled" };
	/// <summary>
	/// The empty code pairs with "Not set" in TdsLabels.
	/// </summary>
	static readonly string[] TdsCodes = { "", "P", "C", "H", "F", "A", "B", "T", "L", "J", "G" };
	static readonly string[] TdsLabels = { "Not set", "P · Individual", "C · Company", "H · HUF", "F · Firm / LLP",
		"A · Association of persons", "B · Body of individuals", "T · Trust", "L · Local authority",
		"J · Artificial juridical person", "G · Government" };
	static readonly string[] PAGES = { "shop", "home", "mobile", "computer", "audio", "cctv", "services", "about", "contact" };
	/// <summary>
	/// The empty kind pairs with the "All" label.
	/// </summary>
	static readonly string[] VoucherKinds = { "", "receipt", "payment", "credit", "debit" };
	static readonly string[] VoucherKindLabels = { "All", "Receipts", "Payments", "Credit notes", "Debit notes" };
	/// <summary>
	/// These letters are the action characters passed to Can, as 'a' is in the repairs screen.
	/// </summary>
	static readonly string[] ACTS = { "v", "a", "e", "d" };
	static readonly string[] ACTL = { "See", "Add", "Edit", "Delete" };

	/// <summary>Task filters.</summary>
	static readonly string[] TaskFilterValues = { "open", "pending", "progress", "overdue", "done", "cancelled", "all" };
	static readonly string[] TaskFilterLabels = { "Open", "Pending", "In progress", "Overdue", "Completed", "Cancelled", "All" };
	static readonly string[] TaskPriorities = { "normal", "high", "urgent", "low" };
	static readonly string[] TaskPriorityLabels = { "Normal", "High", "Urgent", "Low" };
	/// <summary>
	/// Same hex as the "Orange" entry in COLORS.
	/// </summary>
	static readonly Color ORANGE = UiKit.ParseColor("#EA580C");

	/// <summary>A popup row that closes the overlay before running its action.</summary>
	internal static Theme2.Entry MakeEntry(string l, Action a) { return new Theme2.Entry(l, () => { win.CloseOverlay(); a(); }); }

	/// <summary>
	/// Writes the label from x 389 and right-aligns the rupee amount to end at 555, then moves down
	/// by size plus 3, so size 10 at offset 700 leaves offset 713. PdfCursor is a struct, so it
	/// must come by ref or the caller would never see the new offset.
	/// </summary>
	static void AddAmountRow(string k, long v, bool bold, float size, ref PdfCursor a)
	{
		a.pdf.Text(389f, a.offset, size, bold, k); a.pdf.TextR(555f, a.offset, size, bold, FormatRupees(v)); a.offset += size + 3f;
	}

	/// <summary>Where the next line of a bill PDF goes: the page and the baseline below the last one.</summary>
	struct PdfCursor { public Pdf pdf; public float offset; }

	/// <summary>A dropdown whose value is a key, shown by name. [Val] is the key of the current pick.</summary>
	sealed class ChoiceSelector
	{
		public ComboBox Box;
		public string[] Vals;
		public event Action<string> Changed;
		/// <summary>
		/// Returns an empty string when nothing is selected or the index runs past Vals.
		/// </summary>
		public string Val => Box.SelectedIndex >= 0 && Box.SelectedIndex < Vals.Length ? Vals[Box.SelectedIndex] : "";
		/// <summary>
		/// An unknown key leaves the selection as it is.
		/// </summary>
		public void Set(string v) { var i = Array.IndexOf(Vals, v); if (i >= 0) Box.SelectedIndex = i; }
		/// <summary>Replace the choices afresh.</summary>
		public void Items(string[] vals, string[] labels)
		{
			// Vals is replaced before the box changes, so any Changed raised while clearing or
			// reselecting reads the new keys.
			Vals = vals;
			Box.Items.Clear();
			foreach (var l in labels) Box.Items.Add(l);
			// Selecting the first entry raises SelectionChanged, and with it Changed.
			Box.SelectedIndex = vals.Length > 0 ? 0 : -1;
		}
		public ChoiceSelector(string[] vals, string[] labels, string cur)
		{
			Vals = vals;
			Box = new ComboBox { FontFamily = UiKit.Font, FontSize = 14.5 * UiKit.TextScale, Padding = new Thickness(10, 8, 10, 8), MinHeight = 40 };
			Theme2.Style(Box);
			foreach (var l in labels) Box.Items.Add(l);
			// A null or unknown cur selects the first item; the handler is attached afterwards, so
			// this first selection raises no Changed.
			Box.SelectedIndex = Math.Max(0, Array.IndexOf(vals, cur ?? ""));
			Box.SelectionChanged += (s, e) => Changed?.Invoke(Val);
		}
	}

	/// <summary>A screen of selectable rows: a filter bar over a list, filter and list reloaded together.</summary>
	sealed class ListPage
	{
		/// <summary>
		/// Root holds the filter bar above Box; the caller assigns Load and must do so before any
		/// chip can call it.
		/// </summary>
		public StackPanel Root = Body();
		public StackPanel Box = UiKit.Col();
		public string Days = "30";
		StackPanel bar = UiKit.Col();
		public Action Load;
		public ListPage(string title, FrameworkElement action = null, bool period = false)
		{
			Push(title, Root, action);
			Root.Children.Add(bar);
			Root.Children.Add(Box);
			if (period) Bar();
		}
		void Bar()
		{
			// Redrawing the chips makes the new period show as selected, then Load refreshes the
			// list.
			bar.Children.Clear();
			bar.Children.Add(Chips(DAYS, DAYL, Days, v => { Days = v; Bar(); Load(); }));
		}
	}

	/// <summary>One line's fields.</summary>
	sealed class Line
	{
		public Screens.Field Title, Qty, Rate, HsnCode;
		public ChoiceSelector TaxRate;
		public string Listing;
		public FrameworkElement View;
	}

	/// <summary>A PDF in plain text commands — no library to ship or break.</summary>
	sealed class Pdf
	{
		/// <summary>
		/// A4 in points is 595 by 842; callers give y downward from the top, and PDF output flips
		/// it as PageHeight minus y.
		/// </summary>
		const float PageHeight = 842;
		/// <summary>
		/// pages and operations are parallel, one entry per page, and NewPage grows both so index i
		/// stays aligned; every draw goes to the last page.
		/// </summary>
		List<StringBuilder> pages = new() { new StringBuilder() };
		readonly List<List<PdfOp>> operations = new() { new List<PdfOp>() };
		StringBuilder CurrentPage => pages[^1];
		static readonly FontFamily DefaultFont = new("Arial");
		public void NewPage() { pages.Add(new StringBuilder()); operations.Add(new List<PdfOp>()); }
		public int Count => pages.Count;
		/// <summary>Renders page <paramref name="i"/> as a framework element.</summary>
		public FrameworkElement PageVisual(int i)
		{
			var pnl = new Canvas { Width = 595, Height = PageHeight, Background = System.Windows.Media.Brushes.White, ClipToBounds = true };
			foreach (var o in operations[i])
			{
				switch (o.Kind)
				{
					case 'R': case 'T':
						var t = new TextBlock { Text = o.Text, FontFamily = DefaultFont, FontSize = o.Size, FontWeight = o.Bold ? FontWeights.Bold : FontWeights.Normal,
							Foreground = new SolidColorBrush(o.Color) };
						double left = o.Left;
						// For 'R' the measured width is subtracted, so the text ends at Left
						// instead of starting there.
						if (o.Kind == 'R') { t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); left = o.Left - t.DesiredSize.Width; }
						Canvas.SetLeft(t, left);
						// Top holds the baseline; lifting by 0.925 of the font size moves the
						// TextBlock top so its baseline lands near y, so size 10 at y 100 puts the
						// top at 90.75.
						Canvas.SetTop(t, o.Top - o.Size * .905 - o.Size * .02);
						pnl.Children.Add(t);
						break;
					case 'L':
						// Preview lines use X2/Y2 carried in the Width and Height fields, with a
						// stroke matching the PDF's 0.8 0.84 0.88 grey.
						var ln = new System.Windows.Shapes.Line { X1 = o.Left, Y1 = o.Top, X2 = o.Width, Y2 = o.Height, Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 214, 224)), StrokeThickness = .8 };
						pnl.Children.Add(ln);
						break;
					case 'B':
						var rc = new System.Windows.Shapes.Rectangle { Width = o.Width, Height = o.Height, Fill = new SolidColorBrush(o.Color) };
						Canvas.SetLeft(rc, o.Left); Canvas.SetTop(rc, o.Top);
						pnl.Children.Add(rc);
						break;
				}
			}
			return pnl;
		}
		/// <summary>Emits a FixedDocument for printing.</summary>
		public System.Windows.Documents.FixedDocument Doc()
		{
			var doc = new System.Windows.Documents.FixedDocument();
			// Converts points (1/72 inch) to WPF units (1/96 inch), so 595 points become about
			// 793.33.
			const double factor = 4.0 / 3.0;
			doc.DocumentPaginator.PageSize = new Size(595 * factor, PageHeight * factor);
			for (int p = 0; p < Count; p++)
			{
				var pg = new System.Windows.Documents.FixedPage { Width = 595 * factor, Height = PageHeight * factor, Background = System.Windows.Media.Brushes.White };
				var pnl = PageVisual(p);
				pnl.LayoutTransform = new System.Windows.Media.ScaleTransform(factor, factor);
				pg.Children.Add(pnl);
				// Layout runs before the page goes into its PageContent so it prints at the right
				// size.
				pg.Measure(new Size(pg.Width, pg.Height));
				pg.Arrange(new Rect(0, 0, pg.Width, pg.Height));
				pg.UpdateLayout();
				var pc = new System.Windows.Documents.PageContent();
				((System.Windows.Markup.IAddChild)pc).AddChild(pg);
				doc.Pages.Add(pc);
			}
			return doc;
		}
		/// <summary>
		/// Scales 0–1 channels to bytes, so .12 becomes 31.
		/// </summary>
		static Color ToColor(float r, float g, float b) { return Color.FromRgb((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255)); }
		public string Title = "Document";
		static string EscapeText(string s)
		{
			var sb = new StringBuilder();
			// Typographic characters are swapped for ASCII first, and the rupee sign becomes
			// "Rs.".
			foreach (var ch in s.Replace("₹", "Rs.").Replace("–", "-").Replace("—", "-").Replace("’", "'")
				.Replace("‘", "'").Replace("“", "\"").Replace("”", "\"").Replace("·", "-"))
			{
				// Parentheses and backslash are escaped as PDF literal strings require, control
				// characters become spaces, codes 127–255 become three-digit octal escapes (é,
				// 233, becomes \351), and anything above 255 becomes '?'.
				if (ch == '(' || ch == ')' || ch == '\\') { sb.Append('\\').Append(ch); continue; }
				if (ch < 32) { sb.Append(' '); continue; }
				if (ch < 127) { sb.Append(ch); continue; }
				if (ch < 256) { sb.Append("\\" + Convert.ToString(ch, 8).PadLeft(3, '0')); continue; }
				sb.Append('?');
			}
			return sb.ToString();
		}
		/// <summary>
		/// Invariant culture keeps a dot as the decimal separator in PDF operators under any
		/// locale; at most two decimals are written.
		/// </summary>
		static string FormatNumber(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
		/// <summary>Width the text would take at <paramref name="size"/>, in points — Helvetica-class, good to a few percent.</summary>
		public static float Width(string s, float size, bool bold)
		{
			// Adds per-character widths in thousandths of an em: "Rs. 10" sums
			// 667+556+278+278+556+556 = 2891, which is 28.91 points at size 10, and bold adds 5%.
			float w = 0;
			foreach (var c in s)
				w += c == ' ' ? 278 : "'.,:;ijl|".IndexOf(c) >= 0 ? 278
					: char.IsDigit(c) ? 556 : "mwMW".IndexOf(c) >= 0 ? 833 : char.IsUpper(c) ? 667
					: (c == 'f' || c == 'r' || c == 't') ? 333 : 556;
			return w * size / 1000 * (bold ? 1.05f : 1f);
		}
		public void Text(float x, float y, float size, bool bold, string s, float r = .12f, float g = .16f, float b = .22f)
		{
			// Empty text is left out of both the PDF and the preview.
			if (string.IsNullOrEmpty(s)) return;
			PdfText(x, y, size, bold, s, r, g, b);
			// The preview op keeps the text with the rupee sign replaced, so screen and PDF show
			// the same characters.
			operations[^1].Add(new PdfOp('T', x, y, 0, 0, size, bold, s.Replace("₹", "Rs."), ToColor(r, g, b)));
		}
		void PdfText(float x, float y, float size, bool bold, string s, float r = .12f, float g = .16f, float b = .22f)
		{
			// Sets the fill colour, picks F1 or F2 (regular or bold Helvetica in Bytes), then
			// moves to x and the flipped y.
			CurrentPage.Append($"BT {FormatNumber(r)} {FormatNumber(g)} {FormatNumber(b)} rg /{(bold ? "F2" : "F1")} {FormatNumber(size)} Tf {FormatNumber(x)} {FormatNumber(PageHeight - y)} Td ({EscapeText(s)}) Tj ET\n");
		}
		public void TextR(float x, float y, float size, bool bold, string s)
		{
			if (string.IsNullOrEmpty(s)) return;
			// The PDF left edge comes from the estimated Width, while the preview measures the
			// real TextBlock, so the two can differ slightly.
			PdfText(x - Width(s, size, bold), y, size, bold, s, .12f, .16f, .22f);
			operations[^1].Add(new PdfOp('R', x, y, 0, 0, size, bold, s.Replace("₹", "Rs."), ToColor(.12f, .16f, .22f)));
		}
		public void Line(float x1, float y1, float x2, float y2)
		{
			// The stroke colour and width are fixed; the preview op carries x2 and y2 in its Width
			// and Height slots.
			CurrentPage.Append($"0.8 0.84 0.88 RG 0.8 w {FormatNumber(x1)} {FormatNumber(PageHeight - y1)} m {FormatNumber(x2)} {FormatNumber(PageHeight - y2)} l S\n");
			operations[^1].Add(new PdfOp('L', x1, y1, x2, y2, 0, false, null, System.Windows.Media.Colors.Gray));
		}
		public void Rect(float x, float y, float w, float h, float r, float g, float b)
		{
			// PDF rectangles start at the bottom-left corner, hence PageHeight minus y minus h; y
			// 100 with h 20 gives 722.
			CurrentPage.Append($"{FormatNumber(r)} {FormatNumber(g)} {FormatNumber(b)} rg {FormatNumber(x)} {FormatNumber(PageHeight - y - h)} {FormatNumber(w)} {FormatNumber(h)} re f\n");
			operations[^1].Add(new PdfOp('B', x, y, w, h, 0, false, null, ToColor(r, g, b)));
		}
		/// <summary>Word wrap text to a width, moving down by line height per wrapped line.</summary>
		public float Wrap(float x, float y, float w, float size, bool bold, string s)
		{
			// Returns the y below the last line drawn, or y unchanged for empty text; a single
			// word wider than w still gets a line of its own, unbroken.
			if (string.IsNullOrEmpty(s)) return y;
			var line = new StringBuilder();
			foreach (var word in s.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (line.Length > 0 && Width(line + " " + word, size, bold) > w)
				{
					Text(x, y, size, bold, line.ToString());
					y += size + 2;
					line.Clear();
				}
				if (line.Length > 0) line.Append(' ');
				line.Append(word);
			}
			if (line.Length > 0)
			{
				Text(x, y, size, bold, line.ToString());
				y += size + 2;
			}
			return y;
		}
		/// <summary>One drawing operation kept for the on-screen and printed page.</summary>
		public record PdfOp(char Kind, float Left, float Top, float Width, float Height, float Size, bool Bold, string Text, Color Color);
		public byte[] Bytes()
		{
			// Latin-1 maps chars 0–255 one-to-one onto bytes, so the /Length byte count matches
			// the characters written.
			var enc = Encoding.Latin1;
			var ms = new MemoryStream();
			void w(string s) { var b = enc.GetBytes(s); ms.Write(b, 0, b.Length); }
			var offs = new List<long>();
			w("%PDF-1.4\n%âãÏÓ\n");
			int n = pages.Count;
			var objs = new List<string>();
			// Objects are numbered by list position plus one: 1 is the catalog, 2 the page tree, 3
			// and 4 the fonts, and page i takes 5+2i with its content stream at 6+2i; with two
			// pages that gives pages 5 and 7 and streams 6 and 8.
			objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
			objs.Add("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => (5 + i * 2) + " 0 R")) + "] /Count " + n + " >>");
			objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
			objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
			for (int i = 0; i < n; i++)
			{
				objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + i * 2) + " 0 R >>");
				var s = pages[i].ToString();
				objs.Add("<< /Length " + enc.GetByteCount(s) + " >>\nstream\n" + s + "endstream");
			}
			// Each object's byte offset is recorded before it is written, for the xref table.
			for (int i = 0; i < objs.Count; i++) { offs.Add(ms.Position); w((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n"); }
			var xref = ms.Position;
			// The xref starts with the free object 0, so the count is objects plus one; each entry
			// is a ten-digit offset in a fixed 20-byte line.
			w("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
			foreach (var o in offs) w(o.ToString("D10") + " 00000 n \n");
			// startxref gives the byte position where the xref table begins.
			w("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			return ms.ToArray();
		}
	}
}
