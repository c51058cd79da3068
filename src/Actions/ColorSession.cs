/*
 * Colors elements in the active view through per-element graphic overrides inside a transaction.
 * Static session state records which document and view were colored and each element's override
 * from before its first coloring. Every Apply or ApplyGroups goes through Prepare, which first
 * restores and drops the previous session when the document or view changed. Clear restores the
 * saved overrides and always resets the state. The solid fill pattern id is looked up once per
 * session and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FilterLab.Actions;

internal sealed class ColorGroupRequest
{
    /// <summary>
    /// Order matters across groups, because ApplyGroups colors each id with the first group that
    /// lists it.
    /// </summary>
    public List<long> Ids { get; } = [];
    public Color Color { get; set; } = new(229, 72, 77);
}

/// <summary>
/// 结果着色：在当前活动视图里给筛选出的构件打上指定颜色的实体填充覆盖，
/// 不修改任何构件数据，并记录原始覆盖以便一键还原。
/// </summary>
internal static class ColorSession
{
    /// <summary>
    /// Keyed by element id. Holds the override captured before this session first changed the
    /// element, and lives until Reset.
    /// </summary>
    private static readonly Dictionary<long, OverrideGraphicSettings> Original = [];
    private static Document? _doc;
    private static ElementId? _viewId;
    private static ElementId? _solidFillId;

    /// <summary>
    /// True only when a document is recorded and at least one override was captured. An Apply that
    /// colored nothing leaves it false.
    /// </summary>
    public static bool HasSession => _doc != null && Original.Count > 0;

    /// <summary>
    /// 着色与清除会修改实时文档（改变构件的视图覆盖），
    /// 两个操作期间此标志为 true，用于抑制"模型已改变"提示。
    /// </summary>
    public static bool SuppressChangeNotification { get; private set; }

    /// <summary>把满足条件的构件染成指定颜色，返回着色数量。</summary>
    public static int Apply(UIApplication app, IReadOnlyCollection<long> ids, Color color, out string viewName)
    {
        var request = new List<ColorGroupRequest> { new() { Color = color } };
        request[0].Ids.AddRange(ids);
        return ApplyGroups(app, request, out viewName);
    }

    /// <summary>按组染色：每组一种颜色（来自"对比着色"）。同一构件若出现在多个组，首个颜色生效。</summary>
    public static int ApplyGroups(UIApplication app, IReadOnlyList<ColorGroupRequest> groups, out string viewName)
    {
        var (doc, view, solidFill) = Prepare(app, out viewName);
        var count = 0;
        var processed = new HashSet<long>();

        SuppressChangeNotification = true;
        try
        {
            using (var t = new Transaction(doc, "FilterLab 着色"))
            {
                t.Start();
                foreach (var group in groups)
                {
                    var ogs = BuildOverride(group.Color, solidFill);
                    foreach (var id in group.Ids)
                    {
                        // The processed set spans all groups: if id 7 is in a red group and then a
                        // blue group, it stays red and is counted once. Ids of deleted elements
                        // are skipped and not counted.
                        if (!processed.Add(id)) continue;
                        var eid = new ElementId(id);
                        if (doc.GetElement(eid) == null) continue;
                        // The check keeps the earliest capture across repeated calls, so
                        // recoloring an element still restores its pre-session display.
                        if (!Original.ContainsKey(id))
                        {
                            // GetElementOverrides 放在第一次 SetElementOverrides 之前捕获原始设置。
                            Original[id] = view.GetElementOverrides(eid);
                        }
                        view.SetElementOverrides(eid, ogs);
                        count++;
                    }
                }
                t.Commit();
            }
        }
        finally
        {
            // Reset in finally so that a failed transaction does not leave the flag set.
            SuppressChangeNotification = false;
        }
        return count;
    }

    /// <summary>还原被本会话改动过的构件在视图中的原始显示设置。</summary>
    public static int Clear(UIApplication app)
    {
        if (_doc == null || Original.Count == 0)
        {
            Reset();
            return 0;
        }

        var doc = _doc;
        var count = 0;
        SuppressChangeNotification = true;
        try
        {
            // Every early return, caught exception or normal end passes through finally, so the
            // session state is dropped even when nothing could be restored.
            if (!doc.IsValidObject) return 0;
            var view = _viewId == null ? null : doc.GetElement(_viewId) as View;
            if (view == null) return 0; // 记录的视图已经不在了，覆盖无法还原。

            using (var t = new Transaction(doc, "FilterLab 清除着色"))
            {
                t.Start();
                foreach (var saved in Original)
                {
                    try
                    {
                        var eid = new ElementId(saved.Key);
                        if (doc.GetElement(eid) == null) continue;
                        view.SetElementOverrides(eid, saved.Value);
                        count++;
                    }
                    catch { }
                }
                t.Commit();
            }
        }
        catch { }
        finally
        {
            SuppressChangeNotification = false;
            Reset();
        }
        return count;
    }

    private static (Document Doc, View View, ElementId SolidFill) Prepare(UIApplication app, out string viewName)
    {
        viewName = string.Empty;
        var uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("当前没有打开的文档。");
        var doc = uiDoc.Document;
        var view = doc.ActiveView ?? throw new InvalidOperationException("当前没有活动视图。");
        viewName = view.Name;
        // Views are compared by id value and documents by reference. Clear also resets the cached
        // solid fill id, so it is looked up again in the new document.
        if (_doc != null && (!ReferenceEquals(_doc, doc) || _viewId == null || _viewId.Value != view.Id.Value))
        {
            // 换了文档或换了视图：先把上一组着色还原，否则新视图里永远拿不回原始显示设置。
            Clear(app);
        }
        _doc = doc;
        _viewId = view.Id;
        return (doc, view, GetSolidFillPattern(doc));
    }

    private static OverrideGraphicSettings BuildOverride(Color color, ElementId solidFill)
    {
        var ogs = new OverrideGraphicSettings();
        ogs.SetProjectionLineColor(color);
        ogs.SetCutLineColor(color);
        // Without a solid fill pattern only line colors are set, and surfaces keep their look.
        if (solidFill != ElementId.InvalidElementId)
        {
            ogs.SetSurfaceForegroundPatternId(solidFill);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternId(solidFill);
            ogs.SetCutForegroundPatternColor(color);
        }
        return ogs;
    }

    private static void Reset()
    {
        _doc = null;
        _viewId = null;
        _solidFillId = null;
        Original.Clear();
    }

    private static ElementId GetSolidFillPattern(Document doc)
    {
        // A cached InvalidElementId does not count as a hit, so a missing solid fill is searched
        // for again on each call.
        if (_solidFillId != null && _solidFillId != ElementId.InvalidElementId) return _solidFillId;
        try
        {
            var fill = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);
            _solidFillId = fill?.Id ?? ElementId.InvalidElementId;
        }
        catch { _solidFillId = ElementId.InvalidElementId; }
        return _solidFillId;
    }
}
