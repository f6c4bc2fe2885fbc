/*
 * Holds one static boolean flag, shared process-wide, which starts false until code assigns it.
 */
using Sentry;
using FenleNex.UpdateController;
using FenleNex.Utilities;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace RootHiddenAddNamedPermissionSet;

internal class RootHiddenAddNamedPermissionSet
{
	internal static bool  IsEnabled;
}
