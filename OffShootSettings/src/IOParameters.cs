/*
 * Reads and writes the file IO settings by detail name, matched case-insensitively. Booleans
 * AsyncIORead, AsyncIOWrite and FlushImmediately default to false, ReadCache and WriteCache to
 * true. BufferSize and ThreadConcurrency are ints defaulting to 0. Unknown details go to
 * ThrowArgumentException, and DeleteValue removes a value by the name given.
 */
using System;

namespace OffShootSettings.Setting
{
  /// <summary>
  /// How files are read and written: asynchronous IO, the system cache, flushing, the buffer
  /// size (0 lets the buffer size rules pick it per file) and the thread concurrency (0: automatic).
  /// </summary>
  internal class IOParameters : SpecificSettingBase
  {
    public override T GetValue<T>(string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "ASYNCIOREAD":
        case "ASYNCIOWRITE":
        case "FLUSHIMMEDIATELY":
          ValidateIsBoolean<T>();
          // Async IO and immediate flushing are off unless stored. The value name is settingDetail
          // in the caller's spelling.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(false, typeof(T)), settingDetail);
        case "READCACHE":
        case "WRITECACHE":
          ValidateIsBoolean<T>();
          // Both caches default to true, so the system cache stays in use unless turned off.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(true, typeof(T)), settingDetail);
        case "BUFFERSIZE":
          ValidateIsOfType<T>(typeof(int));
          // A stored 0, like the default, leaves the buffer size to the per-file rules.
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(0, typeof(T)), "BufferSize");
        case "THREADCONCURRENCY":
          // 0: as many threads as the transfer picks.
          ValidateIsOfType<T>(typeof(int));
          return GetRegistryValueSpecialization<T>((T)Convert.ChangeType(0, typeof(T)), "ThreadConcurrency");
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
      return (T)Convert.ChangeType(string.Empty, typeof(T));
    }

    public override void SetValue<T>(T newValue, string settingDetail)
    {
      if (string.IsNullOrWhiteSpace(settingDetail))
        throw new ArgumentException("The provided string is empty");
      switch (settingDetail.ToUpper())
      {
        case "ASYNCIOREAD":
        case "ASYNCIOWRITE":
        case "FLUSHIMMEDIATELY":
        case "READCACHE":
        case "WRITECACHE":
          ValidateIsBoolean<T>();
          // All five booleans share one write path, although their read defaults differ (false for
          // async and flush, true for the caches).
          SetRegistryKeyValue(newValue, settingDetail);
          return;
        case "BUFFERSIZE":
          ValidateIsOfType<T>(typeof(int));
          SetRegistryKeyValue(newValue, "BufferSize");
          return;
        case "THREADCONCURRENCY":
          ValidateIsOfType<T>(typeof(int));
          SetRegistryKeyValue(newValue, "ThreadConcurrency");
          return;
      }

      ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
    }

    /// <summary>
    /// settingDetail is passed through unchecked and unmapped.
    /// </summary>
    public override void DeleteValue(string settingDetail)
    {
      DeleteRegistryKeyValue(settingDetail);
    }
  }
}
