/*
 * One scanned element: its identity and type metadata, and the parameter values read for it.
 */
namespace FilterLab.Core.Model;

public class ElementRecord
{
    public long Id { get; set; }
    public string UniqueId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public long TypeId { get; set; }
    public string LevelName { get; set; } = string.Empty;
    public bool IsInPlace { get; set; }
    public List<ParameterValue> Parameters { get; set; } = new();

    /// <summary>
    /// Matches as ElementScanner does: by shared GUID when the reference has one, else by name
    /// ignoring case; the scope must be equal.
    /// </summary>
    public ParameterValue? FindParameter(ParameterRef reference) =>
        Parameters.FirstOrDefault(p => p.Scope == reference.Scope && (string.IsNullOrEmpty(reference.SharedGuid)
            ? string.Equals(p.Name, reference.Name, StringComparison.OrdinalIgnoreCase)
            : string.Equals(p.SharedGuid, reference.SharedGuid, StringComparison.OrdinalIgnoreCase)));
}
