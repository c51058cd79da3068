/*
 * Runs a scan incrementally. The constructor fixes the candidate id list and an empty cache, and
 * each ProcessChunk call handles the next block of ids, adds their records to the cache and
 * replies with progress. A cancellation request or a closed or switched document ends the job with
 * a reply. Once every id is processed, the catalog is sorted into Cache.Parameters and a
 * completion message is sent. After Completed is set, further calls do nothing, so the caller can
 * keep calling until then.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilterLab.Core.Model;
using FilterLab.Interop;

namespace FilterLab.Scanning;

/// <summary>
/// An in-progress scan, advanced in small chunks per call: bounded
/// per-step work keeps the UI responsive even on very large models.
/// </summary>
internal sealed class ScanJob
{
    private const int ChunkSize = 200;

    private readonly IReadOnlyList<ElementId> _ids;
    /// <summary>
    /// Position of the next id to process; it only moves forward.
    /// </summary>
    private int _index;

    public ScanJob(UIApplication app, ScanScope scope, Action<string> reply)
    {
        Reply = reply;
        Scope = scope;
        var uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("当前没有打开的文档。");

        Cache = new ScanCache
        {
            DocTitle = uiDoc.Document.Title ?? string.Empty,
            DocPath = uiDoc.Document.PathName ?? string.Empty,
            Scope = scope,
            ScannedAt = DateTime.Now
        };

        _ids = ElementScanner.CollectElementIds(app, scope);
        Cache.TotalCandidates = _ids.Count;
    }

    public Action<string> Reply { get; }

    public ScanScope Scope { get; }

    public ScanCache Cache { get; }

    public bool CancelRequested { get; set; }

    public bool Completed { get; private set; }

    public int TotalCandidates => _ids.Count;

    public void ProcessChunk(UIApplication app)
    {
        if (Completed)
        {
            return;
        }

        if (CancelRequested)
        {
            Completed = true;
            Reply(Messages.ScanCancelled());
            return;
        }

        var uiDoc = app.ActiveUIDocument;
        // The document is identified by its title, ignoring case, and checked on every chunk; a
        // mismatch ends the job with an error reply.
        if (uiDoc is null || !string.Equals(uiDoc.Document.Title, Cache.DocTitle, StringComparison.OrdinalIgnoreCase))
        {
            Completed = true;
            Reply(Messages.Error("scan", "扫描期间文档已被关闭或切换，本次扫描已取消。"));
            return;
        }

        var doc = uiDoc.Document;
        // With 450 ids, successive calls cover 0–200, 200–400 and then 400–450.
        var end = Math.Min(_index + ChunkSize, _ids.Count);
        while (_index < end)
        {
            var element = doc.GetElement(_ids[_index]);
            if (element is null)
            {
                // Ids that no longer resolve count as skipped, as do elements that TryAddElement
                // rejects.
                Cache.Skipped++;
            }
            else
            {
                var record = ElementScanner.TryAddElement(doc, element, Cache);
                if (record is null)
                {
                    Cache.Skipped++;
                }
            }

            _index++;
        }

        // Progress is reported after every chunk, including the last one.
        Reply(Messages.ScanProgress(_index, _ids.Count));

        // Checked again so a cancellation set during the chunk ends the job now; it takes
        // precedence even when this was the final chunk.
        if (CancelRequested)
        {
            Completed = true;
            Reply(Messages.ScanCancelled());
            return;
        }

        if (_index >= _ids.Count)
        {
            // The catalog is sorted before ScanDone is built, so the completion message sees the
            // final ordered list.
            FinalizeScan();
            Completed = true;
            Reply(Messages.ScanDone(Cache));
        }
    }

    private void FinalizeScan()
    {
        Cache.Parameters.Clear();
        // Most frequently seen parameters come first, then by scope enum order, then by name
        // ignoring case.
        Cache.Parameters.AddRange(Cache.ParameterIndex.Values
            .OrderByDescending(p => p.ElementCount)
            .ThenBy(p => p.Scope)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase));
    }
}
