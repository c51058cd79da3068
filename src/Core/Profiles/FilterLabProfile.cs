/*
 * What a saved filter profile and the app settings hold; plain classes read and written through
 * JsonProtocol.Options.
 */
using FilterLab.Core.Model;
using FilterLab.Core.Rules;

namespace FilterLab.Core.Profiles;

public class FilterLabProfile
{
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> Categories { get; set; } = new();
    public RuleSet RuleSet { get; set; } = new();
    public VisualizationProfile Visualization { get; set; } = new();
}

public class AppSettings
{
    public int SchemaVersion { get; set; } = 1;
    public ScanScope ScanScope { get; set; }
    public List<string> Categories { get; set; } = new();
    public RuleSet RuleSet { get; set; } = new();
    public VisualizationProfile Visualization { get; set; } = new();
    public WindowPlacement Window { get; set; } = new();
}

/// <summary>The single result colour, and the parameter for contrast colouring.</summary>
public class VisualizationProfile
{
    public string Color { get; set; } = "#E5484D";
    public ParameterRef? ColorBy { get; set; }
}

public class WindowPlacement
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double? Left { get; set; }
    public double? Top { get; set; }
}
