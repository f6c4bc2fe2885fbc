/*
 * Runs two checks and sends what they find to Sentry, as events built around marker exceptions
 * that carry a NoAlert data entry. SendDeactivationAbuseReport counts transfer log files written
 * on the days after a floating license moved to another machine. It reports that count together
 * with license and machine tags. VerifyAssemblies reads a list of file names embedded in the entry
 * assembly and checks each file's signature state and certificate common name. All failing files
 * go into a single event, and the method's result tells the caller whether any file failed.
 */
using ExecutionLogging;
using Microsoft.Security.Extensions;
using Sentry;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace OffShoot;

/// <summary>
/// Holds no data of its own; it is the exception wrapped in the Sentry event for failed file
/// checks.
/// </summary>
[Serializable]
internal class AssemblyVerificationException : Exception
{
    public AssemblyVerificationException()
    {
    }

    public AssemblyVerificationException(string message) : base(message)
    {
    }

    public AssemblyVerificationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected AssemblyVerificationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}

/// <summary>
/// Marker exception for the floating-license event; only a parameterless constructor is declared.
/// </summary>
internal class FloatingLicenseDeactivatedException : Exception
{
    public FloatingLicenseDeactivatedException()
    {
    }
}

internal class SecurityHelper
{
    /// <summary>
    /// Certificate common names that are accepted, compared case-insensitively with the CN of each
    /// file's signing certificate.
    /// </summary>
    static readonly string[] _issuedTo = ["The FenleNex B.V.", "wyDay, LLC"];

    /// <summary>
    /// Send report to backend for unexpected use of floating license
    /// </summary>
    public static void SendDeactivationAbuseReport(DateTime? floatingLicenseSwitchedMachine)
    {
        // Nothing is counted or sent when no machine-switch time is known.
        if (floatingLicenseSwitchedMachine.HasValue)
        {
            int transferCount = 0; //start at zero transfers

            // Each name is a day after the switch, up to today, in yyyy-MM-dd form, used as a
            // subfolder of the transfer log folder. Only .txt files directly inside a folder are
            // counted, and a missing day folder adds nothing.
            List<string> transferLogFolders = GetDatesSinceDeactivation(floatingLicenseSwitchedMachine);

            foreach (string transferLogFolder in transferLogFolders)
            {
                string folderPath = Path.Combine(ExecutionLog.TransferLogFolder, transferLogFolder);
                if (Directory.Exists(folderPath))
                {
                    transferCount += Directory.GetFiles(folderPath, "*.txt").Length;
                }
            }

            // An event is sent only when at least one transfer was logged after the switch. It
            // carries the switch time, the count, the product key and the machine name as tags.
            if (transferCount > 0)
            {
                SentryEvent sentryEvent = new(new FloatingLicenseDeactivatedException { Data = { { "NoAlert", true } } });
                sentryEvent.SetTag("FloatingLicenseSwitchedMachine", floatingLicenseSwitchedMachine.ToString());
                sentryEvent.SetTag("TransferCount", transferCount.ToString());
                sentryEvent.SetTag("LicenseKey", LicenseController.Instance.LicenseInformation.ProductKey);
                sentryEvent.SetTag("MachineName", Environment.MachineName);

                SentrySdk.CaptureEvent(sentryEvent);
            }
        }
    }

    /// <summary>
    /// Returns true when every listed file passes, which includes an empty list. Returns false when
    /// any file fails, after sending one event that tags each failed file name with its details.
    /// </summary>
    public static bool VerifyAssemblies()
    {
        Assembly entryAssembly = Assembly.GetEntryAssembly();
        string assembliesLocation = Path.GetDirectoryName(entryAssembly.Location);
        string[] signedAssemblies = GetSignedAssemblies(entryAssembly);

        Dictionary<string, string> invalidAssemblies = [];
        bool complemented = false;
        foreach (string assembly in signedAssemblies)
        {
            (bool valid, string details) = VerifyAssembly(assembliesLocation, assembly);

            // VerifyAssembly puts true in the first element when a file fails. So true here marks
            // a failed file, and complemented becomes true as soon as any file fails.
            complemented |= valid;
            if (valid)
            {
                // Keyed by file name, so a name listed twice that fails both times makes Add
                // throw.
                invalidAssemblies.Add(assembly, details);
            }
        }

        if (complemented)
        {
            SentryEvent sentryEvent = new(new AssemblyVerificationException { Data = { { "NoAlert", true } } });
            foreach (KeyValuePair<string, string> invalidAssembly in invalidAssemblies)
            {
                sentryEvent.SetTag(invalidAssembly.Key, invalidAssembly.Value);
            }
            SentrySdk.CaptureEvent(sentryEvent);
        }

        return !complemented;
    }

    /// <summary>
    /// Returns the day names strictly after the switch date, up to and including today. For
    /// example, a switch at any hour on day D, with today being D+2, gives D+1 and D+2. A switch
    /// today or in the future gives an empty list.
    /// </summary>
    private static List<string> GetDatesSinceDeactivation(DateTime? floatingLicenseSwitchedMachine)
    {
        List<string> dates = [];

        if (!floatingLicenseSwitchedMachine.HasValue)
        {
            return dates;
        }

        DateTime startExclusive = floatingLicenseSwitchedMachine.Value.Date.AddDays(1);
        DateTime endInclusive = DateTime.Now.Date;

        if (startExclusive > endInclusive)
        {
            return dates;
        }

        for (DateTime d = startExclusive; d <= endInclusive; d = d.AddDays(1))
        {
            dates.Add(d.ToString("yyyy-MM-dd"));
        }

        return dates;
    }

    /// <summary>
    /// Reads the names of the signed assemblies from the embedded SignedAssemblies.config
    /// </summary>
    /// <param name="entryAssembly"></param>
    /// <returns>The assembly file names listed in the resource</returns>
    private static string[] GetSignedAssemblies(Assembly entryAssembly)
    {
        using System.IO.Stream stream = entryAssembly.GetManifestResourceStream($"{entryAssembly.GetName().Name}.SignedAssemblies.config")
            ?? throw new FileNotFoundException("Embedded SignedAssemblies.config resource not found in assembly.");
        using System.IO.StreamReader reader = new(stream);
        // Splits on CRLF or on semicolons, drops empty pieces and trims each name. For example,
        // "a.dll;b.dll" followed by a line "c.dll" gives three names. A bare LF does not split an
        // entry.
        return reader?.ReadToEnd().Split(["\r\n", ";"], StringSplitOptions.RemoveEmptyEntries).Select(dll => dll.Trim()).ToArray();
    }

    /// <summary>
    /// The first element is true when the file fails, which happens with no signature info, a state
    /// other than SignedAndTrusted, or a CN outside the accepted names. Only a trusted signature
    /// with an accepted CN gives (false, null). Details start as "(version - write time)", or as
    /// "(write time)" when the version cannot be read.
    /// </summary>
    private static (bool Valid, string Details) VerifyAssembly(string assembliesLocation, string assembly)
    {
        string path = Path.Combine(assembliesLocation, assembly);

        DateTime? lastAssemblyWriteTimeUtc = default;
        Version assemblyVersion = default;
        try
        {
            // Write time and version are read best-effort; each stays null if reading fails, for
            // example when the file is missing.
            lastAssemblyWriteTimeUtc = new FileInfo(path).LastWriteTimeUtc;
        }
        catch { }
        try
        {
            assemblyVersion = AssemblyName.GetAssemblyName(path).Version;
        }
        catch { }

        string details = $"({assemblyVersion}{(assemblyVersion is null ? string.Empty : " - ")}{lastAssemblyWriteTimeUtc})";

        try
        {
            using FileStream fs = File.OpenRead(path);
            FileSignatureInfo info = FileSignatureInfo.GetFromFileStream(fs);

            if (info is null)
            {
                return (true, details + ": SignatureInfo null");
            }
            else if (info.State is not SignatureState.SignedAndTrusted)
            {
                return (true, $"{details}: {info.State.ToString()}");
            }
            else
            {
                string issuedTo = GetIssuedToFieldFromCertificate(info);

                if (_issuedTo.Any(cn => cn.Equals(issuedTo, StringComparison.OrdinalIgnoreCase)))
                {
                    return (false, null);
                }
                else
                {
                    return (true, details + ": " + info.SigningCertificate.SubjectName.Name);
                }
            }
        }
        catch (Exception e)
        {
            // An error while opening the file or reading its signature also counts as a failure,
            // reported with the exception message. The metadata is read again and always formatted
            // with " - " between the parts.
            try
            {
                lastAssemblyWriteTimeUtc = new FileInfo(path).LastWriteTimeUtc;
            }
            catch { }
            try
            {
                assemblyVersion = AssemblyName.GetAssemblyName(path).Version;
            }
            catch { }

            string detailsError = $"({assemblyVersion} - {lastAssemblyWriteTimeUtc.ToString()})";

            return (true, detailsError + ": " + e.Message);
        }
    }

    private static string GetIssuedToFieldFromCertificate(FileSignatureInfo signatureInfo)
    {
        try
        {
            // Splits the subject on commas that are followed by an even number of double quotes,
            // which means commas outside quoted values. For example, CN="A, B", O=C gives CN="A,
            // B" and O=C, and the CN value becomes A, B once the spaces and quotes are trimmed.
            Regex splitter = new(",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
            // Keys are trimmed and upper-cased. A part without "=", a key that appears twice, or a
            // subject without CN throws here and yields null. A value that contains "=" keeps only
            // the text before it.
            return splitter.Split(signatureInfo.SigningCertificate.SubjectName.Name)
                .ToDictionary(x => x.Split('=')[0].Trim().ToUpper(), x => x.Split('=')[1].Trim([' ', '"']))["CN"];
        }
        catch
        {
            return null;
        }
    }
}
