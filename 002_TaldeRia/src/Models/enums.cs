/*
 * Defines two byte-backed enums numbered from 1, for log entries and external shipping types.
 */
using Dapper.Contrib.Extensions;

namespace TaldeRia.Models
{
    public enum enAukroLogType:byte
    {
        alOfferInsert = 1,
        alOfferUpdate = 2,
        alOfferDelete = 3,
        alWebhook = 4
    }

    public enum enExterniDopravaType : byte
    {
        AUKRO_BALIKOVNA = 1,
        AUKRO_ZASILKOVNA = 2,
        AUKRO_ZASLAT_CZ = 3
    }
}
