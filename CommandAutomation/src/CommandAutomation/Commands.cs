using Newtonsoft.Json;
using System;

namespace CommandAutomation
{
    /// <summary>
    /// This is a class for every generic command
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Command
    {
        /// <summary>
        /// commandName is excluded from both binary and JSON serialization, so it never travels
        /// with a command and must be set by whoever consumes the object.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        public string commandName;
        /// <summary>
        /// The token travels with every command type. Both parsers skip it as a command of its own
        /// and never fill it in.
        /// </summary>
        public string token { set; get; }
    }

    /// <summary>
    /// This is a class for commands activating or deactivating
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Activate : Command
    {
        public string key { set; get; }
        public string name { set; get; }
        public string email { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class RequestTrial : Command
    {
        public string email { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ClearLicense : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Deactivate : Command
    {
    }



    /// <summary>
    /// This is a class for commands copying and pasting paths from and to the clipboard file
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CopyToClipboard : Command
    {
        public string path { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PasteFromClipboard : Command
    {
        public string path { set; get; }
    }



    /// <summary>
    /// This is a class for the command automatically opening specific file paths as sources and destinations
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SetSource : Command
    {
        public string[] paths { set; get; }
        public string label { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SetContextSource : Command
    {
        public string path { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SetDestination : Command
    {
        public string path { set; get; }
    }


    /// <summary>
    /// This is a class for commands transferring files
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Transfer : Command
    {
        public string[] sourcePaths { set; get; }
        public string[] destinationPaths { set; get; }
        public string label { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class RestartTransfer : Command
    {
        public string id { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Addtransfers : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Reset : Command
    {
        /// <summary>
        /// The JSON path can carry several reset types. The argument-string path yields at most
        /// one, and an empty array when no type is given.
        /// </summary>
        public string[] type { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Setfolderformat : Command
    {
        public string format { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Setincrementer : Command
    {
        /// <summary>
        /// Nullable so JSON input can leave it out. The argument-string parser always sets a value,
        /// which is 0 when the parameter is missing.
        /// </summary>
        public int? incrementer { set; get; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ReloadPresets : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class OpenSettings : Command
    {
        public string path { get; set; }
    }

    /// <summary>
    /// This is a class for commands opening a specific view
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Mainview : Command
    {
    }

    /// <summary>
    /// This is a class for commands closing the application
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Quit : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Restart : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Update : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SentryCrash : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SentryException : Command
    {
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class EnableDebugLogging : Command
    {
    }

    /// <summary>
    /// Typed wrapper holding one command. Its property name is a single letter and is serialized
    /// under that name, because this class has no OptIn attribute.
    /// </summary>
    public class GenericCommand<TCommand> where TCommand : Command
    {
        public TCommand T { set; get; }
    }



}
