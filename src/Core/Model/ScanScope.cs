/*
 * What a scan covers. The whole model is 0, the value an unknown scope falls back to.
 */
namespace FilterLab.Core.Model;

public enum ScanScope
{
    WholeModel = 0,
    ActiveView,
    Selection,
}
