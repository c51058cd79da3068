/*
 * Asks for a save path, re-evaluates each requested id against the rule set on the live document,
 * and writes one row for each element that still matches. After the fixed element columns and a
 * matched-rules column comes one column per rule-referenced parameter, in the order
 * EnumerateParameterRefs returns them. The file is built in memory and written in one call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using FilterLab.Core.Model;
using FilterLab.Core.Rules;
using FilterLab.Scanning;
using Microsoft.Win32;

namespace FilterLab.Interop;

/// <summary>
/// 把筛选出的构件导出为 CSV（UTF-8 BOM，Excel 可直接打开中文）。
/// 列：类别、族名、类型名、实例ID、标高 + 规则涉及的各参数（类型／实例）。
/// </summary>
internal static class CsvExporter
{
    public static (bool Saved, string Path, int Rows) Export(Document doc, ScanCache cache,
        IReadOnlyCollection<long> ids, RuleSet ruleSet, System.Windows.Window? owner)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出筛选结果",
            FileName = $"FilterLab_结果_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
            DefaultExt = ".csv",
            AddExtension = true,
        };
        var ok = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        // A cancelled or closed dialog returns false, an empty path and zero rows, and writes
        // nothing.
        if (ok != true) return (false, string.Empty, 0);

        var refs = ruleSet.EnumerateParameterRefs().ToList();
        var typeCache = new Dictionary<long, List<ParameterValue>>();
        // ToDictionary needs distinct ids. Requested ids that are not in the scan cache are
        // skipped below.
        var recordById = cache.Elements.ToDictionary(e => e.Id);

        var sb = new StringBuilder();
        sb.Append("类别,族名,类型名,构件ID,标高,命中规则");
        foreach (var rp in refs)
        {
            sb.Append(',').Append(Escape(ColumnName(rp)));
        }
        sb.AppendLine();

        var rows = 0;
        foreach (var id in ids)
        {
            if (!recordById.TryGetValue(id, out var cached)) continue;
            var element = doc.GetElement(new ElementId(id));
            if (element == null) continue;
            // Each row is rebuilt from the current element, not from the cached record, so an
            // element that was deleted or no longer matches is dropped. The one typeCache
            // dictionary is shared by every call.
            var evaluationRecord = ElementScanner.BuildEvaluationRecord(doc, element, cached, refs, typeCache);
            var evaluation = RuleEvaluator.Evaluate(evaluationRecord, ruleSet);
            if (!evaluation.Matched) continue;
            // When no match is listed, the cell is empty if any group has rules, and gets a fixed
            // label only when no group has any rule.
            var matchText = evaluation.Matches.Count > 0
                ? string.Join("；", evaluation.Matches.Select(m => m.Description))
                : (ruleSet.Groups.Any(g => g.Rules != null && g.Rules.Count > 0) ? string.Empty : "全部");
            sb.Append(Escape(cached.CategoryName)).Append(',');
            sb.Append(Escape(cached.FamilyName)).Append(',');
            sb.Append(Escape(cached.TypeName)).Append(',');
            sb.Append(cached.Id).Append(',');
            sb.Append(Escape(cached.LevelName)).Append(',');
            sb.Append(Escape(matchText));
            foreach (var rp in refs)
            {
                var value = evaluationRecord.FindParameter(rp)?.DisplayValue ?? string.Empty;
                sb.Append(',').Append(Escape(value));
            }
            sb.AppendLine();
            rows++;
        }

        File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return (true, dialog.FileName, rows);
    }

    private static string ColumnName(ParameterRef reference)
    {
        var tag = reference.Scope == ParameterScope.Type ? "类型" : "实例";
        return $"{reference.Name}（{tag}）";
    }

    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Only values containing a comma, quote, CR or LF are quoted, with inner quotes doubled:
        // a,"b" becomes "a,""b""".
        var needs = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
        if (!needs) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
