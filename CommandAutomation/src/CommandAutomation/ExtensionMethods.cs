/*
 * Turns automation input into command objects, either from a JSON array or from one raw URL-like
 * string such as "setDestination?path=...". The JSON route sends each object through ToCommand,
 * which picks the command by the object's first property name and hands that property's value to
 * ToObject. The raw route matches a command prefix with StartsWith, records where each expected
 * "?name=" or "&name=" marker occurs with AddParameterwithIndex, and then
 * GetParameterValuesFromIndex cuts the text between consecutive markers into name/value pairs. The
 * indexes list is the state these helpers share, so every expected name, the token included, must
 * be registered before the values are cut.
 */
using Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OffShootSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CommandAutomation
{
    /// <summary>
    /// Extension methods on string and JObject, internal to this assembly; the constants are the
    /// names both parsers accept.
    /// </summary>
    internal static class ExtensionMethods
    {
        /// <summary>
        /// In the JSON form a "token" entry is dropped; in the raw form its marker is registered
        /// before anything else.
        /// </summary>
        private const string TOKEN = "token";

        //global parameters
        private const string ACTIVATE = "activate";
        private const string KEY = "key";
        private const string NAME = "name";
        private const string EMAIL = "email";
        private const string CLEARLICENSE = "clear-license";
        private const string DEACTIVATE = "deactivate";
        private const string ACTIVATETRIAL = "activate-trial";
        private const string MAINVIEW = "mainview";
        private const string QUIT = "quit";
        private const string RESTART = "restart";
        private const string UPDATE = "update";
        /// <summary>
        /// These three are uppercase while the rest are not, which makes no difference because
        /// every comparison against them ignores case.
        /// </summary>
        private const string CRASH = "CRASH";
        private const string EXCEPTION = "EXCEPTION";
        private const string DEBUG = "DEBUG";

        //page specific paramaters
        private const string SETSOURCE = "setSource";
        private const string SETCONTEXTSOURCE = "setContextSource";
        private const string PASTEFROMCLIPBOARD = "pasteFromClipboard";
        private const string COPYTOCLIPBOARD = "copyToClipboard";
        private const string PATHS = "paths";
        private const string LABEL = "label";
        private const string SETDESTINATION = "setDestination";
        private const string PATH = "path";
        private const string ADDTRANSFERS = "addTransfers";
        private const string RESET = "reset";
        private const string TYPE = "type";
        private const string SOURCES = "sources";
        private const string DESTINATIONS = "destinations";
        private const string SETFOLDERFORMAT = "setFolderFormat";
        private const string FORMAT = "format";
        private const string SETINCREMENTER = "setIncrementer";
        private const string INCREMENTER = "incrementer";
        private const string TAB = "tab";
        private const string OPENSETTINGS = "openSettings";
        private const string TRANSFER = "transfer";
        private const string SOURCEPATHS = "sourcePaths";
        private const string DESTINATIONPATHS = "destinationPaths";
        private const string RELOADPRESETS = "reloadPresets";
        private const string RESTARTTRANSFER = "restartTransfer";
        private const string ID = "id";

        /// <summary>
        /// This funktion transforms a list of commands in a JSON array string format to the corresponding command types.
        /// Unknown commands and token entries are skipped
        /// </summary>
        /// <param name="json">Commands in JSON array string format</param>
        /// <returns>The commands</returns>
        public static List<Command> JsonToCommandList(this string json)
        {
            List<Command> commands = new List<Command>();

            // Children<JObject>() yields only the object elements, so strings or numbers in the
            // array are passed over silently; JArray.Parse throws if the text is not a JSON array.
            foreach (var item in JArray.Parse(json).Children<JObject>())
            {
                var command = item.ToCommand();
                // Null means a token entry or an unknown command name; both are dropped rather
                // than stopping the loop.
                if (command != null)
                    commands.Add(command);
            }
            return commands;
        }


        private static Command ToCommand(this JObject job)
        {
            // Only the first property is read, so in {"setDestination":{...},"quit":null} the quit
            // part is ignored; an object with no properties makes the [0] index throw.
            var parameter = job.Properties().ToList()[0];
            var commandname = parameter.Name.ToLowerInvariant();

            if (commandname.Equals(TOKEN, StringComparison.InvariantCultureIgnoreCase))
                return null;

            if (commandname.Equals(MAINVIEW, StringComparison.InvariantCultureIgnoreCase))
                return new Mainview();

            if (commandname.Equals(RESTART, StringComparison.InvariantCultureIgnoreCase))
                return new Restart();

            if (commandname.Equals(QUIT, StringComparison.InvariantCultureIgnoreCase))
                return new Quit();

            if (commandname.Equals(UPDATE, StringComparison.InvariantCultureIgnoreCase))
                return new Update();

            if (commandname.Equals(CRASH, StringComparison.InvariantCultureIgnoreCase))
                return new SentryCrash();

            if (commandname.Equals(EXCEPTION, StringComparison.InvariantCultureIgnoreCase))
                return new SentryException();

            if (commandname.Equals(DEBUG, StringComparison.InvariantCultureIgnoreCase))
                return new EnableDebugLogging();    


            // Equals is an exact name match, so "activate-trial" cannot be taken for "activate",
            // whatever the order of these checks.
            if (commandname.Equals(ACTIVATETRIAL, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<RequestTrial>();

            if (commandname.Equals(ACTIVATE, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<Activate>();

            if (commandname.Equals(CLEARLICENSE, StringComparison.InvariantCultureIgnoreCase))
                return new ClearLicense();

            if (commandname.Equals(DEACTIVATE, StringComparison.InvariantCultureIgnoreCase))
                return new Deactivate();

            if (commandname.Equals(SETSOURCE, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<SetSource>();

            if (commandname.Equals(SETCONTEXTSOURCE, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<SetContextSource>();

            if (commandname.Equals(COPYTOCLIPBOARD, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<CopyToClipboard>();

            if (commandname.Equals(PASTEFROMCLIPBOARD, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<PasteFromClipboard>();

            if (commandname.Equals(SETDESTINATION, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<SetDestination>();

            if (commandname.Equals(ADDTRANSFERS, StringComparison.InvariantCultureIgnoreCase))
                return new Addtransfers();

            if (commandname.Equals(RESET, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<Reset>(); ;

            if (commandname.Equals(SETFOLDERFORMAT, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<Setfolderformat>(); ;

            if (commandname.Equals(SETINCREMENTER, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<Setincrementer>(); ;

            if (commandname.Equals(OPENSETTINGS, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<OpenSettings>();

            if (commandname.Equals(TRANSFER, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<Transfer>();

            if (commandname.Equals(RELOADPRESETS, StringComparison.InvariantCultureIgnoreCase))
                return new ReloadPresets();

            if (commandname.Equals(RESTARTTRANSFER, StringComparison.InvariantCultureIgnoreCase))
                return job.First.First.ToObject<RestartTransfer>();

            return null;
        }

        /// <summary>
        /// This funktion transforms a command in a raw string format to the corresponding command type and paramaters.
        /// If the command is unknown the returned list stays empty
        /// </summary>
        /// <param name="arguments">Command in raw string format</param>
        /// <returns>The command</returns>
        public static List<Command> SingleToCommandList(this string arguments)
        {
            // The list holds zero or one command: each branch below adds exactly one, and input
            // that matches no prefix returns it empty.
            List<Command> commands = new List<Command>();

            // Each entry pairs a parameter name with the position of its "?" or "&" marker; only
            // names registered here get entries, and GetParameterValuesFromIndex turns them into
            // name/value pairs.
            List<Tuple<string, int>> indexes = new List<Tuple<string, int>>();
            List<Tuple<string, string>> parameters = new List<Tuple<string, string>>();
            // Registered before any branch runs so that a token marker ends the value in front of
            // it instead of being cut into that value; the token's own value is cut too, but no
            // branch reads it.
            arguments.AddParameterwithIndex(TOKEN, indexes);

            // Order matters because StartsWith matches prefixes: restartTransfer is tested before
            // restart and activate-trial before activate, otherwise both would be read as the
            // shorter command.
            if (arguments.StartsWith(MAINVIEW, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new Mainview());
            }
            else if (arguments.StartsWith(QUIT, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new Quit());
            }
            else if (arguments.StartsWith(RESTARTTRANSFER, StringComparison.InvariantCultureIgnoreCase))
            {
                // The id is kept as raw text, without URL decoding, and is null when no id
                // parameter is present.
                arguments.AddParameterwithIndex(ID, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                var id = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(ID, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                commands.Add(new RestartTransfer() { id = id });
            }
            else if (arguments.StartsWith(RESTART, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new Restart());
            }
            else if (arguments.StartsWith(UPDATE, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new Update());
            }
            else if (arguments.StartsWith(CRASH, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new SentryCrash());
            }
            else if (arguments.StartsWith(EXCEPTION, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new SentryException());
            }
            else if (arguments.StartsWith(DEBUG, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new EnableDebugLogging());
            }
            else if (arguments.StartsWith(CLEARLICENSE, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new ClearLicense());
            }
            else if (arguments.StartsWith(DEACTIVATE, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new Deactivate());
            }
            else if (arguments.StartsWith(ACTIVATETRIAL, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(EMAIL, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                var email = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(EMAIL, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                // This branch alone calls out during parsing: CloseOnboardingDialog runs as soon
                // as the string is recognized, before the command reaches the returned list.
                Onboarding.OnboardingLogic.CloseOnboardingDialog();
                commands.Add(new RequestTrial() { email = email });
            }
            else if (arguments.StartsWith(ACTIVATE, StringComparison.InvariantCultureIgnoreCase))
            {
                // All three names are registered before cutting so that each ends the one before
                // it in any order; their values are kept raw, without URL decoding, and any that
                // is absent stays null.
                arguments.AddParameterwithIndex(KEY, indexes);
                arguments.AddParameterwithIndex(NAME, indexes);
                arguments.AddParameterwithIndex(EMAIL, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                var key = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(KEY, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                var name = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(NAME, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                var email = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(EMAIL, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                commands.Add(new Activate() { key = key, name = name, email = email });
            }

            else if (arguments.StartsWith(SETSOURCE, StringComparison.InvariantCultureIgnoreCase))
            {
                // Both names must be registered together, or an unregistered "&label=..." would
                // stay inside whichever value precedes it.
                arguments.AddParameterwithIndex(PATHS, indexes);
                arguments.AddParameterwithIndex(LABEL, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);

                var paths = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(PATHS, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                var label = HttpUtility.UrlDecode(parameters.FirstOrDefault(parameter => parameter.Item1.Equals(LABEL, StringComparison.InvariantCultureIgnoreCase))?.Item2);
                // Requires a paths parameter; when it is absent, paths is null and Trim throws a
                // NullReferenceException.
                paths = paths.Trim(new char[] { '[', ']' });
                // Splitting happens before decoding, so an encoded comma (%2C) stays inside one
                // path while a literal comma separates paths. Example: ["C%3A%5Ca", "D%3A%5Cb"]
                // loses its brackets, splits into "C%3A%5Ca" and "D%3A%5Cb" with a leading space,
                // and each is decoded and stripped of spaces and quotes to C:\a and D:\b.
                string[] tempsplitpaths = paths.Split(',');
                for (int i = 0; i < tempsplitpaths.Length; i++)
                {
                    tempsplitpaths[i] = HttpUtility.UrlDecode(tempsplitpaths[i]).Trim(new char[] { ' ', '"' });
                }
                commands.Add(new SetSource() { paths = tempsplitpaths, label = label });
            }
            else if (arguments.StartsWith(SETCONTEXTSOURCE, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(PATH, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);

                var path = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(PATH, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                // Decoding comes before trimming, so quotes or spaces sent encoded as %22 or %20
                // at the ends are removed as well.
                path = HttpUtility.UrlDecode(path).Trim(new char[] { ' ', '"' });
                commands.Add(new SetContextSource() { path = path });
            }


            else if (arguments.StartsWith(SETDESTINATION, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(PATH, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);

                var path = HttpUtility.UrlDecode(parameters.FirstOrDefault(parameter => parameter.Item1.Equals(PATH, StringComparison.InvariantCultureIgnoreCase))?.Item2);
                path = HttpUtility.UrlDecode(path).Trim(new char[] { ' ', '"' });
                commands.Add(new SetDestination() { path = path });
            }
            else if (arguments.StartsWith(PASTEFROMCLIPBOARD, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(PATH, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);

                var path = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(PATH, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                path = HttpUtility.UrlDecode(path).Trim(new char[] { ' ', '"' });
                commands.Add(new PasteFromClipboard() { path = path });
            }
            else if (arguments.StartsWith(COPYTOCLIPBOARD, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(PATH, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);

                // Only registered names end a value, so an unregistered fragment such as
                // "&showHedge=False" after the path would otherwise remain in it; the replacements
                // run on the raw text before decoding, and a missing path parameter makes Contains
                // throw.
                var path = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(PATH, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                //remove OffShoot url params to stay compatible with old action files
                if (path.Contains("&showOffShoot=False"))
                    path = path.Replace("&showOffShoot=False", string.Empty);
                if (path.Contains("&showHedge=False"))
                    path = path.Replace("&showHedge=False", string.Empty);
                path = HttpUtility.UrlDecode(path).Trim(new char[] { ' ', '"' });
                commands.Add(new CopyToClipboard() { path = path });
            }

            else if (arguments.StartsWith(ADDTRANSFERS, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new Addtransfers());
            }
            else if (arguments.StartsWith(RESET, StringComparison.InvariantCultureIgnoreCase))
            {
                // At most one type value is collected; a missing or empty type yields an empty
                // array rather than null.
                List<string> resetTypes = new List<string>();
                arguments.AddParameterwithIndex(TYPE, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                var type = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(TYPE, StringComparison.InvariantCultureIgnoreCase))?.Item2;
                if (!string.IsNullOrEmpty(type))
                    resetTypes.Add(type);
                commands.Add(new Reset() { type = resetTypes.ToArray() });
            }
            else if (arguments.StartsWith(SETFOLDERFORMAT, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(FORMAT, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                var format = HttpUtility.UrlDecode(parameters.FirstOrDefault(parameter => parameter.Item1.Equals(FORMAT, StringComparison.InvariantCultureIgnoreCase))?.Item2);
                commands.Add(new Setfolderformat() { format = format });
            }
            else if (arguments.StartsWith(SETINCREMENTER, StringComparison.InvariantCultureIgnoreCase))
            {
                arguments.AddParameterwithIndex(INCREMENTER, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                // Convert.ToInt32 returns 0 for a null string, so a missing incrementer becomes 0
                // rather than null; non-numeric text throws a FormatException.
                int incrementer = Convert.ToInt32(parameters.FirstOrDefault(parameter => parameter.Item1.Equals(INCREMENTER, StringComparison.InvariantCultureIgnoreCase))?.Item2);
                commands.Add(new Setincrementer() { incrementer = incrementer });
            }
            else if (arguments.StartsWith(OPENSETTINGS, StringComparison.InvariantCultureIgnoreCase))
            {
                // The settings page is read from the "tab" parameter and stored in the path
                // property; a "path" parameter is not looked at here.
                arguments.AddParameterwithIndex(TAB, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);
                var path = HttpUtility.UrlDecode(parameters.FirstOrDefault(parameter => parameter.Item1.Equals(TAB, StringComparison.InvariantCultureIgnoreCase))?.Item2);
                commands.Add(new OpenSettings() { path = path });
            }
            else if (arguments.StartsWith(TRANSFER, StringComparison.InvariantCultureIgnoreCase))
            {
                // All three names are registered so that each value stops at the next marker in
                // whatever order they appear.
                arguments.AddParameterwithIndex(SOURCEPATHS, indexes);
                arguments.AddParameterwithIndex(DESTINATIONPATHS, indexes);
                arguments.AddParameterwithIndex(LABEL, indexes);
                parameters = arguments.GetParameterValuesFromIndex(indexes);

                // Both path lists are required: if either parameter is missing, its ?. chain
                // yields null and the loop over its Length throws. Each list is bracket-trimmed
                // and split on commas before decoding, as in setSource.
                var sourcepaths = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(SOURCEPATHS, StringComparison.InvariantCultureIgnoreCase))?.Item2.Trim(new char[] { '[', ']' }).Split(',');
                var destinationpaths = parameters.FirstOrDefault(parameter => parameter.Item1.Equals(DESTINATIONPATHS, StringComparison.InvariantCultureIgnoreCase))?.Item2.Trim(new char[] { '[', ']' }).Split(',');
                var label = HttpUtility.UrlDecode(parameters.FirstOrDefault(parameter => parameter.Item1.Equals(LABEL, StringComparison.InvariantCultureIgnoreCase))?.Item2);

                for (int i = 0; i < sourcepaths.Length; i++)
                {
                    sourcepaths[i] = HttpUtility.UrlDecode(sourcepaths[i]).Trim(new char[] { ' ', '"' });
                }

                for (int i = 0; i < destinationpaths.Length; i++)
                {
                    destinationpaths[i] = HttpUtility.UrlDecode(destinationpaths[i]).Trim(new char[] { ' ', '"' });
                }

                commands.Add(new Transfer() { sourcePaths = sourcepaths, destinationPaths = destinationpaths, label = label });
            }
            else if (arguments.StartsWith(RELOADPRESETS, StringComparison.InvariantCultureIgnoreCase))
            {
                commands.Add(new ReloadPresets());
            }
            return commands;
        }


        //adds all positions of a parameter string
        private static void AddParameterwithIndex(this string arguments, string parameter, List<Tuple<string, int>> indexes)
        {
            // startat doubles as the out parameter, so after each hit it holds the marker's
            // position; the loop ends when no further marker is found.
            var startat = 0;
            while (arguments.GetIndexForSection(parameter, startat, out startat))
            {
                indexes.Add(new Tuple<string, int>(parameter, startat));
                // The 2 covers the "?" or "&" before the name and the "=" after it, so the next
                // search begins right after "name="; for "&path=" at 30 it resumes at 36.
                startat += parameter.Length + 2;
            }
        }

        //get index if ? or & values exist
        private static bool GetIndexForSection(this string arguments, string section, int startIndex, out int index)
        {
            // The stored index is that of the "?" or "&" itself. IndexOf with a string argument
            // compares case-sensitively, so unlike command names, parameter names must appear in
            // exactly this casing; the trailing "=" keeps "&path=" from matching inside "&paths=".
            index = arguments.IndexOf("?" + section + "=", startIndex);
            if (index > -1)
            {
                return true;
            }
            // Only tried when no "?" marker remains after startIndex.
            index = arguments.IndexOf("&" + section + "=", startIndex);
            if (index > -1)
            {
                return true;
            }
            return false;
        }

        private static List<Tuple<string, string>> GetParameterValuesFromIndex(this string arguments, List<Tuple<string, int>> indexes)
        {
            List<Tuple<string, string>> commands = new List<Tuple<string, string>>();
            // Sorting by position lets each value end at the next marker whatever order the names
            // were registered in; FirstOrDefault on the result therefore returns a repeated
            // parameter's leftmost value.
            indexes = indexes.OrderBy(T => T.Item2).ToList();
            for (int i = 0; i < indexes.Count; i++)
            {
                // A value starts after "name=" and ends at the next marker. For
                // "setDestination?path=C%3A%5Cout&token=t1", path is at 14 and token at 30: the
                // path value starts at 14+4+2=20 with length 30-14-4-2=10, giving "C%3A%5Cout",
                // and the last entry, token, runs from 37 to the end, giving "t1".
                if (i < indexes.Count - 1)
                    commands.Add(new Tuple<string, string>(indexes[i].Item1, arguments.Substring(indexes[i].Item2 + indexes[i].Item1.Length + 2, indexes[i + 1].Item2 - indexes[i].Item2 - indexes[i].Item1.Length - 2)));
                else if (indexes[i].Item2 < arguments.Length)
                    commands.Add(new Tuple<string, string>(indexes[i].Item1, arguments.Substring(indexes[i].Item2 + indexes[i].Item1.Length + 2)));
            }
            return commands;
        }
    }
}
