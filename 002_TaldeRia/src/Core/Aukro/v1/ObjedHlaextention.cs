/*
 * Maps a new-order webhook onto an order record. The payment code picks a payment id. The shipping
 * method code picks either an external carrier marker or a carrier code list with an optional
 * service code. For methods that are not external, a single SQL query through Dapper on the shared
 * application connection looks up matching delivery and delivery-payment ids. Shipping address or
 * pickup point details are then copied into the order, and shipping and payment lines are appended
 * to its note. Any exception is logged with the order's ExtID and returns false, so the order may
 * be left partly updated.
 */
using TaldeRia.PribeNex;

using Dapper;

using System;
using System.Collections.Generic;
using System.Linq;

using ElreTec.Core.Extensions;


namespace TaldeRia.Core.Aukro.v1
{
    public static class ObjedHlaextention
    {
        /// <summary>
        /// When activeZpD is non-empty, the lookup is limited to those delivery ids; an empty list
        /// adds no such filter. Returns true only when the lookup found a row or was skipped for an
        /// external method.
        /// </summary>
        public static bool SetDeliveryPayment(this Models.ObjedHla objed, WebhookEventNewOrderSubmittedV2 webhook, List<int> activeZpD)
        {
            try
            {
                // These defaults stay for any code not matched below: carrier list "0", payment id
                // 1 and no service code. lc_statKod is never reassigned, so the query's country
                // filter always uses "CZ".
                string ln_Dopravce = "0";
                int ln_Platba = 1;
                string lc_KodSluzby = "";
                string lc_statKod = "CZ";
                bool lb_Export = false;
                bool ret = true;

                // The payment code is trimmed and upper-cased before matching, and unknown codes
                // keep payment id 1. Cash on delivery gets 4, but 2 when shipping is personal
                // takeover.
                switch (webhook.Payment.Code.Trim().ToUpper())
                {
                    case "PAY_VIA_AUKRO":
                    case "WIRE_TRANSFER":
                        ln_Platba = 5;
                        break;
                    case "COLLECT_ON_DELIVERY":
                        ln_Platba = 4;
                        switch (webhook.Shipping.Code)
                        {
                            case ShippingMethodCodeEnum.PERSONAL_TAKEOVER:
                                ln_Platba = 2;
                                break;
                        }
                        break;
                }

                // External methods set lb_Export and DopravceExterni, and no database lookup
                // follows. Every other listed method sets the carrier list and, for some, a
                // service code used as SQL filters. Unlisted methods keep the defaults.
                switch (webhook.Shipping.Code)
                {
                    case ShippingMethodCodeEnum.AUKRO_BALIKOVNA:
                    case ShippingMethodCodeEnum.AUKRO_BALIKOVNA_ADDRESS:

                        lb_Export = true;
                        objed.DopravceExterni = Models.enExterniDopravaType.AUKRO_BALIKOVNA;

                        break;
                    
                    case ShippingMethodCodeEnum.PACKAGE_STANDARD:
                    case ShippingMethodCodeEnum.PACKAGE_TO_POST:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_BNP";

                        break;
                    case ShippingMethodCodeEnum.PACKAGE_TO_HAND:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_BDR";

                        break;
                    case ShippingMethodCodeEnum.PACKAGE_VALUABLE:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_CB";

                        break;
                    case ShippingMethodCodeEnum.SHIPPING_WITHIN_CZ:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_EMS";

                        break;
                    case ShippingMethodCodeEnum.WRITING_STANDARD:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_OP";

                        break;
                    case ShippingMethodCodeEnum.WRITING_VALUABLE:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_CP";

                        break;
                    case ShippingMethodCodeEnum.RECOMMENDED_CONSIGNMENT:

                        ln_Dopravce = "3";
                        lc_KodSluzby = "CP_DP2";

                        break;
                    case ShippingMethodCodeEnum.EMAIL:
                    case ShippingMethodCodeEnum.SHIPMENT_ABROAD:
                    case ShippingMethodCodeEnum.SHIPPING_WITHIN_CZ_WITH_CASH_ON_DELIVERY:

                        ln_Dopravce = "0";

                        break;
                    case ShippingMethodCodeEnum.COURIER:
                    case ShippingMethodCodeEnum.COURIER_CASH_ON_DELIVERY:
                    case ShippingMethodCodeEnum.COURIER_SK_ALL:
                    case ShippingMethodCodeEnum.COURIER_SK_SK:

                        // This string goes verbatim into the IN (...) list, so a delivery of any
                        // of these carriers can match.
                        ln_Dopravce = "2,4,5,6,7";

                        break;
                    case ShippingMethodCodeEnum.PERSONAL_TAKEOVER:
                    case ShippingMethodCodeEnum.PERSONAL_TAKEOVER_ADVANCED_PAYMENT:

                        ln_Dopravce = "1";

                        break;
                    
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS_CZ_SK:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS_SK_CZ:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS_SK_SK:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_CZ_SK:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_SK_CZ:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_SK_SK:

                        lb_Export = true;
                        objed.DopravceExterni = Models.enExterniDopravaType.AUKRO_ZASILKOVNA;

                        break;
                    case ShippingMethodCodeEnum.ZASILKOVNA:
                    case ShippingMethodCodeEnum.ZASILKOVNA_ADDRESS:
                    case ShippingMethodCodeEnum.ZASILKOVNA_ADDRESS_SK:
                    case ShippingMethodCodeEnum.ZASILKOVNA_CASH_ON_DELIVERY:
                    case ShippingMethodCodeEnum.ZASILKOVNA_CASH_ON_DELIVERY_ADDRESS:
                    case ShippingMethodCodeEnum.ZASILKOVNA_CASH_ON_DELIVERY_ADDRESS_SK:
                    case ShippingMethodCodeEnum.ZASILKOVNA_CASH_ON_DELIVERY_SK:
                    case ShippingMethodCodeEnum.ZASILKOVNA_SK:

                        ln_Dopravce = "8";
                        lc_KodSluzby = "ZAS_ADCR";

                        // Pickup point addresses swap the service code from ZAS_ADCR to ZAS_VM.
                        if (webhook.ShippingAddress.Type == AddressV2Type.PICKUP_POINT)
                        {
                            lc_KodSluzby = "ZAS_VM";
                        }

                        break;

                    case ShippingMethodCodeEnum.AUKRO_ZASLAT_M_CZ_CZ:
                    case ShippingMethodCodeEnum.AUKRO_ZASLAT_S_CZ_CZ:

                        lb_Export = true;
                        objed.DopravceExterni = Models.enExterniDopravaType.AUKRO_ZASLAT_CZ;

                        break;
                }

                if (!lb_Export)
                {
                    string fs_Predpoklad = "";
                    if (activeZpD.Count > 0)
                    {
                        // For example, activeZpD [3, 7] gives " and (zd.ID_ZpDorucNew IN (3,7))".
                        fs_Predpoklad = " and (zd.ID_ZpDorucNew IN (" + string.Join(",", activeZpD) + "))";
                    }

                    string fs_Kod = "";
                    if (lc_KodSluzby.Length > 0)
                    {
                        // With a service code set, rows whose left-joined service is missing read
                        // as '' and so fail this filter. With no service code, the filter is left
                        // out entirely.
                        fs_Kod = " AND (ISNULL(ds.Kod_sluzby, '') = '" + lc_KodSluzby + "')";
                    }
                                        
                    // Placeholders are {0} carrier codes, {1} service filter, {2} country code,
                    // {3} payment id and {4} active-id filter. The delivery method and its payment
                    // row must both be active. The delivery's state group must also be linked by
                    // an active mapping to the active state with that code. TOP 1 with descending
                    // order picks the highest matching delivery id.
                    string fs_Sql = string.Format(@"SELECT TOP 1 zd.ID_ZpDorucNew, zdp.ID_ZpDorucNewPlatby FROM dbo.ZpDorucNew AS zd 
	                    INNER JOIN dbo.Dopravci AS d ON zd.ID_Dopravci = d.ID_Dopravci INNER JOIN dbo.ZpDorucNewPlatby AS zdp ON zd.ID_ZpDorucNew = zdp.ID_ZpDorucNew
	                    LEFT OUTER JOIN dbo.DopravciSluzby AS ds ON zd.ID_DopravciSluzby = ds.ID_DopravciSluzby 
                        WHERE (zd.Aktivni = 1) AND (d.Kod in ({0})) {1} AND (zd.ID_StatSkup IN (SELECT ID_StatSkup FROM dbo.StatSkupMustek WHERE (Aktivni = 1) AND 
		                (ID_Stat = (SELECT TOP (1) ID_Stat FROM dbo.Stat WHERE (Kod = '{2}') AND (Aktivni = 1))))) AND 
	                    (zdp.Aktivni = 1) and (zdp.Id_ZpPlatby = {3}) {4} order by zd.ID_ZpDorucNew desc", ln_Dopravce, fs_Kod, lc_statKod, ln_Platba, fs_Predpoklad);

                    // Dapper fills the nullable tuple from the two selected columns, so either id
                    // may come back null.
                    var ls_Result = App.AppConn.Query<(int? ID_ZpDorucNew, int? ID_ZpDorucNewPlatby)>(fs_Sql);

                    // No match leaves the order's delivery ids unchanged and makes the method
                    // return false. The address handling below still runs.
                    if (ls_Result.Count() == 0)
                    {
                        ret = false;                        
                    }
                    else
                    {
                        objed.ID_ZpDorucNew = ls_Result.First().ID_ZpDorucNew;
                        objed.ID_ZpDorucNewPlatby = ls_Result.First().ID_ZpDorucNewPlatby;
                    }                    
                }

                // Only STANDARD and PICKUP_POINT change the order; other address types leave
                // address fields and note untouched.
                switch (webhook.ShippingAddress.Type)
                {
                    case AddressV2Type.STANDARD:
                        // The state id starts at 1 and becomes 2 only when the country text equals
                        // "slovensko" ignoring case. A null country keeps 1.
                        objed.ID_StatDod = 1;
                        objed.Dod_firma = webhook.ShippingAddress.Detail.Company;
                        // The name is built as "LastName FirstName" and trimmed. For example, an
                        // empty last name with "Jan" gives "Jan" rather than " Jan".
                        objed.Dod_nazev = (webhook.ShippingAddress.Detail.LastName + " " + webhook.ShippingAddress.Detail.FirstName).Trim();
                        objed.Dod_misto = webhook.ShippingAddress.Detail.City;
                        objed.Dod_ulice = webhook.ShippingAddress.Detail.Street;
                        objed.Dod_PSC = webhook.ShippingAddress.Detail.ZipCode;
                        if (webhook.ShippingAddress.Detail.Country?.ToLower().Equals("slovensko") ?? false)
                        {
                            objed.ID_StatDod = 2;
                        }
                        // Note text is appended with +=, so any existing note is kept and each
                        // line ends with "\n".
                        objed.Poznamka += String.Format("Doprava: {0}, {1}\n", webhook.Shipping.Name, webhook.ShippingAddress.Type);
                        objed.Poznamka += "Úhrada: " + webhook.Payment.Name + "\n";
                        break;
                    case AddressV2Type.PICKUP_POINT:
                        objed.Poznamka += String.Format("Doprava: {0} (ID: {1}, {2}, {3})\n", webhook.Shipping.Name, webhook.ShippingAddress.Detail.Id, webhook.ShippingAddress.Detail.Name, webhook.ShippingAddress.Detail.Address);
                        objed.Poznamka += "Úhrada: " + webhook.Payment.Name + "\n";
                        // Pickup points fill only the branch fields and note, not the delivery
                        // address fields.
                        objed.DopravcePobockaName = webhook.ShippingAddress.Detail.Name + ", " + webhook.ShippingAddress.Detail.Address;
                        objed.DopravcePobockaID = webhook.ShippingAddress.Detail.Id.ToString();

                        // Only AUKRO_BALIKOVNA appends "B" to the branch id; for example, Id 12345
                        // becomes "12345B".
                        switch (webhook.Shipping.Code)
                        {
                            case ShippingMethodCodeEnum.AUKRO_BALIKOVNA:
                                objed.DopravcePobockaID += "B";
                                break;                                
                        }
                        break;
                }

                return ret;
            }
            catch (Exception e)
            {
                // GetFullMessage is passed into the log entry, and returning false here makes any
                // failure look the same to the caller as a failed lookup.
                App.Log.AddLog("SetDeliveryPayment (ExtID: " + objed.ExtID + "): " + e.GetFullMessage(), true);
                return false;
            }
        }
    }
}
