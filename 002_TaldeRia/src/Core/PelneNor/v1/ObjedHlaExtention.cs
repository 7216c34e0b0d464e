/*
 * Maps a new-order webhook onto an order record. SetDeliveryPayment turns the webhook's payment
 * and shipping codes into a payment type id, a carrier-code list and an optional service code.
 * Unless the shipping code names an external carrier, it uses Dapper to look up the highest-ID
 * active delivery/payment pair that matches. It then copies the shipping address or pickup point
 * into the order and its note. Two DataContract classes describe the incoming envelope, a root
 * event id plus a list of wrappers, each with type, timestamp and untyped detail, and both can
 * render themselves as text or indented JSON.
 */
using TaldeRia.PribeNex;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Holds the one extension method that fills delivery, payment and address fields on a
    /// Models.ObjedHla from a webhook.
    /// </summary>
    public static class ObjedHlaextention
    {
        /// <summary>
        /// Returns true when a matching delivery/payment pair was stored or no lookup was needed,
        /// and false when the lookup found no row or anything threw. The address and note steps
        /// still run when nothing was found, so the order is partly filled even on false. An empty
        /// activeZpD means no restriction on delivery ids.
        /// </summary>
        public static bool SetDeliveryPayment(this Models.ObjedHla objed, WebhookEventNewOrderSubmittedV2 webhook, List<int> activeZpD)
        {
            try
            {
                // Comma-separated carrier codes that go into the SQL "d.Kod in (...)". Shipping
                // codes the switch does not list keep "0".
                string actDoravaku = "0";
                // Compared with zdp.Id_ZpPlatby in the query. It stays 1 for any payment code
                // other than the three handled below.
                int vyhledejPlatbu = 1;
                string kodSluzby = "";
                // Fixed value, so the country-group filter always uses the active state with code
                // CZ, even for Slovak addresses.
                string statCod = "CZ";
                bool existujeZaslat = false;
                // Becomes false only if the database lookup runs and returns no row.
                bool resultNalezen = true;

                // Trim and ToUpper let differences in case or whitespace in Payment.Code still
                // match. A null code throws, which the catch turns into false.
                if (webhook.Payment.Code.Trim().ToUpper() == "PAY_VIA_AUKRO" || webhook.Payment.Code.Trim().ToUpper() == "WIRE_TRANSFER")
                {
                    vyhledejPlatbu = 5; //hledám jen bankovní převod
                }
                else if (webhook.Payment.Code.Trim().ToUpper() == "COLLECT_ON_DELIVERY")
                {
                    vyhledejPlatbu = 4;
                    // Cash on delivery with personal takeover searches payment type 2 instead of
                    // 4.
                    if (webhook.Shipping.Code.Equals(ShippingMethodCodeEnum.PERSONAL_TAKEOVER))
                        vyhledejPlatbu = 2;
                }


                // Picks either an external carrier, which sets existujeZaslat and skips the
                // lookup, or a carrier list plus an optional service code for the query.
                switch (webhook.Shipping.Code)
                {
                    case ShippingMethodCodeEnum.AUKRO_BALIKOVNA:
                    case ShippingMethodCodeEnum.AUKRO_BALIKOVNA_ADDRESS:
                        // External carriers are recorded only as DopravceExterni, and
                        // ID_ZpDorucNew and ID_ZpDorucNewPlatby are left as they were.
                        existujeZaslat = true;
                        objed.DopravceExterni = Models.enExterniDopravaType.AUKRO_BALIKOVNA;
                        break;
                    case ShippingMethodCodeEnum.PACKAGE_STANDARD:
                    case ShippingMethodCodeEnum.PACKAGE_TO_POST:
                        // je to česká pošta - balikovna 
                        actDoravaku = "3";
                        kodSluzby = "CP_BNP";
                        break;
                    case ShippingMethodCodeEnum.PACKAGE_TO_HAND:
                        // je to česká pošta - balikovna 
                        actDoravaku = "3";
                        kodSluzby = "CP_BDR";
                        break;
                    case ShippingMethodCodeEnum.PACKAGE_VALUABLE:
                        // je to česká pošta - balikovna
                        actDoravaku = "3";
                        kodSluzby = "CP_CB";
                        break;
                    case ShippingMethodCodeEnum.SHIPPING_WITHIN_CZ:
                        // je to česká pošta - ems
                        actDoravaku = "3"; //Česká pošta EMS
                        kodSluzby = "CP_EMS";
                        break;
                    case ShippingMethodCodeEnum.WRITING_STANDARD:
                        // je to česká pošta - Obyčejná psaná 
                        actDoravaku = "3";
                        kodSluzby = "CP_OP";
                        break;
                    case ShippingMethodCodeEnum.WRITING_VALUABLE:
                        // je to česká pošta - Cenné psaná 
                        actDoravaku = "3";
                        kodSluzby = "CP_CP";
                        break;
                    case ShippingMethodCodeEnum.RECOMMENDED_CONSIGNMENT:
                        // je to česká pošta - Doporučená 
                        actDoravaku = "3";
                        kodSluzby = "CP_DP2";
                        break;
                    case ShippingMethodCodeEnum.EMAIL:
                    case ShippingMethodCodeEnum.SHIPMENT_ABROAD:
                    case ShippingMethodCodeEnum.SHIPPING_WITHIN_CZ_WITH_CASH_ON_DELIVERY:
                        actDoravaku = "0";
                        break;
                    case ShippingMethodCodeEnum.COURIER:
                    case ShippingMethodCodeEnum.COURIER_CASH_ON_DELIVERY:
                    case ShippingMethodCodeEnum.COURIER_SK_ALL:
                    case ShippingMethodCodeEnum.COURIER_SK_SK:
                        // Any of these carrier codes can match, so the query takes the highest-ID
                        // method among all of them.
                        actDoravaku = "2,4,5,6,7";
                        break;
                    case ShippingMethodCodeEnum.PERSONAL_TAKEOVER:
                    case ShippingMethodCodeEnum.PERSONAL_TAKEOVER_ADVANCED_PAYMENT:
                        actDoravaku = "1";
                        break;
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS_CZ_SK:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS_SK_CZ:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_ADDRESS_SK_SK:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_CZ_SK:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_SK_CZ:
                    case ShippingMethodCodeEnum.AUKRO_ZASILKOVNA_SK_SK:
                        existujeZaslat = true;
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
                        actDoravaku = "8";
                        kodSluzby = "ZAS_ADCR";
                        // Home delivery uses ZAS_ADCR by default, and a pickup-point address
                        // switches it to ZAS_VM.
                        if (webhook.ShippingAddress.Type.Equals(AddressV2Type.PICKUP_POINT))
                            kodSluzby = "ZAS_VM";
                        break;

                    case ShippingMethodCodeEnum.AUKRO_ZASLAT_M_CZ_CZ:
                    case ShippingMethodCodeEnum.AUKRO_ZASLAT_S_CZ_CZ:
                        existujeZaslat = true;
                        objed.DopravceExterni = Models.enExterniDopravaType.AUKRO_ZASLAT_CZ;
                        break;
                }

                if (!existujeZaslat)
                {
                    string filterZD = "";
                    if (activeZpD.Count > 0)
                    {
                        // For example, activeZpD [3, 7] yields " and (zd.ID_ZpDorucNew IN (3,7))",
                        // and an empty list adds no clause.
                        filterZD = " and (zd.ID_ZpDorucNew IN (" + string.Join(",", activeZpD) + "))";
                    }

                    string filterKodSluzby = "";
                    if (kodSluzby.Length > 0)
                    {
                        // Added only when a service code is set. Because ISNULL maps a missing
                        // service to '', rows without a service are then excluded.
                        filterKodSluzby = " AND (ISNULL(ds.Kod_sluzby, '') = '" + kodSluzby + "')";
                    }

                    // Placeholders: {0} carrier codes, {1} service filter, {2} state code, {3}
                    // payment type, {4} allowed delivery ids. For example, PACKAGE_TO_HAND paid by
                    // WIRE_TRANSFER gives d.Kod in (3), Kod_sluzby = 'CP_BDR' and Id_ZpPlatby = 5.
                    // TOP 1 with descending order keeps the highest matching ID_ZpDorucNew.
                    string sql = string.Format(@"SELECT TOP 1 zd.ID_ZpDorucNew, zdp.ID_ZpDorucNewPlatby FROM dbo.ZpDorucNew AS zd 
	                    INNER JOIN dbo.Dopravci AS d ON zd.ID_Dopravci = d.ID_Dopravci INNER JOIN dbo.ZpDorucNewPlatby AS zdp ON zd.ID_ZpDorucNew = zdp.ID_ZpDorucNew
	                    LEFT OUTER JOIN dbo.DopravciSluzby AS ds ON zd.ID_DopravciSluzby = ds.ID_DopravciSluzby 
                        WHERE (zd.Aktivni = 1) AND (d.Kod in ({0})) {1} AND (zd.ID_StatSkup IN (SELECT ID_StatSkup FROM dbo.StatSkupMustek WHERE (Aktivni = 1) AND 
		                (ID_Stat = (SELECT TOP (1) ID_Stat FROM dbo.Stat WHERE (Kod = '{2}') AND (Aktivni = 1))))) AND 
	                    (zdp.Aktivni = 1) and (zdp.Id_ZpPlatby = {3}) {4} order by zd.ID_ZpDorucNew desc", actDoravaku, filterKodSluzby, statCod, vyhledejPlatbu, filterZD);

                    // Dapper maps the two selected columns onto the tuple by position, and both
                    // may be null.
                    var qry = App.AppConn.Query<(int? ID_ZpDorucNew, int? ID_ZpDorucNewPlatby)>(sql);
                    if (qry.Count().Equals(0))
                    {
                        resultNalezen = false;
                    }
                    else
                    {
                        // Only the first row is used, which is the highest delivery id because of
                        // the ORDER BY.
                        objed.ID_ZpDorucNew = qry.First().ID_ZpDorucNew;
                        objed.ID_ZpDorucNewPlatby = qry.First().ID_ZpDorucNewPlatby;
                    }
                }


                // Runs whatever the lookup found. Address types other than the two cases leave the
                // address fields and the note untouched.
                switch (webhook.ShippingAddress.Type)
                {
                    case AddressV2Type.STANDARD:
                        // Serializing and deserializing again turns the loosely typed Detail into
                        // a StandardAddressV2.
                        StandardAddressV2 standardAddress = JsonConvert.DeserializeObject<StandardAddressV2>(JsonConvert.SerializeObject(webhook.ShippingAddress.Detail));

                        // The state defaults to 1 and becomes 2 only when Country equals
                        // "slovensko" in any letter case. A null Country keeps 1.
                        objed.ID_StatDod = 1;
                        objed.Dod_firma = standardAddress.Company;
                        // Last name comes first, and Trim drops the space when one part is empty,
                        // for example "Novak" plus "" gives "Novak".
                        objed.Dod_nazev = (standardAddress.LastName + " " + standardAddress.FirstName).Trim();
                        objed.Dod_misto = standardAddress.City;
                        objed.Dod_ulice = standardAddress.Street;
                        objed.Dod_PSC = standardAddress.ZipCode;

                        if (standardAddress.Country?.ToLower().Equals("slovensko") ?? false)
                            objed.ID_StatDod = 2;

                        // Appends to any existing note instead of replacing it, one line each for
                        // shipping and payment.
                        objed.Poznamka += string.Format("Doprava: {0}, {1}\n", webhook.Shipping.Name, webhook.ShippingAddress.Type);
                        objed.Poznamka += "Úhrada: " + webhook.Payment.Name + "\n";

                        break;
                    case AddressV2Type.PICKUP_POINT:
                        // Pickup-point data is read from Detail.AdditionalProperties, not from
                        // Detail itself.
                        PickupPointAddressDto pickupPointAddress = JsonConvert.DeserializeObject<PickupPointAddressDto>(JsonConvert.SerializeObject(webhook.ShippingAddress.Detail.AdditionalProperties));

                        objed.Poznamka += string.Format("Doprava: {0} (ID: {1}, {2}, {3})\n", webhook.Shipping.Name, pickupPointAddress.Id, pickupPointAddress.Name, pickupPointAddress.Address);
                        objed.Poznamka += "Úhrada: " + webhook.Payment.Name + "\n";

                        objed.DopravcePobockaName = pickupPointAddress.Name + ", " + pickupPointAddress.Address;
                        objed.DopravcePobockaID = pickupPointAddress.Id.ToString();
                        // Only AUKRO_BALIKOVNA gets the "B" suffix, for example pickup id 12345
                        // becomes "12345B". The _ADDRESS variant does not.
                        if (webhook.Shipping.Code.Equals(ShippingMethodCodeEnum.AUKRO_BALIKOVNA))
                            objed.DopravcePobockaID += "B";

                        break;
                }

                return resultNalezen;
            }
            catch (Exception ex)
            {
                // Logs the order's ExtID with the full exception message, and the method reports
                // false so the caller sees no result.
                App.Log.AddLog($"SetDeliveryPayment (ExtID: {objed.ExtID}): " + ex.GetFullMessage(), true);
                return false;
            }
        }
    }

    /// <summary>
    /// Root envelope of a webhook call. DataMember and JsonProperty map the same lowercase names,
    /// so DataContract and Newtonsoft serializers read it alike. EmitDefaultValue=false leaves null
    /// members out of DataContract output.
    /// </summary>
    [DataContract]
    public class WebhookEventRootImport 
    { 
        /// <summary>
        /// Gets or Sets EventId
        /// </summary>
        [DataMember(Name="eventId", EmitDefaultValue=false)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "eventId")]
        public Guid? EventId { get; set; }

        /// <summary>
        /// Gets or Sets Events
        /// </summary>
        [DataMember(Name="events", EmitDefaultValue=false)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "events")]
        public List<WebhookEventWrapperImport> Events { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
          // Builds a readable multi-line dump. Events is appended through the list's own ToString,
          // so ToJson is the way to see its items.
          var sb = new StringBuilder();
          sb.Append("class WebhookEventRoot {\n");
          sb.Append("  EventId: ").Append(EventId).Append("\n");
          sb.Append("  Events: ").Append(Events).Append("\n");
          sb.Append("}\n");
          return sb.ToString();
        }

        /// <summary>
        /// Returns the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public string ToJson()
        {
            // Uses the JsonProperty names, so the output matches the incoming field names,
            // indented for logging.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    /// <summary>
    /// Webhook event wrapper.
    /// </summary>
    [DataContract]
    public class WebhookEventWrapperImport 
    { 
        /// <summary>
        /// Gets or Sets EventType
        /// </summary>
        [DataMember(Name="eventType", EmitDefaultValue=false)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "eventType")]
        public string EventType { get; set; }

        /// <summary>
        /// Gets or Sets EventTimestamp
        /// </summary>
        [DataMember(Name="eventTimestamp", EmitDefaultValue=false)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "eventTimestamp")]
        public DateTimeOffset EventTimestamp { get; set; }

        /// <summary>
        /// Gets or Sets EventDetail
        /// </summary>
        [DataMember(Name="eventDetail", EmitDefaultValue=false)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "eventDetail")]
        public object EventDetail { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
          // EventDetail is an untyped object, so its text here is whatever its runtime type's
          // ToString returns. After Newtonsoft deserialization that is usually a JObject printed
          // as JSON.
          var sb = new StringBuilder();
          sb.Append("class WebhookEventWrapper {\n");
          sb.Append("  EventType: ").Append(EventType).Append("\n");
          sb.Append("  EventTimestamp: ").Append(EventTimestamp).Append("\n");
          sb.Append("  EventDetail: ").Append(EventDetail).Append("\n");
          sb.Append("}\n");
          return sb.ToString();
        }

        /// <summary>
        /// Returns the JSON string presentation of the object
        /// </summary>
        /// <returns>JSON string presentation of the object</returns>
        public string ToJson()
        {
            // Same indented Newtonsoft output as the root class, with EventDetail written in
            // whatever shape it was read.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
