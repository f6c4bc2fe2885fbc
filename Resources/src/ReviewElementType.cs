using System.Runtime.Serialization;

namespace Resources.Types
{
    /// <summary>
    /// The type of an additional data element for the review feature.
    /// </summary>
    public enum ReviewElementType
    {
        /// <summary>
        /// EnumMember values are the serialized element type names. A changed value no longer
        /// matches data that used the old name.
        /// </summary>
        [EnumMember(Value = "text")]
        TEXT,
        [EnumMember(Value = "select")]
        SELECT,
        [EnumMember(Value = "counter")]
        COUNTER,
        [EnumMember(Value = "checkbox")]
        CHECKBOX,
        [EnumMember(Value = "date")]
        DATE,
        [EnumMember(Value = "hidden")]
        HIDDEN,
        [EnumMember(Value = "number")]
        NUMBER,
        // named so by the engine's jobs (IBusinessLogic/ExecutionLogic)
        AutoIncrement,
        AutoIncremental,
        Boolean,
        ComboBox,
        Integer,
        Selection,
        String
    }
}
