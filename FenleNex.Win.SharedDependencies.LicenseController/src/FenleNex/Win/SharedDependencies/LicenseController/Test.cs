/*
 * Step routines for Test that pass results back through ref ints and share the _initialized flag.
 * One routine sets the flag and state 2. Another derives target from the flag. The other two reset
 * state to 0, one of them after writing its message to the console.
 */
#nullable disable
using System;

namespace FenleNex.Win.SharedDependencies.LicenseController
{
    internal static partial class Test
    {
        private static bool _initialized = false;
        private static nint[] PreviousApplicationIdentityExceptionInArray;

        private static void GetFactorySuppliedEvidenceSetMarshal(ref int target, ref int state, ref int flag, string message)
        {
            Console.WriteLine(message);
            state = 0;
        }

        private static void MemoryStreamInternalArrayTypeE(ref int target, ref int state, ref int flag)
        {
            _initialized = true;
            state = 2;
        }

        private static void BasicFAggregatable(ref int target, ref int state, ref int flag, string message)
        {
            state = 0;
        }

        private static void TypeRefCounterSetSection(ref int target, ref int state, ref int flag, string message)
        {
            int offset;
            // If MemoryStreamInternalArrayTypeE has already run, offset is 0 and target becomes 2;
            // otherwise offset is 1 and target becomes 3. State and flag are left unchanged.
            if (_initialized) offset = 0; else { offset = 1; }
            int next = offset * 1 + 2;
            target = next;
        }

        static Test() => XorMinSize();
    }
}
