/*
 * Keeps marketplace offers and the local Aukro table in step in both directions, through a
 * generated API client that sends an API-key header. On export, each row picked by the
 * change-detection query built in the constructor becomes a create, update or delete call
 * according to its StateType. After a successful call, the offer's checksum is merged into
 * eMustek, so the row stops matching that query until one of its tracked columns changes again. On
 * import, pending webhook events are fetched, mapped to an enum through their EnumMember values
 * and passed to one handler each. A handler returning true lets the event be acknowledged
 * upstream; returning false leaves it unacknowledged.
 */
using TaldeRia.PribeNex;
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using ElreTec.Core.Classes;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.Aukro.v1
{
    /// <summary>
    /// Export and import for one eshop's offers; the captions, checksum type and query that the
    /// constructor puts into _param are read by ExportOwn and by every handler.
    /// </summary>
    internal class auOffers : _RenrenorBase
    {
        /// <summary>
        /// Finds the enum member whose EnumMember attribute value equals the input, ignoring case.
        /// Blank input, an unmatched string or a member without the attribute all lead to null,
        /// which ImportOwn logs as an unknown webhook.
        /// </summary>
        public static WebhookEventWrapperEventType? ConvertToEnum(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            foreach (WebhookEventWrapperEventType ws in Enum.GetValues(typeof(WebhookEventWrapperEventType)))
            {
                var attr = GetEnumMemberAttribute(ws);
                if (attr != null && attr.Value.Equals(input, StringComparison.OrdinalIgnoreCase))
                    return ws;
            }
            return null;
        }
        /// <summary>
        /// Reads the EnumMember attribute from the field named by the value's ToString. The values
        /// passed in come from Enum.GetValues, so such a field exists; a field without the
        /// attribute gives null.
        /// </summary>
        private static System.Runtime.Serialization.EnumMemberAttribute GetEnumMemberAttribute(WebhookEventWrapperEventType value)
        {
            var attr = typeof(WebhookEventWrapperEventType)
                            .GetMember(value.ToString())[0]
                            .GetCustomAttributes(typeof(System.Runtime.Serialization.EnumMemberAttribute), false);

            return attr.Length == 0 ? null : (System.Runtime.Serialization.EnumMemberAttribute)attr[0];
        }

        public auOffers(Eshop pEshop) : base(pEshop)
        {
            // Both captions carry the eshop ID and prefix every log line that export and import
            // write.
            _param.CaptionExp = "Aukro - export (eshop č. " + _eshop.ID + "): ";
            _param.CaptionImp = "Aukro - import (eshop č. " + _eshop.ID + "): ";
            // The checksum type is cast to byte into the query below and into every MERGE in
            // ExportOwn, so all eMustek records for these offers share this Typ.
            _param.BinCheckTyp = enBinCheckTyp.AukroOffers;
            // A FULL OUTER JOIN pairs vAukro offers in StateType 2, 3 or 4 with Storno null or 0
            // against this eshop's eMustek records of the same Typ, keyed by ID_Aukro = Doklad. A
            // pair is kept when the offer has no record yet, or when its BINARY_CHECKSUM over ID,
            // both prices, BuyNowQuantity, StateType and Mnoz_dostupne differs from the stored
            // value (a missing value counts as 0). The outer Vymaz = 0 keeps only pairs that have
            // an offer. For example, a BuyNowPrice change alters the checksum and brings the offer
            // back here.
            _param.SQLExp = $@"Select * from (Select ISNULL(au.ID_Aukro, dm.Doklad) AS ID_Aukro, au.Attributes, au.AuctionPrice, au.AuctionType, au.AutoExtend, au.BestOffer, au.BinCheck, au.BoldTitle, au.BuyNowPrice, au.BuyNowQuantity, au.CategoryId,
	                au.CreatedDate, au.Description, au.Duration, au.EntityID, au.HighlightOffer, au.ID_Zbozi, au.Loc_City, au.Loc_CountryCode, au.Loc_PostCode, au.Name, au.OnlyVerified, au.ReexposeType, au.ShippingTemplateId, au.Mnoz_dostupne,
	                au.StartingAt, au.StateType, au.TopOffer, CAST(CASE WHEN au.ID_Aukro IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                From (SELECT ID_Aukro, ID_Zbozi, CreatedDate, EntityID, [Name], [Description], AuctionPrice, BuyNowPrice, BuyNowQuantity, CategoryId, ShippingTemplateId, Duration, Loc_CountryCode, Loc_City, Loc_PostCode, ReexposeType, StartingAt, 
		                Attributes, BestOffer, AuctionType, CategoryId_Full, TopOffer, BoldTitle, HighlightOffer, AutoExtend, OnlyVerified, StateType, Mnoz_dostupne,
		                BINARY_CHECKSUM(ID_Aukro, AuctionPrice, BuyNowPrice, BuyNowQuantity, StateType, Mnoz_dostupne) as BinCheck
	                FROM dbo.vAukro Where StateType in (2,3,4) and ISNULL(Storno,0) = 0) as au FULL OUTER JOIN
		                (SELECT ID_eMustek, Doklad, BinCheck
			                FROM dbo.eMustek
			                WHERE(Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dm ON au.ID_Aukro = dm.Doklad
                WHERE (au.ID_Aukro IS NULL) OR
	                (dm.ID_eMustek IS NULL) OR
                    (au.Bincheck <> ISNULL(dm.BinCheck, 0))) as tmp Where Vymaz = 0";
        }

        /// <summary>
        /// Walks the rows of _data, which carry the columns the constructor's query selects, and
        /// makes one API call per row by state. Each row has its own try, so a failing row is
        /// logged with (2) and the loop goes on; API failures inside a branch are written to
        /// AukroLog instead.
        /// </summary>
        protected override void ExportOwn()
        {
            //vystavit na aukro
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            // One HttpClient and one API client serve every row and are disposed when the loop
            // ends.
            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = new Uri(_eshop.API_URL);
                // The stored API token passes through TTCrypt.XorDecode before it is sent as the
                // X-Renrenor-ApiKey header on each request.
                client.DefaultRequestHeaders.Add("X-Renrenor-ApiKey", TTCrypt.XorDecode(_eshop.API_token));

                TaldeRia.PribeNex.PribeNexClient c = new PribeNexClient(client);

                foreach (System.Data.DataRow r in _data.Rows)
                {
                    // A fresh log record per row. It is inserted only inside the branches below,
                    // so a row whose state matches no case leaves no record.
                    AukroLog log = new AukroLog();
                    try
                    {
                        // Field<T> with a non-nullable T throws on DBNull, and the per-row catch
                        // logs that.
                        var state = r.Field<enStateType>("StateType");

                        //osetreni, pokud se k narizeni dostal jiz uzavreny nabidku s nulovym mnozstvim
                        if (state == enStateType.Vystavena)
                        {
                            // A null quantity compares false here, so only a known zero or
                            // negative quantity turns an exhibited offer into a cancellation.
                            if (r.Field<decimal?>("Mnoz_dostupne") <= 0)
                                state = enStateType.Stornovat;
                        }

                        switch (state)
                        {
                            case enStateType.Vystavit:
                                // Creation is refused for zero or negative stock. The offer is set
                                // to StateType 8, an error log is written and the row is skipped
                                // without touching eMustek; state 8 lies outside the query's 2–4
                                // range, so the row does not return. A null quantity passes this
                                // check and the offer is created.
                                if (r.Field<decimal?>("Mnoz_dostupne") <= 0)
                                {
                                    //pokud neni zbozi skladem, není možné založit nabídku -> rusime jí                                
                                    log.ID_Aukro = r.Field<int>("ID_Aukro");
                                    log.Typ = enAukroLogType.alOfferInsert;
                                    log.Log = $"Nabídka ID: {r.Field<int>("ID_Aukro")} byla zrušena z důvodu nedostatečného množství. Pokud chcete toto zboží vystavit, je potřeba jej nejdříve naskladnit, aby bylo dostatečné množství";
                                    log.IsError = true;

                                    App.AppConn.Execute($"Update Aukro set StateType = 8 Where ID_Aukro = {r.Field<int>("ID_Aukro")}");
                                    App.AppConn.Insert<AukroLog>(log);
                                    continue;
                                }

                                // Maps the row onto the create request: text is trimmed, decimals
                                // become double, and spaces are removed from the postcode, so "123
                                // 45" is sent as "12345". A non-blank Attributes column is JSON
                                // that replaces the empty attribute list, and invalid JSON throws
                                // to the per-row catch.
                                CreateOffer ob = new CreateOffer()
                                {
                                    RenrenorId = r.Field<int>("ID_Aukro"),
                                    Name = r.Field<string>("Name")?.Trim(),
                                    Description = r.Field<string>("Description")?.Trim(),
                                    CategoryId = r.Field<long>("CategoryId"),
                                    ShippingTemplateId = r.Field<long>("ShippingTemplateId"),
                                    Duration = r.Field<byte>("Duration"),
                                    StartingAt = r.Field<DateTime?>("StartingAt"),
                                    BuyNowQuantity = r.Field<int>("BuyNowQuantity"),
                                    AuctionPrice = (double?)r.Field<decimal?>("AuctionPrice"),
                                    BuyNowPrice = (double?)r.Field<decimal?>("BuyNowPrice"),
                                    BestOffer = r.Field<bool>("BestOffer"),
                                    Highlight = r.Field<bool>("HighlightOffer"),
                                    PriorityListing = r.Field<bool>("TopOffer"),
                                    OnlyVerifiedBuyersEnabledOverride = r.Field<bool>("OnlyVerified"),
                                    BoldTitle = r.Field<bool>("BoldTitle"),
                                    Location = new PublicApiItemLocationDto()
                                    {
                                        City = r.Field<string>("Loc_City")?.Trim(),
                                        CountryCode = r.Field<string>("Loc_CountryCode")?.Trim(),
                                        PostCode = r.Field<string>("Loc_PostCode")?.Trim().Replace(" ", ""),
                                    },
                                    Attributes = new List<PublicApiItemAttributeDto>(),
                                    ReexposeType = 0,
                                };

                                //atributy
                                if (r.Field<string>("Attributes")?.Trim().Length > 0)
                                    ob.Attributes = JsonConvert.DeserializeObject<List<PublicApiItemAttributeDto>>(r.Field<string>("Attributes")?.Trim());

                                // AutoExtend switches ReexposeType from 0 to 2.
                                if (r.Field<bool>("AutoExtend"))
                                    ob.ReexposeType = 2;

                                //obrazky
                                foreach (dynamic o in App.AppConn.Query($"SELECT * FROM AukroObr Where ID_Aukro = {r.Field<int>("ID_Aukro")}").ToList())
                                {
                                    // Each AukroObr row of the offer adds one image. Soubor is
                                    // used as it stands when rooted, and otherwise is taken
                                    // relative to App.Renrenor.ObrazkyCesta.
                                    string souborFull = o.Soubor;

                                    if (!Path.IsPathRooted(souborFull))
                                        souborFull = Path.Combine(App.Renrenor.ObrazkyCesta, souborFull);

                                    // A missing file is logged and skipped, so the offer is still
                                    // created with the remaining images.
                                    if (!File.Exists(souborFull))
                                    {
                                        App.Log.AddLog(_param.CaptionExp + " nenalezen soubor " + souborFull + ", nabídka (ID: " + r.Field<int>("ID_Aukro"), true);
                                        continue;
                                    }

                                    // FileName keeps the stored Soubor value, relative or not,
                                    // while the bytes come from the resolved full path.
                                    RenrenorImage newImage = new RenrenorImage()
                                    {
                                        Id = o.ID_AukroObr,
                                        FileName = o.Soubor
                                    };

                                    // An image whose file fails to load is dropped without a log
                                    // entry.
                                    if (App.LoadFile(out byte[] data, souborFull, ""))
                                    {
                                        newImage.FileStream = data;
                                        ob.ImagesNew.Add(newImage);
                                    }
                                }

                                //vystavit
                                try
                                {
                                    // Log fields are set before the call so the catch below can
                                    // record a failure against this offer.
                                    log.ID_Aukro = r.Field<int>("ID_Aukro");
                                    log.Typ = enAukroLogType.alOfferInsert;

                                    // Result blocks on the async call, so a failure arrives as an
                                    // AggregateException with the API error inside. That is why
                                    // the catch inspects InnerException.
                                    var or = c.CreateOfferAsync(ob).Result;

                                    log.Log = $"Založena nabídka č. {or.AukroOfferId}";
                                    // Stores the returned remote offer ID as EntityID and sets
                                    // StateType 3; the update and delete branches address the
                                    // offer by this EntityID.
                                    App.AppConn.Execute($"Update Aukro set StateType = 3, EntityID = {or.AukroOfferId} Where ID_Aukro = {r.Field<int>("ID_Aukro")}");
                                    // The CTE limits the merge to this offer's eMustek record. The
                                    // checksum is recomputed from vAukro after the state change
                                    // above, so it already includes StateType 3 and the row will
                                    // not match the change query until a tracked column changes.
                                    // If vAukro lacks the offer, the record is deleted instead.
                                    App.AppConn.Execute($@";With CTE as ((Select * from eMustek where (Typ = {(byte)enBinCheckTyp.AukroOffers}) and (Doklad = {log.ID_Aukro}) and (ID_eParametry = {_eshop.ID})))
                                        Merge CTE as target
                                        using (
	                                        Select ID_Aukro, BINARY_CHECKSUM(ID_Aukro, AuctionPrice, BuyNowPrice, BuyNowQuantity, StateType, Mnoz_dostupne) as BinCheck from vAukro where ID_Aukro = {log.ID_Aukro}
                                        ) as source on target.doklad = source.id_aukro
                                        WHEN MATCHED THEN
	                                        Update set target.bincheck = source.bincheck
                                        WHEN NOT MATCHED BY target THEN
	                                        insert (typ,doklad,bincheck,id_eparametry) values({(byte)enBinCheckTyp.AukroOffers}, source.id_aukro, source.bincheck, {_eshop.ID})
                                        WHEN NOT MATCHED BY source THEN
	                                        Delete;");

                                    // The success log is written only after both database
                                    // statements; if either throws, the catch writes an error log
                                    // for this offer instead.
                                    App.AppConn.Insert<AukroLog>(log);
                                }
                                catch (Exception ex)
                                {
                                    log.IsError = true;

                                    // A typed API error logs its Errors list; any other failure
                                    // logs the serialized inner exception.
                                    if (ex.InnerException is ApiException<ApiErrorResult> e)
                                    {
                                        App.Log.AddLog($"CreateOffer (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(e.Result.Errors), true);
                                        log.Log = JsonConvert.SerializeObject(e.Result.Errors);
                                    }
                                    else
                                    {
                                        App.Log.AddLog($"CreateOffer2 (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(ex.InnerException), true);
                                        log.Log = JsonConvert.SerializeObject(ex.InnerException);
                                    }
                                    App.AppConn.Insert<AukroLog>(log);
                                }
                                break;
                            // Update branch: only quantity and prices are sent.
                            case enStateType.Vystavena:
                                UpdateOffer uo = new UpdateOffer();
                                // The available amount is floored to whole pieces, so 3.7 becomes
                                // 3. A null amount throws here and is logged by the per-row catch.
                                uo.BuyNowQuantity = (int)Math.Floor(r.Field<decimal>("Mnoz_dostupne"));

                                // A null price leaves that property of the request unset.
                                if (r.Field<decimal?>("AuctionPrice") != null)
                                    uo.AuctionPrice = (double)r.Field<decimal?>("AuctionPrice");

                                if (r.Field<decimal?>("BuyNowPrice") != null)
                                    uo.BuyNowPrice = (double)r.Field<decimal?>("BuyNowPrice");

                                try
                                {
                                    log.ID_Aukro = r.Field<int>("ID_Aukro");
                                    log.Typ = enAukroLogType.alOfferUpdate;
                                    // The log text carries the request serialized as JSON, so the
                                    // record shows what was sent.
                                    log.Log = $"Aktualizace nabídky č. {r.Field<long>("EntityID")}, Data: {JsonConvert.SerializeObject(uo)}";

                                    // Addresses the remote offer by the EntityID stored when it
                                    // was created.
                                    var orr = c.UpdateOfferAsync(r.Field<long>("EntityID"), uo).Result;

                                    // Unlike the create and delete branches, this merge stores the
                                    // Bincheck read by the export query instead of recomputing it.
                                    // If the offer changes between the query and this point, the
                                    // next run sees a different checksum and picks the row again.
                                    App.AppConn.Execute($@";With CTE as ((Select * from eMustek where (Typ = {(byte)enBinCheckTyp.AukroOffers}) and (Doklad = {log.ID_Aukro}) and (ID_eParametry = {_eshop.ID})))
                                        Merge CTE as target
                                        using (
	                                        Select ID_Aukro, {r.Field<int>("Bincheck")} as BinCheck from Aukro where ID_Aukro = {log.ID_Aukro}
                                        ) as source on target.doklad = source.id_aukro
                                        WHEN MATCHED THEN
	                                        Update set target.bincheck = source.bincheck
                                        WHEN NOT MATCHED BY target THEN
	                                        insert (typ,doklad,bincheck,id_eparametry) values({(byte)enBinCheckTyp.AukroOffers}, source.id_aukro, source.bincheck, {_eshop.ID})
                                        WHEN NOT MATCHED BY source THEN
	                                        Delete;");

                                    App.AppConn.Insert<AukroLog>(log);
                                }
                                catch (Exception ex)
                                {
                                    log.IsError = true;

                                    if (ex.InnerException is ApiException<ApiErrorResult> e)
                                    {
                                        App.Log.AddLog($"UpdateOffer (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(e.Result.Errors), true);
                                        log.Log = JsonConvert.SerializeObject(e.Result.Errors);
                                    }
                                    else
                                    {
                                        App.Log.AddLog($"UpdateOffer2 (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(ex.InnerException), true);
                                        log.Log = JsonConvert.SerializeObject(ex.InnerException);
                                    }
                                    App.AppConn.Insert<AukroLog>(log);
                                }
                                break;
                            // Delete branch, also reached by exhibited offers whose stock fell to
                            // zero or below.
                            case enStateType.Stornovat:
                                try
                                {
                                    log.ID_Aukro = r.Field<int>("ID_Aukro");
                                    log.Typ = enAukroLogType.alOfferDelete;
                                    log.Log = $"Storno nabídky č. {r.Field<long>("EntityID")}";

                                    // The result is not used; success means only that the call
                                    // returned without throwing.
                                    var ur = c.DeleteOfferAsync(r.Field<long>("EntityID")).Result;

                                    // After removal the offer gets StateType 5, outside the
                                    // query's range, and the merge below recomputes its checksum
                                    // from vAukro.
                                    App.AppConn.Execute($"Update Aukro set StateType = 5 Where ID_Aukro = {r.Field<int>("ID_Aukro")}");
                                    App.AppConn.Execute($@";With CTE as ((Select * from eMustek where (Typ = {(byte)enBinCheckTyp.AukroOffers}) and (Doklad = {log.ID_Aukro}) and (ID_eParametry = {_eshop.ID})))
                                        Merge CTE as target
                                        using (
	                                        Select ID_Aukro, BINARY_CHECKSUM(ID_Aukro, AuctionPrice, BuyNowPrice, BuyNowQuantity, StateType, Mnoz_dostupne) as BinCheck from vAukro where ID_Aukro = {log.ID_Aukro}
                                        ) as source on target.doklad = source.id_aukro
                                        WHEN MATCHED THEN
	                                        Update set target.bincheck = source.bincheck
                                        WHEN NOT MATCHED BY target THEN
	                                        insert (typ,doklad,bincheck,id_eparametry) values({(byte)enBinCheckTyp.AukroOffers}, source.id_aukro, source.bincheck, {_eshop.ID})
                                        WHEN NOT MATCHED BY source THEN
	                                        Delete;");

                                    App.AppConn.Insert<AukroLog>(log);
                                }
                                catch (Exception ex)
                                {
                                    log.IsError = true;

                                    if (ex.InnerException is ApiException<ApiErrorResult> e)
                                    {
                                        App.Log.AddLog($"DeleteOffer (ID: {r.Field<int>("ID_Aukro")}): " + Newtonsoft.Json.JsonConvert.SerializeObject(e.Result.Errors), true);
                                        log.Log = Newtonsoft.Json.JsonConvert.SerializeObject(e.Result.Errors);
                                    }
                                    else
                                    {
                                        // For non-API failures this branch also records the
                                        // exception's own message, which the create and update
                                        // branches leave out.
                                        App.Log.AddLog($"DeleteOffer2 (ID: {r.Field<int>("ID_Aukro")}): {ex.Message}; " + JsonConvert.SerializeObject(ex.InnerException), true);
                                        log.Log = ex.Message + "; " + JsonConvert.SerializeObject(ex.InnerException);
                                    }
                                    App.AppConn.Insert<AukroLog>(log);
                                }
                                break;
                            // Any other state is skipped with no call and no log.
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the guarded API calls, such as DBNull casts or
                        // bad attribute JSON. Nothing reaches AukroLog, and when the failure came
                        // before a merge the row is picked again on the next export.
                        App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + r.Field<int>("ID_Aukro"), true);
                    }
                }
            }            
        }

        /// <summary>
        /// Fetches pending webhook events and dispatches each one by type. An event is acknowledged
        /// through UpdateWebhookAsync only when its handling set no failure flag. Failures per
        /// event are logged with (1), and failures of the whole run with (2).
        /// </summary>
        protected override void ImportOwn()
        {
            //prevzeti udalosti z Aukro
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.BaseAddress = new Uri(_eshop.API_URL);
                    client.DefaultRequestHeaders.Add("X-Renrenor-ApiKey", TTCrypt.XorDecode(_eshop.API_token));

                    TaldeRia.PribeNex.PribeNexClient c = new PribeNexClient(client);

                    // Result blocks; a failure here or while building the client ends the run
                    // through the outer catch.
                    ICollection<AukroWebhookEvents> data = c.GetWebhooksAsync().Result;

                    if (data.Count > 0)
                        App.Log.AddLog(_param.CaptionImp + $"ke zpracování {data.Count} záznam(ů)", false);

                    // Each event is handled in its own try, so one bad event is logged and left
                    // unacknowledged without stopping the rest.
                    foreach (AukroWebhookEvents ev in data)
                    {
                        // Failure flag for the current event; it decides whether the event is
                        // acknowledged at the end of the iteration.
                        bool chyba = false;

                        try
                        {
                            // EventDetail holds the wrapper JSON, and the wrapper's own
                            // EventDetail is parsed again by each handler into that event's type.
                            WebhookEventWrapperImport i = JsonConvert.DeserializeObject<WebhookEventWrapperImport>(ev.EventDetail);

                            var eventType = ConvertToEnum(i.EventType);
                            // An unknown type is logged, and continue jumps past the
                            // acknowledgement, so the event stays pending.
                            if (!eventType.HasValue)
                            {
                                App.Log.AddLog(_param.CaptionImp + $"neznámý Webhook: {i.EventType} (ID: {ev.Id}): { ev.EventDetail} (3)", true);
                                chyba = true;
                                continue;
                            }
                            else
                            {
                                // Item events first call WebhookExists. When the event ID is
                                // already logged, they break with the flag clear, so a
                                // re-delivered event is acknowledged without being applied twice.
                                // Order events skip that check: new orders dedupe on ExtID, and
                                // the paid and received handlers only set a state.
                                switch (eventType)
                                {
                                    case WebhookEventWrapperEventType.ItemBid_v2:
                                        if (WebhookExists(ev.Id))
                                            break;

                                        if (WebhookItemBid_v2(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.ItemExpired_v1:
                                        if (WebhookExists(ev.Id))
                                            break;

                                        if (WebhookItemExpired(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.ItemWon_v1:
                                        if (WebhookExists(ev.Id))
                                            break;

                                        if (WebhookItemWon(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.ItemWonExpired_v1:
                                        if (WebhookExists(ev.Id))
                                            break;

                                        if (WebhookItemWonExpired(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.ItemTerminated_v1:
                                        if (WebhookExists(ev.Id))
                                            break;

                                        if (WebhookItemTerminated(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.ItemReexposed_v1:
                                        if (WebhookExists(ev.Id))
                                            break;

                                        if (WebhookReexposed(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.NewOrderSubmitted_v2:
                                        if (WebhookNewOrderSubmitted_v2(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.OrderPaid_v1:
                                        if (WebhookOrderPaid(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    case WebhookEventWrapperEventType.OrderReceived_v1:
                                        if (WebhookOrderReceived(i, ev))
                                            break;
                                        else
                                            chyba = true;
                                        break;
                                    // Enum values that parse but have no case here are treated
                                    // like unknown types and stay unacknowledged.
                                    default:
                                        App.Log.AddLog(_param.CaptionImp + $"neznámý Webhook: {i.EventType} (ID: {ev.Id}): {ev.EventDetail} (4)", true);
                                        chyba = true;
                                        continue;
                                }
                            }

                            //aktualizace webhooku v Aukru
                            if (!chyba)
                                _ = c.UpdateWebhookAsync(ev.Id).Result;

                        }
                        catch (Exception ex)
                        {
                            // Per-event failures, including a failed acknowledgement, log the full
                            // event text.
                            App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + $" (1). Webhook (ID: {ev.Id}): {ev.EventDetail}", true);
                        }
                    }                    
                }

            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (2)", true);
            }
        }

        /// <summary>
        /// Records a bid and its amount in AukroLog without changing the offer's state. The offer
        /// is found by EntityID; ID_Aukro stays null when none matches, so bids on unknown offers
        /// are still logged.
        /// </summary>
        private bool WebhookItemBid_v2(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                //aktualizace cen; stavu; atp
                WebhookEventItemBidV2 item = JsonConvert.DeserializeObject<WebhookEventItemBidV2>(_event.EventDetail.ToString());

                // Query<int?> with FirstOrDefault gives null when no row matches.
                int? id = App.AppConn.Query<int?>($"Select ID_Aukro from Aukro Where EntityID = { item.ItemId }").FirstOrDefault();
                // WebhookTime stores the event timestamp as ticks and Log stores the raw event
                // text. WebhookEventID is the value WebhookExists looks up later.
                App.AppConn.Insert(new AukroLog()
                {
                    ID_Aukro = id,
                    Castka = (decimal)item.Amount,
                    Typ = enAukroLogType.alWebhook,
                    WebhookType = WebhookEventWrapperEventType.ItemBid_v2,
                    WebhookName = WebhookEventWrapperEventType.ItemBid_v2.ToString(),
                    WebhookTime = _event.EventTimestamp.Ticks,
                    WebhookEventID = _webhook.Id,
                    Log = _webhook.EventDetail
                });

                return true;
            }
            catch (Exception ex)
            {
                // Returning false leaves the event unacknowledged in ImportOwn.
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemBid): " + JsonConvert.SerializeObject(_webhook), true);
                return false;
            }
        }
        /// <summary>
        /// Sets StateType 7 on each local offer named in ItemIds and writes one log per item,
        /// matched or not. An empty ItemIds writes no log, so WebhookExists will not recognise that
        /// event later; nothing is changed either way.
        /// </summary>
        private bool WebhookItemExpired(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                //nutno nastavit stav aukce
                WebhookEventItemExpired item = JsonConvert.DeserializeObject<WebhookEventItemExpired>(_event.EventDetail.ToString());
                foreach (long id in item.ItemIds)
                {
                    int? idAukro = App.AppConn.Query<int?>($"Select ID_Aukro from Aukro Where EntityID = { id }").FirstOrDefault();
                    if (idAukro.HasValue)
                        App.AppConn.Execute($"Update Aukro set StateType = 7 where ID_Aukro = {idAukro}");

                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.alWebhook,
                        WebhookType = WebhookEventWrapperEventType.ItemExpired_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemExpired_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemExpired)", true);
                return false;
            }
        }
        /// <summary>
        /// For each won order item, the matching offer gets StateType 8. The log keeps the buyer
        /// email and order item ID next to the raw event.
        /// </summary>
        private bool WebhookItemWon(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                WebhookEventItemWon item = JsonConvert.DeserializeObject<WebhookEventItemWon>(_event.EventDetail.ToString());
                foreach (OrderItems ii in item.OrderItems)
                {
                    int? idAukro = App.AppConn.Query<int?>($"Select ID_Aukro from Aukro Where EntityID = { ii.ItemId }").FirstOrDefault();
                    if (idAukro.HasValue)
                        App.AppConn.Execute($"Update Aukro set StateType = 8 where ID_Aukro = {idAukro}");

                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.alWebhook,
                        WebhookType = WebhookEventWrapperEventType.ItemWon_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemWon_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        BuyerEmail = ii.BuyerEmail,
                        OrderItemId = ii.OrderItemId,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemWon)", true);
                return false;
            }
        }
        /// <summary>
        /// Same pattern as WebhookItemWon over ExpiredWonItems, setting StateType 9.
        /// </summary>
        private bool WebhookItemWonExpired(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                //nastavit stav aukce
                WebhookEventItemWonExpired item = JsonConvert.DeserializeObject<WebhookEventItemWonExpired>(_event.EventDetail.ToString());
                foreach (OrderItems ii in item.ExpiredWonItems)
                {
                    int? idAukro = App.AppConn.Query<int?>($"Select ID_Aukro from Aukro Where EntityID = { ii.ItemId }").FirstOrDefault();
                    if (idAukro.HasValue)
                        App.AppConn.Execute($"Update Aukro set StateType = 9 where ID_Aukro = {idAukro}");

                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.alWebhook,
                        WebhookType = WebhookEventWrapperEventType.ItemWonExpired_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemWonExpired_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        BuyerEmail = ii.BuyerEmail,
                        OrderItemId = ii.OrderItemId,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemWonExpired): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }
        /// <summary>
        /// Sets StateType 6 on each terminated offer found by EntityID and logs one record per
        /// item.
        /// </summary>
        private bool WebhookItemTerminated(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                WebhookEventItemTerminated item = JsonConvert.DeserializeObject<WebhookEventItemTerminated>(_event.EventDetail.ToString());
                foreach (long id in item.ItemIds)
                {
                    int? idAukro = App.AppConn.Query<int?>($"Select ID_Aukro from Aukro Where EntityID = { id }").FirstOrDefault();
                    if (idAukro.HasValue)
                        App.AppConn.Execute($"Update Aukro set StateType = 6 where ID_Aukro = {idAukro}");

                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.alWebhook,
                        WebhookType = WebhookEventWrapperEventType.ItemTerminated_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemTerminated_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemTerminated): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }
        /// <summary>
        /// Each reexposed item is looked up by ReexposedItemId and set to StateType 3, the same
        /// state a successful create sets. EntityID is not changed here, so only rows whose
        /// EntityID already equals that ID are matched.
        /// </summary>
        private bool WebhookReexposed(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                //aukce je nutno vystavit v nove uroven        
                WebhookEventItemReexposed item = JsonConvert.DeserializeObject<WebhookEventItemReexposed>(_event.EventDetail.ToString());
                foreach (ReexposedItems ii in item.ReexposedItems)
                {
                    int? idAukro = App.AppConn.Query<int?>($"Select ID_Aukro from Aukro Where EntityID = { ii.ReexposedItemId }").FirstOrDefault();
                    if (idAukro.HasValue)
                        App.AppConn.Execute($"Update Aukro set StateType = 3 where ID_Aukro = {idAukro}");

                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.alWebhook,
                        WebhookType = WebhookEventWrapperEventType.ItemReexposed_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemReexposed_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookReexposed): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }
        /// <summary>
        /// When the eshop defines a paid state, order headers whose ExtID equals the string form of
        /// OrderIds get that state; otherwise nothing is written. It returns true in both cases, so
        /// the event is acknowledged.
        /// </summary>
        private bool WebhookOrderPaid(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                //pokud je definovan Eshop.ID_StavObjedPaid tak aktualizace stavu vsech objednavek v ObjedHla (ExtID) na tento stav
                WebhookEventOrderPaid item = JsonConvert.DeserializeObject<WebhookEventOrderPaid>(_event.EventDetail.ToString());

                if (_eshop.ID_StavObjedPaid.HasValue)
                    App.AppConn.Execute($"Update ObjedHla set ID_StavObj = {_eshop.ID_StavObjedPaid} where ExtID = @ExtID", new { ExtID = $"{item.OrderIds}" });

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookOrderPaid): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }
        /// <summary>
        /// Same as WebhookOrderPaid, using the eshop's received state.
        /// </summary>
        private bool WebhookOrderReceived(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                //pokud je definovan Eshop.ID_StavObjedReceived tak aktualizace stavu vsech objednavek v ObjedHla (ExtID) na tento stav
                WebhookEventOrderReceived item = JsonConvert.DeserializeObject<WebhookEventOrderReceived>(_event.EventDetail.ToString());

                if (_eshop.ID_StavObjedReceived.HasValue)
                    App.AppConn.Execute($"Update ObjedHla set ID_StavObj = {_eshop.ID_StavObjedReceived} where ExtID = @ExtID", new { ExtID = $"{item.OrderIds}" });

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookOrderReceived): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }
        /// <summary>
        /// Creates a local order with its items, and its client when needed, from a new-order
        /// event. An order already stored under the same ExtID returns true unchanged, so a
        /// re-delivery is acknowledged. Items are priced before the database work. The client
        /// upsert, numbering and all inserts then run in one transaction; any error rolls it back
        /// and returns false.
        /// </summary>
        private bool WebhookNewOrderSubmitted_v2(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                // Every occurrence of E-MAIL in the event text, in keys and values alike, becomes
                // EMAIL before deserialization.
                WebhookEventNewOrderSubmittedV2 order = JsonConvert.DeserializeObject<WebhookEventNewOrderSubmittedV2>(_event.EventDetail.ToString().Replace("E-MAIL", "EMAIL"));

                //ověření (duplicita), zda objednávka již neexistuje, pokud ano, dál nepokračuje
                int? ID_ObjedHla = App.AppConn.ExecuteScalar<int?>("Select ID_ObjedHla from ObjedHla where ExtID = @ExtID", new { ExtID = $"{order.OrderId}" });

                // ExecuteScalar gives null when no order has this ExtID; this check runs outside
                // the transaction below.
                if (ID_ObjedHla.HasValue)
                    return true;

                // Header defaults: Typ 3, the eshop's new-order state or 1 when none is set, and
                // the event timestamp in local time as the order date.
                ObjedHla o = new ObjedHla()
                {
                    Storno = false,
                    Vcelku = true,
                    UseKonto = false,
                    Sml_na_dalku = true,
                    Datum = _event.EventTimestamp.LocalDateTime,
                    ExtID = order.OrderId.ToString(),
                    Poznamka = order.OrderNote,
                    Typ = 3,
                    ID_StavObj = _eshop.ID_StavObjedNew ?? 1
                };

                // A non-blank buyer note gets a blank line before the order ID line. Note "ABC"
                // with order 42 gives "ABC\n\nObjedId: 42\n"; an empty note gives "ObjedId: 42\n".
                if (o.Poznamka?.Trim().Length > 0)
                    o.Poznamka += "\n\n";

                o.Poznamka += $"ObjedId: {order.OrderId}\n";

                //nutná existence propojen ZpDoruc/ZpUhr
                if (!o.SetDeliveryPayment(order, _eshop.ZpDorucSelectedID))
                    App.Log.AddLog($"Nová objednávka (Aukro ID: {order.OrderId}) - nepodařilo se dohledat způsob doručení a úhrady. Více v poznámce objednávky.", true);

                // One item per order line; ExtID keeps the order item ID and the quantity becomes
                // Ks.
                foreach (OrderItemV2 ol in order.OrderItems)
                {
                    ObjedPol p = new ObjedPol()
                    {
                        ExtID = ol.OrderItemId.ToString(),
                        Ks = (decimal)ol.Quantity
                    };

                    //dohledat dle doklad
                    dynamic r = App.AppConn.Query($@"Select a.ID_Aukro, a.ID_Zbozi, a.EntityID, a.[Name], z.ZvlastniRez, z.CenaProdSazba, z.CenaProdCelkem, z.CenaProdZaklad, z.CenaProdDPH 
                                        from Aukro a left outer join vZbozi z on a.ID_Zbozi = z.ID_Zbozi where EntityID = {ol.ItemId}").FirstOrDefault();
                    // A line whose offer is not in the Aukro table becomes a VAT-free item of Typ
                    // 1, named after the remote offer ID and priced at the sold amount, and a
                    // warning is logged. For example, amount 250 with quantity 2 gives a total and
                    // base of 500.
                    if (r == null)
                    {
                        //nenalezeno => aukce asi nebyla z contosu
                        p.Typ = 1;
                        p.Nazev = $"Aukro nabídka č. {ol.ItemId}";
                        p.MJ = "ks";
                        p.CenaJednZaklad = (decimal)ol.Amount;
                        p.CenaJednDPH = 0;
                        p.CenaJedn = (decimal)ol.Amount;
                        p.CenaCelkem = (decimal)ol.Amount * p.Ks;
                        p.CenaZaklad = p.CenaCelkem;
                        p.CenaSazba = 0;
                        p.CenaDPH = 0;
                        App.Log.AddLog($"Nová objednávka (Aukro ID: {order.OrderId}), nabídka ({ol.ItemId}) nebyla nalezena. Zkontrolujte si položky této objednávky.", true);
                    }
                    else
                    {
                        // A matched offer links the item to ID_Aukro and to the product when one
                        // exists; otherwise the item keeps the remote item name.
                        p.Typ = 0;
                        p.ID_Aukro = r.ID_Aukro;

                        if (r.ID_Zbozi == null)
                            p.Nazev = ol.ItemName;
                        else
                            p.ID_Zbozi = r.ID_Zbozi;

                        // The left join leaves product columns null when there is no product. A
                        // null special regime becomes false and a null rate becomes 0, which sends
                        // that case to the VAT-free branch before any cast of the catalog price.
                        p.ZvlastniRez = r.ZvlastniRez ?? false;
                        p.CenaSazba = (decimal?)r.CenaProdSazba ?? 0;

                        // Under special regime or a zero rate, the whole sold amount is the base
                        // and no VAT is split out.
                        if (p.ZvlastniRez || p.CenaSazba == 0)
                        {
                            p.CenaJedn = (decimal?)ol.Amount ?? 0;
                            p.CenaJednDPH = 0;
                            p.CenaJednZaklad = p.CenaJedn;
                            p.CenaCelkem = (decimal)ol.Amount * p.Ks;
                            p.CenaZaklad = p.CenaCelkem;
                            p.CenaDPH = 0;
                        }
                        else if ((decimal)r.CenaProdCelkem == (decimal)ol.Amount)
                        {
                            //nastaveni cen v hlavicce na odpovidajici hodnotu
                            p.CenaJedn = (decimal?)r.CenaProdCelkem ?? 0;
                            p.CenaJednZaklad = (decimal?)r.CenaProdZaklad ?? 0;
                            p.CenaJednDPH = p.CenaJedn - p.CenaJednZaklad;
                            p.CenaCelkem = p.CenaJedn * p.Ks;
                            p.CenaZaklad = p.CenaJednZaklad * p.Ks;
                            p.CenaDPH = p.CenaCelkem - p.CenaZaklad;
                        }
                        else
                        {
                            p.CenaJedn = (decimal)ol.Amount;
                            // Otherwise the base comes from the sold gross amount and the rate,
                            // rounded to two places: 121 at rate 21 gives 121 / 1.21 = 100.00 and
                            // VAT 21. Totals multiply the rounded unit values by Ks, and the total
                            // VAT is the total minus the base.
                            p.CenaJednZaklad = Math.Round(p.CenaJedn / (1 + p.CenaSazba / 100), 2);
                            p.CenaJednDPH = p.CenaJedn - p.CenaJednZaklad;
                            p.CenaCelkem = p.CenaJedn * p.Ks;
                            p.CenaZaklad = p.CenaJednZaklad * p.Ks;
                            p.CenaDPH = p.CenaCelkem - p.CenaZaklad;
                        }
                    }

                    // Every goods line, matched or not, notes the remote offer ID.
                    p.Poznamka = $"nabídka č. {ol.ItemId}";
                    o.Polozky.Add(p);
                }

                //na aukru nelze zadat dopravu zdarma (jako v doporceni Eshopu), proto jeji nabidka zde neni
                if (order.ShippingPrice > 0)
                {
                    // Shipping is added as one piece of Typ 3 only when its price is positive, and
                    // starts VAT-free with the whole price as base.
                    ObjedPol p = new ObjedPol()
                    {
                        Ks = 1,
                        Typ = 3, //typ dopravy
                        Nazev = order.Shipping.Name,
                        Storno = false,
                        ZvlastniRez = false,
                        MJ = "ks",
                        CenaJedn = (decimal)order.ShippingPrice,
                        CenaJednZaklad = (decimal)order.ShippingPrice,
                        CenaJednDPH = 0,
                        CenaSazba = 0,
                        CenaZaklad = (decimal)order.ShippingPrice,
                        CenaDPH = 0,
                        CenaCelkem = (decimal)order.ShippingPrice
                    };
                    // For a VAT payer, the shipping VAT is split out of the gross price at the
                    // company rate and rounded to two places, with the base as the remainder. The
                    // gross total stays the price because Ks is 1.
                    if (App.Renrenor.PlatceDph)
                    {
                        p.CenaSazba = App.Renrenor.Sazba;

                        p.CenaJednDPH = Math.Round(p.CenaJedn - (p.CenaJedn / (1 + App.Renrenor.Sazba / 100)), 2);
                        p.CenaJednZaklad = p.CenaJedn - p.CenaJednDPH;
                        p.CenaDPH = p.CenaJednDPH;
                        p.CenaZaklad = p.CenaJednZaklad;
                    }
                    o.Polozky.Add(p);
                }

                // Client lookup and upsert, number allocation and all inserts are given this
                // transaction and undone together in the catch.
                using (SqlTransaction tran = App.AppConn.BeginTransaction())
                {
                    try
                    {
                        //Hledani Klienta
                        Klient k = App.AppConn.QueryFirstOrDefault<Klient>("Select * from Klient where Lower(Fak_email) = @Email", new { Email = order.BuyerEmail.ToLower().Trim() }, transaction: tran);

                        //pokud nenalezen, bude se zakladat novy
                        if (k == null)
                        {
                            // A new client takes the trimmed, lower-cased buyer email, which is
                            // also what the lookup compares with Lower(Fak_email). Its note holds
                            // the buyer nickname, and its number comes from series K or from the
                            // eshop's configured series.
                            k = new Klient();
                            k.Fak_email = order.BuyerEmail.ToLower().Trim();
                            k.Poznamka = "Aukro nick: " + order.BuyerNickname;

                            if (_eshop.ID_CisRadyKlient == null)
                                k.Cislo = CisRady.GetNewCislo("K", tran);
                            else
                                k.Cislo = CisRady.GetNewCisloByID((int)_eshop.ID_CisRadyKlient, tran);
                        }

                        //doplneni hodnot klienta
                        k.Aktivni = true;
                        // Billing fields are cut to 100, 45, 40, 10, 80, 20 and 10 characters and
                        // overwrite an existing client's values too. A null source yields an empty
                        // string, because new string on a null array returns Empty.
                        k.Fak_firma = new string(order.BillingAddress.Company?.Take(100).ToArray());
                        k.Fak_misto = new string(order.BillingAddress.City?.Take(45).ToArray());
                        k.Fak_ulice = new string(order.BillingAddress.Street?.Take(40).ToArray());
                        k.Fak_PSC = new string(order.BillingAddress.ZipCode?.Take(10).ToArray());
                        // The name is last name then first name. Unlike the other fields, these
                        // are trimmed without a null check, so a missing name throws and rolls
                        // back the whole order.
                        k.Fak_nazev = new string((order.BillingAddress.LastName.Trim() + " " + order.BillingAddress.FirstName.Trim()).Trim().Take(80).ToArray());
                        k.Fak_tel = new string(order.BuyerPhone?.Take(20).ToArray());
                        k.IC = new string(order.BuyerRegNumber?.Take(10).ToArray());

                        // A missing country sets ID_StatFak 1, and a case-sensitive match on one
                        // of the Slovak spellings sets 2. Any other country leaves the existing or
                        // default value.
                        if (order.BillingAddress.Country == null)
                            k.ID_StatFak = 1;
                        else if (new string[] { "Slovakia", "Slovensko", "Slovenská" }.Any(retezec => order.BillingAddress.Country.Contains(retezec)))
                            k.ID_StatFak = 2;

                        //Insert => Update
                        if (k.ID_Klient == 0)
                        {
                            // ID_Klient 0 marks a client not yet stored. Insert returns the new
                            // key, which becomes the order's client; otherwise the existing row is
                            // updated.
                            long kr = App.AppConn.Insert<Klient>(k, tran);
                            o.ID_Klient = (int)kr;

                            App.Log.AddLog($"Založení nového klienta (ID: {kr}): {k.Fak_email}", false);
                        }
                        else
                        {
                            App.AppConn.Update<Klient>(k, tran);

                            o.ID_Klient = k.ID_Klient;
                        }

                        // The order number comes from series OB unless the eshop names its own
                        // numbering series.
                        if (_eshop.ID_CisRadyObjed == null)
                            o.Cislo = CisRady.GetNewCislo("OB", tran);
                        else
                            o.Cislo = CisRady.GetNewCisloByID((int)_eshop.ID_CisRadyObjed, tran);

                        // The header is inserted first because each item needs its key in
                        // ID_ObjedHla.
                        long id = App.AppConn.Insert<ObjedHla>(o, tran);
                        foreach (ObjedPol p in o.Polozky)
                        {
                            p.ID_ObjedHla = (int)id;
                            App.AppConn.Insert<ObjedPol>(p, tran);
                        }

                        // Commit comes only after every item is in; returning true lets ImportOwn
                        // acknowledge the event.
                        tran.Commit();

                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes the client and order inserts; false keeps the event
                        // unacknowledged.
                        tran.Rollback();

                        App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookNewOrderSubmitted (3)): " + JsonConvert.SerializeObject(_event), true);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures before the transaction, such as bad event JSON or a failed item lookup,
                // also return false.
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookNewOrderSubmitted (2)): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }
        /// <summary>
        /// True when AukroLog already holds a record with this webhook event ID. The item handlers
        /// write that record, so it marks an event that was applied earlier.
        /// </summary>
        private bool WebhookExists(long webhookEventID)
        {
            //dohleda zapaznam v logu (vznika pri vytvoreni zaznamu v aukru) dle ID pro daný webhookEventID
            int? r;
            r = App.AppConn.Query<int?>($"SELECT ID_AukroLog FROM AukroLog Where WebhookEventID = {webhookEventID}").FirstOrDefault();

            if (!r.HasValue)
                return false;
            else
                return true;
        }
    }
}
