using System.ComponentModel;
using System.Reflection;

namespace FenleNex.Win.SharedDependencies.Utilities.Enums
{
    public static class EnumHelper
    {
        /// <summary>
        /// Returns the text of the member's Description attribute, or the member name when it has
        /// none.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field?.GetCustomAttribute<DescriptionAttribute>(false);
            return attribute != null ? attribute.Description : value.ToString();
        }

        /// <summary>
        /// The value of the member's EnumMember attribute, or the member name when it has none.
        /// </summary>
        public static string GetEnumMemberValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<System.Runtime.Serialization.EnumMemberAttribute>(false);
            return attribute?.Value ?? value.ToString();
        }
    }
}
