using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;

namespace FenleNex.Win.SharedDependencies.HermesController;

/// <summary>
/// Pairs a parsed clip with results produced for it later; only ParsedClip is required at
/// construction.
/// </summary>
public class HermesProcessedClip
{
    public required HermesParsedClip ParsedClip { get; init; }
    
    public List<string> Stills { get; set; } = [];
    
    public List<string> Waveforms { get; set; } = [];
    
    public HermesClipMetadata? Metadata { get; set; }
}
