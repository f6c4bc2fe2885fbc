using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.Json
{
    /// <summary>
    /// Writes its value on one line inside an indented document (e.g. a short array of patterns).
    /// </summary>
    public class NoFormattingConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteRawValue(JToken.FromObject(value).ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
