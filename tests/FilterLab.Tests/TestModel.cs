/*
 * Builds a small model in the Revit stand-in for the tests, and keeps every test's app data in a
 * temporary folder so no test touches the user's.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FilterLab.Core.Model;
using FilterLab.Scanning;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FilterLab.Tests;

/// <summary>
/// Each instance builds a new document, app and view, so tests that change the model do not affect
/// one another.
/// </summary>
internal sealed class TestModel
{
    /// <summary>
    /// Set as the shared GUID of every door's fire-rating parameter, and used by the tests to match
    /// parameters by GUID.
    /// </summary>
    public const string FireRatingGuid = "3f0a6f1e-2a55-4a53-9c1e-5d4c1f1b2a01";
    public static readonly Category WallCategory = new("墙", CategoryType.Model);
    public static readonly Category DoorCategory = new("门", CategoryType.Model);
    /// <summary>
    /// Annotation type, so scans skip the tag just as they skip other elements that are not model
    /// instances.
    /// </summary>
    public static readonly Category TagCategory = new("门标记", CategoryType.Annotation);

    [ModuleInitializer]
    internal static void RedirectAppData()
    {
        // One folder per test run, created when the module loads, so all tests in a run share the
        // saved settings and profiles.
        var root = Path.Combine(Path.GetTempPath(), "filterlab-tests-" + Guid.NewGuid().ToString("N"));
        // The folders must exist: .NET answers an empty app data path for a missing one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
    }

    /// <summary>
    /// PanelSessionTests expects this title back as the active document.
    /// </summary>
    public Document Doc { get; } = new() { Title = "办公楼", PathName = "/models/办公楼.rvt" };
    public UIApplication App { get; } = new(new Application());
    public View View { get; } = new() { Name = "一层平面" };
    public List<Element> Walls { get; } = new();
    public List<FamilyInstance> Doors { get; } = new();
    public ElementType WallType200 { get; }
    public FamilySymbol Door900 { get; }
    public FamilySymbol Door1200 { get; }
    public Element Tag { get; }

    /// <summary>Walls alternate between a 200 and a 300 type; doors between 900 and 1200 wide types.</summary>
    public TestModel(int walls = 6, int doors = 4)
    {
        // The level, view and fill pattern are added with Doc.Add rather than Add. That makes them
        // candidates in a whole-model scan but keeps them out of the view's shown ids.
        var level = new Level { Name = "标高 1" };
        Doc.Add(level);
        Doc.Add(View);
        Doc.ActiveView = View;
        // ColorTests expects painted elements to use this solid fill, found by its name.
        Doc.Add(new FillPatternElement(new FillPattern(isSolidFill: true)) { Name = "实体填充" });
        WallType200 = AddType(new ElementType { Name = "常规 - 200mm", FamilyName = "基本墙" }, "200 mm");
        var wallType300 = AddType(new ElementType { Name = "常规 - 300mm", FamilyName = "基本墙" }, "300 mm");
        var doorFamily = new Family { Name = "单扇门" };
        Door900 = AddType(new FamilySymbol { Name = "900 x 2100mm", Family = doorFamily }, "900 mm");
        Door1200 = AddType(new FamilySymbol { Name = "1200 x 2100mm", Family = doorFamily }, "1200 mm");

        for (var i = 0; i < walls; i++)
        {
            // Even-numbered walls get the 200 type and odd ones the 300 type. With 300 walls that
            // gives 150 of each.
            var wall = new Element { Category = WallCategory, Name = "墙", TypeId = (i % 2 == 0 ? WallType200 : wallType300).Id, LevelId = level.Id };
            // Wall i has a length of 1000·(i + 1), so wall 2 stores 3000.0 shown as "3000 mm".
            wall.Parameters.Add(new Parameter("长度", StorageType.Double, 1000.0 * (i + 1), $"{1000 * (i + 1)} mm"));
            // Only the first two walls have a note, but every wall carries the parameter, which is
            // why scans count it on all walls.
            wall.Parameters.Add(new Parameter("注释", StorageType.String, i < 2 ? "外墙" : string.Empty));
            Walls.Add(Add(wall));
        }
        for (var i = 0; i < doors; i++)
        {
            var door = new FamilyInstance { Category = DoorCategory, Name = "门", TypeId = (i % 2 == 0 ? Door900 : Door1200).Id, LevelId = level.Id };
            // Door 0 gets a different value from the others. Every door's parameter carries the
            // same shared GUID.
            door.Parameters.Add(new Parameter("防火等级", StorageType.String, i == 0 ? "甲级" : "乙级", sharedGuid: Guid.Parse(FireRatingGuid)));
            Doors.Add(Add(door));
        }
        Tag = Add(new Element { Category = TagCategory, Name = "门标记" });

        // The document is registered and made active only after it is fully built.
        App.Application.Documents.Add(Doc);
        App.ActiveUIDocument = new UIDocument(Doc);
    }

    private T AddType<T>(T type, string width) where T : ElementType
    {
        // The number is taken from the text before the first space: "200 mm" gives 200.0.
        type.Parameters.Add(new Parameter("宽度", StorageType.Double, double.Parse(width.Split(' ')[0]), width));
        return Add(type);
    }

    private T Add<T>(T element) where T : Element
    {
        Doc.Add(element);
        // Every element added here, types included, is shown in the view. The active-view scope
        // therefore sees the types too and has to skip them.
        View.ShownElementIds.Add(element.Id);
        return element;
    }

    /// <summary>Drives a scan to its end as PanelSession.Execute does, chunk by chunk.</summary>
    public ScanJob Scan(List<string> replies, ScanScope scope = ScanScope.WholeModel)
    {
        var job = new ScanJob(App, scope, replies.Add);
        while (!job.Completed) job.ProcessChunk(App);
        return job;
    }

    /// <summary>
    /// Leave guid null for a parameter that is not shared.
    /// </summary>
    public static ParameterRef Param(string name, ParameterScope scope, string? guid = null) =>
        new() { Name = name, Scope = scope, SharedGuid = guid };
}
