using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ExecutionLogic.Sidecar
{
	/// <summary>
	/// Writes the sidecar configuration file that is used by other applications.
	/// </summary>
	[Serializable]
	public class SidecarIconik
	{
		/// <summary>
		/// Iconik utilizes this file to pass metadata.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("metadata_values")]
		private Dictionary<string, MetadataField> MetadataFields;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="iconikParameters">A dictionary containing the respective Iconik Ids and parameter values.</param>
		public SidecarIconik(Dictionary<string, string> iconikParameters)
		{
			// Newtonsoft serializes this private field because of its JsonProperty attribute, so
			// the output holds a single "metadata_values" object keyed by the parameter ids.
			MetadataFields = new Dictionary<string, MetadataField>();

			// Dictionary.Add throws on a duplicate key, but the source is itself a dictionary, so
			// every key is distinct here; an empty input yields an empty "metadata_values" object.
			foreach (KeyValuePair<string, string> pair in iconikParameters)
			{
				// Create a metadata field for each unique iconik parameter
				MetadataFields.Add(pair.Key, new MetadataField()
				{
					MetadataValues =
					[
						new(pair.Value) 
					]
				});
			}
		}

		/// <returns>The metadata as a formatted JSON string.</returns>
		public override string ToString()
		{
			// Write the metadata as a Formatted JSON string
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}

		#region Definitions

		/// <summary>
		/// Defines the structure of the metadata field within the json iconik metadata file.
		/// </summary>
		private class MetadataField
		{
			/// <summary>
			/// Contains an array of all the metadata values for a given iconik metadata field.
			/// </summary>
			[Newtonsoft.Json.JsonProperty("field_values")]
			public MetadataValue[] MetadataValues { get; set; }
		}

		/// <summary>
		/// Defines the structure of the metadata value within the json iconik metadata file.
		/// </summary>
		private class MetadataValue
		{
			/// <summary>
			/// The value of the metadata field.
			/// </summary>
			[Newtonsoft.Json.JsonProperty("value")]
			public string Value { get; set; }

			/// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="value">The value of the metadata field</param>
			public MetadataValue(string value)
			{
				// Stored as given; a null value is written as "value": null in the JSON.
				Value = value;
			}
		}

		#endregion
	}
}
