using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SollaVo;

/// <summary>App-wide handles: the main window that the admin panel draws into, and the shop's web views.</summary>
static class Store
{
    public static MainWindow Win = null!;

    /// <summary>A page of the shop's website inside the admin panel, signed in with the panel's bearer token; links off the site open in their app.</summary>
    public static FrameworkElement AdminWeb(string url, string token) => View(url, token, Win.Open);

    /// <summary>The shop's online store on the Shop tab; links off the site open in the browser.</summary>
    public static UIElement Block(MainWindow w) => new Border { Height = 620, Margin = new Thickness(0, 0, 0, 18), Child = View("https://sollavoahm.com/shop", "", w.Open) };

    /// <summary>Only the site's own https pages may load, as in the admin panel's security check.</summary>
    static bool Own(string uri) => System.Uri.TryCreate(uri, System.UriKind.Absolute, out var u) && u.Scheme == "https"
        && (u.Host == "sollavoahm.com" || u.Host == "www.sollavoahm.com");

    static FrameworkElement View(string url, string token, System.Action<string>? outside)
    {
        // The composition control draws inside WPF, so sheets, toasts and the lock layer stay above it.
        var host = new Grid();
        var wv = new WebView2CompositionControl();
        host.Children.Add(wv);
        Start(host, wv, url, token, outside);
        return host;
    }

    static async void Start(Grid host, WebView2CompositionControl wv, string url, string token, System.Action<string>? outside)
    {
        try
        {
            // The same user-data folder as the security check, where the app can always write.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppStore.Dir, "WebView2"));
            await wv.EnsureCoreWebView2Async(env);
            var web = wv.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.NavigationStarting += (s, e) => { if (!Own(e.Uri)) { e.Cancel = true; outside?.Invoke(e.Uri); } };
            // Pages that ask for a new window stay in this one, on the same terms.
            web.NewWindowRequested += (s, e) => { e.Handled = true; if (Own(e.Uri)) web.Navigate(e.Uri); else outside?.Invoke(e.Uri); };
            if (token.Length > 0)
            {
                // Every request to the site carries the token, the page itself and what it loads.
                web.AddWebResourceRequestedFilter("https://sollavoahm.com/*", CoreWebView2WebResourceContext.All);
                web.AddWebResourceRequestedFilter("https://www.sollavoahm.com/*", CoreWebView2WebResourceContext.All);
                web.WebResourceRequested += (s, e) => { if (Own(e.Request.Uri)) e.Request.Headers.SetHeader("Authorization", "Bearer " + token); };
                web.NavigateWithWebResourceRequest(env.CreateWebResourceRequest(url, "GET", null, "Authorization: Bearer " + token));
            }
            else web.Navigate(url);
        }
        catch
        {
            host.Children.Clear();
            host.Children.Add(UiKit.WithMargin(UiKit.CreateText("This page needs Microsoft Edge WebView2. Please install it and try again.", 14, UiKit.MUTED, 600), 4, 20, 0, 20));
        }
    }
}
