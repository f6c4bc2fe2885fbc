using System.Runtime.Serialization;

namespace Resources.Types
{
    /// <summary>
    /// controls how offshoot persists settings
    /// </summary>
    public enum PersistenceType
    {
        /// <summary>
        /// EnumMember values are the serialized text, so changing them alters stored settings
        /// without changing the member name.
        /// </summary>
        [EnumMember(Value = "persistent")]
        PERSISTENT,
        [EnumMember(Value = "session")]
        SESSION,
        [EnumMember(Value = "none")]
        NONE,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        Global,
        Hedge,
        Preset,
        Request,
        Today
    }
}
