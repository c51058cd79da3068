/*
 * Registers the add-in: startup prepares profile storage, then routes application closing, view
 * activation and document change events to PanelSession. A command checks for an open document,
 * logs its entry, and opens or focuses the panel. PanelSession cleanup is called both from the
 * closing event and from OnShutdown.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FilterLab.Storage;

namespace FilterLab;

/// <summary>
/// 插件入口
/// </summary>
public class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        // Runs before any handler is attached, so no forwarded event can arrive earlier.
        ProfileStore.EnsureInitialized();

        // OnShutdown calls the same cleanup, so it can run twice in one session.
        application.ApplicationClosing += (_, __) => PanelSession.CleanupOnShutdown();
        application.ViewActivated += (_, e) => PanelSession.OnViewActivated(e);

        // 文档改动事件：交给面板会话处理。
        application.ControlledApplication.DocumentChanged +=
            (_, e) => PanelSession.OnDocumentChanged(e);
            
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        PanelSession.CleanupOnShutdown();
        return Result.Succeeded;
    }
}

/// <summary>
/// 外部命令入口
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class Command : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // With no active document the command stops before logging, and Revit shows the
            // message to the user.
            if (uidoc == null)
            {
                message = "当前没有打开的文档，请先打开一个项目或族。";
                return Result.Failed;
            }

            Diag.Write("────────────────────────────────────────");
            Diag.Write("Command.Execute 进入");
            Diag.Write("  运行时：" + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);

            PanelSession.ShowOrActivate(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The inner-exception chain goes to the log, and the user's message names the log file
            // so the full details can be found.
            Diag.WriteException("Execute 失败", ex);
            message = "FilterLab 启动失败：" + ex.Message
                    + "\n\n完整信息已写入：\n" + Diag.LogPath;
            return Result.Failed;
        }
    }
}
