/*
 * Drives ScanJob directly, one chunk at a time. Each ProcessChunk call handles part of the
 * candidates and posts a scanProgress reply. The final call posts scanDone, scanCancelled or an
 * error and sets Completed. The tests cover the counts and ordering of the finished catalogue, the
 * active-view and selection scopes, cancelling, and a document switch part-way through.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilterLab.Core.Model;
using Xunit;

namespace FilterLab.Tests;

public class ScanTests
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;
    private static string Type(string json) => Parse(json).GetProperty("type").GetString()!;

    [Fact]
    public void ScanRunsInChunksSkipsWhatIsNoModelAndOrdersTheCatalogue()
    {
        var model = new TestModel(walls: 300, doors: 40);
        var replies = new List<string>();
        var job = new FilterLab.Scanning.ScanJob(model.App, ScanScope.WholeModel, replies.Add);
        // Deleted after the ids were collected, so the scan meets an id that no longer resolves.
        using (var t = new Transaction(model.Doc, "删除")) { t.Start(); model.Doc.Delete(model.Walls[0].Id); t.Commit(); }

        var chunks = 0;
        // The job has to be polled until Completed, just as TestModel.Scan does.
        while (!job.Completed) { job.ProcessChunk(model.App); chunks++; }

        // Candidates: level, view, fill pattern, 300 walls, 40 doors, 1 tag = 344; types are no candidates.
        Assert.Equal(2, chunks);
        Assert.Equal(new[] { "scanProgress", "scanProgress", "scanDone" }, replies.Select(Type));
        // A done count of 200 after the first chunk means 344 candidates take two chunks (200 +
        // 144).
        Assert.Equal(200, Parse(replies[0]).GetProperty("done").GetInt32());
        var scan = Parse(replies[2]).GetProperty("scan");
        Assert.Equal(344, scan.GetProperty("candidates").GetInt32());
        // The total is 344 − 5 = 339. The five skipped are the deleted wall, the level, the view,
        // the fill pattern and the annotation tag.
        Assert.Equal(339, scan.GetProperty("total").GetInt32());
        Assert.Equal(5, scan.GetProperty("skipped").GetInt32());
        Assert.Equal("墙:299,门:40", string.Join(",", scan.GetProperty("categories").EnumerateArray()
            .Select(c => c.GetProperty("name").GetString() + ":" + c.GetProperty("count").GetInt32())));
        // Most seen first, then Instance before Type, then by name.
        Assert.Equal(new[] { "Type|宽度:339", "Instance|注释:299", "Instance|长度:299", "Instance|防火等级:40" },
            scan.GetProperty("parameters").EnumerateArray().Select(p =>
                p.GetProperty("scope").GetString() + "|" + p.GetProperty("name").GetString() + ":" + p.GetProperty("count").GetInt32()));
        var shared = scan.GetProperty("parameters")[3];
        // The shared door parameter reports the GUID it was created with.
        Assert.Equal(TestModel.FireRatingGuid, shared.GetProperty("sharedGuid").GetString());
    }

    [Fact]
    public void ViewAndSelectionScopesScanOnlyTheirElements()
    {
        var model = new TestModel();
        model.View.ShownElementIds.Remove(model.Walls[0].Id);
        // Of the 14 shown ids (4 types, 5 walls, 4 doors, 1 tag), only the 5 walls and 4 doors
        // become elements.
        Assert.Equal(9, model.Scan(new List<string>(), ScanScope.ActiveView).Cache.Elements.Count);

        // A selected type is a candidate, but is skipped like any element that is no model instance.
        model.App.ActiveUIDocument!.Selection.SetElementIds(new[] { model.Doors[1].Id, model.Door900.Id, model.Tag.Id });
        var cache = model.Scan(new List<string>(), ScanScope.Selection).Cache;
        Assert.Equal(new[] { model.Doors[1].Id.Value }, cache.Elements.Select(e => e.Id));
        // The 900 door type and the tag are counted as skipped.
        Assert.Equal(2, cache.Skipped);
        var door = cache.Elements[0];
        // Family and type names, type id and level name all come from the door's type and level.
        Assert.Equal(("单扇门", "1200 x 2100mm", model.Door1200.Id.Value, "标高 1"), (door.FamilyName, door.TypeName, door.TypeId, door.LevelName));
    }

    [Fact]
    public void CancelledScanEndsWithScanCancelled()
    {
        var model = new TestModel(walls: 450);
        var replies = new List<string>();
        var job = new FilterLab.Scanning.ScanJob(model.App, ScanScope.WholeModel, replies.Add);
        job.ProcessChunk(model.App);
        // Setting the flag between chunks makes the next call post scanCancelled and complete. The
        // third call adds no reply.
        job.CancelRequested = true;
        job.ProcessChunk(model.App);
        job.ProcessChunk(model.App);

        Assert.True(job.Completed);
        Assert.Equal(new[] { "scanProgress", "scanCancelled" }, replies.Select(Type));
    }

    [Fact]
    public void SwitchingDocumentMidScanEndsItWithAnError()
    {
        var model = new TestModel(walls: 450);
        var replies = new List<string>();
        var job = new FilterLab.Scanning.ScanJob(model.App, ScanScope.WholeModel, replies.Add);
        job.ProcessChunk(model.App);
        // A different active document before the next chunk ends the scan with an error reported
        // under the action "scan".
        model.App.ActiveUIDocument = new UIDocument(new Document { Title = "另一个项目" });
        job.ProcessChunk(model.App);

        Assert.True(job.Completed);
        var error = Parse(replies[^1]);
        Assert.Equal(("error", "scan"), (error.GetProperty("type").GetString(), error.GetProperty("action").GetString()));
    }
}
