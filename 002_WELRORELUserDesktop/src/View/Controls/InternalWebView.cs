/*
 * Hosts a WebView2 browser that shows the HTML string in Content under a private user scheme, and
 * serves the page's other resources from the application's embedded WebView resources. The static
 * constructor creates one browser environment that registers that scheme, then signals a
 * ManualResetEvent. Each instance waits on that event when loaded, attaches to the environment,
 * installs request and navigation handlers, and navigates to its base URL. Requests for the base
 * URL return Content and requests beneath it map to pack resources. Navigations away from the base
 * URL are cancelled and either opened in the system browser or routed to the GoToPage command.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Text;
using System.ComponentModel;
using System.Threading;

using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;

namespace WELROREL.User.Desktop.View.Controls
{
    public class InternalWebView : WebView2
    {
        /// <summary>
        /// Has no change callback; it is read when the first navigation starts and again on every
        /// request and navigation to match URIs.
        /// </summary>
        public static readonly DependencyProperty BaseUrlProperty = DependencyProperty.Register(nameof(BaseUrl), typeof(string), typeof(InternalWebView),
            new PropertyMetadata(string.Empty));

        /// <summary>
        /// A change reloads the page, which requests the base URL again and so picks up the new
        /// HTML in ResolveInternalRequest.
        /// </summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(string), typeof(InternalWebView),
            new PropertyMetadata(string.Empty, ContentPropertyChanged));

        private const string InternalScheme = "user";

        private static readonly Uri ResourceRootRelativeUri = new("pack://application:,,,/Resources/WebView/");
        /// <summary>
        /// Starts unsignalled and is set exactly once, when environment creation finishes.
        /// </summary>
        private static readonly ManualResetEvent WebViewEnvironmentSet = new(false);

        /// <summary>
        /// Shared by all instances; it stays null if environment creation failed.
        /// </summary>
        private static CoreWebView2Environment webViewEnvironment;

        static InternalWebView()
        {
            // Registers the user scheme with the environment, marked as secure and with no
            // authority component; all instances share this one registration.
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, [
                new(InternalScheme)
                {
                    TreatAsSecure = true,
                    HasAuthorityComponent = false
                }
            ])
            {
                ScrollBarStyle = CoreWebView2ScrollbarStyle.FluentOverlay
            };

            // WebView2 can throw an exception on startup under UAC
            // https://github.com/MicrosoftEdge/WebView2Feedback/issues/4473
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "WELROREL.User.Desktop"));

            // A failed creation still sets the event, so no loaded handler waits for it forever.
            CoreWebView2Environment.CreateAsync(null, null, options).ContinueWith(task =>
            {
                try
                {
                    // Result rethrows a creation failure as an AggregateException inside this
                    // continuation, which leaves the field unset.
                    webViewEnvironment = task.Result;
                }
                finally
                {
                    WebViewEnvironmentSet.Set();
                }
            });
        }

        public InternalWebView()
        {
            Loaded += InitializeWebViews;
        }

        public string BaseUrl
        {
            get => (string)GetValue(BaseUrlProperty);
            set => SetValue(BaseUrlProperty, value);
        }

        public string Content
        {
            get => (string)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        private string AbsoluteBaseUrl => InternalScheme + "://" + BaseUrl;

        private static void ContentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before the core exists there is nothing to reload; the first navigation after
            // loading will serve the current Content anyway.
            if (d is InternalWebView control && control.CoreWebView2 != null)
            {
                control.CoreWebView2.Reload();
            }
        }

        private async void InitializeWebViews(object sender, RoutedEventArgs e)
        {
            // It's possible that the EnsureCoreWebViewAsync call completes before webViewEnvironment is initialized,
            // in which case any WebView2 properties or methods that require the CoreWebView2 object will not be available.
            // To avoid that problem do the initialization lazily when the control becomes visible on the screen.
            WebViewEnvironmentSet.WaitOne();

            // ExecuteSynchronously runs the setup on the thread that completes initialization,
            // right after CoreWebView2 becomes available.
            await EnsureCoreWebView2Async(webViewEnvironment).ContinueWith(_ =>
            {
                InitializeCoreWebView(CoreWebView2);
                // Setting Source raises NavigationStarting for the base URL, which
                // NavigateInternal lets through, and the request that follows is answered by
                // ResolveInternalRequest.
                Source = new Uri(AbsoluteBaseUrl);
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        private void InitializeCoreWebView(CoreWebView2 webView)
        {
            // In the designer no handlers are attached, so nothing is served.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // The filter makes WebView2 raise WebResourceRequested for every user URI,
                // whatever the resource context or request source.
                webView.AddWebResourceRequestedFilter(InternalScheme + "://*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                webView.WebResourceRequested += ResolveInternalRequest;
                webView.NavigationStarting += NavigateInternal;
                webView.NewWindowRequested += PreventNewWindows;

                // With accelerator keys off, browser shortcuts such as reload or find don't act on
                // the embedded page.
                webView.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.Settings.AreDevToolsEnabled = false;
            }
        }

        private void ResolveInternalRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Non-GET requests, and user URIs outside the base URL, get no response here.
            if (e.Request.Method == "GET")
            {
                if (e.Request.Uri == AbsoluteBaseUrl)
                {
                    // Content is sent as UTF-8 bytes; the last argument is the raw header string.
                    e.Response = webViewEnvironment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(Content)), 200, "OK", "Content-type: text/html");
                }
                else if (e.Request.Uri.StartsWith(AbsoluteBaseUrl))
                {
                    var resourceUri = new Uri(ResourceRootRelativeUri, e.Request.Uri.Substring(AbsoluteBaseUrl.Length));

                    try
                    {
                        var resourceStream = Application.GetResourceStream(resourceUri);

                        // The embedded resource stream is handed over as the body, with no
                        // headers.
                        e.Response = webViewEnvironment.CreateWebResourceResponse(resourceStream.Stream, 200, "OK", string.Empty);
                    }
                    catch (IOException)
                    {
                        // Not an embedded resource, such as the page's automatic icon request.
                        e.Response = webViewEnvironment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
                    }
                }
            }
        }

        private void NavigateInternal(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Every URI not starting with the user scheme is cancelled, mailto links included;
            // only absolute http and https links are handed to the shell.
            if (!e.Uri.StartsWith(InternalScheme))
            {
                // Intercept links with an external URI scheme and open web links in the system browser
                if (IsWebLink(e.Uri))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
                }

                e.Cancel = true;
            }
            else if (e.Uri != AbsoluteBaseUrl)
            {
                var relativeUrl = e.Uri.Substring(AbsoluteBaseUrl.Length);

                // The command is routed from this element, so an ancestor's GoToPage binding
                // decides what happens; with no binding, the link is simply cancelled.
                if (NavigationCommands.GoToPage.CanExecute(relativeUrl, this))
                {
                    NavigationCommands.GoToPage.Execute(relativeUrl, this);
                }

                e.Cancel = true;
            }
        }

        private static bool IsWebLink(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps);
        }

        private void PreventNewWindows(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handing the request back its own CoreWebView2 opens the target in this view instead
            // of a new window, and that navigation then passes through NavigateInternal.
            e.NewWindow = sender as CoreWebView2;
            e.Handled = true;
        }
    }
}
