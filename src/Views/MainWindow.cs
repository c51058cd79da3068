/*
 * Hosts a WebView2 control that serves the bundled web front end from the add-in's Web folder
 * under a virtual host, and relays JSON messages in both directions. The constructor builds the
 * control and hooks the window events. Setup runs once, on the first Loaded, and PostJson delivers
 * nothing until that setup has succeeded. Inbound messages go to PanelSession together with
 * PostJson as the reply path. Replies posted from other threads are marshalled back onto the
 * dispatcher.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace FilterLab.Views;

public partial class MainWindow : Window
{
    private const string VirtualHost = "filterlab.local";
    /// <summary>
    /// _initialized stops setup from running twice, _closed stops work once the window has closed,
    /// and _webReady is set only after navigation has started.
    /// </summary>
    private bool _initialized;
    private bool _closed;
    private bool _webReady;
    private Microsoft.Web.WebView2.Wpf.WebView2 _webView = null!;

    public MainWindow()
    {
        InitializeComponent();
        CreateWebView();
        Loaded += OnLoaded;
        Activated += OnActivated;
        Closed += OnClosed;
    }

    private void CreateWebView()
    {
        _webView = new Microsoft.Web.WebView2.Wpf.WebView2();
        var host = new System.Windows.Controls.Grid();
        host.Children.Add(_webView);
        Content = host;
        Diag.Write("WebView2 控件已创建：" + _webView.GetType().Assembly.Location);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The flag is set before the first await, so a second Loaded while setup is still pending
        // returns here instead of creating another environment.
        if (_initialized) return;
        _initialized = true;
        try
        {
            var addinDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            // 用户数据写到 LocalAppData，避免安装在受限目录时写入失败。
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilterLab", "WebView2");
            Directory.CreateDirectory(userDataFolder);

            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _webView.EnsureCoreWebView2Async(environment);
            // The window may have closed while the awaits were pending, so stopping here avoids
            // configuring a control that has been torn down.
            if (_closed) return;

            var webRoot = Path.Combine(addinDir, "Web");
            if (!Directory.Exists(webRoot))
            {
                throw new DirectoryNotFoundException("找不到前端资源目录：" + webRoot);
            }

            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost, webRoot, CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

            // 带版本参数，避免 WebView2 把旧的 JS/CSS 缓存住。
            _webView.CoreWebView2.Navigate($"https://{VirtualHost}/index.html?v={DateTime.Now.Ticks}");
            // Set only after Navigate, so PostJson and OnActivated ignore any earlier calls.
            _webReady = true;
            Diag.Write("WebView2 初始化成功，Web 根目录：" + webRoot);
        }
        catch (Exception ex)
        {
            Diag.WriteException("WebView2 初始化失败", ex);
            MessageBox.Show(
                "WebView2 初始化失败：\n\n" + ex.Message + "\n\n完整信息已写入：\n" + Diag.LogPath,
                "FilterLab", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        if (_webReady)
        {
            _webView?.Focus();
        }
    }

    private void OnClosed(object? sender, EventArgs e) => _closed = true;

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        PanelSession.HandleInbound(e.WebMessageAsJson, PostJson);
    }

    /// <summary>向前端发送一条消息，可从任意线程调用。</summary>
    public void PostJson(string json)
    {
        if (_closed || Dispatcher.HasShutdownStarted) return;
        // Off the UI thread, the call re-queues itself on the dispatcher; the queued call then
        // checks _closed and readiness again.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => PostJson(json)));
            return;
        }
        // Messages sent before setup finishes are dropped, not queued.
        if (!_webReady || _webView?.CoreWebView2 == null) return;
        _webView.CoreWebView2.PostWebMessageAsJson(json);
    }
}
