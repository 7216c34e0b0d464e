using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TaldeRia.PribeNex
{
    /// <summary>
    /// Request of POST api/v1/aukro/offers (the cloud shop lists the offer on Aukro).
    /// </summary>
    public class CreateOffer
    {
        [JsonProperty("renrenorId")]
        public int RenrenorId { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }
        [JsonProperty("categoryId")]
        public long CategoryId { get; set; }
        [JsonProperty("shippingTemplateId")]
        public long ShippingTemplateId { get; set; }
        [JsonProperty("duration")]
        public int Duration { get; set; }
        [JsonProperty("startingAt", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? StartingAt { get; set; }
        [JsonProperty("buyNowQuantity")]
        public int BuyNowQuantity { get; set; }
        [JsonProperty("auctionPrice", NullValueHandling = NullValueHandling.Ignore)]
        public double? AuctionPrice { get; set; }
        [JsonProperty("buyNowPrice", NullValueHandling = NullValueHandling.Ignore)]
        public double? BuyNowPrice { get; set; }
        [JsonProperty("bestOffer")]
        public bool BestOffer { get; set; }
        [JsonProperty("highlight")]
        public bool Highlight { get; set; }
        [JsonProperty("priorityListing")]
        public bool PriorityListing { get; set; }
        [JsonProperty("onlyVerifiedBuyersEnabledOverride")]
        public bool OnlyVerifiedBuyersEnabledOverride { get; set; }
        [JsonProperty("boldTitle")]
        public bool BoldTitle { get; set; }
        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
        public PublicApiItemLocationDto Location { get; set; }
        [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<PublicApiItemAttributeDto> Attributes { get; set; }
        /// <summary>0, or 2 when the offer has AutoExtend set.</summary>
        [JsonProperty("reexposeType")]
        public int ReexposeType { get; set; }
        [JsonProperty("imagesNew", NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<RenrenorImage> ImagesNew { get; set; } = new List<RenrenorImage>();
    }

    public class PublicApiItemLocationDto
    {
        [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
        public string City { get; set; }
        [JsonProperty("countryCode", NullValueHandling = NullValueHandling.Ignore)]
        public string CountryCode { get; set; }
        [JsonProperty("postCode", NullValueHandling = NullValueHandling.Ignore)]
        public string PostCode { get; set; }
    }

    /// <summary>
    /// One offer attribute, taken as stored in the Aukro.Attributes column (a JSON array) and sent on
    /// unchanged: the program reads none of its members.
    /// </summary>
    public class PublicApiItemAttributeDto
    {
        private IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }

    /// <summary>
    /// One offer image; FileStream goes on the wire as Base64.
    /// </summary>
    public class RenrenorImage
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("fileName", NullValueHandling = NullValueHandling.Ignore)]
        public string FileName { get; set; }
        [JsonProperty("fileStream", NullValueHandling = NullValueHandling.Ignore)]
        public byte[] FileStream { get; set; }
    }

    /// <summary>
    /// Response of POST api/v1/aukro/offers.
    /// </summary>
    public class CreateOfferResult
    {
        [JsonProperty("aukroOfferId")]
        public long AukroOfferId { get; set; }
    }

    /// <summary>
    /// Request of PATCH api/v1/aukro/offers/{id}; a price left null is not sent.
    /// </summary>
    public class UpdateOffer
    {
        [JsonProperty("buyNowQuantity")]
        public int BuyNowQuantity { get; set; }
        [JsonProperty("auctionPrice", NullValueHandling = NullValueHandling.Ignore)]
        public double? AuctionPrice { get; set; }
        [JsonProperty("buyNowPrice", NullValueHandling = NullValueHandling.Ignore)]
        public double? BuyNowPrice { get; set; }
    }

    /// <summary>
    /// One pending webhook event of GET api/v1/aukro/webhooks; EventDetail is the whole Aukro event
    /// (eventType, eventTimestamp, eventDetail) as JSON text.
    /// </summary>
    public class AukroWebhookEvents
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("eventDetail", NullValueHandling = NullValueHandling.Ignore)]
        public string EventDetail { get; set; }
    }

    /// <summary>
    /// Body of an error answer of the API.
    /// </summary>
    public class ApiErrorResult
    {
        [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<string> Errors { get; set; }
    }
}
