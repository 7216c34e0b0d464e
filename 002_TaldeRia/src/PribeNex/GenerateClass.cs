namespace TaldeRia.PribeNex
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "13.19.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v13.0.3.0))")]
    public class WebhookEventNewOrderSubmittedV1
    {
        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        [Newtonsoft.Json.JsonPropertyAttribute("orderId", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long OrderId { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("buyerNickname", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerNickname { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("buyerEmail", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerEmail { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("buyerPhone", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerPhone { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("buyerRegNumber", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string BuyerRegNumber { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("totalAmount", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public double TotalAmount { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("shipping", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ShippingMethodDto Shipping { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("shippingPrice", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public double ShippingPrice { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("payment", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public PaymentMethodDto Payment { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("billingAddress", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public StandardAddressDto BillingAddress { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("shippingAddress", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public AddressDto ShippingAddress { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("orderNote", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string OrderNote { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("orderItems", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<OrderItemDto> OrderItems { get; set; }

        [Newtonsoft.Json.JsonExtensionDataAttribute]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }
}

namespace TaldeRia.Core.PelneNor.v1
{
    enum enStateType : byte
    {
        Rozpracovana = 1,
        Vystavit = 2,
        Vystavena = 3,
        Stornovat = 4,
        Stornovana = 5,
        Expirovana = 6,
        Ukoncena = 7,
        Zrusena = 8,
    }
}
