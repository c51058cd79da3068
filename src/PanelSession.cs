/*
 * Runs one panel per process and routes every request from it onto the Revit main thread.
 * ShowOrActivate opens the window and binds it to the active document. HandleInbound turns each
 * WebView2 message into a queued PanelRequest and raises one shared ExternalEvent, so Execute
 * later runs either one chunk of an active ScanJob or the oldest queued request, then schedules
 * another raise while work remains. A scan fills the ScanCache that the rule, expand, value,
 * colour-group and export handlers require, and a 30 ms DispatcherTimer keeps raising the event
 * until the scan ends. Revit event callbacks only post notices to the window, while window close
 * and Revit shutdown share the colour cleanup, with _shuttingDown choosing which path runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FilterLab.Actions;
using FilterLab.Core;
using FilterLab.Core.Model;
using FilterLab.Core.Rules;
using FilterLab.Core.Profiles;
using FilterLab.Interop;
using FilterLab.Scanning;
using FilterLab.Storage;
using FilterLab.Views;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FilterLab;

/// <summary>FilterLab 面板的会话状态。</summary>
/// <remarks>
/// 意图：把面板窗口、外部事件、文档绑定与扫描缓存收拢到一个进程内单例，这样 Panel 命令与 Bridge 消息处理
/// 都通过同一份状态协作。
/// 异步边界：Raise ExternalEvent 把每条来自 WebView2 的请求排进队列，于 Revit 主线程统一执行。
/// 约束：ViewActivated 与 DocumentChanged 回调只向面板发通知，不写 Revit 数据库。
/// </remarks>
internal static class PanelSession
{
    // ── 主线程请求队列 ──
    private static readonly PanelEventHandler Handler = new PanelEventHandler();
    /// <summary>
    /// First-in, first-out: HandleInbound and OnWindowClosed append, Execute removes from the
    /// front, and TryRaise removes the last entry when Revit refuses the raise.
    /// </summary>
    private static readonly List<PanelRequest> Queue = new();
    /// <summary>
    /// Created once by EnsureExternalEvent and reused for every raise, including the scan timer
    /// ticks.
    /// </summary>
    private static ExternalEvent? _externalEvent;

    // ── 面板窗口 ──
    private static MainWindow? _window;

    /// <summary>当前面板绑定的文档标题；绑定的文档关闭后据此识别失效。</summary>
    public static string BoundDocumentTitle => _boundDocTitle;
    /// <summary>
    /// Set only when ShowOrActivate opens a new window. It is compared by title, ignoring case, in
    /// EnsureBound, HandleGetContext and both Revit event callbacks. It stays empty if no document
    /// was active at that moment.
    /// </summary>
    private static string _boundDocTitle = string.Empty;
    private static string _boundDocPath = string.Empty;

    /// <summary>
    /// The most recent UIApplication, refreshed by ShowOrActivate and Execute. Shutdown colour
    /// cleanup and IsDocumentStillOpen read it.
    /// </summary>
    private static UIApplication? _uiApp;
    /// <summary>
    /// Non-null means a scan is in progress, and while it is set Execute spends every raise on scan
    /// chunks instead of queued requests.
    /// </summary>
    private static ScanJob? _scanJob;
    private static DispatcherTimer? _scanTimer;
    /// <summary>
    /// Replaced when a scan starts and cleared when a new window opens. Because Execute dispatches
    /// nothing while a scan runs, handlers read it only between scans and answer "scan first" while
    /// it is null.
    /// </summary>
    private static ScanCache? _cache;

    // ── 文档事件节流 ──
    // 文档变化只通知面板模型已变，由下一次扫描自行解决；同一文档事件链里可能成批派发，因此一秒内只发一次。
    private static DateTime _lastStaleAt = DateTime.MinValue;

    // ── 关闭状态 ──
    private static bool _shuttingDown;

    /// <summary>显示面板；已打开时只激活。</summary>
    public static void ShowOrActivate(UIApplication uiApp)
    {
        _uiApp = uiApp;
        EnsureExternalEvent();

        // An already visible window is only restored and focused; the document binding and cache
        // stay as they are.
        if (_window is { IsVisible: true } existing)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        // Binding happens only here, for a freshly created window, so the panel keeps one document
        // for its whole lifetime.
        var uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc is not null)
        {
            _boundDocTitle = uiDoc.Document.Title ?? string.Empty;
            _boundDocPath = uiDoc.Document.PathName ?? string.Empty;
        }
        // Dropping the cache prevents a new window from filtering against results scanned for an
        // earlier binding.
        _cache = null;

        var window = new MainWindow();
        // The saved placement is applied before Show so the first frame already has the restored
        // size and position.
        ApplyWindowState(window, ProfileStore.LoadSettings().Window);
        var parent = uiApp.MainWindowHandle;
        // A handle of 0 means Revit gave no main window, so the panel stays unowned; otherwise
        // ownership keeps it above Revit and minimises it with Revit.
        if (parent != 0)
        {
            new WindowInteropHelper(window).Owner = parent;
        }
        // On close the placement is saved first. _window is cleared only if it still points at
        // this instance, because CloseIfOpen has already nulled it, and then OnWindowClosed runs.
        window.Closed += (_, _) =>
        {
            ProfileStore.SaveWindowState(window);
            if (ReferenceEquals(_window, window)) _window = null;
            OnWindowClosed();
        };
        _window = window;
        window.Show();
    }

    /// <summary>关闭面板（若已打开）。</summary>
    public static void CloseIfOpen()
    {
        // _window is nulled before Close so the Closed handler's ReferenceEquals check fails and
        // later callers already see no window.
        var window = _window;
        _window = null;
        try { window?.Close(); }
        catch { /* 关闭期间窗口可能已被释放 */ }
    }

    /// <summary>Revit 退出前清理着色（临时替代、不改参数）并关闭面板。</summary>
    /// <remarks>
    /// 关闭面板会触发 <see cref="OnWindowClosed"/>；提前置位，避免退出途中再往队列里排一次清理。
    /// </remarks>
    public static void CleanupOnShutdown()
    {
        // Set first so that the Closed handler triggered by CloseIfOpen below skips queuing a
        // second cleanup.
        _shuttingDown = true;
        try
        {
            // Colours are cleared directly on this call instead of through the queue; a failure is
            // only logged so the panel is still closed.
            if (_uiApp is not null) ColorSession.Clear(_uiApp);
        }
        catch (Exception ex)
        {
            Diag.WriteException("退出清理着色失败", ex);
        }
        CloseIfOpen();
    }

    /// <summary>
    /// 面板关闭（用户点击关闭或 Revit 退出）时收尾：停止扫描并恢复着色临时替代。
    /// </summary>
    private static void OnWindowClosed()
    {
        // CleanupOnShutdown 已经直接清理；退出途中再往队列里排一次会把清理排到 Revit 关闭之后。
        if (_shuttingDown) return;

        // No cancel reply is sent because the window that would receive it is gone.
        StopScan(notify: false);

        // Nothing is queued when there is no colour session to undo.
        if (!ColorSession.HasSession) return;

        // 请求入队后由 Execute 撤掉着色；回复无人可收，丢弃即可。
        Queue.Add(new PanelRequest("cleanupColors", null, static _ => { }));
        // If Revit denies the raise, TryRaise removes this newest entry and calls its empty reply.
        TryRaise();
    }

    // ── Bridge 入口 ──

    /// <summary>处理一条来自面板 WebView2 的入站消息。</summary>
    public static void HandleInbound(string json, Action<string> reply)
    {
        // Invalid JSON gets a "protocol" error reply and never reaches the queue.
        InboundMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<InboundMessage>(json, JsonProtocol.Options);
        }
        catch (JsonException ex)
        {
            reply(Messages.Error("protocol", $"消息不是合法的 JSON 对象：{ex.Message}"));
            return;
        }

        // A null result comes from the JSON literal null; a blank action is rejected the same way.
        if (message is null || string.IsNullOrWhiteSpace(message.Action))
        {
            reply(Messages.Error("protocol", "消息缺少 action 字段。"));
            return;
        }

        // Ping is answered immediately without a document or the queue, so the panel can check the
        // bridge even while Revit is busy.
        if (string.Equals(message.Action, "ping", StringComparison.Ordinal))
        {
            reply(Messages.Pong("FilterLab", CoreInfo.Version));
            return;
        }

        // 取消扫描不排队：扫描占用外部事件时请求只能等待，所以直接置位取消标记。
        if (string.Equals(message.Action, "cancelScan", StringComparison.Ordinal))
        {
            // No reply is sent here, and when no scan is running the message is simply dropped.
            if (_scanJob is not null) _scanJob.CancelRequested = true;
            return;
        }

        // The payload stays an unparsed JsonElement; each handler reads only the properties it
        // needs.
        Queue.Add(new PanelRequest(message.Action, message.Payload, reply));
        TryRaise();
    }

    private static void TryRaise()
    {
        try
        {
            // Raise returns Accepted, Pending, Denied or TimedOut.
            var result = EnsureExternalEvent().Raise();
            // Revit 拒绝或超时时撤回刚排入的请求，回复忙碌提示避免面板悬空。
            if (result is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut && Queue.Count > 0)
            {
                var pending = Queue[^1];
                Queue.RemoveAt(Queue.Count - 1);
                pending.Reply(Messages.Error(pending.Action, "Revit 当前正忙，请先结束正在进行的操作（关闭对话框 / 退出编辑模式）后重试。"));
            }
        }
        catch (Exception ex)
        {
            // On an exception the request stays queued and runs on the next successful raise.
            Diag.WriteException("ExternalEvent.Raise 失败", ex);
        }
    }

    private static void ScheduleRaise()
    {
        // Without a window there is no dispatcher, so remaining requests wait until the next
        // HandleInbound raises the event.
        var dispatcher = _window?.Dispatcher;
        if (dispatcher is null) return;
        // 让 Revit 先把当前外部事件收尾，再发起下一轮，避免控制流程嵌套。
        dispatcher.BeginInvoke(new Action(TryRaise), DispatcherPriority.Background);
    }

    // ── 主线程执行 ──

    internal static void Execute(UIApplication app)
    {
        // The single consumer of both the scan job and the queue; each raise does exactly one unit
        // of work.
        _uiApp = app;
        // A running scan takes priority, so each raise advances it by one chunk while queued
        // requests wait.
        if (_scanJob is not null)
        {
            try
            {
                _scanJob.ProcessChunk(app);
            }
            catch (Exception ex)
            {
                Diag.WriteException("扫描块失败", ex);
                // The failure goes back through the scan's original reply delegate and the job is
                // dropped, which stops the timer below.
                _scanJob.Reply(Messages.Error("scan", ex.Message));
                _scanJob = null;
            }

            if (_scanJob is { Completed: true })
            {
                _scanJob = null;
            }

            // Once the scan is gone, requests that queued up during it are resumed, since their
            // own raises were used up by scan chunks.
            if (_scanJob is null)
            {
                StopScanTimer();
                if (Queue.Count > 0) ScheduleRaise();
            }
            // Returning here means a scan chunk and a queued request never run in the same raise.
            return;
        }

        if (Queue.Count == 0) return;

        // Only the oldest request runs; any others are picked up through ScheduleRaise below.
        var request = Queue[0];
        Queue.RemoveAt(0);
        try
        {
            Dispatch(app, request);
        }
        catch (Exception ex)
        {
            Diag.WriteException($"处理请求失败：{request.Action}", ex);
            // Every failure turns into an error reply tagged with the action, so the panel always
            // gets an answer.
            request.Reply(Messages.Error(request.Action, ex.Message));
        }

        if (Queue.Count > 0) ScheduleRaise();
    }

    private static void Dispatch(UIApplication app, PanelRequest request)
    {
        // Action names match exactly and are case-sensitive, as with any switch on a string.
        switch (request.Action)
        {
            case "scan": StartScan(app, request); break;
            case "applyRules": HandleApplyRules(app, request); break;
            case "expandGroup": HandleExpand(app, request); break;
            case "getParameterValues": HandleParameterValues(app, request); break;
            case "select": HandleSelect(app, request); break;
            case "color": HandleColor(app, request); break;
            case "clearColors": HandleClearColors(app, request); break;
            case "exportCsv": HandleExport(app, request); break;
            case "getContext": HandleGetContext(app, request); break;
            case "getSettings": HandleGetSettings(app, request); break;
            case "saveSettings": HandleSaveSettings(app, request); break;
            case "listProfiles": HandleListProfiles(app, request); break;
            case "saveProfile": HandleSaveProfile(app, request); break;
            case "loadProfile": HandleLoadProfile(app, request); break;
            case "deleteProfile": HandleDeleteProfile(app, request); break;
            case "importProfile": HandleImportProfile(app, request); break;
            case "exportProfile": HandleExportProfile(app, request); break;
            case "getColorGroups": HandleGetColorGroups(app, request); break;
            case "colorGroups": HandleColorGroups(app, request); break;
            // Sent internally by OnWindowClosed with a no-op reply; it clears colours without a
            // document check.
            case "cleanupColors":
                ColorSession.Clear(app);
                request.Reply("{}");
                break;
            default:
                // Unknown actions get an error reply instead of being ignored.
                request.Reply(Messages.Error(request.Action, $"未知指令：{request.Action}"));
                break;
        }
    }

    // ── 扫描 ──

    private static void StartScan(UIApplication app, PanelRequest request)
    {
        // A scan is refused when no document is active or the active one is not the bound
        // document.
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // Any earlier scan is cancelled and its requester told, before the new job takes its
        // place.
        StopScan(notify: true);

        ScanJob job;
        try
        {
            // If the ScanJob constructor throws, the error is reported and no state has been
            // changed yet.
            job = new ScanJob(app, ParseScope(request.Payload), request.Reply);
        }
        catch (Exception ex)
        {
            request.Reply(Messages.Error("scan", $"无法开始扫描：{ex.Message}"));
            return;
        }

        // The cache is swapped as soon as the job exists, so old results are replaced even if the
        // first chunk then fails.
        _cache = job.Cache;
        _scanJob = job;
        // The reply delegate stays with the job and is later used by Execute and StopScan for
        // error and cancel messages.
        request.Reply(Messages.ScanStarted(job.TotalCandidates));

        try
        {
            // The first chunk runs right away within this raise instead of waiting for a timer
            // tick.
            job.ProcessChunk(app);
        }
        catch (Exception ex)
        {
            Diag.WriteException("首块扫描失败", ex);
            request.Reply(Messages.Error("scan", ex.Message));
            _scanJob = null;
            return;
        }

        // A scan that finishes in one chunk never starts the timer.
        if (job.Completed)
        {
            _scanJob = null;
        }
        else
        {
            // 后续块由定时器推进，给 Revit 主线程留出响应时间。
            StartScanTimer();
        }
    }

    private static void StopScan(bool notify)
    {
        if (_scanJob is not null)
        {
            // The flag is set in case the job is still referenced elsewhere; the field itself is
            // cleared regardless.
            _scanJob.CancelRequested = true;
            if (notify) _scanJob.Reply(Messages.ScanCancelled());
        }
        _scanJob = null;
        StopScanTimer();
    }

    private static void StartScanTimer()
    {
        // Any previous timer is stopped so at most one timer drives the scan.
        StopScanTimer();
        var dispatcher = _window?.Dispatcher;
        // Without a window no timer is made, so the scan advances only when another raise happens.
        if (dispatcher is null) return;

        // Each tick only raises the event; the chunk itself runs in Execute on the Revit main
        // thread.
        _scanTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(30)
        };
        _scanTimer.Tick += (_, _) =>
        {
            // The timer stops itself once Execute or StopScan has cleared the job.
            if (_scanJob is null)
            {
                StopScanTimer();
                return;
            }
            try
            {
                // The Raise result is ignored; a denied or timed-out raise is simply retried on
                // the next 30 ms tick.
                EnsureExternalEvent().Raise();
            }
            catch (Exception ex)
            {
                Diag.WriteException("扫描推进失败", ex);
            }
        };
        _scanTimer.Start();
    }

    private static void StopScanTimer()
    {
        // Safe to call repeatedly; a second call finds no timer and returns.
        if (_scanTimer is null) return;
        _scanTimer.Stop();
        _scanTimer = null;
    }

    // ── 请求处理 ──

    private static void HandleApplyRules(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;
        // Rules run against the scan cache, so they are refused until a scan has filled it.
        if (_cache is null)
        {
            request.Reply(Messages.Error(request.Action, "请先扫描模型。"));
            return;
        }

        // A missing or invalid ruleSet becomes an empty RuleSet, and missing categories become an
        // empty list.
        var ruleSet = ParseRuleSet(request.Payload);
        var categories = ParseCategories(request.Payload);
        // The reported time covers only ApplyEngine.Run, not parsing or the reply.
        var stopwatch = Stopwatch.StartNew();
        var result = ApplyEngine.Run(uiDoc.Document, _cache, categories, ruleSet);
        stopwatch.Stop();
        request.Reply(Messages.RulesResult(result, stopwatch.ElapsedMilliseconds));
    }

    private static void HandleExpand(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;
        if (_cache is null)
        {
            request.Reply(Messages.Error(request.Action, "请先扫描模型。"));
            return;
        }

        // A missing key becomes an empty string and is passed on as is.
        var key = ParseString(request.Payload, "key");
        var ruleSet = ParseRuleSet(request.Payload);
        var categories = ParseCategories(request.Payload);
        var result = ApplyEngine.Expand(uiDoc.Document, _cache, categories, ruleSet, key);
        request.Reply(Messages.GroupElements(key, result));
    }

    private static void HandleParameterValues(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;
        if (_cache is null)
        {
            request.Reply(Messages.Error(request.Action, "请先扫描模型。"));
            return;
        }

        // Null covers a missing parameter, one that is not an object, and one that fails
        // deserialization.
        var parameter = ParseParameterRef(request.Payload);
        if (parameter is null)
        {
            request.Reply(Messages.Error(request.Action, "参数信息不完整。"));
            return;
        }

        var categories = ParseCategories(request.Payload);
        var result = ApplyEngine.GetParameterValues(uiDoc.Document, _cache, categories, parameter);
        request.Reply(Messages.ParameterValues(parameter, result));
    }

    private static void HandleSelect(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // Ids are deduplicated. An empty list leaves nothing selected, and the reported count is
        // of parsed ids, not ids confirmed in the model.
        var ids = ParseIds(request.Payload);
        uiDoc.Selection.SetElementIds(ids.Select(id => new ElementId(id)).ToList());
        request.Reply(Messages.ActionDone("select", ids.Count));
    }

    private static void HandleColor(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // An empty id list is refused before ColorSession is touched.
        var ids = ParseIds(request.Payload);
        if (ids.Count == 0)
        {
            request.Reply(Messages.Error(request.Action, "没有要着色的构件。"));
            return;
        }

        // A missing or malformed colour falls back to ParseColor's default.
        var color = ParseColor(ParseString(request.Payload, "color"));
        var count = ColorSession.Apply(app, ids, color, out var viewName);
        request.Reply(Messages.ColorDone(count, viewName));
    }

    private static void HandleClearColors(UIApplication app, PanelRequest request)
    {
        // There is no binding check, so colours can be cleared even while another document is
        // active.
        var count = ColorSession.Clear(app);
        request.Reply(Messages.ActionDone("clearColors", count));
    }

    private static void HandleExport(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;
        if (_cache is null)
        {
            request.Reply(Messages.Error(request.Action, "请先扫描模型。"));
            return;
        }

        // _window is passed through as is and may be null.
        var ids = ParseIds(request.Payload);
        var ruleSet = ParseRuleSet(request.Payload);
        var (ok, path, count) = CsvExporter.Export(uiDoc.Document, _cache, ids, ruleSet, _window);
        request.Reply(Messages.ExportDone(ok, path, count));
    }

    private static void HandleGetContext(UIApplication app, PanelRequest request)
    {
        // Unlike EnsureBound this never refuses: it reports whether the active document matches.
        // With no active document the title is empty, which matches only an empty bound title.
        var uiDoc = app.ActiveUIDocument;
        var activeTitle = uiDoc?.Document.Title ?? string.Empty;
        var matches = string.Equals(activeTitle, _boundDocTitle, StringComparison.OrdinalIgnoreCase);
        request.Reply(Messages.Context(_boundDocTitle, activeTitle, matches));
    }

    private static void HandleGetColorGroups(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;
        if (_cache is null)
        {
            request.Reply(Messages.Error(request.Action, "请先扫描模型。"));
            return;
        }

        var parameter = ParseParameterRef(request.Payload);
        if (parameter is null)
        {
            request.Reply(Messages.Error(request.Action, "参数信息不完整。"));
            return;
        }

        var categories = ParseCategories(request.Payload);
        var result = ApplyEngine.GetColorGroups(uiDoc.Document, _cache, categories, parameter);
        request.Reply(Messages.ColorGroups(parameter, result));
    }

    private static void HandleColorGroups(UIApplication app, PanelRequest request)
    {
        var uiDoc = EnsureBound(app, request.Action, request.Reply);
        if (uiDoc is null) return;

        // Groups without any valid id are already dropped during parsing, so an empty list means
        // nothing usable arrived.
        var groups = ParseColorGroups(request.Payload);
        if (groups.Count == 0)
        {
            request.Reply(Messages.Error(request.Action, "没有要着色的分组。"));
            return;
        }

        var count = ColorSession.ApplyGroups(app, groups, out var viewName);
        request.Reply(Messages.ColorDone(count, viewName));
    }

    private static void HandleGetSettings(UIApplication app, PanelRequest request)
    {
        // The settings and profile handlers need no document and work even when the active
        // document is not the bound one.
        request.Reply(Messages.Settings(ProfileStore.LoadSettings()));
    }

    private static void HandleSaveSettings(UIApplication app, PanelRequest request)
    {
        // Null when settings are missing, are not an object, or fail to deserialize.
        var settings = ParseSettings(request.Payload);
        if (settings is null)
        {
            request.Reply(Messages.Error(request.Action, "设置内容为空。"));
            return;
        }

        // Incoming settings are merged into what is stored instead of replacing it.
        ProfileStore.MergeSettings(settings);
        request.Reply(Messages.SettingsSaved());
    }

    private static void HandleListProfiles(UIApplication app, PanelRequest request)
    {
        request.Reply(Messages.Profiles(ProfileStore.ListProfiles()));
    }

    private static void HandleSaveProfile(UIApplication app, PanelRequest request)
    {
        var profile = ParseProfile(request.Payload);
        if (profile is null)
        {
            request.Reply(Messages.Error(request.Action, "配置内容为空。"));
            return;
        }

        // The request's name and description override those inside the profile, a blank name
        // becomes the default name, and SchemaVersion is always written as 1.
        var name = ParseString(request.Payload, "name");
        if (string.IsNullOrWhiteSpace(name)) name = "未命名配置";
        profile.Name = name;
        profile.Description = ParseString(request.Payload, "description");
        profile.SchemaVersion = 1;
        // The reply carries the file name chosen by the store plus a freshly read profile list.
        var fileName = ProfileStore.SaveProfile(profile, name);
        request.Reply(Messages.ProfileSaved(fileName, profile.Name, ProfileStore.ListProfiles()));
    }

    private static void HandleLoadProfile(UIApplication app, PanelRequest request)
    {
        var fileName = ParseString(request.Payload, "fileName");
        // A missing fileName is passed on as an empty string; a null profile becomes a "not found"
        // reply.
        var profile = ProfileStore.LoadProfile(fileName);
        if (profile is null)
        {
            request.Reply(Messages.Error(request.Action, "找不到该配置。"));
            return;
        }
        request.Reply(Messages.ProfileLoaded(fileName, profile));
    }

    private static void HandleDeleteProfile(UIApplication app, PanelRequest request)
    {
        var fileName = ParseString(request.Payload, "fileName");
        // A false result is reported as not found, and the list is refreshed only on success.
        if (!ProfileStore.DeleteProfile(fileName))
        {
            request.Reply(Messages.Error(request.Action, "删除失败：找不到该配置。"));
            return;
        }
        request.Reply(Messages.ProfileDeleted(fileName, ProfileStore.ListProfiles()));
    }

    private static void HandleImportProfile(UIApplication app, PanelRequest request)
    {
        // The window, which may be null, is handed to the import as its owner, and the store's
        // message is passed back unchanged.
        var fileName = ProfileStore.ImportProfile(_window, out var message);
        request.Reply(Messages.ProfileImported(fileName, message, ProfileStore.ListProfiles()));
    }

    private static void HandleExportProfile(UIApplication app, PanelRequest request)
    {
        var fileName = ParseString(request.Payload, "fileName");
        var path = ProfileStore.ExportProfile(fileName, _window, out var message);
        // Success is judged only by whether a path came back.
        request.Reply(Messages.ProfileExported(path is not null, path ?? string.Empty, message));
    }

    // ── 窗口状态 ──

    private static void ApplyWindowState(Window window, WindowPlacement state)
    {
        try
        {
            // The virtual screen spans all monitors, so left and top can be negative on
            // multi-monitor setups.
            var screenWidth = SystemParameters.VirtualScreenWidth;
            var screenHeight = SystemParameters.VirtualScreenHeight;
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;

            // A saved size below the minimum, including 0, is ignored. Otherwise it is capped at
            // the screen size unless that is smaller than the minimum: with MinWidth 400 and a
            // 1920-wide screen, 2500 becomes 1920 and 300 is ignored.
            if (state.Width >= window.MinWidth)
            {
                window.Width = Math.Min(state.Width, Math.Max(window.MinWidth, screenWidth));
            }
            if (state.Height >= window.MinHeight)
            {
                window.Height = Math.Min(state.Height, Math.Max(window.MinHeight, screenHeight));
            }

            if (state.Left.HasValue && state.Top.HasValue)
            {
                // Worked example: with screenLeft 0 and width 1920, left is accepted from -20 to
                // 1800, and top likewise from -20 to screenHeight - 80, so a usable strip stays
                // visible.
                var left = state.Left.Value;
                var top = state.Top.Value;
                // 只恢复仍落在虚拟屏幕范围内的位置，避免窗口跑到已断开的显示器上。
                var onScreen = left >= screenLeft - 20 && left <= screenLeft + screenWidth - 120
                    && top >= screenTop - 20 && top <= screenTop + screenHeight - 80;
                if (onScreen)
                {
                    // Manual placement is needed or WPF would ignore Left and Top in favour of the
                    // startup location.
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = left;
                    window.Top = top;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure only logs, and the window opens at its default size and position.
            Diag.WriteException("恢复窗口状态失败", ex);
        }
    }

    // ── Revit 事件 ──

    public static void OnViewActivated(ViewActivatedEventArgs e)
    {
        try
        {
            // A local copy, so a concurrent close that nulls _window cannot affect the checks
            // below.
            var window = _window;
            if (window is null) return;

            // A null view or document yields an empty title, which counts as a mismatch unless the
            // bound title is empty too.
            var activeTitle = e.CurrentActiveView?.Document?.Title ?? string.Empty;
            var matches = string.Equals(activeTitle, _boundDocTitle, StringComparison.OrdinalIgnoreCase);
            // Every view change refreshes the panel's context banner, whether or not the document
            // changed.
            window.PostJson(Messages.Context(_boundDocTitle, activeTitle, matches));

            // The panel closes only when the active document differs, a document was bound, and no
            // open document still has the bound title. The close is queued on the dispatcher
            // instead of running inside the Revit callback.
            if (!matches && !string.IsNullOrEmpty(_boundDocTitle) && !IsDocumentStillOpen(_boundDocTitle))
            {
                window.PostJson(Messages.BoundDocumentClosed(_boundDocTitle));
                window.Dispatcher?.BeginInvoke(new Action(CloseIfOpen), DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            Diag.WriteException("ViewActivated 处理失败", ex);
        }
    }

    public static void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        try
        {
            // While ColorSession reports suppression, changes produce no notice.
            if (ColorSession.SuppressChangeNotification) return;
            // There is nothing to mark stale before a scan exists or once the window is closed.
            if (_cache is null || _window is null) return;

            var doc = e.GetDocument();
            if (doc is null) return;
            // Changes in other open documents are ignored by comparing titles.
            if (!string.Equals(doc.Title, _boundDocTitle, StringComparison.OrdinalIgnoreCase)) return;

            var added = e.GetAddedElementIds();
            var deleted = e.GetDeletedElementIds();
            var modified = e.GetModifiedElementIds();
            if (added.Count == 0 && deleted.Count == 0 && modified.Count == 0) return;

            // Throttle example: changes at 0.0 s, 0.4 s and 1.2 s send notices only at 0.0 s and
            // 1.2 s.
            if ((DateTime.Now - _lastStaleAt).TotalSeconds < 1) return;
            _lastStaleAt = DateTime.Now;
            _window.PostJson(Messages.ModelChanged());
        }
        catch (Exception ex)
        {
            Diag.WriteException("DocumentChanged 处理失败", ex);
        }
    }

    private static bool IsDocumentStillOpen(string title)
    {
        try
        {
            // Without an application the document is assumed open, so the panel is never closed on
            // uncertain information.
            if (_uiApp is null) return true;
            foreach (Document doc in _uiApp.Application.Documents)
            {
                if (string.Equals(doc.Title, title, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch
        {
            // Errors while walking the documents also count as open, for the same reason.
            return true;
        }
    }

    private static UIDocument? EnsureBound(UIApplication app, string action, Action<string> reply)
    {
        var uiDoc = app.ActiveUIDocument;
        if (uiDoc is null)
        {
            reply(Messages.Error(action, "当前没有打开的文档。"));
            return null;
        }

        var title = uiDoc.Document.Title ?? string.Empty;
        // The title check ignores case; a mismatch reply names both the bound and the active title
        // so the panel can show them.
        if (!string.Equals(title, _boundDocTitle, StringComparison.OrdinalIgnoreCase))
        {
            reply(Messages.DocumentMismatch(_boundDocTitle, title));
            return null;
        }
        return uiDoc;
    }

    // ── 载荷解析 ──

    private static AppSettings? ParseSettings(JsonElement? payload)
    {
        // Only an object-valued "settings" property is deserialized; anything else returns null.
        if (payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("settings", out var element) && element.ValueKind == JsonValueKind.Object)
        {
            try
            {
                // Deserialization errors are logged and become null, which the caller reports as
                // empty settings.
                return JsonSerializer.Deserialize<AppSettings>(element, JsonProtocol.Options);
            }
            catch (Exception ex)
            {
                Diag.WriteException("解析设置失败", ex);
            }
        }
        return null;
    }

    private static FilterLabProfile? ParseProfile(JsonElement? payload)
    {
        if (payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("profile", out var element) && element.ValueKind == JsonValueKind.Object)
        {
            try
            {
                return JsonSerializer.Deserialize<FilterLabProfile>(element, JsonProtocol.Options);
            }
            catch (Exception ex)
            {
                Diag.WriteException("解析配置失败", ex);
            }
        }
        return null;
    }

    private static List<ColorGroupRequest> ParseColorGroups(JsonElement? payload)
    {
        // Always returns a list, never null; a malformed payload gives an empty one.
        var groups = new List<ColorGroupRequest>();
        if (payload is not { } root || root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("groups", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return groups;
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;

            var group = new ColorGroupRequest();
            // The colour is set only when a string is present; otherwise the group keeps its
            // initial colour.
            if (item.TryGetProperty("color", out var color) && color.ValueKind == JsonValueKind.String)
            {
                group.Color = ParseColor(color.GetString() ?? string.Empty);
            }
            if (item.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
            {
                foreach (var id in ids.EnumerateArray())
                {
                    // Both 123 and "123" are accepted; values such as 1.5 or "abc" are skipped,
                    // and duplicates within a group are kept.
                    if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var value))
                    {
                        group.Ids.Add(value);
                    }
                    else if (id.ValueKind == JsonValueKind.String && long.TryParse(id.GetString(), out value))
                    {
                        group.Ids.Add(value);
                    }
                }
            }
            // Groups left with no ids are dropped.
            if (group.Ids.Count > 0) groups.Add(group);
        }
        return groups;
    }

    private static ScanScope ParseScope(JsonElement? payload)
    {
        // Matching ignores case; anything unmatched returns default(ScanScope), the member with
        // value 0.
        if (payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("scope", out var element) && element.ValueKind == JsonValueKind.String
            && Enum.TryParse<ScanScope>(element.GetString(), true, out var scope))
        {
            return scope;
        }
        return default;
    }

    private static RuleSet ParseRuleSet(JsonElement? payload)
    {
        if (payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("ruleSet", out var element) && element.ValueKind == JsonValueKind.Object)
        {
            try
            {
                // A JSON null inside ruleSet also yields an empty RuleSet, so callers never
                // receive null.
                return JsonSerializer.Deserialize<RuleSet>(element, JsonProtocol.Options) ?? new RuleSet();
            }
            catch (Exception ex)
            {
                Diag.WriteException("解析规则失败", ex);
            }
        }
        return new RuleSet();
    }

    private static List<string> ParseCategories(JsonElement? payload)
    {
        var categories = new List<string>();
        if (payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("categories", out var array) && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) continue;
                var name = item.GetString();
                // Duplicates are removed ignoring case and the first spelling is kept: ["Walls",
                // "walls", " "] becomes ["Walls"].
                if (!string.IsNullOrWhiteSpace(name) && !categories.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    categories.Add(name);
                }
            }
        }
        return categories;
    }

    private static List<long> ParseIds(JsonElement? payload)
    {
        var ids = new List<long>();
        if (payload is not { } root || root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("ids", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return ids;
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var value))
            {
                ids.Add(value);
            }
            else if (item.ValueKind == JsonValueKind.String && long.TryParse(item.GetString(), out value))
            {
                ids.Add(value);
            }
        }
        // Distinct keeps the first occurrence of each id in its original order.
        return ids.Distinct().ToList();
    }

    private static ParameterRef? ParseParameterRef(JsonElement? payload)
    {
        // Null tells callers that the parameter information is incomplete.
        if (payload is not { } root || root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("parameter", out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ParameterRef>(element, JsonProtocol.Options);
        }
        catch (Exception ex)
        {
            Diag.WriteException("解析参数失败", ex);
            return null;
        }
    }

    private static string ParseString(JsonElement? payload, string property)
    {
        if (payload is { } root && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String)
        {
            // A non-string value or a missing property both become an empty string.
            return element.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    private static Color ParseColor(string text)
    {
        try
        {
            // "#FF8000" gives 255, 128, 0. Characters after the sixth are ignored; shorter text,
            // or non-hex text that makes Convert throw, falls through to the default.
            var hex = text.Trim().TrimStart('#');
            if (hex.Length >= 6)
            {
                var r = Convert.ToByte(hex.Substring(0, 2), 16);
                var g = Convert.ToByte(hex.Substring(2, 2), 16);
                var b = Convert.ToByte(hex.Substring(4, 2), 16);
                return new Color(r, g, b);
            }
        }
        catch
        {
            // 非法颜色回退到默认色
        }
        // The fallback colour for empty, short or invalid input.
        return new Color(229, 72, 77);
    }

    private static ExternalEvent EnsureExternalEvent()
    {
        // Created lazily on first use and then kept for the rest of the process.
        return _externalEvent ??= ExternalEvent.Create(Handler);
    }
}
