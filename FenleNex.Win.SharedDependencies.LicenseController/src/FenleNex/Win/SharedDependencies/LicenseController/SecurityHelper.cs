/*
 * Step routines for SecurityHelper that take the caller's shared state through ref parameters and
 * set the state value to 0, one of them after deleting a file.
 */
#nullable disable
using System;

namespace FenleNex.Win.SharedDependencies.LicenseController
{
    internal partial class SecurityHelper
    {
        private static nint[] getUseNetCoreTimerCountedMbcsJson;

        private static void GetLastAccessTimeAccountComputersSid(ref int target, ref int state, ref int flag, ref string first, ref string second, ref object value, ref string path, string input)
        {
            state = 0;
        }

        private static void getKeysOrderedAcrossPartitionsgetOffsetLow(ref int target, ref int state, ref int flag, ref string first, ref string second, ref object value, ref string path, string input)
        {
            // The file named by path is deleted before the reset, so if Delete throws, state keeps
            // its old value and the caller never sees 0 from this step.
            System.IO.File.Delete(path);
            state = 0;
        }

        /// <summary>
        /// Runs once, before SecurityHelper is first used, so
        /// GetGenericTypeDefinitionPropertyAccessor has run before any of these step routines can
        /// be reached.
        /// </summary>
        static SecurityHelper() => GetGenericTypeDefinitionPropertyAccessor();
    }
}
