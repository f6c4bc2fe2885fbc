/*
 * Static helpers with no shared state: one builds a deterministic hex name from a list of strings,
 * one runs an external process through CliWrap and streams its output lines to optional log
 * callbacks, and two create or empty folders. Each method works on its own, so they can be called
 * in any order.
 */
using System.Security.Cryptography;
using System.Text;
using CliWrap;

namespace FenleNex.Win.SharedDependencies.HermesController;

internal static class Helper
{
    /// <summary>
    /// Joins the inputs with no separator after trimming trailing backslashes, so "C:\a\" and
    /// "C:\a" give the same name, then returns the 16-byte MD5 hash as 32 lowercase hex characters.
    /// </summary>
    internal static string GenerateTempFileName(string[] inputs)
    {
        using MD5 md5 = MD5.Create();
        var combinedInput = new StringBuilder();

        foreach (var input in inputs)
        {
            combinedInput.Append(input.TrimEnd('\\'));
        }
        
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(combinedInput.ToString()));

        var stringBuilder = new StringBuilder();
        foreach (var b in hash)
        {
            // "x2" writes two lowercase hex digits per byte and keeps the leading zero, so byte 10
            // becomes "0a".
            stringBuilder.Append(b.ToString("x2"));
        }

        return stringBuilder.ToString();
    }
    
    /// <summary>
    /// Returns true only for exit code 0; a nonzero exit is logged and returned as false rather
    /// than thrown, because result validation is turned off.
    /// </summary>
    internal static async Task<bool> StartProcessAsync(
        string executablePath, 
        string? arguments = null,
        TimeSpan? timeout = null, 
        Action<string>? logDebug = null, 
        Action<string>? logError = null, 
        CancellationToken cancellationToken = default)
    {
        // Validate input parameters
        if (string.IsNullOrEmpty(executablePath))
        {
            throw new ArgumentException("Executable path cannot be null or empty.", nameof(executablePath)); 
        }

        if (string.IsNullOrEmpty(arguments))
        {
            throw new ArgumentException("Arguments cannot be null or empty.", nameof(arguments)); 
        }

        CancellationTokenSource? timeoutCts = null;
        CancellationTokenSource? linkedCts = null;
        
        try
        {
            // Set up timeout if specified
            timeoutCts = timeout.HasValue 
                ? new CancellationTokenSource(timeout.Value) 
                : null;

            // Create linked cancellation token source if timeout is set
            linkedCts = timeoutCts != null 
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token) 
                : null;

            // Determine which cancellation token to use
            var effectiveToken = linkedCts?.Token ?? cancellationToken;

            // Each stdout line goes to logDebug and each stderr line to logError as it arrives; a
            // null callback drops the line.
            var cliContext = Cli.Wrap(executablePath)
                .WithArguments(arguments)
                .WithStandardOutputPipe(PipeTarget.ToDelegate(line => logDebug?.Invoke(line)))
                .WithStandardErrorPipe(PipeTarget.ToDelegate(line => logError?.Invoke(line)))
                .WithValidation(global::CliWrap.CommandResultValidation.None);

            // A cancel from the caller's token or the timeout surfaces here as
            // OperationCanceledException, which propagates after the finally block disposes both
            // token sources.
            var result = await cliContext.ExecuteAsync(effectiveToken);
            
            if (result.ExitCode != 0)
                logError?.Invoke($"Process exited with code {result.ExitCode}"); 

            return result.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        finally
        {
            // Ensure resources are disposed
            timeoutCts?.Dispose();
            linkedCts?.Dispose();
        }
    }
    
    /// <summary>
    /// Returns true when the folder already exists or was created, and false when creation throws.
    /// </summary>
    internal static bool CreateFolderIfNotExists(string path)
    {
        if (Directory.Exists(path))
            return true;
            
        try
        {
            return Directory.CreateDirectory(path) != null;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Deletes the top-level files and recursively deletes the subfolders, but keeps the folder
    /// itself; a missing folder does nothing, and any failed delete propagates.
    /// </summary>
    internal static void ClearDirectory(string path)
    {
        if (!Directory.Exists(path)) return;
        
        string[] files = Directory.GetFiles(path);
        string[] dirs = Directory.GetDirectories(path);

        foreach (var file in files)
            File.Delete(file);
            
        foreach (var dir in dirs)
            Directory.Delete(dir, true);
    }
}
