namespace DiskReport;

/// <summary>
/// Unchecked is -1 so it differs from Fail. Note that default(HdrStatus) is Fail (0), not
/// Unchecked.
/// </summary>
public enum HdrStatus : sbyte { Unchecked = -1, Fail = 0, Pass = 1, Unknown = 2, ReadError = 3 }

public enum TriState { None = 0, Partial = 1, Full = 2 }

/// <summary>
/// Progress of one export run; Stage is "scan" while counting and "write" while writing reports.
/// </summary>
public sealed class ExportProgress
{
    public string Stage = "scan";
    public long Total, Done;
    public string? CurrentPath;
}
