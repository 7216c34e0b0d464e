using System;
using System.Collections.Generic;

namespace RenreNor.Utils.Models.Aukro
{
    /// <summary>
    /// One page of the shop's offer list (api/aukro/offers/list).
    /// </summary>
    public class OffersResult
    {
        public List<Offer> content { get; set; } = new List<Offer>();
        public OffersPage page { get; set; } = new OffersPage();
    }

    public class OffersPage
    {
        public int totalPages { get; set; }
    }

    public class Offer
    {
        public DateTime createTime { get; set; }
        public long itemId { get; set; }
        public string name { get; set; }
        public decimal? auctionPrice { get; set; }
        public decimal? buyNowPrice { get; set; }
        public int? availableQuantity { get; set; }
        public object attributes { get; set; }
        public OfferStatusType status { get; set; }
        public List<OfferImage> images { get; set; } = new List<OfferImage>();
    }

    public class OfferImage
    {
        public OfferImageSizes sizes { get; set; }
    }

    public class OfferImageSizes
    {
        public string largeSizeUrl { get; set; }
    }

    /// <summary>
    /// Aukro's offer detail (backend-web/api/offers/{id}/offerDetail).
    /// </summary>
    public class OfferDetail
    {
        public DateTime? startingTime { get; set; }
        public DateTime? endingTime { get; set; }
        public List<OfferCategory> category { get; set; } = new List<OfferCategory>();
        public string descriptionInHtml { get; set; } = "";
        public string itemType { get; set; } = "";
        public string itemLocation { get; set; }
        public string postCode { get; set; }
        public bool bestOfferEnabled { get; set; }
        public bool infiniteOrder { get; set; }
        public bool ppPriorityList { get; set; }
    }

    public class OfferCategory
    {
        public long? id { get; set; }
        public string name { get; set; }
    }
}
