namespace RenreNor.Utils.Models.Aukro
{
    /// <summary>
    /// Offer states, with implicit values 0 to 4 in declared order.
    /// </summary>
    public enum OfferStatusType
    {
        ACTIVE,
        SCHEDULE,
        ENDED,
        SCHEDULED_PUBLIC,
        SCHEDULED_ACTIVE
    }
}
