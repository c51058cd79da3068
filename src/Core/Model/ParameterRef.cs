/*
 * Names one parameter as rules and the catalog see it, and a value read for such a parameter.
 */
namespace FilterLab.Core.Model;

public enum ParameterScope
{
    Instance,
    Type,
}

public enum ParameterStorageKind
{
    None,
    String,
    Integer,
    Double,
    ElementId,
    Other,
}

public class ParameterRef
{
    public string Name { get; set; } = string.Empty;
    public ParameterScope Scope { get; set; }
    public ParameterStorageKind StorageKind { get; set; }
    /// <summary>GUID string for shared parameters; null otherwise.</summary>
    public string? SharedGuid { get; set; }
}

public class ParameterValue : ParameterRef
{
    public string DisplayValue { get; set; } = string.Empty;
}
