/*
 * The start: does Revit's part for FilterLab and no more. It reads FilterLab.addin, loads the
 * assembly it names, creates the application and command by their full class names, calls
 * OnStartup, runs the command with no document and then with a small stand-in document, raises
 * ApplicationClosing and calls OnShutdown, printing each result. An exception that leaves the
 * add-in is caught and printed, as Revit would report it. WPF does not run on Linux, so there the
 * command reports that the panel could not open.
 */
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var manifestPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("src", "bin", "Debug", "net8.0-windows", "FilterLab.addin"));
Console.WriteLine("读取清单：" + manifestPath);
IExternalApplication? application = null;
IExternalCommand? command = null;
foreach (var addIn in XDocument.Load(manifestPath).Root!.Elements("AddIn"))
{
    var assemblyPath = Path.Combine(Path.GetDirectoryName(manifestPath)!, addIn.Element("Assembly")!.Value);
    var className = addIn.Element("FullClassName")!.Value;
    var instance = Assembly.LoadFrom(assemblyPath).CreateInstance(className)
        ?? throw new InvalidOperationException("清单里的类不存在：" + className);
    Console.WriteLine($"  {addIn.Attribute("Type")!.Value}: {className}");
    if (instance is IExternalApplication app) application = app;
    if (instance is IExternalCommand cmd) command = cmd;
}

var controlled = new UIControlledApplication(new ControlledApplication());
Report("OnStartup", () => application!.OnStartup(controlled));

var uiApp = new UIApplication(new Application());
RunCommand("无文档时运行命令");

var doc = new Document { Title = "示例项目", PathName = Path.Combine(Path.GetTempPath(), "示例项目.rvt") };
var level = new Level { Name = "标高 1" };
doc.Add(level);
var view = new View { Name = "标高 1 平面" };
doc.Add(view);
doc.ActiveView = view;
var wallType = new ElementType { Name = "常规 - 200mm", FamilyName = "基本墙" };
wallType.Parameters.Add(new Parameter("宽度", StorageType.Double, 200.0, "200 mm"));
doc.Add(wallType);
var doorType = new FamilySymbol { Name = "900 x 2100mm", Family = new Family { Name = "单扇门" } };
doorType.Parameters.Add(new Parameter("宽度", StorageType.Double, 900.0, "900 mm"));
doc.Add(doorType);
var walls = new Category("墙", CategoryType.Model);
var doors = new Category("门", CategoryType.Model);
for (var i = 1; i <= 3; i++)
{
    var wall = new Element { Category = walls, Name = "墙", TypeId = wallType.Id, LevelId = level.Id };
    wall.Parameters.Add(new Parameter("长度", StorageType.Double, 3000.0 * i, $"{3000 * i} mm"));
    var door = new FamilyInstance { Category = doors, Name = "门", TypeId = doorType.Id, LevelId = level.Id };
    door.Parameters.Add(new Parameter("防火等级", StorageType.String, i == 1 ? "甲级" : string.Empty));
    foreach (var element in new[] { wall, door }) view.ShownElementIds.Add(doc.Add(element));
}
uiApp.Application.Documents.Add(doc);
uiApp.ActiveUIDocument = new UIDocument(doc);
RunCommand($"打开“{doc.Title}”后运行命令");

Report("ApplicationClosing", () => { controlled.RaiseApplicationClosing(); return Result.Succeeded; });
Report("OnShutdown", () => application!.OnShutdown(controlled));
if (!OperatingSystem.IsWindows())
    Console.WriteLine("注：WPF 只在 Windows 上运行，本机打不开面板窗口；上面 PresentationFramework / WindowsBase 加载失败即由此而来。");
return 0;

void RunCommand(string step) => Report(step, () =>
{
    var message = string.Empty;
    var result = command!.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
    if (!string.IsNullOrEmpty(message))
        Console.WriteLine("  消息：" + string.Join("\n        ", message.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
    return result;
});

static void Report(string step, Func<Result> call)
{
    Console.WriteLine(step + " …");
    try
    {
        Console.WriteLine("  结果：" + call());
    }
    catch (Exception ex)
    {
        Console.WriteLine($"  插件抛出异常：{ex.GetType().Name}: {ex.Message.Trim()}");
    }
}
