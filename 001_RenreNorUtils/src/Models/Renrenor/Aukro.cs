using System;

namespace RenreNor.Utils.Models.Renrenor
{
    /// <summary>
    /// Row of table eParametry (the columns AukroLib.ImportOffers reads).
    /// </summary>
    public class eParametry
    {
        public int ID_eParametry { get; set; }
        public string Api_URL { get; set; }
        public bool AukroDemo { get; set; }
    }

    /// <summary>
    /// Row of table Aukro, as AukroLib.ImportOffers inserts it.
    /// </summary>
    public class Aukro
    {
        public DateTime CreatedDate { get; set; }
        public long EntityId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal? AuctionPrice { get; set; }
        public decimal? BuyNowPrice { get; set; }
        public int? BuyNowQuantity { get; set; }
        public long? CategoryId { get; set; }
        public long? ShippingTemplateId { get; set; }
        public short Duration { get; set; }
        public string Loc_CountryCode { get; set; }
        public string Loc_City { get; set; }
        public string Loc_PostCode { get; set; }
        public int? ReexposeType { get; set; }
        public DateTime? StartingAt { get; set; }
        public string Attributes { get; set; }
        public bool BestOffer { get; set; }
        public int AuctionType { get; set; }
        public string CategoryId_Full { get; set; }
        public bool TopOffer { get; set; }
        public bool BoldTitle { get; set; }
        public bool HighlightOffer { get; set; }
        public bool AutoExtend { get; set; }
        public bool OnlyVerified { get; set; }
        public int ID_Eshop { get; set; }
        public short? StateType { get; set; }
        public bool Storno { get; set; }
        public bool Imported { get; set; }
    }
}
