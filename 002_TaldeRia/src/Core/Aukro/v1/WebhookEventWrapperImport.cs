using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace TaldeRia.Core.Aukro.v1
{
    /// <summary>
    /// Wrapper of the individual webhook event. Contains eventDetail - specific depending on eventType
    /// </summary>
    [DataContract]
    public class WebhookEventWrapperImport
    {
        /// <summary>
        /// Gets or Sets EventType
        /// </summary>
        [DataMember(Name = "eventType", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "eventType")]
        public string EventType { get; set; }

        /// <summary>
        /// Date time of the event in offset format
        /// </summary>
        /// <value>Date time of the event in offset format</value>
        [DataMember(Name = "eventTimestamp", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "eventTimestamp")]
        public System.DateTimeOffset EventTimestamp { get; set; }

        /// <summary>
        /// Detail/body of the event, please see the appropriate GraphQL queries in Developer portal https://tester.graph.market.aukro.pro/voyager for accessing the body. Please check Event type description or xsd schema to figure out the expected structure/object of this attribute
        /// </summary>
        /// <value>Detail/body of the event, please see the appropriate GraphQL queries in Developer portal https://tester.graph.market.aukro.pro/voyager for accessing the body. Please check Event type description or xsd schema to figure out the expected structure/object of this attribute</value>
        [DataMember(Name = "eventDetail", EmitDefaultValue = false)]
        [JsonProperty(PropertyName = "eventDetail")]
        public object EventDetail { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            // Debug text; EventDetail is an untyped object, so what it prints depends on how the
            // JSON deserializer filled it.
            var sb = new System.Text.StringBuilder();
            sb.Append("class WebhookEventWrapper {\n");
            sb.Append("  EventType: ").Append(EventType).Append("\n");
            sb.Append("  EventTimestamp: ").Append(EventTimestamp).Append("\n");
            sb.Append("  EventDetail: ").Append(EventDetail).Append("\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public string ToJson()
        {
            // Indented JSON of the single event. EventDetail is written as whatever object the
            // deserializer produced for it, so its shape follows the event type and is not checked
            // here. EventTimestamp is not nullable, so a missing value is written as the default
            // DateTimeOffset instead of being left out.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
