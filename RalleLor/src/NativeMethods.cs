/*
 * Declares the cdecl entry points of refreshprodll.dll and copies the device array that
 * prg_list_devices returns into managed structs. Pointer arguments are plain nint, so callers pass
 * 0 where they supply no output buffer, and the list call fills a pointer and a count by reference
 * for the copy helper to walk.
 */
using System;
using System.Runtime.InteropServices;

namespace RalleLor
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The DLL is loaded on the first call to any entry point, so a missing file throws
        /// DllNotFoundException at that call rather than at startup.
        /// </summary>
        private const string DllPath = "refreshprodll.dll";

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_lib_init")]
        public static extern Result prg_lib_init(ref prg_init_args_t InitialData_i, nint InitiateResults_o);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_lib_close")]
        public static extern Result prg_lib_close(nint CloseArguments_i, nint CloseArguments_o);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_list_devices")]
        public static extern Result prg_list_devices(ref nint dev_list, ref uint cnt, ref prg_list_devices_args ListDevicesArguments_i);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_get_device")]
        public static extern nint prg_get_device(int device_index, ref prg_list_devices_args ListDevicesArguments_i);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_eject")]
        public static extern Result prg_eject(ref prg_dev_t dev_i);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_sanitize")]
        public static extern Result prg_sanitize(ref prg_dev_t dev_i, ref prg_sanitize_args SanitizeArguments_i, nint SanitizeResults_o);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prg_health_check")]
        public static extern Result prg_health_check(ref prg_dev_t dev_i, ref prg_health_args HealthCheckArguments_i, out prg_health_check_data_t health_data_o);

        // Helper function
        public static void MarshalUnmananagedArrayToManagedArray(nint unmanagedArray, uint length, out prg_dev_t[] managedArray)
        {
            // The stride between elements is the marshalled size of prg_dev_t, so with a 64-byte
            // layout element 2 is read from the base pointer plus 128.
            int size = Marshal.SizeOf<prg_dev_t>();
            managedArray = new prg_dev_t[length];

            // With length 0 the loop body never runs, so the pointer is never read and an empty
            // array is returned.
            for (int i = 0; i < length; i++)
            {
                nint ins = new(unmanagedArray.ToInt64() + (size * i));
                managedArray[i] = Marshal.PtrToStructure<prg_dev_t>(ins);
            }
        }
    }
}
