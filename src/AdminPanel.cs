/*
 * Runs the admin panel inside the app window: it signs a user in against the shop API, keeps the
 * bearer token and the signed-in user in shared static state, and stacks screens in the main
 * window. Every request goes through Call, which attaches the token, parses the JSON reply and
 * turns failures into ApiError; a 401 outside sign-in ends the session and shows the sign-in page
 * again. Run wraps Call for UI callbacks. Push gives each screen its top bar and records it in the
 * open list, which zoom, Overview and Exit all walk. Menu entries are filtered by Allow and mapped
 * by NativeFor to a native screen, or else to an embedded web page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SollaVo
{
    // The Admin Panel, built into the app: the website's own backend, every
    // screen reached from the top bar through the same menu as the website's.
    internal static partial class AdminPanel
    {
        /// <summary>
        /// The main window, set again by Open and Login before any screen is built, so each later
        /// call can use it.
        /// </summary>
        static MainWindow win;
        /// <summary>
        /// The signed-in user as the server describes it, from admin/me or the login reply's "me";
        /// null before sign-in or after a 401. Owner, Can and IsAdmin read their role and rights
        /// from it, and Push uses it to decide whether the menu and Change Password appear.
        /// </summary>
        static JsonObject currentUser;
        static JsonObject layout;
        static JsonObject setup;
        public static bool Locked;
        static Grid lockView;
        static System.Windows.Threading.DispatcherTimer ticker;
        /// <summary>
        /// Password length limits, checked by PwBad and also set as the new-password box's
        /// MaxLength.
        /// </summary>
        const int PW_MIN = 8, PW_MAX = 15;
        /// <summary>
        /// Holds a "rights" map from a menu visibility key to an array of module names; Allow reads
        /// it to decide which entries are shown.
        /// </summary>
        static JsonObject menuJson;
        static StackPanel homeBody;
        static ComboBox periodBox;
        static FrameworkElement bellDot;
        static JsonObject shopSet;

        /// <summary>
        /// Redirects and cookies are both switched off, so a reply is taken exactly as sent and
        /// only the bearer header identifies the user. TLS is limited to 1.2 and 1.3, and a request
        /// gives up after 40 seconds.
        /// </summary>
        static HttpClient MakeClient()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
                                                  SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 };
            var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(40) };
            c.DefaultRequestHeaders.Add("X-Shree-App", "windows");
            c.DefaultRequestHeaders.Add("Accept", "application/json");
            c.DefaultRequestHeaders.UserAgent.ParseAdd("SollaVo-Windows/" + AppStore.Version);
            return c;
        }

        // lenient readers: numbers may arrive as numbers or as strings
        static string GetString(JsonNode n, string k, string def = "")
        {
            try
            {
                var v = n?[k];
                if (v == null) return def;
                if (v is JsonValue jv)
                {
                    // A string value is returned as is. Any other scalar comes back as its JSON
                    // text, so 42 gives "42" and true gives "true"; objects, arrays and a missing
                    // or JSON-null key give def.
                    if (jv.TryGetValue<string>(out var s)) return s ?? def;
                    return jv.ToJsonString();
                }
                return def;
            }
            catch { return def; }
        }
        static long GetLong(JsonNode n, string k)
        {
            try
            {
                var v = n?[k];
                if (v == null) return 0;
                if (v is JsonValue jv)
                {
                    // A whole number is read directly. A fractional one is rounded, so 12.6 gives
                    // 13, and Math.Round's default gives 2.5 as 2. A numeric string such as "12"
                    // parses to 12. Anything else, including a bad string, gives 0.
                    if (jv.TryGetValue<long>(out var i)) return i;
                    if (jv.TryGetValue<double>(out var d)) return (long)Math.Round(d);
                    if (jv.TryGetValue<string>(out var s) && long.TryParse(s, out var sl)) return sl;
                }
                return 0;
            }
            catch { return 0; }
        }
        static double GetDouble(JsonNode n, string k)
        {
            try
            {
                if (n?[k] is JsonValue jv)
                {
                    if (jv.TryGetValue<double>(out var d)) return d;
                    // Strings are parsed with the invariant culture, so "12.5" reads as 12.5 on
                    // any machine locale.
                    if (jv.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var sd)) return sd;
                }
                return 0;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Only a real JSON true counts; the string "true", a number or a missing key all give
        /// false.
        /// </summary>
        static bool GetBool(JsonNode n, string k) { try { return n?[k] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b; } catch { return false; } }
        static JsonObject GetObject(JsonNode n, string k) => n?[k] as JsonObject;
        /// <summary>
        /// A missing or non-array key gives a fresh empty array, so callers can loop over the
        /// result without a null check.
        /// </summary>
        static JsonArray GetArray(JsonNode n, string k) => n?[k] as JsonArray ?? new JsonArray();
        /// <summary>
        /// Non-object elements, such as strings, numbers or nulls, are skipped.
        /// </summary>
        static IEnumerable<JsonObject> Each(JsonArray a) { foreach (var x in a) if (x is JsonObject o) yield return o; }

        /// <summary>
        /// Amounts are held in hundredths of a rupee, so 123450 is shown as ₹1,234.50. FormatRupees
        /// gives the same text without the symbol.
        /// </summary>
        static string Money(long p) => "₹" + (p / 100.0).ToString("#,##,##0.00", IndiaCulture);
        static string FormatRupees(long p) => (p / 100.0).ToString("#,##,##0.00", IndiaCulture);
        static string UrlEncode(string s) => Uri.EscapeDataString(s ?? "");
        /// <summary>
        /// The date is taken from UTC shifted by five and a half hours, so at 19:00 UTC it is
        /// already the next day.
        /// </summary>
        static string Today() { return DateTime.UtcNow.AddHours(5.5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        static string Nice(string ymd)
        {
            // Text that is not in year-month-day form is handed back unchanged rather than
            // failing.
            if (!DateTime.TryParseExact(ymd ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return ymd;
            return d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }
        static string When(long at)
        {
            if (at <= 0) return "";
            // At is in Unix seconds and is shown at a +05:30 offset. Zero or a negative value
            // means "no time" and gives an empty string.
            var dt = DateTimeOffset.FromUnixTimeSeconds(at).ToOffset(TimeSpan.FromHours(5.5));
            return dt.ToString("dd MMM, hh:mm tt", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Whole quantities drop the decimal part: 3.0 shows as "3" and 2.5 as "2.5".
        /// </summary>
        static string Qty(double q) => q == Math.Floor(q) ? ((long)q).ToString(CultureInfo.InvariantCulture) : q.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The token is kept in the app's settings store, so a sign-in survives a restart.
        /// Assigning null stores an empty string, and an empty string means signed out everywhere.
        /// </summary>
        static string AuthToken { get => AppStore.Get("admTok", ""); set => AppStore.Set("admTok", value ?? ""); }

        // ------------------------------- network ----------------------------

        sealed class ApiError : Exception
        {
            /// <summary>
            /// The HTTP status of the failed reply, or 0 when no reply arrived at all.
            /// </summary>
            public int Code;
            public ApiError(string m, int c) : base(m) { Code = c; }
        }
        static async Task<JsonObject> Call(string route, JsonObject body = null)
        {
            // A request with no body is a GET and one with a body is a POST; the route is appended
            // to the shop API base.
            var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
                                             "https://sollavoahm.com/api/shop/" + route);
            // The bearer header is only sent once a token exists, so the sign-in call itself goes
            // out without one.
            if (AuthToken.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + AuthToken);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            HttpResponseMessage r;
            try { r = await Http.SendAsync(req); }
            catch { throw new ApiError("No internet connection. Please try again.", 0); }
            string txt = await r.Content.ReadAsStringAsync();
            JsonObject j = null;
            // A reply that is not a JSON object leaves j null and is then treated as a failure,
            // even with a 2xx status.
            try { j = JsonNode.Parse(txt) as JsonObject; } catch { }
            int code = (int)r.StatusCode;
            if (j == null || !r.IsSuccessStatusCode)
            {
                // The server's own "error" text is preferred; otherwise the message carries the
                // status code, for example "(502)".
                string msg = j != null && GetString(j, "error", "").Length > 0 ? GetString(j, "error", "")
                           : "The server did not answer (" + code + "). Please try again.";
                // An expired session outside sign-in or unlock clears the token and the user,
                // closes every admin screen and opens sign-in. It then still throws, so the
                // caller's work stops.
                if (code == 401 && !route.StartsWith("admin/login") && !route.StartsWith("admin/unlock"))
                {
                    AuthToken = ""; currentUser = null; CloseAdmin(); win.Toast("Please sign in again"); Login();
                }
                throw new ApiError(msg, code);
            }
            return j;
        }
        /// <summary>
        /// Runs ok on the UI thread with the parsed reply, and shows any failure either in the
        /// given status line (in red) or as a toast. Because it is async void, callers cannot await
        /// it, and an exception thrown inside ok is caught by the last handler.
        /// </summary>
        static async void Run(string route, JsonObject body, Action<JsonObject> ok, TextBlock status = null)
        {
            try { var j = await Call(route, body); ok(j); }
            catch (ApiError e)
            {
                // A 401 has already sent the user back to sign-in inside Call, so no second
                // message is shown.
                if (e.Code == 401 && !route.StartsWith("admin/login") && !route.StartsWith("admin/unlock")) return;
                if (status != null) { status.Foreground = UiKit.ToBrush(UiKit.RED); status.Text = e.Message; }
                else win.Toast(e.Message);
            }
            catch (Exception e) { win.Toast("Could not show this: " + e.Message); }
        }
        static JsonObject BuildObject(params object[] kv)
        {
            var o = new JsonObject();
            // Arguments are read as key, value pairs, and an odd trailing key is ignored.
            // BuildObject("a", 1, "b", "x") gives {"a":1,"b":"x"}.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                o[(string)kv[i]] = kv[i + 1] is JsonNode jn ? jn : JsonValue.Create(kv[i + 1]);
            return o;
        }
        static bool Owner => currentUser != null && GetString(currentUser, "role", "") == "owner";
        /// <summary>
        /// Rights are a string of action letters per module: with rights {"bills":"ve"},
        /// Can("bills",'e') is true and Can("bills",'d') is false. The owner passes every check.
        /// </summary>
        static bool Can(string mod, char act) => Owner || GetString(GetObject(currentUser, "rights"), mod, "").IndexOf(act) >= 0;
        static bool IsAdmin => Owner || GetBool(currentUser, "isAdmin");

        // ------------------------------ boot ----------------------------------

        public static async void Open()
        {
            // Nothing is shown if the main window is not available yet.
            win = Store.Win;
            if (win == null) return;
            // Pages the window closed by itself (a tab picked in the title bar) leave the list.
            open.RemoveAll(p => p.Parent == null);
            SollaVo.Theme2.Init();
            // Without a stored token the sign-in page is shown; with one, Boot tries it, and a
            // stale token ends in sign-in through Call's 401 handling.
            if (AuthToken.Length == 0) { Login(); return; }
            await Boot();
        }
        // The signed-in start: who is signed in, their dashboard, then the welcome.
        static async Task Boot()
        {
            // The order is fixed: the user must be known before the layout and dashboard, because
            // rights decide what Home and the menu show.
            try
            {
                currentUser = await Call("admin/me");
                await LoadLayout();
                Home();
                Welcome(false);
            }
            catch (ApiError e) { if (e.Code != 401) win.Toast(e.Message); }
        }
        static void CloseAdmin()
        {
            // A copy of the list is walked because closing a page may change the open list.
            foreach (var p in open.ToList()) win.ClosePage(p);
            open.Clear();
            UnlockView();
        }

        // -------------------------------- login -------------------------------

        static void Login()
        {
            // Sign-in can be reached from a 401 or a theme rebuild, so the window and theme are
            // fetched again here.
            win = Store.Win; SollaVo.Theme2.Init();
            var body = Body();
            body.MaxWidth = 440; body.Margin = new Thickness(0, 40, 0, 48);
            var card = UiKit.Col(0);
            var badge = UiKit.Badge("i-lock", SollaVo.Theme2.BLUE, 52);
            badge.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(badge);
            var title = SollaVo.Theme2.Heading("Sign in", 22); title.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(UiKit.WithMargin(title, 0, 12, 0, 2));
            var sub = SollaVo.Theme2.Paragraph("SollaVo Admin Panel", 14);
            sub.HorizontalAlignment = HorizontalAlignment.Center; sub.TextAlignment = TextAlignment.Center;
            card.Children.Add(UiKit.WithMargin(sub, 0, 0, 0, 8));
            body.Children.Add(SollaVo.Theme2.Card(card, 26, 16));

            // The last username used is filled in from settings; the password is never stored.
            var usernameField = Text(card, "Username", AppStore.Get("admUser", ""));
            var passwordBox = Pass(card, "Password");
            var statusText = UiKit.CreateText("", 13.5, UiKit.RED, 600);
            card.Children.Add(UiKit.WithMargin(statusText, 0, 8, 0, 0));
            FrameworkElement page = null;
            Action SignIn = async () =>
            {
                string u = usernameField.Text.Trim(), p = passwordBox.Password;
                if (u.Length == 0 || p.Length == 0) { statusText.Foreground = UiKit.ToBrush(UiKit.RED); statusText.Text = "Your username and password"; return; }
                AppStore.Set("admUser", u);
                await Device.Fill(currentUser);
                Run("admin/login", Device.Stamp(BuildObject("username", u, "password", p)), j =>
                {
                    AuthToken = GetString(j, "token", ""); currentUser = GetObject(j, "me");
                    if (GetBool(currentUser, "mustChange")) { Forced(false); return; }
                    if (page != null) win.ClosePage(page);
                    _ = Boot();
                }, statusText);
            };
            // The sign-in that runs is LoginForm's, which has all of the above and more.
            var form = new LoginForm { usernameField = usernameField, passwordBox = passwordBox, statusText = statusText };
            // Key presses in the password box and the Sign in button both go to the LoginForm,
            // which is given the same field, box and status line built here.
            passwordBox.KeyDown += form.OnKeyDown;
            card.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Primary("Sign in", "i-lock", form.SignIn), 0, 14, 0, 0));

            // The page is stored both here and on the form, so a successful sign-in can close this
            // page before the dashboard is built.
            form.page = page = Push("Admin Panel sign-in", body, null, null, true);
            usernameField.Box.Focus();
        }

        // The device details sent with a sign-in, as the lock screen sent them.
        static class Device
        {
            /// <summary>
            /// One shared object is kept for the whole app run. Fill overwrites the same two keys
            /// each time it is called, and user is not read.
            /// </summary>
            static readonly JsonObject info = new();
            public static Task Fill(JsonObject user) { info["platform"] = "desktop"; info["machine"] = Environment.MachineName; return Task.CompletedTask; }
            /// <summary>
            /// Each value is deep-cloned because a System.Text.Json node can belong to only one
            /// parent, and the originals stay in info for the next sign-in.
            /// </summary>
            public static JsonObject Stamp(JsonObject body) { foreach (var kv in info) body[kv.Key] = kv.Value?.DeepClone(); return body; }
        }

        // A password the owner set (or reset) is changed before any screen loads, built like
        // MyPassword; the sheet cannot be closed unless cancel is allowed.
        static void Forced(bool cancel)
        {
            // With cancel false the overlay is locked after the sheet opens, so the only ways out
            // are changing the password or signing out.
            var box = UiKit.Col();
            box.Children.Add(SollaVo.Theme2.Paragraph("Please choose a new password of your own before you continue.", 14));
            PasswordBox cur = Pass(box, "Current password");
            PasswordBox nx = Pass(box, "New password (8 to 15 characters)");
            // The box refuses more than PW_MAX characters; PwOk still checks the minimum and
            // spaces before anything is sent.
            nx.MaxLength = PW_MAX;
            var st = Status(box);
            box.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Primary("Change password", null, () =>
            {
                // Only the new password is checked here; the current one is checked by the server,
                // and its error shows in the same status line.
                if (!PwOk(nx.Password, st)) return;
                Run("admin/password", BuildObject("current", cur.Password, "next", nx.Password), r =>
                {
                    // The overlay must be unlocked before it can close. The panel then restarts
                    // from scratch so the dashboard loads with the new password in force.
                    win.UnlockOverlay(); win.CloseOverlay();
                    // The sign-in page goes, and the panel starts as after any sign-in.
                    CloseAdmin();
                    _ = Boot();
                }, st);
            }), 0, 12, 0, 0));
            // The lock is lifted here too, so signing out is never blocked by the sheet.
            var signOutLink = UiKit.MakeTappable(UiKit.CreateText("Sign out instead", 14, SollaVo.Theme2.MUTED, 700), () => { win.UnlockOverlay(); win.CloseOverlay(); SignOut(); });
            signOutLink.HorizontalAlignment = HorizontalAlignment.Center;
            box.Children.Add(UiKit.WithMargin(signOutLink, 0, 16, 0, 0));
            win.Sheet("Change your password", box);
            if (!cancel) win.LockOverlay();
        }

        // 8 to 15 characters, no spaces
        static string PwBad(string p)
        {
            // A null password counts as too short. "abc" fails on length, a 16-character one is
            // too long, and "abc defgh" fails on the space.
            if (p == null || p.Length < PW_MIN) return "Password must be at least " + PW_MIN + " characters.";
            if (p.Length > PW_MAX) return "Password can be at most " + PW_MAX + " characters.";
            if (p.Any(char.IsWhiteSpace)) return "Password cannot contain spaces.";
            return null;
        }
        /// <summary>
        /// Returns true for a good password; otherwise it puts the reason in red in st and returns
        /// false.
        /// </summary>
        static bool PwOk(string p, TextBlock st)
        {
            string bad = PwBad(p);
            if (bad == null) return true;
            st.Foreground = UiKit.ToBrush(UiKit.RED); st.Text = bad; return false;
        }

        // The website's security check in a small window of its own: the
        // page is shown in WebView2 and the token it answers with comes back.
        static async Task<string> Robot()
        {
            // The task resolves exactly once: with the token when the page posts one, or with null
            // when the window closes first or WebView2 cannot start. TrySetResult makes the later
            // Closed call harmless.
            var done = new TaskCompletionSource<string>();
            var w = new Window { Title = "Security check - SollaVo", Width = 460, Height = 560,
                                 WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                 ResizeMode = ResizeMode.NoResize };
            // Setting the owner can throw, for example when the main window has not been shown
            // yet, so the check window then opens without an owner.
            try { w.Owner = Application.Current?.MainWindow; } catch { }
            var wv = new Microsoft.Web.WebView2.Wpf.WebView2();
            w.Content = wv;
            // Closing also disposes the web view, so the browser process does not outlive the
            // window.
            w.Closed += (s, e) => { done.TrySetResult(null); try { wv.Dispose(); } catch { } };
            w.Show();
            try
            {
                // WebView2 keeps its user data in a folder of its own under the
                // user's local application data, where it can always write
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SollaVo", "WebView2");
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, userDataFolder);
                await wv.EnsureCoreWebView2Async(env);
                var web = wv.CoreWebView2;
                // Developer tools are turned off, so the page cannot be inspected from inside this
                // window.
                web.Settings.AreDevToolsEnabled = false;
                web.NavigationStarting += (s, e) =>
                {
                    // only the site's own https pages may load here
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || u.Scheme != "https"
                        || (u.Host != "sollavoahm.com" && u.Host != "www.sollavoahm.com"))
                        e.Cancel = true;
                };
                // the page reports the token as a message
                web.WebMessageReceived += (s, e) =>
                {
                    try
                    {
                        // The page is expected to post a JSON string with a "turnstile" field.
                        // Malformed or unrelated messages are ignored, and the window stays open.
                        var j = JsonObject.Parse(e.TryGetWebMessageAsString()) as JsonObject;
                        var tok = GetString(j, "turnstile", "");
                        if (tok.Length > 0) { done.TrySetResult(tok); w.Close(); }
                    }
                    catch { }
                };
                web.Navigate("https://sollavoahm.com/api/shop/turnstile?app=windows");
            }
            catch
            {
                // Any failure while creating the environment or loading the page is taken to mean
                // WebView2 is not installed; closing the window then resolves the task with null.
                win.Toast("The security check needs Microsoft Edge WebView2. Please install it and try again.");
                w.Close();
            }
            return await done.Task;
        }

        // ----------------------------- the shell --------------------------------

        static StackPanel Body()
        {
            // full available width on every screen; forms keep a readable max
            // width on their own
            return new StackPanel { Margin = new Thickness(0, 16, 0, 48),
                                    MaxWidth = 1240, HorizontalAlignment = HorizontalAlignment.Stretch };
        }
        // Every Admin Panel screen is in the same frame, inside the window: this
        // app's own top bar over a bar of the screen's actions. `action` is a
        // single action, `tools` is the search and sort row.
        static FrameworkElement Push(string title, FrameworkElement body,
                                     FrameworkElement action = null, FrameworkElement tools = null, bool scroll = true)
        {
            // Creating the first screen after a theme change needs the current palette, so Init
            // runs on every push.
            SollaVo.Theme2.Init();
            // The dashboard is pushed as "Admin Panel" and is shown as "Overview". It gets no Back
            // or Overview buttons, and it is the screen GoHome stops at.
            bool first = title == "Admin Panel";
            string heading = first ? "Overview" : title;
            win.Push(title, body, scroll);
            var page = win.TopPage;
            // Every screen goes into the open list, which zoom, Overview, Exit and theme changes
            // all work on.
            open.Add(page);
            win.FullWidthTop();          // its own full-width band, no page cap
            // The window's page is expected to be a DockPanel with the bar border first and the
            // content control second; other shapes keep the window's default look.
            if (page is DockPanel dp)
            {
                dp.Background = UiKit.ToBrush(SollaVo.Theme2.BG);
                if (dp.Children.Count > 1 && dp.Children[1] is Control ctrl) ctrl.Background = UiKit.ToBrush(SollaVo.Theme2.BG);
                if (dp.Children[0] is Border bar)
                {
                    var stack = UiKit.Col(0);
                    var entries = new List<SollaVo.Theme2.Entry>
                    {
                        new SollaVo.Theme2.Entry("A−", () => Zoom(-1)),
                        new SollaVo.Theme2.Entry("A+", () => Zoom(1)),
                        new SollaVo.Theme2.Entry(UiKit.Dark ? "☀ Light" : "☾ Dark", ToggleTheme),
                    };
                    // Change Password only appears once someone is signed in, and the sign-in page
                    // gets no menu categories.
                    if (currentUser != null) entries.Add(new SollaVo.Theme2.Entry("Change Password", MyPassword));
                    entries.Add(new SollaVo.Theme2.Entry("Exit", CloseAdmin));
                    stack.Children.Add(SollaVo.Theme2.Bar(
                        first ? null : (Action)Back,
                        currentUser != null && !first ? (Action)GoHome : null,
                        currentUser == null ? new List<KeyValuePair<string, List<SollaVo.Theme2.Entry>>>() : Cats(),
                        entries));
                    // The kicker above the heading is chosen from the heading text by KickerOf.
                    stack.Children.Add(SollaVo.Theme2.Header(KickerOf(heading), heading, action, tools));
                    bar.Padding = new Thickness(0);
                    bar.Background = UiKit.ToBrush(SollaVo.Theme2.CARD);
                    bar.Child = stack;
                }
            }
            // one zoom for the whole window: every Admin Panel screen shares one
            // transform, so a new screen (or one being rebuilt) keeps the choice
            page.LayoutTransform = new ScaleTransform(AdmZoom, AdmZoom);
            // Focus is cleared so no field on the screen underneath keeps receiving keys. Touch
            // and Tick then run for each new screen.
            System.Windows.Input.Keyboard.ClearFocus();
            Touch();
            Tick();
            return page;
        }
        // A−/A+ for the Admin Panel, persisted and applied to every open screen
        static double AdmZoom { get { double z = Num(AppStore.Get("admZoom", "1")); return z < 0.8 || z > 1.4 ? 1 : z; } }
        /// <summary>
        /// Each step is 0.1 within 0.8 to 1.4, rounded to one decimal so repeated steps do not
        /// drift: 1.1 + 0.1 is 1.2000000000000002 in floating point and is stored as 1.2. At 1.4,
        /// A+ gives 1.4 again, so only the toast appears and nothing is stored.
        /// </summary>
        static void Zoom(int d)
        {
            double z = Math.Round(Math.Max(0.8, Math.Min(1.4, AdmZoom + d * 0.1)), 1);
            if (z == AdmZoom) { win.Toast(d > 0 ? "Largest text size" : "Smallest text size"); return; }
            AppStore.Set("admZoom", z.ToString(CultureInfo.InvariantCulture));
            // Every screen in the open list is rescaled at once, and AdmZoom then gives later
            // screens the same size. A stored value outside 0.8 to 1.4 is read back as 1.
            foreach (var p in open) p.LayoutTransform = new ScaleTransform(z, z);
            win.Toast("Text size " + Math.Round(z * 100) + "%");
        }

        static void ToggleTheme()
        {
            // The opposite of the current mode is saved before the rebuild, so Init inside the
            // callback picks up the new palette.
            AppStore.Set("theme", UiKit.Dark ? "light" : "dark");
            // Rebuild makes new screens from Home (or sign-in, before anyone is signed in); the old
            // ones are dropped from the list so zoom and close never touch them.
            open.Clear();                 // the old screens never heard of the change
            win.Rebuild(() => { SollaVo.Theme2.Init(); SollaVo.Theme2.Styles(true); if (currentUser == null) Login(); else Home(); win.Toast(UiKit.Dark ? "Dark mode" : "Light mode"); });
        }
        static string KickerOf(string t)
        {
            // The checks run in order and the first match wins. "Purchase orders" contains "order"
            // and gets "Sales", "Stock in" gets "Purchase", and a heading with no match gets
            // "Admin Panel".
            var s = t.ToLowerInvariant();
            if (s == "overview" || s.StartsWith("edit dashboard")) return "Store management";
            if (s.Contains("sign-in")) return "SollaVo";
            if (s.Contains("bill") || s.Contains("order") || s.Contains("quotation")) return "Sales";
            if (s.Contains("purchase") || s.Contains("stock in")) return "Purchase";
            if (s.Contains("expense")) return "Expense";
            if (s.Contains("receipt") || s.Contains("payment") || s.Contains("cash") || s.Contains("receivable")
                || s.Contains("payable") || s.Contains("voucher")) return "Accounts";
            if (s.Contains("task")) return "Task allocation";
            if (s.Contains("user")) return "Admin users & rights";
            if (s.Contains("activity")) return "Report";
            if (s.Contains("part") || s.Contains("product") || s.Contains("item")) return "Master";
            return "Admin Panel";
        }

        // "Overview" in the top bar goes straight back to the dashboard and
        // drops any screen opened on top of it (however many).
        static void GoHome()
        {
            // Any open sheet is closed first, so it does not stay over the dashboard.
            win.CloseOverlay();
            // Screens are closed from the top down until only the first, the dashboard, is left.
            while (open.Count > 1)
            {
                var p = open[open.Count - 1];
                win.ClosePage(p);
                open.Remove(p);
            }
            // If nothing is open, for example after a theme rebuild cleared the list, the
            // dashboard is built again.
            if (open.Count == 0 && currentUser != null) Home();
        }

        // ------------------------- the same menu as the website ---------------

        // menu entries that have a screen of their own in the app; GST portal
        // links are handed to the shell, other links go back to the main app
        static Action NativeFor(string a, string l)
        {
            // The label is checked before the action code, so these two entries open native
            // screens whatever their action says. Assigning a task first loads the user's open
            // tasks, and the reply is passed to the task editor.
            if (l == "Assign a new task") return () => Run("admin/tasks?scope=mine&status=open", null,
                j => TaskEdit(null, j, null));
            if (l == "Serial number register") return RSerials;
            // Every sales_ action except sales_return opens the bills section; the return falls
            // through and, unless matched below, becomes a web page.
            if (a.StartsWith("T:sales_") && a != "T:sales_return") return () => Section("bills");
            if (a.StartsWith("T:purchase_gst") || a.StartsWith("T:purchase_plain")) return () => Section("stock");
            if (a.StartsWith("T:expense_")) return () => Section("expenses");
            if (a == "T:receipt" || a == "T:payment" || a == "T:vouchers_all") return () => Section("vouchers");
            // The text after "os:" is passed on as the outstanding type, so "os:x" opens
            // Outstanding("x").
            if (a.StartsWith("os:")) { string ty = a.Substring(3); return () => Outstanding(ty); }
            if (a.StartsWith("open:"))
            {
                string url = a.Substring(5);
                // GST portal links open in the browser through the window. Every other open: link
                // closes the panel and all pages and switches the window to its tab 3.
                return url.Contains("gst.gov.in")
                    ? (Action)(() => win.Open(url))
                    : (Action)(() => { CloseAdmin(); win.CloseAllPages(); win.ShowTab(3); });
            }
            switch (a)
            {
                case "T:quote": return RQuotes;
                case "go:parties": return () => Section("parties");
                case "go:items": return () => Section("items");
                case "go:team": return () => Section("admin");
                case "go:tasks": return Tasks;
                case "go:overview": return GoHome;
                case "go:orders": return () => Section("orders");
                case "go:cash": return () => Section("cash");
                case "go:activity": return () => Section("audit");
                case "go:customers": return RCustomers;
                case "go:trial": return RTrial;
                case "go:ptrial": return RPartyTrial;
                case "go:ledger": return RLedgerPick;
                case "go:daybook": return RDayBook;
                case "go:stock": return RStockSummary;
                case "go:isummary": return RItemSummary;
                case "go:ageing": return RAgeing;
                case "go:reports": return RBusiness;
                case "go:repairs": return RRepairs;
                case "theme": return ToggleTheme;
                case "lock": return Lock;
                case "reload": return GoHome;
                case "full": return () => win.WindowState = win.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                case "locktime": return () => win.Toast("The Admin Panel in the app locks itself after 10 minutes without use");
            }
            // Null tells AddMenu to fall back to the embedded web page for the entry's path.
            return null;
        }

        static bool Allow(string v)
        {
            if (string.IsNullOrEmpty(v)) return true;
            if (v[0] == '@') return Can(v.Substring(1), 'v');
            if (v == "backup") return Owner;
            if (v == "team") return IsAdmin;
            var anyOf = GetObject(menuJson, "rights")?[v] as JsonArray;
            if (anyOf == null) return true;
            foreach (var x in anyOf)             // open on any of its screens
            { var m = x?.ToString() ?? ""; if (Can(m, m == "settings" ? 'e' : 'v')) return true; }
            return false;
        }
        /// <summary>
        /// Items with an "s" title are sub-menus whose children, under "i", are built the same way;
        /// a sub-menu left with no visible children is dropped.
        /// </summary>
        static void AddMenu(List<SollaVo.Theme2.Entry> output, JsonArray items, Func<string, Action, SollaVo.Theme2.Entry> e, string depth = "")
        {
            foreach (var it in items)
                if (it is JsonObject o)
                    if (o["s"] != null)
                    {
                        var sub = new List<SollaVo.Theme2.Entry>();
                        AddMenu(sub, GetArray(o, "i"), e, depth + "  ");
                        if (sub.Count > 0) output.Add(new SollaVo.Theme2.Entry(GetString(o, "s"), sub));
                    }
                    else
                    {
                        var l = GetString(o, "l"); var a = GetString(o, "a"); var path = GetString(o, "p");
                        // Entries the user may not see are skipped, and so is the "keys" action.
                        if (!Allow(GetString(o, "v")) || a == "keys") continue;
                        var act = NativeFor(a, l);
                        // The entry factory e receives the label and either the native action or a
                        // web page for the entry's "p" path.
                        output.Add(e(l, act ?? (() => Web(l, path))));
                    }
        }
        // the parts of the Admin Panel the site builds in a web view, still a
        // web view here, under the same menu
        static void Web(string title, string path)
        {
            // The embedded page is given the menu path and the current theme, and the token is
            // handed to the web view along with the address.
            var g = Store.AdminWeb("https://sollavoahm.com/admin?embed=1&open=" + UrlEncode(path) + "&theme=" + (UiKit.Dark ? "dark" : "light"), AuthToken);
            Push(title, g, null, null, false);
        }
        /// <summary>
        /// Kind becomes the query key and id its value, so WebDoc(t, "bill", "42") opens the
        /// embedded page with bill=42.
        /// </summary>
        static void WebDoc(string title, string kind, string id)
        {
            // An unsaved document has no id yet, so nothing is opened.
            if (string.IsNullOrEmpty(id)) { win.Toast("Save the bill first"); return; }
            var g = Store.AdminWeb("https://sollavoahm.com/admin?embed=1&" + kind + "=" + UrlEncode(id) +
                "&theme=" + (UiKit.Dark ? "dark" : "light"), AuthToken);
            Push(title, g, null, null, false);
        }
    }
}
