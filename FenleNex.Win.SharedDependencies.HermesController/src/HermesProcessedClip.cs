using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;

namespace FenleNex.Win.SharedDependencies.HermesController;

/// <summary>
/// Pairs a parsed clip with results produced for it later; results extracted by file path have
/// no parsed clip.
/// </summary>
public class HermesProcessedClip
{
    public HermesParsedClip ParsedClip { get; init; }
    
    public List<string> Stills { get; set; } = [];
    
    public List<string> Waveforms { get; set; } = [];
    
    public HermesClipMetadata? Metadata { get; set; }
}
