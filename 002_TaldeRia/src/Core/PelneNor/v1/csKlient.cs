/*
 * Synchronises client records between the local SQL Server database and one e-shop's HTTP API, in
 * both directions. The constructor builds an export query that compares a BINARY_CHECKSUM of each
 * qualifying Klient row with the checksum stored in the eMustek bridge table for this record type
 * and e-shop. The query yields new, changed and deleted clients. ExportOwn turns the resulting
 * rows in _data into cKlient objects and posts them in batches, handing each reply to
 * ExportResultProcess. ImportOwn downloads clients from the e-shop and inserts or updates Klient
 * and eMustek rows in one transaction per client, then confirms each saved client back to the
 * e-shop. ImportLogin copies login dates from the e-shop onto existing Klient rows.
 */
using RenreNor.Data.Models.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using System.Data.SqlClient;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models;
using RenreNor.Data.Models.Types;
using TaldeRia.Models;
using ElreTec.Core.Extensions;
using System.Net;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Uses the inherited _param, _eshop and _data state; _param is filled entirely by the
    /// constructor, so it must run before any export or import.
    /// </summary>
    internal class csKlient : _RenrenorBase
    {
        /// <summary>
        /// Log prefix used only by ImportLogin, because _param carries just the export and import
        /// captions.
        /// </summary>
        private string _captionImpLogin;

        public csKlient(Eshop pEshop) : base(pEshop)
        {
            // Every caption embeds the e-shop ID so that log lines from several e-shops can be
            // told apart.
            _param.CaptionExp = "Klienti - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.CaptionImp = "Klienti - import (eshop č. " + _eshop.ID.ToString() + "): ";
            _captionImpLogin = "Klienti - import přihláčení (eshop č. " + _eshop.ID.ToString() + "): ";

            // The numeric value of this type is written to the Typ column of eMustek, which keeps
            // client bridge rows apart from other record types stored for the same e-shop.
            _param.BinCheckTyp = enBinCheckTyp.Klienti;
            // Columns fed to BINARY_CHECKSUM. Skupiny is not a dbo.Klient column but the group
            // list computed in the export query, so the import SQL calls Replace(",skupiny", "")
            // on the joined list before checksumming dbo.Klient alone.
            _param.BinCheckFields = @"Id_Klient, Pohlavi, Cislo, Ucet, SWIFT, IC, DIC, Fak_nazev, Fak_firma, Fak_ulice, Fak_tel, Fak_email, Dod_nazev, Dod_firma, Dod_ulice, Dod_tel, Dod_email, 
                ID_StatFak, ID_StatDod, Fak_PSC, Dod_PSC, Fak_misto, Dod_misto, Storno, Aktivni, Skupiny, VIP_od, VIP_do";

            // The innermost select takes clients with a non-blank Fak_email that are not
            // cancelled, plus the extra filter placed at {1}. For each one it joins its active
            // group IDs with ';' (groups 3 and 7 give "3;7"), with STUFF removing the leading
            // separator. The FULL OUTER JOIN against this e-shop's bridge rows keeps three cases:
            // a client is missing (Vymaz = 1, ID taken from Doklad), a bridge row is missing
            // (new), or the checksums differ (changed). A null stored checksum counts as 0. The
            // final LEFT JOIN reloads the full Klient columns.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataKlientiZmeny.Id_Klient, dataKlientiZmeny.ID_KlientDel) AS ID_Klient, Klient1.Aktivni, Klient1.Cislo, Klient1.DIC, Klient1.Dod_email, Klient1.Dod_firma, Klient1.Dod_misto, Klient1.Dod_nazev, Klient1.Dod_PSC, 
                                   Klient1.Dod_tel, Klient1.Dod_ulice, Klient1.Fak_email, Klient1.Fak_firma, Klient1.Fak_misto, Klient1.Fak_nazev, Klient1.Fak_PSC, Klient1.Fak_tel, Klient1.Fak_ulice, Klient1.IC, Klient1.ID_StatDod, Klient1.ID_StatFak, 
                                   Klient1.Storno, Klient1.Ucet, dataKlientiZmeny.Skupiny, dataKlientiZmeny.BinCheck, CAST(CASE WHEN dataKlientiZmeny.Id_Klient IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, dataKlientiZmeny.ID_wKlient, Klient1.SWIFT, Klient1.Pohlavi,
                                   Klient1.VIP_od, Klient1.VIP_do
                            FROM  (SELECT dataKlienti.Id_Klient, dataKlienti.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_KlientDel, dataMustek.ID_wKlient, dataKlienti.Skupiny
		                            FROM (SELECT Id_Klient, Skupiny, BINARY_CHECKSUM({0}) AS BinCheck
				                            FROM (SELECT *, STUFF((SELECT ';' + CAST(ID_KlientSkup as varchar)  FROM KlientSkupMustek Where Aktivni = 1 and Id_Klient = kl.Id_Klient FOR XML PATH ('')), 1, 1, '')  AS Skupiny
						                            FROM dbo.Klient AS kl WHERE (LEN(LTRIM(RTRIM(Fak_email))) > 0) AND (ISNULL(Storno, 0) = 0) {1}) AS tmpKl) AS dataKlienti FULL OUTER JOIN 
							                            (SELECT ID_eMustek, Doklad, BinCheck, ID_wKlient FROM dbo.eMustek WHERE (Typ = {2}) AND (ID_eParametry = {3})) AS dataMustek ON dataKlienti.Id_Klient = dataMustek.Doklad
                                           WHERE (dataKlienti.Id_Klient IS NULL) OR
                                                  (dataMustek.ID_eMustek IS NULL) OR
                                                  (dataKlienti.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataKlientiZmeny LEFT OUTER JOIN
                                                  dbo.Klient AS Klient1 ON dataKlientiZmeny.Id_Klient = Klient1.Id_Klient"
              , StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), App.DB.DB.Klient_where,
                            (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Walks every row in _data and sends the collected items whenever the batch reaches
        /// _param.Davka or the last row is reached. For example, with Davka 100 and 250 rows, three
        /// posts of 100, 100 and 50 items are sent. The flush sits in finally, so it still runs
        /// when the last row fails to map.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cKlient item;
            List<cKlient> items = new List<cKlient>();
            int rowIndex = 0;

            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    // 1-based position, used both for the progress text and to detect the last row
                    // in the flush check below.
                    rowIndex = _data.Rows.IndexOf(row) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + $" příprava dávky  ({rowIndex}/{_data.Rows.Count})");

                    // Deleted clients carry only their ID and the delete flag, because the LEFT
                    // JOIN returns nulls for all their Klient columns.
                    item = new cKlient() { ID_Klient = row.Field<int>("ID_Klient"), _Vymaz = row.Field<bool>("Vymaz") };
                    if (!item._Vymaz)
                    {
                        // The checksum computed by the export query travels with the item,
                        // together with the field values it was computed from.
                        item._BinaryCheck = row.Field<int?>("BinCheck");
                        item.Aktivni = row.Field<bool?>("Aktivni");
                        item.Cislo = row.Field<string>("Cislo")?.Trim();
                        item.DIC = row.Field<string>("DIC")?.Trim();
                        item.Dod_email = row.Field<string>("Dod_email")?.Trim();
                        item.Dod_firma = row.Field<string>("Dod_firma")?.Trim();
                        item.Dod_misto = row.Field<string>("Dod_misto")?.Trim();
                        item.Dod_nazev = row.Field<string>("Dod_nazev")?.Trim();
                        item.Dod_PSC = row.Field<string>("Dod_PSC")?.Trim();
                        item.Dod_tel = row.Field<string>("Dod_tel")?.Trim();
                        item.Dod_ulice = row.Field<string>("Dod_ulice")?.Trim();
                        item.Fak_email = row.Field<string>("Fak_email")?.Trim();
                        item.Fak_firma = row.Field<string>("Fak_firma")?.Trim();
                        item.Fak_misto = row.Field<string>("Fak_misto")?.Trim();
                        item.Fak_nazev = row.Field<string>("Fak_nazev")?.Trim();
                        item.Fak_PSC = row.Field<string>("Fak_PSC")?.Trim();
                        item.Fak_tel = row.Field<string>("Fak_tel")?.Trim();
                        item.Fak_ulice = row.Field<string>("Fak_ulice")?.Trim();
                        item.IC = row.Field<string>("IC")?.Trim();
                        item.StatDodID = row.Field<int?>("ID_StatDod");
                        item.StatFakID = row.Field<int?>("ID_StatFak");
                        // The stored byte is cast straight to the nullable enum, so a null column
                        // stays null.
                        item.Pohlavi = (ePohlaviType?)row.Field<byte?>("Pohlavi");
                        item.Storno = row.Field<bool?>("Storno");
                        item.SWIFT = row.Field<string>("SWIFT")?.Trim();
                        item.Ucet = row.Field<string>("Ucet")?.Trim();
                        item.Skupiny = row.Field<string>("Skupiny")?.Trim();
                        item.VipOd = row.Field<DateTime?>("Vip_od");
                        item.VipDo = row.Field<DateTime?>("Vip_do");
                    }

                    items.Add(item);
                }
                catch (Exception ex)
                {
                    // The failed row is logged with its ID and left out of the batch; the finally
                    // block still decides whether to send.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_Klient").ToString(), true);
                }
                finally
                {
                    // The items.Count > 0 check stops an empty post when the last row failed and
                    // the previous batch had just been sent.
                    if (items.Count > 0 && (items.Count == _param.Davka || rowIndex == _data.Rows.Count))
                    {
                        try
                        {
                            //posli data na server
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            // Each batch gets its own HttpClient and blocks on .Result. The token
                            // is sent as a header on the request content.
                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(items), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);

                                var response = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/klienti", content).Result;

                                // Only a 200 reply is parsed and passed on; any other status is
                                // logged and this batch is not sent again in this run.
                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult result = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);

                                    ExportResultProcess(result);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (Klienti): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The list is emptied in finally, so items from a failed send are
                            // never carried into the next batch.
                            items.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the clients that the e-shop offers for import and, for each one, finds the
        /// matching local client, then inserts or updates it. It confirms the result back to the
        /// e-shop. Each client is handled on its own, so a failure is logged and the loop moves on.
        /// The numbers in log messages mark the stage: (1) whole import, (3) one client, (4) save,
        /// (5) confirmation.
        /// </summary>
        protected override void ImportOwn()
        {
            try
            {
                App.Log.ShowInfo(_param.CaptionImp + "probíhá stažení klientů ...");

                // Created up front so that the checks below have an object even when the download
                // did not return 200.
                _soResultKlienti result = new _soResultKlienti();
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("token", _eshop.API_token);
                    var response = httpClient.GetAsync(_eshop.API_URL + "/synchronizace/klientiimport").Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = JsonConvert.DeserializeObject<_soResultKlienti>(response.Content.ReadAsStringAsync().Result);
                    }
                    else
                    {
                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (KlientiImport): " + response.ReasonPhrase, true);
                    }
                }

                // A non-zero ResultCode is an error reported by the e-shop; it is logged and the
                // whole import ends.
                if (result.ResultCode != 0)
                {
                    App.Log.AddLog(_param.CaptionImp + result.ResultMsg + " (2)", true);
                    return;
                }

                // Nothing to import: only the progress line is cleared, and no log entry is
                // written.
                if (result.Klienti.Count() == 0)
                {
                    App.ClearCurrentConsoleLine();
                    return;
                }

                App.Log.AddLog(_param.CaptionImp + $"ke zpracování {result.Klienti.Count()} záznam(ů)", false);

                List<cKlient> existingItems;
                string sqlSel;
                string whereKlient;
                int processCount = 0;

                foreach (var item in result.Klienti)
                {
                    try
                    {
                        // kontrola existence vkladaneho zaznamu
                        if (item.ID_Klient.HasValue)
                        {
                            // A client with ID_Klient is looked up by that ID in Klient or in the
                            // bridge Doklad column. Otherwise it is looked up by its e-shop ID in
                            // the bridge ID_wKlient column.
                            whereKlient = $" and (kl.ID_Klient = {item.ID_Klient}) or (klm.ID_Klient = {item.ID_Klient})";
                        }
                        else
                        {
                            whereKlient = $" and (klm.ID_wKlient = {item.ID})";
                        }

                        // The FULL OUTER JOIN also returns bridge rows whose Klient row no longer
                        // exists; those come back with a null ID_Klient, which the checks below
                        // rely on.
                        sqlSel = $@"SELECT  kl.*, klm.ID_wKlient
                                FROM (SELECT * FROM  dbo.Klient) kl FULL OUTER JOIN
                                     (SELECT Doklad AS ID_Klient, ID_wKlient FROM dbo.eMustek WHERE (Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {_eshop.ID}))
                                        AS klm ON kl.Id_Klient = klm.ID_Klient Where (1=1) {whereKlient}";

                        // Dapper maps the columns onto cKlient by name, including ID_wKlient from
                        // the bridge.
                        existingItems = App.AppConn.Query<cKlient>(sqlSel).ToList();

                        // A client with a local ID must match exactly one row, and that row must
                        // have an existing Klient record. With zero matches or several, it is
                        // logged and skipped; a bridge row without a client is skipped silently.
                        if (item.ID_Klient != null)
                        {
                            if (existingItems.Count == 0)
                            {
                                App.Log.AddLog(_param.CaptionImp + $"klient (ID_Klient: {item.ID_Klient}) nebyl nalezen v Contosu (email: {item.Fak_email})", true);
                                continue;
                            }
                            else if (existingItems.Count > 1)
                            {
                                App.Log.AddLog(_param.CaptionImp + $"klient (ID_Klient: {item.ID_Klient}) byl nalezen v Contosu vícekrát (email: {item.Fak_email})", true);
                                continue;
                            }
                            else if (existingItems.First().ID_Klient == null)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Without a local ID, zero matches means a new client is inserted and
                            // one match with a Klient record means an update. Several matches are
                            // logged and skipped, and a lone bridge row without a client is
                            // skipped.
                            if (existingItems.Count > 1)
                            {
                                App.Log.AddLog(_param.CaptionImp + $"klient (ID_wKlient: {item.ID}) byl nalezen v Contosu vícekrát (email: {item.Fak_email})", true);
                                continue;
                            }
                            else if (existingItems.Count == 1 && existingItems.First().ID_Klient == null)
                            {
                                continue;
                            }
                        }

                        // -1 marks "nothing saved"; the confirmation step below runs only when a
                        // real ID has been set.
                        int ID_Klient = -1;

                        // The number assignment, the Klient write and the bridge row commit or
                        // roll back together.
                        using (var dbTrans = App.AppConn.BeginTransaction())
                        {
                            try
                            {
                                if (existingItems.Count == 0)
                                {
                                    //INSERT
                                    item.Cislo = CisRady.GetNewCislo("K", dbTrans);

                                    // Storno is fixed to 0 and Aktivni to 1 for new clients.
                                    // SCOPE_IDENTITY returns the new ID, and the checksum is taken
                                    // from the freshly inserted row. The bridge row is inserted
                                    // with @ID, the e-shop's own ID, as ID_wKlient, or only its
                                    // checksum is updated if the row already exists. The @
                                    // parameters are bound by Dapper from item's properties.
                                    string sqlIns =
                                    $@"Declare @BinCheck int, @NewID int = -1
	                                    INSERT INTO dbo.Klient
	                                      (Cislo, Ucet, SWIFT, IC, DIC, Fak_nazev, Fak_firma, Fak_ulice, Fak_tel, Fak_email, Dod_nazev, Dod_firma, Dod_ulice, Dod_tel, Dod_email, ID_StatFak, ID_StatDod, 
                                            Fak_PSC, Dod_PSC, Fak_misto, Dod_misto, Storno, Aktivni, Pohlavi)
	                                    VALUES
	                                      (@Cislo, @Ucet, @SWIFT, @IC, @DIC, @Fak_nazev, @Fak_firma, @Fak_ulice, @Fak_tel, @Fak_email, @Dod_nazev, @Dod_firma, @Dod_ulice, @Dod_tel, @Dod_email, @StatFakID, @StatDodID, 
                                            @Fak_PSC, @Dod_PSC, @Fak_misto, @Dod_misto, 0, 1, @Pohlavi)

	                                    set @NewID = SCOPE_IDENTITY()
                                        set @BinCheck = (Select BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(_eshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]).Replace(",skupiny", "")}) FROM dbo.Klient WHERE ID_Klient = @NewID)

                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE (Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {_eshop.ID}) and (Doklad = @NewID))
                                            INSERT INTO eMustek (Typ, Doklad, BinCheck, ID_wKlient, ID_eParametry) VALUES ({(int)_param.BinCheckTyp}, @NewID, @BinCheck, @ID, {_eshop.ID})
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck WHERE(Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {_eshop.ID}) and (Doklad = @NewID)

                                        Select @NewID";

                                    // ExecuteScalar returns the value of the final "Select
                                    // @NewID".
                                    ID_Klient = App.AppConn.ExecuteScalar<int>(sqlIns, item, dbTrans);
                                }
                                else
                                {
                                    //UPDATE
                                    ID_Klient = existingItems.First().ID_Klient.Value;
                                    // Cislo is not in the SET list, so the existing number stays
                                    // unchanged. Unlike the insert, Storno and Aktivni are taken
                                    // from the e-shop data here. The bridge row is upserted the
                                    // same way as for an insert.
                                    string sqlUpd = $@"	UPDATE dbo.Klient SET
                                          Ucet = @Ucet, SWIFT = @SWIFT, IC = @IC, DIC = @DIC, Fak_nazev = @Fak_nazev, Fak_firma = @Fak_firma, Fak_ulice = @Fak_ulice, Fak_tel = @Fak_tel, 
                                          Fak_email = @Fak_email, Dod_nazev = @Dod_nazev, Dod_firma = @Dod_firma, Dod_ulice = @Dod_ulice, Dod_tel = @Dod_tel, Dod_email = @Dod_email, 
                                          ID_StatFak = @StatFakID, ID_StatDod = @StatDodID, Fak_PSC = @Fak_PSC, Dod_PSC = @Dod_PSC, Fak_misto = @Fak_misto, Dod_misto = @Dod_misto, 
                                          Storno = @Storno, Aktivni = @Aktivni, Pohlavi = @Pohlavi WHERE ID_Klient = {ID_Klient}

                                        Declare @BinCheck int
                                        set @BinCheck = (Select BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(_eshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]).Replace(",skupiny", "")}) FROM dbo.Klient WHERE ID_Klient = {ID_Klient})

                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE (Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {_eshop.ID}) and (Doklad = {ID_Klient}))
                                            INSERT INTO eMustek (Typ, Doklad, BinCheck, ID_wKlient, ID_eParametry) VALUES ({(int)_param.BinCheckTyp}, {ID_Klient}, @BinCheck, @ID, {_eshop.ID})
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck WHERE(Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {_eshop.ID}) and (Doklad = {ID_Klient})";

                                    App.AppConn.Execute(sqlUpd, item, dbTrans);
                                }

                                // processCount counts committed saves, including those whose
                                // confirmation fails later.
                                dbTrans.Commit();
                                processCount++;
                            }
                            catch (Exception ex)
                            {
                                // After a rollback, nothing is confirmed to the e-shop for this
                                // client.
                                dbTrans.Rollback();

                                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + $" nepodařilo se uložit klienta ID_wKlient: {item.ID} (4)", true);
                                continue;
                            }
                        }

                        // Tells the e-shop which local ID and number its record was saved under.
                        if (ID_Klient > -1)
                        {
                            //confirm done
                            try
                            {
                                // Pairs the e-shop ID with the local ID and with item.Cislo, which
                                // is the new number after an insert and the value received from
                                // the e-shop after an update.
                                _soKlientConfirm data = new _soKlientConfirm() { ID_wKlient = item.ID, Cislo = item.Cislo, ID_Klient = ID_Klient };
                                _soResult soResult = new _soResult();

                                using (var httpClient = new HttpClient())
                                {
                                    var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                                    content.Headers.Add("token", _eshop.API_token);

                                    var response = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/klientiimportid", content).Result;

                                    if (response.StatusCode == HttpStatusCode.OK)
                                    {
                                        soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                        if (soResult.ResultCode == 0)
                                        {
                                            // Once the e-shop accepts the confirmation, ID_wKlient
                                            // is cleared on the bridge row, so later lookups by
                                            // e-shop ID no longer match it.
                                            string sqlDel =
                                                $@"Update eMustek set ID_wKlient = null where Typ = {(int)_param.BinCheckTyp} and ID_eParametry = {_eshop.ID} and Doklad = {ID_Klient}";

                                            App.AppConn.Execute(sqlDel);
                                        }
                                        else
                                        {
                                            App.Log.AddLog(_param.CaptionImp + soResult.ResultMsg, true);
                                        }
                                    }
                                    else
                                    {
                                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (KlientiImportID): " + response.ReasonPhrase, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + $", ID_wKlient: {item.ID} (5)", true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (3)", true);
                    }
                }

                // The summary is logged only when at least one client was committed.
                if (processCount > 0)
                {
                    App.Log.AddLog(_param.CaptionImp + " zpracováno " + processCount.ToString() + " záznam(ů)", false);
                }
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (1)", true);
            }
        }

        /// <summary>
        /// Downloads login records from the e-shop and writes DateCreated and DateLastLogin onto
        /// Klient, matched by ID_Klient. Each record is its own statement, with no transaction and
        /// no confirmation back to the e-shop. A failed record is logged and skipped. A record
        /// whose ID matches no row updates nothing, raises no error, and is still counted as
        /// processed.
        /// </summary>
        public void ImportLogin()
        {
            try
            {
                App.Log.ShowInfo(_captionImpLogin + "probíhá stažení přihlášení klientů ...");

                _soResultKlientiLogin result = new _soResultKlientiLogin();
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("token", _eshop.API_token);
                    var response = httpClient.GetAsync(_eshop.API_URL + "/synchronizace/klientiloginimport").Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = JsonConvert.DeserializeObject<_soResultKlientiLogin>(response.Content.ReadAsStringAsync().Result);
                    }
                    else
                    {
                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (KlientiLoginImport): " + response.ReasonPhrase, true);
                    }
                }

                // An empty download only clears the progress line.
                if (result.Loginy.Count() == 0)
                {
                    App.ClearCurrentConsoleLine();
                    return;
                }

                App.Log.AddLog(_captionImpLogin + $"ke zpracování {result.Loginy.Count()} záznam(ů)", false);

                int processCount = 0;

                foreach (var item in result.Loginy)
                {
                    try
                    {
                        // Dapper binds @DateCreated, @DateLastLogin and @ID_Klient from the
                        // properties of each login record.
                        App.AppConn.Execute($@"Update Klient set DateCreated = @DateCreated, DateLastLogin = @DateLastLogin Where ID_Klient = @ID_Klient", item);
                        processCount++;
                    }
                    catch (Exception ex)
                    {
                        App.Log.AddLog(_captionImpLogin + ex.GetFullMessage() + " (3)", true);
                    }
                }

                if (processCount > 0)
                {
                    App.Log.AddLog(_captionImpLogin + " zpracováno " + processCount.ToString() + " záznam(ů)", false);
                }
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_captionImpLogin + ex.GetFullMessage() + " (1)", true);
            }
        }
    }
}
