/*
 * Progress callback signature carrying the manifest total, current manifest, file count, error
 * text and a finished flag.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    public delegate void ProgressEventHandler(object Sender, int TotalManifests, string Manifest,  int FileCount, string Error, bool Finished);
}
