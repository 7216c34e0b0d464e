using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace TaldeRia.Core.Aukro.v1
{
    /// <summary>
    /// List of events as they are received from API
    /// </summary>
    [DataContract]
    public class WebhookEventRootImport
    {
        /// <summary>
        /// Gets or Sets EventId
        /// </summary>
        [DataMember(Name = "eventId", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "eventId")]
        public System.Guid? EventId { get; set; }

        /// <summary>
        /// Gets or Sets Events
        /// </summary>
        [DataMember(Name = "events", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "events")]
        public System.Collections.Generic.List<WebhookEventWrapperImport> Events { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            // Debug text for the batch; Events prints through List's own ToString, not item by
            // item.
            var sb = new System.Text.StringBuilder();
            sb.Append("class WebhookEventRoot {\n");
            sb.Append("  EventId: ").Append(EventId).Append("\n");
            sb.Append("  Events: ").Append(Events).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public string ToJson()
        {
            // Indented JSON of the batch, for logging or replay. EmitDefaultValue applies only to
            // DataContract serializers and does not affect Newtonsoft output here.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
