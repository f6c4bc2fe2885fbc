/*
 * Decides whether a path survives a list of ignore patterns. It splits the path into components
 * and checks each pattern in order, stopping at the first one that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL.Ignore
{
    internal static class IgnorePatternHelper
    {
        public static bool PassesIgnorePatterns(this string path, IReadOnlyList<IIgnorePattern> patterns)
        {
            // Both separator kinds are split on and empty entries are dropped, so "a//b/" yields
            // the components a and b.
            string[] pathComponents = path.Split(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            // An empty pattern list leaves this true, so the path passes.
            bool pass = true;

            foreach (var pattern in patterns)
            {
                if (pattern is IgnoreAny)
                {
                    pass = !pathComponents.Any(section => section.Equals(pattern.Pattern, StringComparison.InvariantCultureIgnoreCase));
                }
                if (pattern is IgnoreFolder)
                {
                    // Take(Length - 1) leaves out the final component, so for "clips/a.mov" only
                    // "clips" is compared.
                    pass = !pathComponents.Take(pathComponents.Length - 1).Any(section => section.Equals(pattern.Pattern, StringComparison.InvariantCultureIgnoreCase));
                }
                if (pattern is IgnoreFile)
                {
                    // Last() needs at least one component. An empty path, or one made only of
                    // separators, has none, and Last() throws InvalidOperationException.
                    pass = !pathComponents.Last().Equals(pattern.Pattern, StringComparison.InvariantCultureIgnoreCase);
                }
                // Each pattern reassigns pass. Without this break, a later pattern that doesn't
                // match would set the result back to true.
                if (pass == false)
                {
                    break;
                }
            }

            return pass;
        }
    }
}
