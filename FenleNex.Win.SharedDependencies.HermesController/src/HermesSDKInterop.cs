/*
 * Provides the marshaling pieces that HermesSDK uses: it binds native exports as delegates and
 * copies and frees strings the library returns. It also owns UTF-8 copies of managed strings and
 * string arrays for the length of a native call. Both buffer classes allocate with CoTaskMem and
 * free in Dispose.
 */
using System.Runtime.InteropServices;

namespace FenleNex.Win.SharedDependencies.HermesController;

internal static class HermesSDKInterop
{
    /// <summary>
    /// NativeLibrary.GetExport throws EntryPointNotFoundException for an unknown name, before any
    /// delegate is created.
    /// </summary>
    public static T GetExport<T>(this IntPtr libraryHandle, string name)
        where T : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<T>(
            NativeLibrary.GetExport(libraryHandle, name)
        );
    }

    /// <summary>
    /// A null pointer throws before freeString runs. Otherwise the finally block frees the native
    /// string even when decoding throws, so each returned string is released once.
    /// </summary>
    public static string ToManagedStringAndFree(this IntPtr value, Action<IntPtr> freeString)
    {
        if (value == IntPtr.Zero)
        {
            throw new InvalidOperationException("HermesC returned null.");
        }

        try
        {
            return Marshal.PtrToStringUTF8(value) ?? throw new InvalidOperationException("HermesC returned invalid UTF-8.");
        }
        finally
        {
            freeString(value);
        }
    }
}

internal sealed class Utf8String : IDisposable
{
    public Utf8String(string? value)
    {
        // Null maps to IntPtr.Zero with no allocation, which native code receives as a null
        // pointer; an empty string still gets a buffer that holds just the terminator.
        Pointer = value is null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(value);
    }

    public IntPtr Pointer { get; }

    public void Dispose()
    {
        if (Pointer != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(Pointer);
        }
    }
}

internal sealed class Utf8StringArray : IDisposable
{
    private readonly IntPtr[] _valuePointers;

    /// <summary>
    /// Each element gets its own buffer, and Pointer points to a table of those addresses; three
    /// paths on 64-bit give a 24-byte table. A null element yields IntPtr.Zero in the table, and
    /// Dispose skips such entries.
    /// </summary>
    public Utf8StringArray(string[] values)
    {
        Count = values.Length;
        _valuePointers = new IntPtr[values.Length];
        for (var index = 0; index < values.Length; index++)
        {
            _valuePointers[index] = Marshal.StringToCoTaskMemUTF8(values[index]);
        }

        // An empty input allocates no table and sends a null pointer with Count 0.
        if (values.Length == 0)
        {
            Pointer = IntPtr.Zero;
            return;
        }

        Pointer = Marshal.AllocCoTaskMem(IntPtr.Size * values.Length);
        Marshal.Copy(_valuePointers, 0, Pointer, values.Length);
    }

    public IntPtr Pointer { get; }

    public int Count { get; }

    public void Dispose()
    {
        foreach (var valuePointer in _valuePointers)
        {
            if (valuePointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(valuePointer);
            }
        }

        if (Pointer != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(Pointer);
        }
    }
}
