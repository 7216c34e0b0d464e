/*
 * Keeps offers on the Aukro marketplace in step with local Aukro rows, in both directions, through
 * a generated API Client. The constructor stores log captions, the checksum type and an SQL query
 * that picks offers with no recorded checksum or a changed one. ExportOwn walks those rows and
 * creates, patches or deletes the remote offer, then records the new checksum in eMustek so the
 * row drops out of the next query. ImportOwn fetches pending webhook events and maps each type
 * string through ConvertToEnum to one Webhook handler. It confirms an event with a PATCH only when
 * that handler reported success. The handlers write AukroLog rows and update Aukro states, or
 * create and update orders, clients and order lines.
 */
using TaldeRia.PribeNex;
using TaldeRia.PribeNex.WebhookModels.Aukro;
using TaldeRia.Models;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Both directions build their own HttpClient with the eshop's API_URL and an X-Renrenor-ApiKey
    /// header. Every API call is waited on with .Result, so failures arrive wrapped in
    /// AggregateException, and the catch blocks look at InnerException for the typed
    /// ApiException&lt;ApiErrorResult&gt;.
    /// </summary>
    internal class auOffers : _RenrenorBase
    {
        /// <summary>
        /// Maps a webhook event type string to the enum member whose EnumMember value matches it,
        /// ignoring case. Null, empty or whitespace input returns null, and so does a string that
        /// no member carries; ImportOwn treats null as an unknown webhook. A member without an
        /// EnumMember attribute is never matched, not even by its own C# name.
        /// </summary>
        public static WebhookEventWrapperEventType? ConvertToEnum(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            // Linear scan in declaration order, so if two members shared a value the first one
            // would win.
            foreach (WebhookEventWrapperEventType value in Enum.GetValues(typeof(WebhookEventWrapperEventType)))
            {
                EnumMemberAttribute attribute = GetEnumMemberAttribute(value);
                if (attribute != null && attribute.Value.Equals(input, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }

            return null;
        }


        /// <summary>
        /// Reads the EnumMember attribute by reflection on the member named value.ToString(), and
        /// returns null when that member has no such attribute. It is only called with values taken
        /// from Enum.GetValues, so GetMember always finds a member and the [0] index is always
        /// valid.
        /// </summary>
        static private EnumMemberAttribute GetEnumMemberAttribute(WebhookEventWrapperEventType value)
        {
            var attributes = typeof(WebhookEventWrapperEventType)
                .GetMember(value.ToString())[0]
                .GetCustomAttributes(typeof(EnumMemberAttribute), false);

            if (attributes.Length == 0)
            {
                return null;
            }

            return (EnumMemberAttribute)attributes[0];
        }

        /// <summary>
        /// Fills the shared _param block: the captions put in front of every log line, and the
        /// checksum type that keys this class's rows in eMustek. BinCheckTyp is set before SQLExp
        /// because the query text embeds its byte value.
        /// </summary>
        public auOffers(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Aukro - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.CaptionImp = "Aukro - import (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.AukroOffers;

            // The inner au set is every vAukro row with StateType 2, 3 or 4 and no Storno, plus a
            // BINARY_CHECKSUM of ID, both prices, BuyNowQuantity, StateType and Mnoz_dostupne; dm
            // is this eshop's eMustek rows of this type. The full outer join keeps rows that are
            // new (no eMustek row), changed (checksum differs) or gone from au. Gone rows get
            // Vymaz = 1 and the outer filter drops them, so only new and changed offers are
            // returned. Edits to Name, Description or any column outside the checksum do not make
            // a row come back.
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
        /// Sends each row to Aukro according to its StateType: Vystavit creates the offer,
        /// Vystavena patches quantity and prices, and Stornovat deletes it; any other state matches
        /// no case and nothing is done. After a successful call the local state and the eMustek
        /// checksum are written, so the row is not selected again. When the API call fails neither
        /// is written, so the row comes back on the next run, and an AukroLog row with IsError
        /// records the error.
        /// </summary>
        protected override void ExportOwn()
        {
            //zakladani a aktualizace nabidek
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            using HttpClient httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(_eshop.API_URL);
            // The key sent in the header is the stored API_token after TTCrypt.XorDecode.
            httpClient.DefaultRequestHeaders.Add("X-Renrenor-ApiKey", ElreTec.Core.Classes.TTCrypt.XorDecode(_eshop.API_token));
            Client client = new Client(httpClient);

            AukroLog log;
            AukroCreateOfferRequest createData;

            // Columns are read by the names in the constructor's SQLExp select list.
            foreach (System.Data.DataRow r in _data.Rows)
            {
                // A fresh log per row, so fields set for one offer never carry over into the next
                // row's record.
                log = new AukroLog();

                try
                {
                    enStateType type = r.Field<enStateType>("StateType");
                    //vystavena s nulovym mnozstvim se bere jako storno nabidky
                    if (type.Equals(enStateType.Vystavena) && r.Field<decimal?>("Mnoz_dostupne") <= 0)
                    {
                        type = enStateType.Stornovat;
                    }

                    switch (type)
                    {
                        case enStateType.Vystavit:
                            // A new offer with no stock is not sent. The local row is moved to
                            // Ended, an error log explains why, and continue skips the rest of
                            // this row. No eMustek row is written in this branch.
                            if (r.Field<decimal?>("Mnoz_dostupne") <= 0)
                            {
                                log.ID_Aukro = r.Field<int>("ID_Aukro");
                                log.Typ = enAukroLogType.Create;
                                log.Log = $"Nabídka ID: {r.Field<int>("ID_Aukro")} byla zrušena z důvodu nedostatečného množství.";
                                log.IsError = true;

                                App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Ended} Where ID_Aukro = {r.Field<int>("ID_Aukro")}");
                                App.AppConn.Insert(log);

                                continue;
                            }

                            // The request is filled column by column from the row; strings are
                            // trimmed and decimal prices become double? for the API model.
                            // Field<long>, Field<byte> and Field<int> throw when the column is
                            // NULL, and the outer catch then logs a (2) error for this row.
                            createData = new AukroCreateOfferRequest() { RenrenorId = r.Field<int>("ID_Aukro") };

                            createData.Name = r.Field<string>("Name")?.Trim();
                            createData.Description = r.Field<string>("Description")?.Trim();
                            createData.CategoryId = r.Field<long>("CategoryId");
                            createData.ShippingTemplateId = r.Field<long>("ShippingTemplateId");
                            createData.Duration = r.Field<byte>("Duration");
                            createData.StartingAt = r.Field<DateTime?>("StartingAt");
                            createData.BuyNowQuantity = r.Field<int>("BuyNowQuantity");
                            createData.AuctionPrice = (double?)r.Field<decimal?>("AuctionPrice");
                            createData.BuyNowPrice = (double?)r.Field<decimal?>("BuyNowPrice");

                            createData.BestOffer = r.Field<bool?>("BestOffer");
                            createData.HighlightOffer = r.Field<bool?>("HighlightOffer");
                            createData.TopOffer = r.Field<bool?>("TopOffer");
                            createData.OnlyVerified = r.Field<bool?>("OnlyVerified");
                            createData.BoldTitle = r.Field<bool?>("BoldTitle");

                            createData.Location = new TaldeRia.PribeNex.Location() { City = r.Field<string>("Loc_City")?.Trim(), CountryCode = r.Field<string>("Loc_CountryCode")?.Trim(), PostCode = r.Field<string>("Loc_PostCode")?.Trim() };
                            // Starts with an empty list, so an offer without stored attributes
                            // still carries a list rather than null.
                            createData.Attributes = new List<TaldeRia.PribeNex.PublicApiItemAttributeDto>();

                            // ReexposeType defaults to 0 and becomes 2 only when AutoExtend is
                            // set.
                            createData.ReexposeType = 0;

                            // The Attributes column holds JSON text shaped like AttributesJson,
                            // and only its Attributes list is kept. Null, empty or whitespace text
                            // leaves the empty list in place. Malformed JSON throws and ends in
                            // the outer catch for this row.
                            if (r.Field<string>("Attributes")?.Trim().Length > 0)
                            {
                                createData.Attributes = JsonConvert.DeserializeObject<AttributesJson>(r.Field<string>("Attributes")?.Trim()).Attributes;
                            }

                            if (r.Field<bool>("AutoExtend"))
                            {
                                createData.ReexposeType = 2;
                            }

                            //ted foto...
                            foreach (var o in App.AppConn.Query($@"SELECT * FROM AukroObr Where ID_Aukro = {r.Field<int>("ID_Aukro")}").ToList())
                            {
                                string file = o.Soubor;

                                // Relative names are taken as relative to
                                // App.Renrenor.ObrazkyCesta, while rooted paths are used as they
                                // are; for example Soubor a/b.jpg becomes ObrazkyCesta combined
                                // with a/b.jpg.
                                if (!Path.IsPathRooted(file))
                                {
                                    file = Path.Combine(App.Renrenor.ObrazkyCesta, file);
                                }

                                // A missing file is logged and skipped, and the offer is still
                                // created with the remaining images.
                                if (!File.Exists(file))
                                {
                                    App.Log.AddLog(_param.CaptionExp + " nenalezen soubor " + file + ", nabídka (ID: " + r.Field<int>("ID_Aukro"), true);
                                    continue;
                                }

                                // FileName keeps the stored Soubor value, not the resolved full
                                // path, and Id is the AukroObr row key.
                                TaldeRia.PribeNex.Image image = new TaldeRia.PribeNex.Image()
                                {
                                    Id = o.ID_AukroObr,
                                    FileName = o.Soubor,
                                };

                                // nacteme si obrazek
                                if (App.LoadFile(out byte[] d, file))
                                {
                                    // Only images whose bytes were loaded are added; when
                                    // App.LoadFile returns false the image is dropped without a
                                    // log entry.
                                    image.FileStream = d;
                                    createData.Images.Add(image);
                                }
                            }

                            try
                            {
                                // The log fields are set before the call, so the catch block's
                                // error log still names the offer and the Create type.
                                log.ID_Aukro = r.Field<int>("ID_Aukro");
                                log.Typ = enAukroLogType.Create;
                                // Blocks on the create call. The returned AukroOfferId is stored
                                // as EntityID, which later patches, deletes and webhook lookups
                                // use.
                                var res = client.ApiV1AukroOffersPostAsync(createData).Result;
                                log.Log = $"Založena nabídka č. {res.AukroOfferId}";

                                // The state goes to Vystavena and EntityID is stored before the
                                // MERGE, so the recorded checksum already includes the new
                                // StateType and equals what the export query will compute on the
                                // next run.
                                App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Vystavena}, EntityID = {res.AukroOfferId} Where ID_Aukro = {r.Field<int>("ID_Aukro")}");

                                //zalozime zaznam v eMustek abychom priste nenasli zaznam jako neexistujici, protoze se nenasel v qemustku a nastal by v eshopu export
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

                                // The MERGE above works on a CTE limited to this offer's eMustek
                                // row for this type and eshop. An existing row gets the current
                                // checksum, a missing one is inserted, and if vAukro no longer
                                // returns the offer the eMustek row is deleted. Only after that is
                                // the success log written.
                                App.AppConn.Insert(log);
                            }
                            catch (Exception ex)
                            {
                                // When the create call itself fails, the Aukro row keeps its state
                                // and gets no eMustek record, so the export query selects it again
                                // on the next run.
                                log.IsError = true;
                                // The typed API error is looked for in InnerException because
                                // .Result wraps it. Its Errors list is serialized into both the
                                // application log and the AukroLog text; any other inner exception
                                // is serialized whole instead.
                                if (ex.InnerException is ApiException<ApiErrorResult> exApi)
                                { 
                                    App.Log.AddLog($"CreateOffer (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(exApi.Result.Errors), true);
                                    log.Log = JsonConvert.SerializeObject(exApi.Result.Errors);
                                }
                                else { 
                                    App.Log.AddLog($"CreateOffer2 (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(ex.InnerException), true);
                                    log.Log = JsonConvert.SerializeObject(ex.InnerException);
                                }
                                App.AppConn.Insert(log);
                            }

                            break;

                        case enStateType.Vystavena:
                            // Only quantity and prices are patched; no other column is sent for an
                            // existing offer.
                            AukroUpdateOfferRequest updateData = new AukroUpdateOfferRequest();
                            // Available quantity is floored to whole pieces, for example 3.7
                            // becomes 3. Field<decimal> throws on NULL here, unlike the nullable
                            // read in the zero-quantity check.
                            updateData.BuyNowQuantity = (int)Math.Floor(r.Field<decimal>("Mnoz_dostupne"));

                            // A price is set only when present, so a NULL price stays at the
                            // request's default instead of becoming zero.
                            if (r.Field<decimal?>("AuctionPrice").HasValue)
                            {
                                updateData.AuctionPrice = (double?)r.Field<decimal?>("AuctionPrice");
                            }

                            if (r.Field<decimal?>("BuyNowPrice").HasValue)
                            {
                                updateData.BuyNowPrice = (double?)r.Field<decimal?>("BuyNowPrice");
                            }

                            try
                            {
                                // On success the log keeps this text with the patch payload; on
                                // failure the catch replaces it with the error.
                                log.ID_Aukro = r.Field<int>("ID_Aukro");
                                log.Typ = enAukroLogType.Update;
                                log.Log = $"Aktualizace nabídky č. {r.Field<long>("EntityID")}, Data: {JsonConvert.SerializeObject(updateData)}";
                                // The PATCH targets the remote offer by EntityID. Its result is
                                // not inspected: reaching the next line means success.
                                var res = client.ApiV1AukroOffersPatchAsync(r.Field<long>("EntityID"), updateData).Result;
                                // Unlike the create and cancel branches, this MERGE stores the
                                // Bincheck value read with this row instead of recomputing it, its
                                // source is the Aukro table, and no local state changes. So a
                                // change made to the row after it was selected still differs from
                                // the stored checksum and is exported again.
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
                                App.AppConn.Insert(log);
                            }
                            catch (Exception ex)
                            {
                                log.IsError = true;
                                // Same error handling as in the create branch, tagged UpdateOffer.
                                if (ex.InnerException is ApiException<ApiErrorResult> exApiU)
                                {
                                    App.Log.AddLog($"UpdateOffer (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(exApiU.Result.Errors), true);
                                    log.Log = JsonConvert.SerializeObject(exApiU.Result.Errors);
                                }
                                else {
                                    App.Log.AddLog($"UpdateOffer2 (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(ex.InnerException), true);
                                    log.Log = JsonConvert.SerializeObject(ex.InnerException);
                                }
                                App.AppConn.Insert(log);
                            }

                            break;

                        // Deletes the remote offer by EntityID, then marks the local row
                        // Cancelled, then records the checksum computed after that change, in the
                        // same order as the create branch.
                        case enStateType.Stornovat:

                            try
                            {
                                log.ID_Aukro = r.Field<int>("ID_Aukro");
                                log.Typ = enAukroLogType.Storno;
                                log.Log = $"Storno nabídky č. {r.Field<long>("EntityID")}";
                                var res = client.ApiV1AukroOffersDeleteAsync(r.Field<long>("EntityID")).Result;
                                App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Cancelled} Where ID_Aukro = {r.Field<int>("ID_Aukro")}");

                                //zalozime zaznam v eMustek abychom priste nenasli zaznam jako neexistujici, protoze se nenasel v qemustku a nastal by v eshopu export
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

                                App.AppConn.Insert(log);
                            }
                            catch (Exception ex)
                            {
                                log.IsError = true;
                                if (ex.InnerException is ApiException<ApiErrorResult> exApiS)
                                {
                                    App.Log.AddLog($"DeleteOffer (ID: {r.Field<int>("ID_Aukro")}): " + JsonConvert.SerializeObject(exApiS.Result.Errors), true);
                                    log.Log = JsonConvert.SerializeObject(exApiS.Result.Errors);
                                }
                                else {
                                    // Unlike the other branches, this fallback keeps ex.Message in
                                    // front of the serialized inner exception.
                                    App.Log.AddLog($"DeleteOffer2 (ID: {r.Field<int>("ID_Aukro")}): {ex.Message}; " + JsonConvert.SerializeObject(ex.InnerException), true);
                                    log.Log = $"{ex.Message}; " + JsonConvert.SerializeObject(ex.InnerException);
                                }
                                App.AppConn.Insert(log);
                            }

                            break;
                    }
                }
                catch (Exception e)
                {
                    // Catches errors outside the per-call try blocks, such as a NULL in a column
                    // read as non-nullable or bad Attributes JSON. The row is skipped without an
                    // AukroLog entry and the loop carries on.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + r.Field<int>("ID_Aukro"), true);
                }
            }
        }


        /// <summary>
        /// Fetches the webhook list once and handles the events one at a time. An event is
        /// confirmed with ApiV1AukroWebhooksPatchAsync only when its handler succeeded or the event
        /// was already recorded; unknown types, handler failures and exceptions leave it
        /// unconfirmed. The outer catch covers client setup and the fetch, and an exception there
        /// ends the whole import for this run.
        /// </summary>
        protected override void ImportOwn()
        {
            try
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(_eshop.API_URL);
                httpClient.DefaultRequestHeaders.Add("X-Renrenor-ApiKey", ElreTec.Core.Classes.TTCrypt.XorDecode(_eshop.API_token));
                Client client = new Client(httpClient);

                WebhookEventWrapperEventType? ev = null;

                bool hasError = false;

                var webhooks = client.ApiV1AukroWebhooksGetAsync().Result;
                
                // Nothing is logged when the list is empty.
                if (webhooks.Count > 0)
                {
                    App.Log.AddLog(_param.CaptionImp + $"ke zpracování {webhooks.Count} záznam(ů)", false);
                }

                foreach (AukroWebhookEvents webhook in webhooks)
                {
                    //zpracujeme udalost a pokud projde tak ji potvrdime, jinak pokracujeme dal
                    try
                    {
                        // hasError is reset for every event, so one failure never blocks the
                        // confirmation of the next event.
                        hasError = false;
                        // The list entry's EventDetail is itself JSON: a wrapper with EventType,
                        // EventTimestamp and an inner EventDetail that each handler deserializes
                        // again into its own model.
                        var model = JsonConvert.DeserializeObject<WebhookEventWrapperImport>(webhook.EventDetail);
                        
                        ev = ConvertToEnum(model.EventType);

                        // An unmapped type is logged with marker (3), and continue skips the
                        // confirm call.
                        if (!ev.HasValue)
                        {
                            App.Log.AddLog(_param.CaptionImp + $"neznámý Webhook: {model.EventType} (ID: {webhook.Id}): {webhook.EventDetail}" + " (3)", true);
                            hasError = true;
                            continue;
                        }

                        if (ev.HasValue)
                        {
                            switch (ev.Value)
                            {
                                case WebhookEventWrapperEventType.ItemBid_v2:
                                { 
                                    // An AukroLog row with this WebhookEventID means the event was
                                    // already recorded. The break skips writing again and goes on
                                    // to the confirm call below.
                                    if (WebhookExists(webhook.Id))
                                    {
                                        break;
                                    }

                                    // A handler logs its own error and returns false; hasError
                                    // then blocks the confirm call.
                                    if (WebhookItemBid_v2(model, webhook))
                                    {
                                        break;
                                    }
                                    hasError = true; 
                                    break;
                                }
                                case WebhookEventWrapperEventType.ItemExpired_v1:
                                {
                                    //akce ukoncena bez prijeti nabidky
                                    if (WebhookExists(webhook.Id))
                                    {
                                        break;
                                    }

                                    if (WebhookItemExpired(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                case WebhookEventWrapperEventType.ItemWon_v1:
                                {
                                    if (WebhookExists(webhook.Id))
                                    {
                                        break;
                                    }

                                    if (WebhookItemWon(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                // This and the other item events follow the same pattern:
                                // duplicate check, then handler, then hasError on failure.
                                case WebhookEventWrapperEventType.ItemWonExpired_v1:
                                {
                                    if (WebhookExists(webhook.Id))
                                    {
                                        break;
                                    }
                                    if (WebhookItemWonExpired(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                case WebhookEventWrapperEventType.ItemTerminated_v1:
                                {
                                    if (WebhookExists(webhook.Id))
                                    {
                                        break;
                                    }

                                    if (WebhookItemTerminated(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                case WebhookEventWrapperEventType.ItemReexposed_v1:
                                {
                                    if (WebhookExists(webhook.Id))
                                    {
                                        break;
                                    }

                                    if (WebhookReexposed(model, webhook))
                                    { 

                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                // Order events skip WebhookExists because their handlers write no
                                // AukroLog rows. NewOrderSubmitted_v2 looks for an existing order
                                // by ExtID itself, and the paid and received handlers only set a
                                // state, which gives the same result when repeated.
                                case WebhookEventWrapperEventType.NewOrderSubmitted_v2:
                                {
                                    if (WebhookNewOrderSubmitted_v2(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                case WebhookEventWrapperEventType.OrderPaid_v1:
                                {
                                    if (WebhookOrderPaid(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                case WebhookEventWrapperEventType.OrderReceived_v1:
                                {
                                    if (WebhookOrderReceived(model, webhook))
                                    { 
                                        break; 
                                    }
                                    hasError = true;
                                    break;
                                }
                                // Reached for enum members that ConvertToEnum maps but that have
                                // no handler here; logged with marker (4) and left unconfirmed.
                                default:
                                {
                                    App.Log.AddLog(_param.CaptionImp + $"neznámý Webhook: {model.EventType} (ID: {webhook.Id}): {webhook.EventDetail}" + " (4)", true);
                                    hasError = true;
                                    continue;
                                }
                            }
                        }

                        if (!hasError)
                        {
                            // Confirms the event as handled; the returned value is not used.
                            var d = client.ApiV1AukroWebhooksPatchAsync(webhook.Id).Result;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception while deserializing or confirming is logged with marker (1)
                        // and the event text, and the loop moves on to the next event.
                        App.Log.AddLog(_param.CaptionImp + e.GetFullMessage() + $" (1). Webhook (ID: {webhook.Id}): {webhook.EventDetail}", true);
                    }
                }
            }
            catch (Exception e)
            {
                App.Log.AddLog(_param.CaptionImp + e.GetFullMessage() + " (2)", true);
            }
        }


        /// <summary>
        /// Records a bid as an AukroLog row of type Bid, with the bid Amount in Castka; no Aukro
        /// state changes. When no offer has EntityID equal to ItemId, ID_Aukro stays null and the
        /// log is still written. The WebhookEventID set here is what WebhookExists looks for, so
        /// this row also marks the event as handled.
        /// </summary>
        private bool WebhookItemBid_v2(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                var model = JsonConvert.DeserializeObject<WebhookEventItemBidV2>(_event.EventDetail.ToString());
                // FirstOrDefault over int? gives null when no Aukro row has this EntityID.
                var idAukro = App.AppConn.Query<int?>($@"Select ID_Aukro from Aukro Where EntityID = {model.ItemId}").FirstOrDefault();
                // prijeti nabidky
                App.AppConn.Insert(new AukroLog()
                {
                    ID_Aukro = idAukro,
                    Castka = (decimal)model.Amount,
                    Typ = enAukroLogType.Bid,
                    WebhookType = WebhookEventWrapperEventType.ItemBid_v2,
                    WebhookName = WebhookEventWrapperEventType.ItemBid_v2.ToString(),
                    WebhookTime = _event.EventTimestamp.Ticks,
                    WebhookEventID = _webhook.Id,
                    Log = _webhook.EventDetail,
                });
                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemBid): " + JsonConvert.SerializeObject(_webhook), true);
                return false;
            }
        }

        /// <summary>
        /// Handles a list of expired offers. Each known offer is set to Expired, and every listed
        /// id, known or not, gets its own AukroLog row carrying the whole event text. An empty
        /// ItemIds list writes nothing and still returns true, so the event is confirmed without a
        /// log row.
        /// </summary>
        private bool WebhookItemExpired(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                var model = JsonConvert.DeserializeObject<WebhookEventItemExpired>(_event.EventDetail.ToString());

                foreach (var offer in model.ItemIds)
                {
                    var idAukro = App.AppConn.Query<int?>($@"Select ID_Aukro from Aukro Where EntityID = {offer}").FirstOrDefault();

                    //nastavime nabidku na expired
                    if (idAukro != null)
                    { 
                        App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Expired} where ID_Aukro = {idAukro}"); 
                    }

                    //akce ukoncena bez prijeti nabidky
                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.Bid,
                        WebhookType = WebhookEventWrapperEventType.ItemExpired_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemExpired_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail,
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
        /// For each won order item, the matching offer is set to Ended and a Bid log row stores the
        /// buyer email and OrderItemId. Orders themselves are created by
        /// WebhookNewOrderSubmitted_v2, not here.
        /// </summary>
        private bool WebhookItemWon(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                var model = JsonConvert.DeserializeObject<WebhookEventItemWon>(_event.EventDetail.ToString());

                foreach (var offer in model.OrderItems)
                {
                    var idAukro = App.AppConn.Query<int?>($@"Select ID_Aukro from Aukro Where EntityID = {offer.ItemId}").FirstOrDefault();

                    //nastavime nabidku na ended
                    if (idAukro != null)
                    { 
                        App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Ended} where ID_Aukro = {idAukro}"); 
                    }

                    // Vyhra nabidky
                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.Bid,
                        WebhookType = WebhookEventWrapperEventType.ItemWon_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemWon_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        BuyerEmail = offer.BuyerEmail,
                        OrderItemId = offer.OrderItemId,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail,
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
        /// nastane kdyz uzivatel nezaplati vydrazenou nabidku
        /// </summary>
        private bool WebhookItemWonExpired(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                // Each ExpiredWonItems entry moves its offer to Closed and gets a log row with
                // buyer email and OrderItemId. On failure the whole wrapper is serialized into the
                // application log.
                var model = JsonConvert.DeserializeObject<WebhookEventItemWonExpired>(_event.EventDetail.ToString());

                foreach (var offer in model.ExpiredWonItems)
                {
                    var idAukro = App.AppConn.Query<int?>($@"Select ID_Aukro from Aukro Where EntityID = {offer.ItemId}").FirstOrDefault();

                    //nastavime nabidku na closed
                    if (idAukro != null)
                    { 
                        App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Closed} where ID_Aukro = {idAukro}"); 
                    }

                    //uzivatel nezaplatil
                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.Bid,
                        WebhookType = WebhookEventWrapperEventType.ItemWonExpired_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemWonExpired_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        BuyerEmail = offer.BuyerEmail,
                        OrderItemId = offer.OrderItemId,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail,
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemWonExpired)" +
                    ": " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }

        // nastane kdyz ukonci prodejce nabidku
        private bool WebhookItemTerminated(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                // Same loop as the expiry handler, but the state set is Terminated and the log row
                // carries the ItemTerminated_v1 type.
                var model = JsonConvert.DeserializeObject<WebhookEventItemTerminated>(_event.EventDetail.ToString());

                foreach (var offer in model.ItemIds)
                {
                    var idAukro = App.AppConn.Query<int?>($@"Select ID_Aukro from Aukro Where EntityID = {offer}").FirstOrDefault();

                    //nastavime nabidku na terminated
                    if (idAukro != null)
                    {
                        App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Terminated} where ID_Aukro = {idAukro}");
                    }

                    // Ukonceni nabidky
                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.Bid,
                        WebhookType = WebhookEventWrapperEventType.ItemTerminated_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemTerminated_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail,
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookItemTerminated)" +
                    ": " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }


        /// <summary>
        /// Looks offers up by ReexposedItemId and sets them back to Vystavena, the state whose rows
        /// ExportOwn patches, logging one row per reexposed item.
        /// </summary>
        private bool WebhookReexposed(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                var model = JsonConvert.DeserializeObject<WebhookEventItemReexposed>(_event.EventDetail.ToString());

                foreach (var offer in model.ReexposedItems)
                {
                    var idAukro = App.AppConn.Query<int?>($@"Select ID_Aukro from Aukro Where EntityID = {offer.ReexposedItemId}").FirstOrDefault();

                    //nastavime nabidku jako vystavenou
                    if (idAukro != null)
                    { 
                        App.AppConn.Execute($"Update Aukro set StateType = {(byte)enStateType.Vystavena} where ID_Aukro = {idAukro}"); 
                    }

                    // Nove jsou nabidky znovu aktivni
                    App.AppConn.Insert(new AukroLog()
                    {
                        ID_Aukro = idAukro,
                        Typ = enAukroLogType.Bid,
                        WebhookType = WebhookEventWrapperEventType.ItemReexposed_v1,
                        WebhookName = WebhookEventWrapperEventType.ItemReexposed_v1.ToString(),
                        WebhookTime = _event.EventTimestamp.Ticks,
                        WebhookEventID = _webhook.Id,
                        Log = _webhook.EventDetail,
                    });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookReexposed)" +
                    ": " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }

        /// <summary>
        /// Sets the order state configured as ID_StavObjedPaid on ObjedHla rows whose ExtID equals
        /// Convert.ToString(model.OrderIds). With no state configured nothing is updated, yet true
        /// is returned and the event is confirmed. Finding no matching order is not an error
        /// either.
        /// </summary>
        private bool WebhookOrderPaid(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                var model = JsonConvert.DeserializeObject<WebhookEventOrderPaid>(_event.EventDetail.ToString());

                //zaplacena objednavka
                if (_eshop.ID_StavObjedPaid != null)
                {
                    App.AppConn.Execute($"Update ObjedHla set ID_StavObj = {_eshop.ID_StavObjedPaid} where ExtID = @extId", new { extId = Convert.ToString(model.OrderIds) });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookOrderPaid)" +
                    ": " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }

        /// <summary>
        /// Works like the paid handler but uses ID_StavObjedReceived. The ExtID value goes in as a
        /// parameter, while the state id is written into the SQL text.
        /// </summary>
        private bool WebhookOrderReceived(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                var model = JsonConvert.DeserializeObject<WebhookEventOrderReceived>(_event.EventDetail.ToString());

                //potvrzena objednavka
                if (_eshop.ID_StavObjedReceived != null)
                {
                    App.AppConn.Execute($"Update ObjedHla set ID_StavObj = {_eshop.ID_StavObjedReceived} where ExtID = @extId", new { extId = Convert.ToString(model.OrderIds) });
                }

                return true;
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (WebhookOrderReceived)" +
                    ": " + JsonConvert.SerializeObject(_event), true);
                return false;
            }
        }


        /// <summary>
        /// Builds one ObjedHla header, with an ObjedPol line for each ordered item and a shipping
        /// line. Inside one transaction it then finds or creates the Klient by email, takes an
        /// order number and inserts the header and lines. Returns true when the order was stored or
        /// already existed, and false after any failure, which leaves the webhook unconfirmed so it
        /// can be processed again.
        /// </summary>
        private bool WebhookNewOrderSubmitted_v2(WebhookEventWrapperImport _event, AukroWebhookEvents _webhook)
        {
            try
            {
                // Every occurrence of E-MAIL in the raw inner JSON, keys and values alike, is
                // rewritten to EMAIL before deserializing into WebhookEventNewOrderSubmittedV2.
                var order = JsonConvert.DeserializeObject<WebhookEventNewOrderSubmittedV2>(_event.EventDetail.ToString().Replace("E-MAIL", "EMAIL"));
                //zkontrolujeme zda objednavka jiz neexistuje, pokud ano ukoncime
                var synObed = App.AppConn.ExecuteScalar<int?>("Select ID_ObjedHla from ObjedHla where ExtID = @extId", new { extId = Convert.ToString(order.OrderId) });
                // An order already stored with this ExtID ends the handler with true, so a
                // repeated event is confirmed without creating a duplicate.
                if (synObed != null) { return true; }

                // potrebujeme i aukro id abychom polozky napojili na nabidky aukra
                ObjedHla uziv = new ObjedHla()
                {
                    Storno = false,
                    Vcelku = true,
                    UseKonto = false,
                    Sml_na_dalku = true,
                    Datum = _event.EventTimestamp.LocalDateTime, //pro cele casove pasmo (+2) musime pouzit zmeneny cas
                    ID_StavObj = _eshop.ID_StavObjedNew ?? 1, //stav nove objednavky nastaveny v eshopu
                    ExtID = order.OrderId.ToString(),
                    Poznamka = order.OrderNote,
                    Typ = 3, //web
                };

                // The note gets a blank line before the id only when it has text. Note ring twice
                // with OrderId 55 gives ring twice\n\nObjedId: 55\n, while a null note gives
                // ObjedId: 55\n.
                if (uziv.Poznamka?.Trim().Length > 0) { uziv.Poznamka += "\n\n"; }
                uziv.Poznamka += $"ObjedId: {order.OrderId}\n";

                // nastavime spravny zpusob dopravy a doplatku
                if (!uziv.SetDeliveryPayment(order, _eshop.ZpDorucSelectedID))
                {
                    // A failed delivery and payment mapping is only logged, and the order is still
                    // imported.
                    App.Log.AddLog($"Nová objednávka (Aukro ID: {order.OrderId}) - nepodařilo se dohledat způsob doručení a úhrady. Více v poznámce objednávky.", true);
                }

                // seznam uziv. parametru
                foreach (var uziv2 in order.OrderItems)
                {
                    // Each order item becomes one ObjedPol keyed by OrderItemId, with Ks from
                    // Quantity; its prices depend on whether the Aukro offer and its goods are
                    // found.
                    ObjedPol polozka = new ObjedPol()
                    {
                        ExtID = uziv2.OrderItemId.ToString(),
                        Ks = (decimal)uziv2.Quantity
                    };

                    // The left join keeps offers with no linked goods; for those, every z column
                    // is null.
                    var zbozi = App.AppConn.Query(@$"Select a.ID_Aukro, a.ID_Zbozi, a.EntityID, a.[Name], z.ZvlastniRez, z.CenaProdSazba, z.CenaProdCelkem, z.CenaProdZaklad, z.CenaProdDPH 
                                        from Aukro a left outer join vZbozi z on a.ID_Zbozi = z.ID_Zbozi where EntityID = {uziv2.ItemId}").FirstOrDefault();

                    // No offer with this EntityID: the line becomes a text line at the paid Amount
                    // with no VAT, plus a warning to check the order. For example Amount 150 and
                    // Ks 2 give CenaCelkem 300 and CenaZaklad 300.
                    if (zbozi == null)
                    {
                        polozka.Typ = 1; // textova
                        polozka.Nazev = $"Aukro nabídka č. {uziv2.ItemId}";
                        polozka.MJ = "ks";
                        polozka.CenaJednZaklad = (decimal)uziv2.Amount;
                        polozka.CenaJednDPH = 0;
                        polozka.CenaJedn = (decimal)uziv2.Amount;
                        polozka.CenaCelkem = ((decimal)uziv2.Amount * polozka.Ks);
                        polozka.CenaZaklad = polozka.CenaCelkem;
                        polozka.CenaSazba = 0;
                        polozka.CenaDPH = 0;
                        App.Log.AddLog($"Nová objednávka (Aukro ID: {order.OrderId}), nabídka ({uziv2.ItemId}) nebyla nalezena. Zkontrolujte si položky této objednávky.", true);
                    }
                    else
                    {
                        // Offer found: the line links to the offer and, when present, to the
                        // goods; without goods, the Aukro item name becomes the line name.
                        polozka.Typ = 0; // katalogova
                        polozka.ID_Aukro = zbozi.ID_Aukro;
                        if (zbozi.ID_Zbozi == null)
                        {
                            polozka.Nazev = uziv2.ItemName;
                        }
                        else
                        {
                            polozka.ID_Zbozi = zbozi.ID_Zbozi;
                        }
                        polozka.ZvlastniRez = zbozi.ZvlastniRez ?? false;
                        // A NULL VAT rate counts as 0, which sends the line to the no-VAT branch
                        // below, as ZvlastniRez also does.
                        polozka.CenaSazba = (decimal?)zbozi.CenaProdSazba ?? 0;

                        // Three price rules: ZvlastniRez or rate 0 takes Amount as the base with
                        // zero VAT; a catalog gross price equal to Amount reuses the catalog base
                        // and VAT; any other Amount is split by the rate.
                        if (polozka.ZvlastniRez || polozka.CenaSazba == 0)
                        {
                            polozka.CenaJedn = (decimal)uziv2.Amount;
                            polozka.CenaJednZaklad = (decimal)uziv2.Amount;
                            polozka.CenaJednDPH = 0;
                            polozka.CenaCelkem = ((decimal)uziv2.Amount * polozka.Ks);
                            polozka.CenaZaklad = polozka.CenaCelkem;
                            polozka.CenaDPH = 0;
                        }
                        else if ((decimal)zbozi.CenaProdCelkem == (decimal)uziv2.Amount)
                        {
                            // Example: catalog gross 121, base 100 and Ks 2 give unit VAT 21,
                            // total 242, base 200 and VAT 42.
                            polozka.CenaJedn = (decimal?)zbozi.CenaProdCelkem ?? 0;
                            polozka.CenaJednZaklad = (decimal?)zbozi.CenaProdZaklad ?? 0;
                            polozka.CenaJednDPH = polozka.CenaJedn - polozka.CenaJednZaklad;
                            polozka.CenaCelkem = polozka.CenaJedn * polozka.Ks;
                            polozka.CenaZaklad = polozka.CenaJednZaklad * polozka.Ks;
                            polozka.CenaDPH = polozka.CenaCelkem - polozka.CenaZaklad;
                        }
                        else
                        {
                            polozka.CenaJedn = (decimal)uziv2.Amount;
                            // The base is rounded to two places and VAT is the remainder, so base
                            // plus VAT always equals the paid amount. Example: Amount 242, rate 21
                            // and Ks 2 give unit base 200.00, unit VAT 42, total 484, base 400 and
                            // VAT 84.
                            polozka.CenaJednZaklad = Math.Round((polozka.CenaJedn / (1 + (polozka.CenaSazba / 100))), 2);
                            polozka.CenaJednDPH = polozka.CenaJedn - polozka.CenaJednZaklad;
                            polozka.CenaCelkem = polozka.CenaJedn * polozka.Ks;
                            polozka.CenaZaklad = polozka.CenaJednZaklad * polozka.Ks;
                            polozka.CenaDPH = polozka.CenaCelkem - polozka.CenaZaklad;
                        }
                    }
                   
                    // Every line, found or not, notes its Aukro item id.
                    polozka.Poznamka = $"nabídka č. {uziv2.ItemId}";
                    uziv.Polozky.Add(polozka);
                }

                // doprava
                if (order.ShippingPrice > 0)
                {
                    // Shipping is added only for a positive ShippingPrice, as one service line
                    // that starts with no VAT.
                    var itemShip = new ObjedPol()
                    {
                        Ks = 1,
                        Typ = 3, // sluzba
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
                        CenaCelkem = (decimal)order.ShippingPrice,
                    };
                    
                    
                    if (App.Renrenor.PlatceDph)
                    {
                        itemShip.CenaSazba = App.Renrenor.Sazba;
                        // For a VAT payer, the VAT is taken out of the gross price at
                        // App.Renrenor.Sazba and rounded, and the base is what remains. Example:
                        // price 99 at rate 21 gives VAT round(99 - 99/1.21, 2) = 17.18 and base
                        // 81.82.
                        itemShip.CenaJednDPH = Math.Round(itemShip.CenaJedn - itemShip.CenaJedn / (1 + (App.Renrenor.Sazba / 100)), 2);
                        itemShip.CenaJednZaklad = (itemShip.CenaJedn - itemShip.CenaJednDPH);
                        itemShip.CenaDPH = itemShip.CenaJednDPH;
                        itemShip.CenaZaklad = itemShip.CenaJednZaklad;
                    }
                    
                    uziv.Polozky.Add(itemShip);
                }

                //musime si odchytit transakci a v pripade chyby ji zrusit
                using SqlTransaction tran = App.AppConn.BeginTransaction();

                // Every database call from here to Commit uses tran, so a failure after the client
                // or header insert leaves none of those rows stored.
                try
                {
                    // klientsky ucet
                    Klient kli = App.AppConn.QueryFirstOrDefault<Klient>("Select * from Klient where Lower(Fak_email) = @email", new { email = order.BuyerEmail.ToLower().Trim() }, transaction: tran);
                    // Clients are matched on the lowercased, trimmed billing email. A new client
                    // gets a number from the eshop's client series, or from the series named K
                    // when none is set.
                    if (kli == null)
                    {
                        kli = new Klient();
                        kli.Fak_email = order.BuyerEmail.ToLower().Trim();
                        kli.Poznamka = "Aukro nick: " + order.BuyerNickname;
                        if (_eshop.ID_CisRadyKlient == null) { kli.Cislo = CisRady.GetNewCislo("K", tran); }
                        else { kli.Cislo = CisRady.GetNewCisloByID((int)_eshop.ID_CisRadyKlient, tran); }
                    }

                    // Billing fields of new and existing clients are overwritten from the order,
                    // each cut to its column width with Take, and a null source becomes an empty
                    // string; for example a 120-character company name keeps its first 100
                    // characters.
                    kli.Aktivni = true;
                    kli.Fak_firma = new string(order.BillingAddress.Company?.Take(100).ToArray());
                    kli.Fak_misto = new string(order.BillingAddress.City?.Take(45).ToArray());
                    kli.Fak_ulice = new string(order.BillingAddress.Street?.Take(40).ToArray());
                    kli.Fak_PSC = new string(order.BillingAddress.ZipCode?.Take(10).ToArray());
                    // The name is built as last name, space, first name. Both must be non-null:
                    // Trim on null throws, and the transaction is rolled back.
                    kli.Fak_nazev = new string((order.BillingAddress.LastName.Trim() + " " + order.BillingAddress.FirstName.Trim()).Trim().Take(80).ToArray());
                    kli.Fak_tel = new string(order.BuyerPhone?.Take(20).ToArray());
                    kli.IC = new string(order.BuyerRegNumber?.Take(10).ToArray());

                    // preveďme to na statni kod zemi (1, 2 jsou default hodnoty v Eshopu, CZ a SK)
                    if (order.BillingAddress.Country == null) { kli.ID_StatFak = 1; }
                    else if (new string[] { "Slovakia", "Slovensko", "Slovenská" }.Any(retezec => order.BillingAddress.Country.Contains(retezec))) { kli.ID_StatFak = 2; }

                    // ID_Klient still 0 means the client was created above rather than loaded, so
                    // it is inserted and its new key is used; a loaded client is updated. The
                    // country step just above leaves ID_StatFak as it was for a country that is
                    // neither null nor contains one of the three Slovak names, for example Czech
                    // Republic.
                    if (kli.ID_Klient == 0)
                    {
                        int idKli = (int)App.AppConn.Insert(kli, tran);
                        uziv.ID_Klient = idKli;
                        App.Log.AddLog($"Založení nového klienta (ID: {idKli}): {kli.Fak_email}", false);
                    }
                    else
                    {
                        App.AppConn.Update(kli, tran);
                        uziv.ID_Klient = kli.ID_Klient;
                    }

                    // cislo objednavky z ciselne rady eshopu, pripadne z vychozi rady
                    if (_eshop.ID_CisRadyObjed == null) { uziv.Cislo = CisRady.GetNewCislo("OB", tran); }
                    else { uziv.Cislo = CisRady.GetNewCisloByID((int)_eshop.ID_CisRadyObjed, tran); }

                    // The header is inserted after the client so that ID_Klient is set. Its
                    // returned key is then stamped on each line before the lines are inserted.
                    long idObj = App.AppConn.Insert(uziv, tran);

                    // a ted muzeme zapsat i polozky objednavky
                    foreach (var uziv2 in uziv.Polozky)
                    {
                        uziv2.ID_ObjedHla = (int)idObj;
                        App.AppConn.Insert(uziv2, tran);
                    }

                    // Commit stores the client, header and lines together, and returning true lets
                    // ImportOwn confirm the webhook.
                    tran.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    tran.Rollback(); //po chybe zrusime transakci, pokus o vlozeni objednavky se muze zopakovat
                    App.Log.AddLog(_param.CaptionImp + e.GetFullMessage() + " (WebhookNewOrderSubmitted (3)): " + JsonConvert.SerializeObject(_event), true);
                    return false;
                }
            }
            catch (Exception e)
            {
                // Failures before the transaction, such as bad JSON, a failed ExtID lookup or a
                // null field while building lines, are logged with marker (2).
                App.Log.AddLog(_param.CaptionImp + e.GetFullMessage() + " (WebhookNewOrderSubmitted (2)): " + JsonConvert.SerializeObject(_event), true);
                return false;
            }

        }


        /// <summary>
        /// True when an AukroLog row already carries this WebhookEventID. The item event handlers
        /// write such rows, which lets ImportOwn confirm a repeated event without recording it
        /// twice.
        /// </summary>
        private bool WebhookExists(long webhookEventID)
        {
            var dd = App.AppConn.Query<int?>($@"SELECT ID_AukroLog FROM AukroLog Where WebhookEventID = {webhookEventID}").FirstOrDefault();

            if (dd == null)
            {
                return false;
            }

            return true;
        }
    }
}
