/*
 * Carries init-only progress values: a still path, a clip path and a clip-completed flag.
 */
namespace FenleNex.Win.SharedDependencies.HermesController;

public class HermesStillsProgress
{
    public string? StillPath { get; init; }
    public string? ClipPath { get; init; }
    public bool ClipCompleted { get; init; }
}
