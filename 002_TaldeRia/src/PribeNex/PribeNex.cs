using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Runtime.Serialization;
using TaldeRia.PribeNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TaldeRia.PribeNex
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.0.3.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public class WebhookEventWrapper
    {
        [Newtonsoft.Json.JsonProperty("eventType", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public WebhookEventWrapperEventType EventType { get; set; }
    
        [Newtonsoft.Json.JsonProperty("eventTimestamp", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTimeOffset EventTimestamp { get; set; }
    
        [Newtonsoft.Json.JsonProperty("eventDetail", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public WebhookEventItemExpired EventDetail { get; set; }
    
        [Newtonsoft.Json.JsonProperty("additionalProperties", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.0.3.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public class WebhookEventOrderReceived
    {
    
        [Newtonsoft.Json.JsonProperty("orderIds", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long OrderIds { get; set; }
    
        [Newtonsoft.Json.JsonProperty("additionalProperties", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.0.3.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum PublicApiItemStateEnum
    {

        [System.Runtime.Serialization.EnumMember(Value = @"ACTIVE")]
        ACTIVE = 0,
    
        [System.Runtime.Serialization.EnumMember(Value = @"SCHEDULE")]
        SCHEDULE = 1,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ENDED")]
        ENDED = 2,
    
        [System.Runtime.Serialization.EnumMember(Value = @"SCHEDULED_PUBLIC")]
        SCHEDULED_PUBLIC = 3,
    
        [System.Runtime.Serialization.EnumMember(Value = @"SCHEDULED_ACTIVE")]
        SCHEDULED_ACTIVE = 4,
    
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.0.3.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum WebhookEventWrapperEventType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"ItemExpired_v1")]
        ItemExpired_v1 = 0,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ItemWon_v1")]
        ItemWon_v1 = 1,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ItemTerminated_v1")]
        ItemTerminated_v1 = 2,
    
        [System.Runtime.Serialization.EnumMember(Value = @"NewOrderSubmitted_v1")]
        NewOrderSubmitted_v1 = 3,
    
        [System.Runtime.Serialization.EnumMember(Value = @"NewOrderSubmitted_v2")]
        NewOrderSubmitted_v2 = 4,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ItemWonExpired_v1")]
        ItemWonExpired_v1 = 5,
    
        [System.Runtime.Serialization.EnumMember(Value = @"OrderPaid_v1")]
        OrderPaid_v1 = 6,
    
        [System.Runtime.Serialization.EnumMember(Value = @"OrderReceived_v1")]
        OrderReceived_v1 = 7,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ItemBid_v1")]
        ItemBid_v1 = 8,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ItemBid_v2")]
        ItemBid_v2 = 9,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ItemReexposed_v1")]
        ItemReexposed_v1 = 10,
    
        [System.Runtime.Serialization.EnumMember(Value = @"CancelBid_v1")]
        CancelBid_v1 = 11,
    
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "14.0.3.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum ShippingMethodCodeEnum
    {

        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_BALIKOVNA")]
        AUKRO_BALIKOVNA = 0,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_BALIKOVNA_ADDRESS")]
        AUKRO_BALIKOVNA_ADDRESS = 1,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA")]
        AUKRO_ZASILKOVNA = 2,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_ADDRESS")]
        AUKRO_ZASILKOVNA_ADDRESS = 3,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_ADDRESS_CZ_SK")]
        AUKRO_ZASILKOVNA_ADDRESS_CZ_SK = 4,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_ADDRESS_SK_CZ")]
        AUKRO_ZASILKOVNA_ADDRESS_SK_CZ = 5,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_ADDRESS_SK_SK")]
        AUKRO_ZASILKOVNA_ADDRESS_SK_SK = 6,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_CZ_SK")]
        AUKRO_ZASILKOVNA_CZ_SK = 7,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_SK_CZ")]
        AUKRO_ZASILKOVNA_SK_CZ = 8,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASILKOVNA_SK_SK")]
        AUKRO_ZASILKOVNA_SK_SK = 9,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASLAT_M_CZ_CZ")]
        AUKRO_ZASLAT_M_CZ_CZ = 10,
    
        [System.Runtime.Serialization.EnumMember(Value = @"AUKRO_ZASLAT_S_CZ_CZ")]
        AUKRO_ZASLAT_S_CZ_CZ = 11,
    
        [System.Runtime.Serialization.EnumMember(Value = @"COURIER")]
        COURIER = 12,
    
        [System.Runtime.Serialization.EnumMember(Value = @"COURIER_CASH_ON_DELIVERY")]
        COURIER_CASH_ON_DELIVERY = 13,
    
        [System.Runtime.Serialization.EnumMember(Value = @"COURIER_SK_ALL")]
        COURIER_SK_ALL = 14,
    
        [System.Runtime.Serialization.EnumMember(Value = @"COURIER_SK_SK")]
        COURIER_SK_SK = 15,
    
        [System.Runtime.Serialization.EnumMember(Value = @"EMAIL")]
        EMAIL = 16,
    
        [System.Runtime.Serialization.EnumMember(Value = @"OTHER")]
        OTHER = 17,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PACKAGE_STANDARD")]
        PACKAGE_STANDARD = 18,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PACKAGE_TO_HAND")]
        PACKAGE_TO_HAND = 19,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PACKAGE_TO_POST")]
        PACKAGE_TO_POST = 20,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PACKAGE_VALUABLE")]
        PACKAGE_VALUABLE = 21,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PACKAGE_VALUABLE_SK_ALL")]
        PACKAGE_VALUABLE_SK_ALL = 22,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PACKAGE_VALUABLE_SK_SK")]
        PACKAGE_VALUABLE_SK_SK = 23,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PERSONAL_TAKEOVER")]
        PERSONAL_TAKEOVER = 24,
    
        [System.Runtime.Serialization.EnumMember(Value = @"PERSONAL_TAKEOVER_ADVANCED_PAYMENT")]
        PERSONAL_TAKEOVER_ADVANCED_PAYMENT = 25,
    
        [System.Runtime.Serialization.EnumMember(Value = @"RECOMMENDED_CONSIGNMENT")]
        RECOMMENDED_CONSIGNMENT = 26,
    
        [System.Runtime.Serialization.EnumMember(Value = @"RECOMMENDED_CONSIGNMENT_SK_ALL")]
        RECOMMENDED_CONSIGNMENT_SK_ALL = 27,
    
        [System.Runtime.Serialization.EnumMember(Value = @"RECOMMENDED_CONSIGNMENT_SK_SK")]
        RECOMMENDED_CONSIGNMENT_SK_SK = 28,
    
        [System.Runtime.Serialization.EnumMember(Value = @"SHIPMENT_ABROAD")]
        SHIPMENT_ABROAD = 29,
    
        [System.Runtime.Serialization.EnumMember(Value = @"SHIPPING_WITHIN_CZ")]
        SHIPPING_WITHIN_CZ = 30,
    
        [System.Runtime.Serialization.EnumMember(Value = @"SHIPPING_WITHIN_CZ_WITH_CASH_ON_DELIVERY")]
        SHIPPING_WITHIN_CZ_WITH_CASH_ON_DELIVERY = 31,
    
        [System.Runtime.Serialization.EnumMember(Value = @"WRITING_STANDARD")]
        WRITING_STANDARD = 32,
    
        [System.Runtime.Serialization.EnumMember(Value = @"WRITING_VALUABLE")]
        WRITING_VALUABLE = 33,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA")]
        ZASILKOVNA = 34,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_ADDRESS")]
        ZASILKOVNA_ADDRESS = 35,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_ADDRESS_SK")]
        ZASILKOVNA_ADDRESS_SK = 36,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_CASH_ON_DELIVERY")]
        ZASILKOVNA_CASH_ON_DELIVERY = 37,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_CASH_ON_DELIVERY_ADDRESS")]
        ZASILKOVNA_CASH_ON_DELIVERY_ADDRESS = 38,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_CASH_ON_DELIVERY_ADDRESS_SK")]
        ZASILKOVNA_CASH_ON_DELIVERY_ADDRESS_SK = 39,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_CASH_ON_DELIVERY_SK")]
        ZASILKOVNA_CASH_ON_DELIVERY_SK = 40,
    
        [System.Runtime.Serialization.EnumMember(Value = @"ZASILKOVNA_SK")]
        ZASILKOVNA_SK = 41    
    }
}
