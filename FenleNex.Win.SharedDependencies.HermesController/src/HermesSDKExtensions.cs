/*
 * Turns the text returned by the native calls into typed collections. Clip and metadata output is
 * read as one JSON document, which is either an array of items or a single item. Thumbnail output
 * is read line by line as separate JSON values. Every parse and deserialization goes through
 * TryParse, which catches any exception and yields Option.None instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace FenleNex.Win.SharedDependencies.HermesController;

internal static class HermesSDKExtensions
{
    internal static List<HermesParsedClip> ParseClips(this string json)
    {
        return json
            .ParseJsonItems()
            .Select(Deserialize<HermesParsedClip>)
            .Choose()
            .ToList();
    }

    /// <summary>
    /// GroupBy keeps source order inside each group, so Last picks the final entry for a path. For
    /// example, two items whose filePath is a.mov give one key, a.mov, holding the second item.
    /// </summary>
    internal static Dictionary<string, HermesClipMetadata> ParseMetadata(this string json)
    {
        return json
            .ParseJsonItems()
            .Select(Deserialize<HermesClipMetadata>)
            .Choose()
            .Select(metadata => Option.Some(metadata.FilePath).Map(filePath => (FilePath: filePath, Metadata: metadata)))
            .Choose()
            .GroupBy(item => item.FilePath, item => item.Metadata)
            .ToDictionary(group => group.Key, group => group.Last());
    }

    internal static Dictionary<string, List<string>> ParseThumbnailPaths(this string output)
    {
        return output
            .ParseJsonLines()
            .SelectMany(token => token.GetStatuses())
            .Where(status => status.IsThumbnailStatus())
            .Select(status => status
                .GetLocalPath("clip")
                .MapOptional(sourcePath => status
                    .GetLocalPath("destination")
                    .Map(destinationPath => (SourcePath: sourcePath, DestinationPath: destinationPath))))
            .Choose()
            .GroupBy(paths => paths.SourcePath, paths => paths.DestinationPath)
            .ToDictionary(group => group.Key, group => group.ToList());
    }

    internal static IEnumerable<JToken> ParseJsonLines(this string output)
    {
        // Splits on CRLF or LF and drops empty lines. A leading "STATUS: " prefix, matched
        // ordinally and including its space, is cut off before parsing. A line that is not valid
        // JSON gives None.
        return output
            .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.StartsWith("STATUS: ", StringComparison.Ordinal) ? line["STATUS: ".Length..] : line)
            .Select(ParseJsonToken)
            .Choose();
    }

    internal static IEnumerable<JToken> GetStatuses(this JToken output)
    {
        // A line may carry a batch under statuses or be a single status: {"statuses":[s1,s2]}
        // yields s1 and s2, while a plain status object yields itself.
        return output["statuses"] is JArray statuses ? statuses : [output];
    }

    internal static bool IsThumbnailStatus(this JToken status)
    {
        // A missing action property gives null, which never equals thumbnail.
        return status["action"]?.ToString() == "thumbnail";
    }

    internal static Option<string> GetLocalPath(this JToken status, string propertyName)
    {
        return Uri.TryCreate(status[propertyName]?.ToString(), UriKind.Absolute, out var uri) && uri.IsFile
            ? Option.Some(uri.LocalPath)
            : Option.None<string>();
    }

    private static IEnumerable<JToken> ParseJsonItems(this string json)
    {
        // A top-level array contributes each of its elements, and any other JSON value counts as a
        // single item.
        return ParseJsonToken(json)
            .Map(token => token is JArray array ? array.AsEnumerable() : [token])
            .Reduce([]);
    }

    private static Option<T> Deserialize<T>(this JToken token)
        where T : class
    {
        return TryParse(() => token.ToObject<T>());
    }

    private static Option<JToken> ParseJsonToken(this string json)
    {
        return TryParse(() => JToken.Parse(json));
    }

    private static Option<T> TryParse<T>(Func<T> parse)
        where T : class
    {
        // Catches every exception, so malformed text, or JSON whose shape does not fit T, becomes
        // None rather than an error.
        try
        {
            return Option.Some(parse());
        }
        catch
        {
            return Option.None<T>();
        }
    }
}
