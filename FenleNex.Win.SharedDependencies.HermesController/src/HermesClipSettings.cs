/*
 * Holds the options for one clip job: a required destination folder, thumbnail count, offset and
 * size, color conversion, LUT, naming, waveform and metadata choices, plus two derived flags that
 * turn stills and waveform extraction on.
 */
namespace FenleNex.Win.SharedDependencies.HermesController;

public class HermesClipSettings
{
    public required string DestinationFolderPath { get; set; }
    public int ThumbCount { get; set; }
    public int ThumbOffset { get; set; }
    public int ThumbSize { get; set; }
    public bool Rec709ColorConversion { get; set; }
    public string? LutFilePath { get; set; }
    public string? ThumbNameOverride { get; set; }
    public string? ThumbFolderRelativePath { get; set; }
    public string? AudioWaveFormSize { get; set; }
    public string? AdditionalArguments { get; set; }
    public bool ExtractMetadata { get; set; }
    
    /// <summary>
    /// Stills are extracted only when ThumbCount is positive, so zero or a negative value turns
    /// them off.
    /// </summary>
    public bool ExtractStills => ThumbCount > 0;
    public bool ExtractAudioWaveForm => !string.IsNullOrEmpty(AudioWaveFormSize);
}
