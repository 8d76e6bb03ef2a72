namespace SmartSearch.Plugin.Client
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using Microsoft.Web.WebView2.Core;
    using Plugin.Common;
    using Plugin.Common.Resources;

    /// <summary>
    /// Interaction logic for CameraWebView.xaml
    /// </summary>
    public partial class CameraWebView : UserControl
    {
        /// <summary>Matches http/https URLs in an error message so they can be rendered as clickable hyperlinks.</summary>
        private static readonly Regex s_urlRegex = new Regex(@"https?://[^\s]+", RegexOptions.Compiled);

        private string m_host;          // current camera web-interface host (scheme + address + port)
        private string m_authUser;      // camera web-interface username, injected into the WebView2 basic-auth challenge handler
        private string m_authPw;        // camera web-interface password, injected into the WebView2 basic-auth challenge handler
        private bool m_naviAvailable;   // device has navigation features
        private Task m_buildNaviTask;    // in-flight navigation build; prevents concurrent rebuilds
        private bool m_isLowPower;      // current device is low-power, see ResolveNaviUrl
        private bool m_isLpr;           // current device is a License Plate Recognition (ANPR) camera — its menus use the /settings/... routes
        private bool m_isTrafficSensing; // current device is a Traffic Sensing camera, see ResolveNaviUrl
        private static bool? s_webView2Available;  // whether the Edge WebView2 Runtime is installed (null = not checked yet)
        private ObservableCollection<CameraConfigPage> m_listNavi = new ObservableCollection<CameraConfigPage>();

        public CameraWebView()
        {
            this.InitializeComponent();
            this.m_treeNavi.DataContext = this.m_listNavi;
            this.m_webView.CoreWebView2InitializationCompleted += this.OnCoreWebView2InitializationCompleted;
            this.Loaded += this.OnLoaded;
        }

        public void Refresh(string url, string username, string password, bool showNavi)
        {
            this.HideError();
            this.m_host = url;
            this.m_authUser = username;
            this.m_authPw = password;
            this.m_isLowPower = false;
            this.m_isLpr = false;
            this.m_isTrafficSensing = false;
            this.m_listNavi.Clear();

            this.NavigateAsync(url, clearState: true);  // clear cached credentials + history so prior-camera pages don't leak

            this.m_naviAvailable = showNavi;
            this.m_btnNaviToggle.Visibility = showNavi ? Visibility.Visible : Visibility.Collapsed;
            this.m_treeNavi.Visibility = Visibility.Collapsed;  // default hidden; user toggles it open
            this.ApplyNaviToggleVisual(naviVisible: false, hover: false);
            if (!showNavi)
            {
                return;
            }

            this.m_buildNaviTask = this.BuildNaviAsync(url, username, password);
        }

        public void ShowError(string message)
        {
            // Render any http/https URLs in the message as clickable hyperlinks (opens in the default browser).
            this.m_errorHint.Content = BuildErrorContent(message);
            this.m_errorHint.Visibility = Visibility.Visible;
            this.m_contentRoot.Visibility = Visibility.Collapsed;   // hide camera + navi
        }

        private static object BuildErrorContent(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            MatchCollection matches = s_urlRegex.Matches(message);
            if (matches.Count == 0)
            {
                return message;
            }

            TextBlock block = new TextBlock { TextWrapping = TextWrapping.Wrap };
            int pos = 0;
            foreach (Match match in matches)
            {
                if (match.Index > pos)
                {
                    block.Inlines.Add(new Run(message.Substring(pos, match.Index - pos)));
                }

                Hyperlink link = new Hyperlink(new Run(match.Value));
                if (Uri.TryCreate(match.Value, UriKind.Absolute, out Uri uri))
                {
                    link.NavigateUri = uri;
                }

                link.RequestNavigate += OnHyperlinkRequestNavigate;
                block.Inlines.Add(link);
                pos = match.Index + match.Length;
            }

            if (pos < message.Length)
            {
                block.Inlines.Add(new Run(message.Substring(pos)));
            }

            return block;
        }

        private static void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"Open URL failed: {ex.Message}");
            }

            e.Handled = true;
        }

        /// <summary>Marks the device as having no usable navigation (offline) — hides the nav button and the tree.</summary>
        public void HideNavi()
        {
            this.m_naviAvailable = false;
            this.m_btnNaviToggle.Visibility = Visibility.Collapsed;
            this.m_treeNavi.Visibility = Visibility.Collapsed;
        }

        private void HideError()
        {
            this.m_errorHint.Visibility = Visibility.Collapsed;
            this.m_contentRoot.Visibility = Visibility.Visible;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.ApplyNaviToggleVisual(this.m_treeNavi.Visibility == Visibility.Visible, hover: false);
        }

        private void OnTreeNaviSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Tree drives navigation directly through the preview mouse-down handler.
        }

        private void OnTreeNaviPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject current = e.OriginalSource as DependencyObject;
            while (current != null && !(current is TreeViewItem))
            {
                current = VisualTreeHelper.GetParent(current);
            }

            if (current is TreeViewItem clickedItem && clickedItem.DataContext is CameraConfigPage page)
            {
                this.NavigateToNaviPage(page);
            }

            this.ReBuildNaviAsync(autoHideNavi: true);
        }

        private void NavigateToNaviPage(CameraConfigPage page)
        {
            if (page == null || string.IsNullOrEmpty(page.url))
            {
                return;
            }

            string finalUrl = this.ResolveNaviUrl(page.url);
            this.NavigateAsync(this.m_host + finalUrl);
        }

        private void ReBuildNaviAsync(bool autoHideNavi)
        {
            // BuildNaviAsync mutates the shared navi tree, so it must never run concurrently —
            // a request made while a build is still in flight is skipped.
            if (this.m_buildNaviTask == null || this.m_buildNaviTask.IsCompleted)
            {
                this.m_buildNaviTask = this.BuildNaviAsync(this.m_host, this.m_authUser, this.m_authPw, autoHideNavi);
            }
        }

        private void OnNaviToggleClicked(object sender, RoutedEventArgs e)
        {
            if (!this.m_naviAvailable)
            {
                return;
            }

            bool show = this.m_treeNavi.Visibility != Visibility.Visible;
            this.m_treeNavi.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            this.ApplyNaviToggleVisual(naviVisible: show, hover: this.m_btnNaviToggle.IsMouseOver);
            if (show)
            {
                this.ReBuildNaviAsync(autoHideNavi: false);
            }
        }

        private void OnNaviToggleMouseEnter(object sender, MouseEventArgs e)
        {
            this.ApplyNaviToggleVisual(naviVisible: this.m_treeNavi.Visibility == Visibility.Visible, hover: true);
        }

        private void OnNaviToggleMouseLeave(object sender, MouseEventArgs e)
        {
            this.ApplyNaviToggleVisual(naviVisible: this.m_treeNavi.Visibility == Visibility.Visible, hover: false);
        }

        private void ApplyNaviToggleVisual(bool naviVisible, bool hover)
        {
            if (naviVisible)
            {
                this.m_imgNaviToggle.Source = hover ? GlobalImage.ToShowLeftHover : GlobalImage.ToShowLeft;
                this.m_btnNaviToggle.ToolTip = UIStrings.ConfigPage.CameraWeb.Tooltip.HideNavi;
            }
            else
            {
                this.m_imgNaviToggle.Source = hover ? GlobalImage.ToShowRightHover : GlobalImage.ToShowRight;
                this.m_btnNaviToggle.ToolTip = UIStrings.ConfigPage.CameraWeb.Tooltip.ShowNavi;
            }
        }

        private string ResolveNaviUrl(string url)
        {
            // License Plate Recognition (ANPR) cameras use the /settings/... menu tree; low-power and
            // traffic-sensing models land on a fixed settings page.
            if (this.m_isLpr)
            {
                if (this.m_isLowPower)
                {
                    return "/#/settings/event/anpr-settings/general";
                }

                if (this.m_isTrafficSensing)
                {
                    return "/#/settings/traffic/lprSettings/lprGeneral";
                }

                return url;
            }

            // Low-power cameras serve the VCA pages under /smart/ instead of /vca/.
            if (this.m_isLowPower)
            {
                return url.Replace("/vca/", "/smart/");
            }

            return url;
        }

        private void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess || this.m_webView.CoreWebView2 == null)
            {
                return;
            }

            this.m_webView.CoreWebView2.BasicAuthenticationRequested += this.OnBasicAuthenticationRequested;
        }

        /// <summary>Answers the camera's HTTP Basic authentication challenge with the stored credentials;
        /// a challenge from any other host is left to the browser's own prompt.</summary>
        private void OnBasicAuthenticationRequested(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var challenger) || !Uri.TryCreate(this.m_host, UriKind.Absolute, out var camera)
                || !string.Equals(challenger.Host, camera.Host, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Response.UserName = this.m_authUser ?? string.Empty;
            e.Response.Password = this.m_authPw ?? string.Empty;
        }

        /// <summary>Loads <paramref name="url"/> into the embedded WebView2 host.</summary>
        private async Task NavigateAsync(string url, bool clearState = false)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            if (!IsWebView2RuntimeAvailable())
            {
                this.ShowError(UIStrings.ConfigPage.CameraWeb.Error.WebView2NotInstalled);
                return;
            }

            try
            {
                if (this.m_webView.CoreWebView2 == null)
                {
                    // The host's working directory may not be writable, so keep the WebView2
                    // user-data folder under the temp directory.
                    string tempFolder = Path.Combine(Path.GetTempPath(), "SmartSearchPlugin", "WebView2");
                    Directory.CreateDirectory(tempFolder);
                    CoreWebView2Environment envTemp = await CoreWebView2Environment.CreateAsync(null, tempFolder);
                    await this.m_webView.EnsureCoreWebView2Async(envTemp);
                }

                if (clearState)
                {
                    try
                    {
                        // Wipe cached credentials + history of the whole profile — otherwise switching cameras can
                        // leave the previous camera's session (and its pages) bleeding over.
                        await this.m_webView.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
                    }
                    catch (Exception ex)
                    {
                        // Best-effort: a failed clear just means a less-clean navigation, not a fatal one.
                        StaticLogger.TraceError(ex, $"ClearBrowsingDataAsync failed: {ex.Message}");
                    }

                    await this.NavigateAndWaitAsync("about:blank");  // hop off any camera page before re-navigating
                }

                this.m_webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"NavigateAsync failed: {ex}");
                this.ShowError(UIStrings.ConfigPage.CameraWeb.Error.WebView2NotInstalled);
            }
        }

        // True when the Edge WebView2 Runtime is installed. The runtime probe is a synchronous native call,
        // so it is performed once and cached for the process lifetime.
        private static bool IsWebView2RuntimeAvailable()
        {
            if (s_webView2Available.HasValue)
            {
                return s_webView2Available.Value;
            }

            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                s_webView2Available = !string.IsNullOrEmpty(version);
            }
            catch
            {
                s_webView2Available = false;
            }

            return s_webView2Available.Value;
        }

        // Navigates to a transient page and completes once NavigationCompleted fires (or the navigation
        // could not be started).
        private Task NavigateAndWaitAsync(string url)
        {
            TaskCompletionSource<bool> tcs = new();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
            handler = (s, e) =>
            {
                this.m_webView.CoreWebView2.NavigationCompleted -= handler;
                tcs.TrySetResult(true);
            };

            this.m_webView.CoreWebView2.NavigationCompleted += handler;
            try
            {
                this.m_webView.CoreWebView2.Navigate(url);
            }
            catch
            {
                this.m_webView.CoreWebView2.NavigationCompleted -= handler;
                tcs.TrySetResult(false);
            }

            return tcs.Task;
        }

        private async Task BuildNaviAsync(string url, string username, string password, bool autoHideNavi = false)
        {
            // Always re-probe (no cache), so users always see freshly-fetched capabilities and navigation.
            CameraCaps caps = await CameraCapabilities.FetchAsync(url, username, password, getMsType: true);

            if (url != this.m_host)
            {
                // Camera switched mid-fetch; UI has moved on, drop this stale result.
                return;
            }

            if (caps.Status == StatusValue.AuthFailed)
            {
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.ShowError(UIStrings.ConfigPage.CameraWeb.Error.NotRegistered);
                });
                return;
            }

            if (caps.Status == StatusValue.Unreachable)
            {
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.ShowError(UIStrings.ConfigPage.CameraWeb.Error.Offline);
                });
                return;
            }

            bool isLpr = string.Equals(caps.MsType, MsType.LPR, StringComparison.Ordinal);

            CameraFeatureGroup[] table = isLpr ? CameraFeatureCatalog.LPR : CameraFeatureCatalog.CCTV;
            CameraCaps filterCaps = isLpr ? CameraCaps.Empty() : caps;

            bool isLowPower = caps.DeviceClass?.StartsWith("Solar-powered ", StringComparison.Ordinal) ?? false;
            bool isTrafficSensing = string.Equals(caps.DeviceClass, "Traffic Sensing Camera", StringComparison.Ordinal);

            List<CameraConfigPage> tree = BuildTreeFrom(table, filterCaps);
            await this.Dispatcher.InvokeAsync(() =>
            {
                this.m_isLpr = isLpr;
                this.m_isLowPower = isLowPower;
                this.m_isTrafficSensing = isTrafficSensing;

                if (tree.Count == 0)
                {
                    // Device reported nothing it can navigate — clear stale items, leave empty, no warning.
                    // For a click that auto-hides navi, collapse the panel entirely.
                    this.m_listNavi.Clear();
                    if (autoHideNavi)
                    {
                        this.m_treeNavi.Visibility = Visibility.Collapsed;
                        this.ApplyNaviToggleVisual(naviVisible: false, hover: false);
                    }

                    return;
                }

                SyncTree(this.m_listNavi, tree);
            });
        }

        // Updates the existing tree in place: keeps unchanged items (and their user-controlled IsExpanded
        // state) by key, removes ones no longer present, inserts/moves ones that changed.
        // 'incoming' is the freshly-fetched filtered list; 'existing' is the live ObservableCollection bound to XAML.
        private static void SyncTree(ObservableCollection<CameraConfigPage> existing, List<CameraConfigPage> incoming)
        {
            HashSet<string> incomingKeys = new(incoming.Select(GetKey));

            // Remove items no longer present in the fresh probe.
            for (int i = existing.Count - 1; i >= 0; i--)
            {
                if (!incomingKeys.Contains(GetKey(existing[i])))
                {
                    existing.RemoveAt(i);
                }
            }

            // Build a quick lookup of what remains after removal, keyed by GetKey.
            Dictionary<string, CameraConfigPage> existingByKey = new();
            foreach (CameraConfigPage page in existing)
            {
                existingByKey[GetKey(page)] = page;
            }

            int target = 0;
            foreach (CameraConfigPage inc in incoming)
            {
                string key = GetKey(inc);
                if (existingByKey.TryGetValue(key, out CameraConfigPage match))
                {
                    int currentIdx = existing.IndexOf(match);
                    if (currentIdx != target)
                    {
                        existing.Move(currentIdx, target);
                    }

                    target++;

                    // Recurse into children to merge their state too.
                    if (inc.child != null && match.child != null)
                    {
                        SyncTree(match.child, inc.child.ToList());
                    }

                    continue;
                }

                // New item: insert at target, preserving the incoming order.
                existing.Insert(target, inc);
                existingByKey[key] = inc;
                target++;
            }
        }

        private static string GetKey(CameraConfigPage page)
        {
            return string.IsNullOrEmpty(page.url) ? page.name : $"{page.name}|{page.url}";
        }

        /// <summary>Builds the navi tree from an ordered feature table, emitting a menu only when its group has visible entries.</summary>
        private static List<CameraConfigPage> BuildTreeFrom(CameraFeatureGroup[] table, CameraCaps caps)
        {
            List<CameraConfigPage> tree = new();
            foreach (CameraFeatureGroup group in table)
            {
                List<CameraConfigPage> items = group.Items
                    .Where(def => CameraCapabilities.IsEnabled(def, caps))
                    .Where(def => !string.IsNullOrEmpty(def.Url))  // a leaf needs a route
                    .Select(def => new CameraConfigPage { name = def.Name, url = def.Url })
                    .ToList();

                if (items.Count == 0)
                {
                    continue;
                }

                // A single visible entry that IS the group (generic menu with one child) collapses to the
                // leaf itself; everything else nests under a headed menu.
                if (items.Count == 1 && string.Equals(items[0].name, group.Name, StringComparison.Ordinal))
                {
                    tree.Add(items[0]);
                }
                else
                {
                    tree.Add(new CameraConfigPage { name = group.Name, child = new ObservableCollection<CameraConfigPage>(items) });
                }
            }

            return tree;
        }
    }
}
