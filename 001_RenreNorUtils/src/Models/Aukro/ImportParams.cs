/*
 * Carries the inputs ImportOffers reads: connection string, eParametry id, API key, delete flag,
 * shipping template, status filter and image root.
 */
namespace RenreNor.Utils.Models.Aukro
{
    public class ImportParams
    {
        public string connectionString { get; set; }
        public int eParamId { get; set; }

        public string token { get; set; }
        public bool deleteData { get; set; }        
        public long? shippingTemplatesId { get; set; }
        public string status { get; set; }
        public string imageStorage { get; set; }
    }
}
