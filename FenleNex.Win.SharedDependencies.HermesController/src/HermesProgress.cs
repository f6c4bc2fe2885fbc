namespace FenleNex.Win.SharedDependencies.HermesController;

/// <summary>
/// One progress report; every field is optional, so a report may carry only a path, only a
/// percentage, or only completion.
/// </summary>
public class HermesProgress
{
    public string? CurrentPath { get; init; }

    public string? ClipPath { get; init; }

    public int? Progress { get; init; }
    
    public bool ClipCompleted { get; init; }
}
