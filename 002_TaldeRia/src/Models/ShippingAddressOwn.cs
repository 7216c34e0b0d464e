/*
 * Extends StandardAddressV2 with an Id, a Name and an Address string.
 */
using TaldeRia.PribeNex;

namespace TaldeRia.Models
{
    public class ShippingAddressOwn : StandardAddressV2
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
