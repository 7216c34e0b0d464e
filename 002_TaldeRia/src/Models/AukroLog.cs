/*
 * Database model for one row of the AukroLog table, written through Dapper.Contrib; it links a log
 * message to an optional ID_Aukro and webhook event details.
 */
using TaldeRia.PribeNex;
using Dapper.Contrib.Extensions;
using System;

namespace TaldeRia.Models
{
    [Table("AukroLog")]
    public class AukroLog
    {
        public int? ID_Aukro { get; set; }
        /// <summary>
        /// Datum defaults to the local time when the object is created, not when the row is
        /// inserted.
        /// </summary>
        public DateTime Datum { get; set; } = DateTime.Now;
        public string Log { get; set; }
        public bool IsError { get; set; }
        public decimal? Castka { get; set; }
        public enAukroLogType? Typ { get; set; }
        public WebhookEventWrapperEventType? WebhookType { get; set; }
        public long WebhookTime { get; set; }
        public string WebhookName { get; set; }
        public long WebhookEventID { get; set; }
        public string BuyerEmail { get; set; }
        public long? OrderItemId { get; set; }
    }
}
