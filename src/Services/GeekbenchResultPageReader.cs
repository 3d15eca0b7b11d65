/*
 * Reads labelled benchmark scores from a result page by loading it in WebView2 on the WPF
 * dispatcher and polling a page script until scores appear or a timeout passes. Both public reads
 * go through OnDispatcher, whose one-slot semaphore lets one read run at a time, and both use one
 * browser environment in the app's local data folder. The hidden path creates one off-screen host
 * window and WebView2 on first use and reuses them until Shutdown disposes them. The interactive
 * path builds a fresh visible window for each call and tears it down afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GallaVia.Localization;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace GallaVia.Services
{
    /// <summary>
    /// Reads a Geekbench public result page's scores through WebView2.
    /// </summary>
    /// <remarks>
    /// The usual read runs in an off-screen host window that is kept out of the taskbar and reused;
    /// <see cref="ReadScoresInteractiveAsync"/> brings up a normal, taskbar-visible window for the
    /// case where the user has to act on the page.
    /// </remarks>
    internal static class GeekbenchResultPageReader
    {
        /// <summary>
        /// Wait between polls: with a 30 s timeout this allows at most about 40 script evaluations
        /// (30 / 0.75).
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(750);

        /// <summary>
        /// Initial and maximum count 1, so a second read waits in WaitAsync until the first one
        /// releases the gate.
        /// </summary>
        private static readonly SemaphoreSlim ReadGate = new(1, 1);

        /// <summary>
        /// Created once by EnsureEnvironmentAsync, so hidden and interactive views use the same
        /// user data folder.
        /// </summary>
        private static CoreWebView2Environment? _environment;

        /// <summary>
        /// Set together with _hiddenWebView only after the view has initialised, and cleared by
        /// Shutdown.
        /// </summary>
        private static Window? _hiddenHost;

        private static WebView2? _hiddenWebView;

        /// <summary>
        /// For every div.score element, pairs its trimmed text with the trimmed text of the next
        /// sibling when that sibling has class note, or with an empty string otherwise, and returns
        /// the list as a JSON string.
        /// </summary>
        private const string ReadScoresScript = """
                                                JSON.stringify(Array.from(document.querySelectorAll('div.score')).map(function (s) {
                                                    var note = s.nextElementSibling;
                                                    return [s.textContent.trim(), note && note.classList.contains('note') ? note.textContent.trim() : ''];
                                                }))
                                                """;

        /// <summary>
        /// Invisibly fetches a result page and returns its labelled scores, without adding a taskbar
        /// entry. Any page or script failure throws.
        /// </summary>
        public static Task<IReadOnlyDictionary<string, double>> ReadScoresAsync(
            string url,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            return OnDispatcher(async () =>
            {
                var webView = await EnsureHiddenBrowserAsync().ConfigureAwait(true);
                return await ReadFromAsync(webView, url, timeout, cancellationToken).ConfigureAwait(true);
            }, cancellationToken);
        }

        /// <summary>
        /// Loads the page in a normal, shown, taskbar-visible window so a human can complete a
        /// confirmation, then reads the scores. The window closing ends whatever was still
        /// waiting. <c>null</c>: the user closed it before the page had any scores to show.
        /// </summary>
        public static Task<IReadOnlyDictionary<string, double>?> ReadScoresInteractiveAsync(
            string url,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            return OnDispatcher(async () =>
            {
                var environment = await EnsureEnvironmentAsync().ConfigureAwait(true);

                // Fixed left-to-right so the page is not laid out mirrored, while the banner
                // follows the current localisation direction.
                var webView = new WebView2 { FlowDirection = FlowDirection.LeftToRight };
                var banner = new TextBlock
                {
                    Text = Loc.T("ExtRun.GeekbenchVerify.Banner"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(16, 12, 16, 12),
                    FontSize = 13,
                    FlowDirection = Loc.Instance.FlowDirection
                };
                // Keeps the default font when the resource is missing or is not a FontFamily.
                if (Application.Current.TryFindResource("AppFontFamily") is FontFamily appFont)
                    banner.FontFamily = appFont;

                var content = new DockPanel();
                // The banner docks at the top; the webView, added last, fills the remaining space.
                DockPanel.SetDock(banner, Dock.Top);
                content.Children.Add(banner);
                content.Children.Add(webView);

                // Owned by and centred on the main window only when it is visible; otherwise it
                // has no owner and is centred on the screen.
                var window = new Window
                {
                    Title = Loc.T("ExtRun.GeekbenchVerify.Title"),
                    Width = 1000,
                    Height = 760,
                    WindowStartupLocation = Application.Current.MainWindow is { IsVisible: true }
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen,
                    Owner = Application.Current.MainWindow is { IsVisible: true } main ? main : null,
                    Content = content
                };

                // Any Closed event sets this; while the read is still pending, that can only come
                // from the window being closed from outside this method, which the catch filter
                // relies on.
                bool closedByUser = false;
                window.Closed += (_, _) => closedByUser = true;

                // The linked token fires on the caller's cancellation or on the window closing, so
                // the polling delay in ReadFromAsync stops at once. It is disposed only after the
                // finally below has closed the window.
                using var closedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                window.Closed += (_, _) => closedCts.Cancel();

                try
                {
                    window.Show();
                    await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

                    try
                    {
                        return await ReadFromAsync(webView, url, timeout, closedCts.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (closedByUser && !cancellationToken.IsCancellationRequested)
                    {
                        // Null only when the user closed the window and the caller did not cancel;
                        // a caller cancellation still throws OperationCanceledException.
                        return null;
                    }
                }
                finally
                {
                    // Skips Close when the window is already closed; the webView is disposed on
                    // every outcome, including exceptions.
                    if (!closedByUser) window.Close();
                    webView.Dispose();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Swallows any dispose or close error and always clears both fields, so the next hidden
        /// read builds a new host; the cached environment is kept.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                _hiddenWebView?.Dispose();
                _hiddenHost?.Close();
            }
            catch (Exception) { }
            finally
            {
                _hiddenWebView = null;
                _hiddenHost = null;
            }
        }

        private static Task<T> OnDispatcher<T>(Func<Task<T>> work, CancellationToken cancellationToken)
        {
            // Application.Current is null outside a running WPF application, and then this throws
            // before anything is queued.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                throw new InvalidOperationException("Reading a Geekbench result page needs the WPF application dispatcher.");

            // The gate runs the reads one at a time, hidden or interactive alike.
            return dispatcher.InvokeAsync(async () =>
            {
                // A cancellation while waiting throws before the try, so the gate is neither taken
                // nor released.
                await ReadGate.WaitAsync(cancellationToken).ConfigureAwait(true);
                try
                {
                    return await work().ConfigureAwait(true);
                }
                finally
                {
                    ReadGate.Release();
                }
            }).Task.Unwrap();
        }

        private static async Task<IReadOnlyDictionary<string, double>> ReadFromAsync(
            WebView2 webView, string url, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Navigate returns at once; the loop below detects readiness by polling instead of
            // waiting for navigation events.
            webView.CoreWebView2.Navigate(url);

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                // The delay comes first, so even a fast page is read no sooner than 750 ms after
                // Navigate; a cancellation throws out of the loop here.
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(true);

                // Only read once the browser shows the requested page itself.
                if (!string.Equals(webView.CoreWebView2.Source, url, StringComparison.OrdinalIgnoreCase)) continue;

                var result = await webView.CoreWebView2.ExecuteScriptAsync(ReadScoresScript).ConfigureAwait(true);
                var scores = ParseScores(result);
                // An empty map keeps polling, so a page whose scores never render ends in the
                // timeout path.
                if (scores.Count > 0) return scores;
            }

            // The timeout message adds the page title, visibility state, the first 120 characters
            // of body text and cookie names, which tells a blank or blocked page apart from a slow
            // one.
            string details = await DescribePageAsync(webView).ConfigureAwait(true);
            throw new TimeoutException($"No score appeared on {url} within {timeout.TotalSeconds:0} s. {details}");
        }

        private static async Task<CoreWebView2Environment> EnsureEnvironmentAsync()
        {
            // The first call creates the environment with the installed runtime (null folder) and
            // user data under LocalAppData\GallaVia\WebView2; later calls return the cached one.
            _environment ??= await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GallaVia",
                    "WebView2")).ConfigureAwait(true);
            return _environment;
        }

        private static async Task<WebView2> EnsureHiddenBrowserAsync()
        {
            // The fields are assigned only after initialisation succeeds, so a failed start leaves
            // them null and the next call builds a new view.
            if (_hiddenWebView?.CoreWebView2 != null) return _hiddenWebView;

            var environment = await EnsureEnvironmentAsync().ConfigureAwait(true);

            var webView = new WebView2();
            // Placed at -32000,-32000, borderless, kept out of the taskbar and not activated, so
            // the window is shown and can render but stays off screen and does not take focus.
            var host = new Window
            {
                Width = 1024,
                Height = 768,
                Left = -32000,
                Top = -32000,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = webView
            };
            host.Show();

            await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

            _hiddenHost = host;
            _hiddenWebView = webView;
            return webView;
        }

        private static async Task<string> DescribePageAsync(WebView2 webView)
        {
            try
            {
                var page = await webView.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify({ title: document.title, visibility: document.visibilityState, "
                    + "text: (document.body ? document.body.innerText : '').slice(0, 120) })").ConfigureAwait(true);
                // Only cookie names go into the message, not their values.
                var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync("https://browser.geekbench.com")
                    .ConfigureAwait(true);
                return $"Page showed: {page}. Cookies: {string.Join(", ", cookies.Select(c => c.Name))}";
            }
            catch (Exception ex)
            {
                // Any failure becomes text so that describing the page never replaces the timeout
                // exception itself.
                return $"(couldn't describe the page: {ex.Message})";
            }
        }

        /// <summary>
        /// Extracts "label → score" pairs from the result-page script's output. ExecuteScriptAsync
        /// hands back the script's own return value JSON-encoded: a string literal, which the page
        /// got from JSON.stringify — so it takes two decodings.
        /// </summary>
        private static Dictionary<string, double> ParseScores(string scriptResult)
        {
            // Case-insensitive keys: labels that differ only in case collapse into one entry, and
            // the later pair wins.
            var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The first decoding strips the outer string literal; a script returning null
                // gives the text "null", which decodes to null and yields an empty map.
                var payload = JsonSerializer.Deserialize<string>(scriptResult);
                if (payload is not { Length: > 0 }) return scores;

                var pairs = JsonSerializer.Deserialize<string[][]>(payload);
                if (pairs == null) return scores;

                foreach (var pair in pairs)
                {
                    // Skips scores that have no label.
                    if (pair.Length < 2 || pair[1].Length == 0) continue;
                    // Commas are removed as thousands separators, so "1,234" gives 1234 and
                    // "1,234.5" gives 1234.5; zero, negative and unparseable values are dropped.
                    if (double.TryParse(pair[0].Replace(",", string.Empty).Trim(),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double value)
                        && value > 0)
                        scores[pair[1]] = value;
                }
            }
            catch (JsonException) { }

            // After a JsonException this holds whatever pairs were added before it, usually none,
            // and the poll loop treats an empty map as not ready yet.
            return scores;
        }
    }
}
