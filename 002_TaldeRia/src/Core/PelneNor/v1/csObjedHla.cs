/*
 * Synchronizes order headers between the local database and one e-shop's HTTP API in both
 * directions. The constructor builds an export query that compares a BINARY_CHECKSUM of each
 * qualifying ObjedHla row with the checksum stored in its eMustek link row for this shop and type,
 * so it returns only new, changed or vanished orders. ExportOwn turns those rows from _data into
 * JSON batches, posts them and passes each reply to ExportResultProcess. ImportOwn downloads
 * orders from the shop, saves each new one with its items and actions in one transaction, and
 * writes link rows whose checksums match what the export would compute. It then posts a
 * confirmation, and a non-null ID_wObjedHla on a link marks an imported order whose confirmation
 * is still pending, which the export skips.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Bound to one e-shop given to the constructor; _param, _eshop and _data come from
    /// _RenrenorBase.
    /// </summary>
    class csObjedHla : _RenrenorBase
    {
        /// <summary>
        /// Checksum column list for ObjedPol rows. During import it is put into the SQL as it
        /// stands and is not combined with the shop's supported fields, unlike the header list.
        /// </summary>
        String _BincheckFieldsObjedPol;
        /// <summary>
        /// Checksum column list for ObjedHlaAkce rows, used only when import stores the link
        /// checksum of a saved action.
        /// </summary>
        String _BincheckFieldsObjedAkce;

        /// <summary>
        /// Sets the log captions, the checksum type and the header checksum column list, then
        /// builds the export query from them.
        /// </summary>
        public csObjedHla(Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Objednávky (hlavičky) - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.CaptionImp = "Objednávky - import (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.ObjedHla;
            // The checksum the SQL actually computes uses GetJoinString applied to this list and
            // to the shop's SupportedBinCheckFields entry for ObjedHla, so a shop can limit which
            // columns count as a change.
            _param.BinCheckFields = "ID_ObjedHla, Id_Klient, ID_Meny, ID_StatDod, ID_StavObj, ID_ZpDorucNew, ID_ZpDorucNewPlatby, Cislo, Datum, Dod_email, Dod_firma, Dod_misto, Dod_nazev, Dod_PSC, Dod_tel, Dod_ulice, Kurz, Typ, UseKonto, Vcelku, JazykObjed, Sml_na_dalku, DopravcePobockaName, DopravcePobockaID";

            _BincheckFieldsObjedPol = "ID_ObjedPol, ID_ObjedHla, ID_Zbozi, Ks, CenaJedn, CenaZaklad, CenaDPH, CenaCelkem, CenaSazba, ZvlastniRez, Nazev, Typ, Sleva, CenaJednZaklad, CenaJednDPH, ID_ZboziSleva, ID_Akce";
            _BincheckFieldsObjedAkce = "ID_ObjedHlaAkce, ID_ObjedHla, ID_Akce, Voucher, Aktivni, StavTxt";

            // The inner FULL OUTER JOIN pairs live orders with this shop's links of this type. It
            // keeps a row when the order side is missing (deleted, or now filtered out), when the
            // link side is missing (new), or when the checksums differ; a link with a null
            // BinCheck compares as 0. Vymaz is 1 only when the order side is null, and ID_ObjedHla
            // then falls back to the link's Doklad. Example: order 15 with a current checksum of
            // 123 and a stored checksum of 0 comes back with Vymaz 0. An order that gets Storno
            // set, or whose client loses a Fak_email, therefore comes back as deleted.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataObjedHlaZmeny.ID_ObjedHla, dataObjedHlaZmeny.ID_ObjedHlaDel) AS ID_ObjedHla, dataObjedHlaZmeny.BinCheck, ObjedHla1.Id_Klient, 
                         ObjedHla1.ID_Meny, ObjedHla1.ID_StatDod, ObjedHla1.ID_StavObj, ObjedHla1.ID_ZpDorucNewPlatby, ObjedHla1.ID_ZpDorucNew, ObjedHla1.Cislo, 
                         ObjedHla1.Datum, ObjedHla1.Kurz, ObjedHla1.Dod_nazev, ObjedHla1.Dod_firma, ObjedHla1.Dod_ulice, ObjedHla1.Dod_tel, ObjedHla1.Dod_email, 
                         ObjedHla1.Dod_PSC, ObjedHla1.Dod_misto, ObjedHla1.Vcelku, ObjedHla1.UseKonto, ObjedHla1.JazykObjed, ObjedHla1.Sml_na_dalku,
                         CAST(CASE WHEN dataObjedHlaZmeny.ID_ObjedHla IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, dataObjedHlaZmeny.ID_wObjedHla, ObjedHla1.DopravcePobockaName, ObjedHla1.DopravcePobockaID
                    FROM  (SELECT dataObjedHla.ID_ObjedHla, dataObjedHla.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_ObjedHlaDel, dataMustek.ID_wObjedHla
                          FROM            (SELECT  ID_ObjedHla, BINARY_CHECKSUM({0}) AS BinCheck
                                                    FROM            dbo.ObjedHla
                                                    WHERE        (ISNULL(Storno, 0) = 0) AND (Id_Klient IN
                                                                                  (SELECT        Id_Klient
                                                                                    FROM            dbo.Klient
                                                                                    WHERE        (LEN(LTRIM(RTRIM(Fak_email))) > 0) AND (ISNULL(Storno, 0) = 0) {1})) and (YEAR(ObjedHla.Datum) > 2016)) 
                                                    AS dataObjedHla FULL OUTER JOIN
                                                        (SELECT        ID_eMustek, Doklad, BinCheck, ID_wObjedHla
                                                          FROM            dbo.eMustek
                                                          WHERE        (Typ = {2}) and (ID_eParametry = {3})) AS dataMustek ON dataObjedHla.ID_ObjedHla = dataMustek.Doklad
                          WHERE (dataObjedHla.ID_ObjedHla IS NULL) OR
                                (dataMustek.ID_eMustek IS NULL) OR
                                (dataObjedHla.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataObjedHlaZmeny LEFT OUTER JOIN
                          dbo.ObjedHla AS ObjedHla1 ON dataObjedHlaZmeny.ID_ObjedHla = ObjedHla1.ID_ObjedHla"
            , StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp]), App.DB.DB.Klient_where, (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Walks the changed rows in _data and builds one cObjedHla per row. Batches are posted
        /// when they reach _param.Davka rows and again after the last row.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + String.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cObjedHla _objhla;
            List<cObjedHla> _davka = new List<cObjedHla>();
            // The 1-based position of the current row; the finally block compares it with the row
            // count to send the last, partial batch.
            int _radek = 0;
            foreach (DataRow r in _data.Rows)
            {
                try
                {
                    _radek = _data.Rows.IndexOf(r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _radek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    // A live order whose link still carries ID_wObjedHla came from the shop and
                    // its confirmation was not cleared. It is skipped so it is not sent back
                    // before ImportOwn clears that marker.
                    if (!r.Field<Boolean>("Vymaz"))
                    {
                        if (r.Field<Int32?>("ID_ObjedHla").HasValue)
                        {
                            if (r.Field<Int32?>("ID_wObjedHla").HasValue)
                            {
                                App.Log.AddLog(_param.CaptionExp + String.Format(@"při importu objednávky {0} nedošlo k potvrzení stažených změn.
                            Při následující synchronizaci budou změny potvrzeny.", r.Field<Int32?>("ID_ObjedHla")), true);

                                // continue still runs the finally block, so a pending batch is
                                // sent even when the skipped row is the last one.
                                continue;
                            }
                        }
                    }

                    // A deleted order is sent with only its ID and the _Vymaz flag; the detail
                    // columns are null for it in the query anyway.
                    _objhla = new cObjedHla
                    {
                        ID_ObjedHla = r.Field<Int32>("ID_ObjedHla"),
                        _Vymaz = r.Field<Boolean>("Vymaz")
                    };

                    if (!_objhla._Vymaz)
                    {
                        // Carries the checksum computed by the export query with the order, so the
                        // result handling can relate the reply to the current row state.
                        _objhla._BinaryCheck = r.Field<Int32?>("BinCheck");
                        _objhla.Cislo = r.Field<String>("Cislo")?.Trim();
                        _objhla.Datum = r.Field<DateTime?>("Datum");
                        _objhla.Dod_email = r.Field<String>("Dod_email")?.Trim();
                        _objhla.Dod_firma = r.Field<String>("Dod_firma")?.Trim();
                        _objhla.Dod_misto = r.Field<String>("Dod_misto")?.Trim();
                        _objhla.Dod_nazev = r.Field<String>("Dod_nazev")?.Trim();
                        _objhla.Dod_PSC = r.Field<String>("Dod_PSC")?.Trim();
                        _objhla.Dod_tel = r.Field<String>("Dod_tel")?.Trim();
                        _objhla.Dod_ulice = r.Field<String>("Dod_ulice")?.Trim();
                        _objhla.StatDodID = r.Field<Int32?>("ID_StatDod");
                        // Read as a non-nullable Int32, so a null value throws. The catch below
                        // logs that row and leaves it out of the batch.
                        _objhla.ID_Klient = r.Field<Int32>("ID_Klient");
                        _objhla.MenyID = r.Field<Int32?>("ID_Meny");
                        _objhla.StavObjID = r.Field<Int32?>("ID_StavObj");
                        _objhla.ZpDorucNewID = r.Field<Int32?>("ID_ZpDorucNew");
                        _objhla.ZpDorucNewPlatbyID = r.Field<Int32?>("ID_ZpDorucNewPlatby");
                        _objhla.JazykObjed = r.Field<String>("JazykObjed")?.Trim();
                        _objhla.Kurz = r.Field<Decimal?>("Kurz");
                        _objhla.UseKonto = r.Field<Boolean?>("UseKonto");
                        _objhla.Vcelku = r.Field<Boolean?>("Vcelku");
                        // Also non-nullable; a null Sml_na_dalku sends the row to the catch block
                        // in the same way.
                        _objhla.Sml_na_dalku = r.Field<Boolean>("Sml_na_dalku");
                        _objhla.ParcelID = r.Field<String>("DopravcePobockaID")?.Trim();
                        _objhla.ParcelNazev = r.Field<String>("DopravcePobockaName")?.Trim();                        
                    }

                    _davka.Add(_objhla);
                }
                catch (Exception pExc)
                {
                    // The failing row is logged with marker (2). The finally block still runs, so
                    // a batch that is due is sent without this row.
                    App.Log.AddLog(_param.CaptionExp + pExc.GetFullMessage() + " (2); ID: " + r.Field<Int32>("ID_ObjedHla").ToString(), true);
                }
                finally
                {
                    // Example: with Davka 50 and 120 rows, posts happen after rows 50, 100 and
                    // 120. If Davka is 0, the count never equals it once the batch has rows, so
                    // everything goes out in one post at the last row.
                    if (_davka.Count > 0 && (_davka.Count == _param.Davka || _radek == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                // The body is the JSON array of the whole batch, and the shop
                                // token travels as a content header.
                                var content = new StringContent(JsonConvert.SerializeObject(_davka), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);

                                // The call waits synchronously for the response, so batches go out
                                // one after another in row order.
                                HttpResponseMessage response = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/objedhla", content).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult result = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    // Only a 200 response is parsed, and the parsed reply goes to
                                    // ExportResultProcess.
                                    ExportResultProcess(result);
                                }
                                else
                                {
                                    // On any other status the batch is logged with the numeric
                                    // status and is not resent in this run.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ObjedHla): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception pExc)
                        {
                            App.Log.AddLog(_param.CaptionExp + pExc.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Clearing in finally means a failed post does not carry the same rows
                            // into the next batch.
                            _davka.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads orders waiting in the shop and handles each one on its own. An already linked
        /// order only gets its confirmation rebuilt. A new order is inserted with its items,
        /// actions and any VIP extension, then confirmed. A failure in one order is logged and the
        /// loop moves on.
        /// </summary>
        protected override void ImportOwn()
        {
            try
            {
                App.Log.ShowInfo(_param.CaptionImp + "probíhá stažení objednávek ...");

                // Starts from an empty result, which is kept when the GET does not return 200.
                _soResultObjed _result = new _soResultObjed();

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("token", _eshop.API_token);
                    // The token is sent as a default request header on this GET, unlike the POSTs,
                    // which attach it to the content.
                    HttpResponseMessage response = httpClient.GetAsync(_eshop.API_URL + "/synchronizace/objedhlaimport").Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        _result = JsonConvert.DeserializeObject<_soResultObjed>(response.Content.ReadAsStringAsync().Result);
                    }
                    else
                    {
                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ObjedHlaImport): " + response.ReasonPhrase, true);
                    }
                }

                // A non-zero ResultCode from the shop stops the whole import and is logged with
                // marker (2).
                if (_result.ResultCode != 0)
                {
                    App.Log.AddLog(_param.CaptionImp + _result.ResultMsg + " (2)", true);
                    return;
                }

                // With nothing to import, only the console status line is cleared and no log entry
                // is written.
                if (_result.Objed.Count == 0)
                {
                    App.ClearCurrentConsoleLine();
                    return;
                }

                App.Log.AddLog(_param.CaptionImp + String.Format("ke zpracování {0} záznam(ů)", _result.Objed.Count), false);

                String sql;
                _soObjedConfirm _confirm;
                bool _newData;
                int _importedData = 0;

                // Product IDs that make an item a VIP purchase. Only positive configured values
                // are added, so an unset value never matches an item.
                var _vipID = new List<int>();
                if (App.DB.DB.VIP_mes > 0) { _vipID.Add(App.DB.DB.VIP_mes); }
                if (App.DB.DB.VIP_rok > 0) { _vipID.Add(App.DB.DB.VIP_rok); }

                foreach (cObjedHla o in _result.Objed)
                {
                    try
                    {
                        _newData = true;
                        _confirm = null;

                        // The WHERE on objm keeps only link rows whose ID_wObjedHla equals the
                        // shop's order ID. Because of the FULL OUTER JOIN, the order columns are
                        // null when the linked local order no longer exists.
                        sql = string.Format(@"SELECT  obj.*, objm.ID_wObjedHla
                                    FROM (SELECT * FROM dbo.ObjedHla) AS obj FULL OUTER JOIN
                                            (SELECT Doklad AS ID_ObjedHla, ID_wObjedHla FROM dbo.eMustek WHERE (Typ = {0}) and (ID_eParametry = {1})) AS objm 
                                    ON obj.ID_ObjedHla = objm.ID_ObjedHla WHERE (1=1) and (objm.ID_wObjedHla = {2})", (int)_param.BinCheckTyp, _eshop.ID, o.ID);

                        var _nalezene = App.AppConn.Query<cObjedHla>(sql).ToList();
                        // Several links for one shop order make the match ambiguous, so the order
                        // is skipped without a confirmation.
                        if (_nalezene.Count > 1) { App.Log.AddLog(_param.CaptionImp + String.Format("objednávka (ID_wObjedHla: {0}) byla nalezena v Contosu vícekrát.", o.ID), true); continue; }
                        else if (_nalezene.Count == 1)
                        {
                            // A link whose local order is gone is skipped. Nothing is re-inserted
                            // and no confirmation is sent.
                            if (!_nalezene.First().ID_ObjedHla.HasValue) { continue; }

                            //byla nalezena tak vytvoření potvrzení o přečtení modelu
                            _newData = false;
                            _confirm = new _soObjedConfirm();
                            _confirm.ID_wObjedHla = o.ID;
                            _confirm.ID_ObjedHla = _nalezene.First().ID_ObjedHla.Value;

                            // An order that already exists is not saved again; only its
                            // confirmation is rebuilt. This lets a confirmation that failed in an
                            // earlier run be resent.
                            sql = String.Format(@"SELECT opm.ID_ObjedPol, opm.ID_wObjedPol FROM dbo.ObjedPol op INNER JOIN (SELECT ID_eMustek, Doklad AS ID_ObjedPol, ID_wObjedPol FROM dbo.eMustek 
                                WHERE (Typ = {0}) and (ID_eParametry = {1})) AS opm ON op.ID_ObjedPol = opm.ID_ObjedPol WHERE op.ID_ObjedHla = {2}"
                            , (int)enBinCheckTyp.ObjedPol, _eshop.ID, _nalezene.First().ID_ObjedHla.Value);

                            // Gathers the local and shop IDs of the item links that belong to the
                            // existing order, so the confirmation can list them again.
                            List<_soObjedConfirm._ObjedPol> _polozky = App.AppConn.Query<_soObjedConfirm._ObjedPol>(sql).ToList();

                            if (_polozky.Count > 0) { _confirm.Polozky = _polozky; }
                        }
                        else
                        {
                            //pokud nedošlo k propojení modelů, zkontrolujeme, zda je klient synchronizován
                            if (!o.Klient.ID_Klient.HasValue) { App.Log.AddLog(_param.CaptionImp + String.Format("objednávka (ID_wObjedHla: {0}) nemá ještě synchronizovaného klienta.", o.ID), true); continue; }

                            // The shop must supply a local client ID, and that client must exist
                            // locally. Otherwise the order is skipped before anything is written.
                            sql = String.Format(@"Select ID_Klient From Klient Where ID_Klient = {0}", o.Klient.ID_Klient.Value);
                            var _dtKlient = App.AppConn.Query<cKlient>(sql).ToList();
                            if (_dtKlient.Count == 0) { App.Log.AddLog(_param.CaptionImp + String.Format("objednávka (ID_wObjedHla: {0}) má klienta, který neexistuje v Contosu (ID_Klient: {1}).", o.ID, o.Klient.ID_Klient.Value), true); continue; }
                        }
                        
                        // Reached only for an order with no link. The existing-order branch has
                        // already built its confirmation and skips this block.
                        if (_newData)
                        {

                            int _ID_ObjedHla = -1, _ID_ObjedPol = -1, _ID_ObjedHlaAkce = -1;

                            //vytvoření potvrzovací dávky
                            _confirm = new _soObjedConfirm();
                            _confirm.ID_wObjedHla = o.ID;

                            List<_soObjedConfirm._ObjedPol> _confirmPolozky = new List<_soObjedConfirm._ObjedPol>();
                            List<_soObjedConfirm._ObjedAkce> _confirmAkce = new List<_soObjedConfirm._ObjedAkce>();

                            // Header, items, actions and the VIP update commit together. Any
                            // exception rolls all of them back and no confirmation is sent.
                            using (var _trans = App.AppConn.BeginTransaction())
                            {
                                try
                                {
                                    // Inserts the header and its eMustek link in one batch. Typ is
                                    // always 2 and Storno is always 0. The stored checksum is
                                    // computed from the row as saved, over the fields the shop
                                    // supports as in the export, so the next export sees no
                                    // difference and does not send the order back. ID_wObjedHla
                                    // marks the link as still unconfirmed. The IF NOT EXISTS
                                    // branch reuses a stale link row if one already exists for the
                                    // new identity value.
                                    sql = String.Format(@"Declare @BinCheck int, @NewID int = -1
                                        INSERT INTO dbo.ObjedHla
                                            (Id_Klient, ID_Meny, ID_StatDod, ID_StavObj, ID_ZpDorucNewPlatby, ID_ZpDorucNew, Cislo, Datum, Typ, Kurz, Dod_nazev, Dod_firma, 
                                             Dod_ulice, Dod_tel, Dod_email, Dod_PSC, Dod_misto, Storno, Poznamka, Vcelku, UseKonto, Sml_na_dalku, JazykObjed, DopravcePobockaName, DopravcePobockaID, DopravcePobockaJSON)
                                        VALUES
                                            ({0}, @MenyID, @StatDodID, @StavObjID, @ZpDorucNewPlatbyID, @ZpDorucNewID, @Cislo, @Datum, 2, @Kurz, @Dod_nazev, @Dod_firma,
                                             @Dod_ulice, @Dod_tel, @Dod_email, @Dod_PSC, @Dod_misto, 0, @Poznamka, @Vcelku, @UseKonto, @Sml_na_dalku, @JazykObjed, @ParcelNazev, @ParcelID, @ParcelJSON)

                                     set @NewID = SCOPE_IDENTITY()
                                        set @BinCheck = (Select BINARY_CHECKSUM({1}) FROM dbo.ObjedHla WHERE ID_ObjedHla = @NewID)

                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE (Typ = {2}) and (ID_eParametry = {3}) and (Doklad = @NewID))
                                            INSERT INTO eMustek (Typ, Doklad, BinCheck, ID_wObjedHla, ID_eParametry) VALUES ({4}, @NewID, @BinCheck, @ID, {5})
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck WHERE(Typ = {6}) and (ID_eParametry = {7}) and (Doklad = @NewID)

                                        Select @NewID"
                                    , o.Klient.ID_Klient, StringExtension.GetJoinString(_param.BinCheckFields, _eshop.SupportedBinCheckFields[(int)_param.BinCheckTyp]), (int)_param.BinCheckTyp, _eshop.ID, (int)_param.BinCheckTyp, _eshop.ID, (int)_param.BinCheckTyp, _eshop.ID);

                                    // Dapper fills @MenyID, @Cislo and the other parameters from
                                    // the properties of o. @ID is o.ID, the shop's order ID,
                                    // stored in the link's ID_wObjedHla. The client ID is written
                                    // into the SQL text through {0}. The scalar result is the new
                                    // ObjedHla identity.
                                    _ID_ObjedHla = App.AppConn.ExecuteScalar<int>(sql, o, _trans);
                                    _confirm.ID_ObjedHla = _ID_ObjedHla;

                                    //položky objednávky
                                    foreach (cObjedPol op in o.ObjedPol)
                                    {
                                        // Uses the same pattern as the header. Each item is
                                        // inserted with Storno 0, and its link stores the shop
                                        // item ID (@ID from op) in ID_wObjedPol, marking it
                                        // unconfirmed.
                                        sql = String.Format(@"Declare @BinCheck int, @NewID int = -1
                                            INSERT INTO dbo.ObjedPol
                                                (ID_ObjedHla, ID_Zbozi, Ks, CenaJednZaklad, CenaJednDPH, CenaJedn, CenaZaklad, CenaDPH, CenaCelkem, CenaSazba, ZvlastniRez, Storno, Nazev, Typ, Sleva, ID_ZboziSleva, ID_Akce)
                                            VALUES
                                                ({0}, @ZboziID, @Ks, @CenaJednZaklad, @CenaJednDPH, @CenaJedn, @CenaZaklad, @CenaDPH, @CenaCelkem, @CenaSazba, @ZvlastniRez, 0, @Nazev, @Typ, @Sleva, @ZboziSlevaID, @AkceID)

	                                        set @NewID = SCOPE_IDENTITY()
                                            set @BinCheck = (Select BINARY_CHECKSUM({1}) FROM dbo.ObjedPol WHERE ID_ObjedPol = @NewID)

                                            IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE (Typ = {2}) and (ID_eParametry = {3}) and (Doklad = @NewID))
                                                INSERT INTO eMustek (Typ, Doklad, BinCheck, ID_wObjedPol, ID_eParametry) VALUES ({4}, @NewID, @BinCheck, @ID, {5})
                                            ELSE
                                                UPDATE eMustek set BinCheck = @BinCheck WHERE(Typ = {6}) and (ID_eParametry = {7}) and (Doklad = @NewID)

                                            Select @NewID"
                                        , _ID_ObjedHla, _BincheckFieldsObjedPol, (int)enBinCheckTyp.ObjedPol, _eshop.ID, (int)enBinCheckTyp.ObjedPol, _eshop.ID, (int)enBinCheckTyp.ObjedPol, _eshop.ID);

                                        _ID_ObjedPol = App.AppConn.ExecuteScalar<int>(sql, op, _trans);
                                        // Pairs each shop item ID with its new local ID for the
                                        // confirmation.
                                        _confirmPolozky.Add(new _soObjedConfirm._ObjedPol { ID_wObjedPol = op.ID, ID_ObjedPol = _ID_ObjedPol });
                                    }

                                    if (_confirmPolozky.Count > 0) { _confirm.Polozky = _confirmPolozky; }

                                    //aplikované akce
                                    foreach (cObjedAkce oa in o.ObjedAkce)
                                    {
                                        // The action link row has no shop-ID column, so action
                                        // links are never marked as pending and are not cleared
                                        // after confirmation.
                                        sql = String.Format(@"Declare @BinCheck int, @NewID int = -1
                                        INSERT INTO dbo.ObjedHlaAkce
                                            (ID_ObjedHla, ID_Akce, Voucher, Aktivni, StavTxt)
                                        VALUES
                                            ({0}, @AkceID, @Voucher, @Aktivni, @StavTxt)

	                                    set @NewID = SCOPE_IDENTITY()
                                        set @BinCheck = (Select BINARY_CHECKSUM({1}) FROM dbo.ObjedHlaAkce WHERE ID_ObjedHlaAkce = @NewID)

                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE (Typ = {2}) and (ID_eParametry = {3}) and (Doklad = @NewID))
                                            INSERT INTO eMustek (Typ, Doklad, BinCheck, ID_eParametry) VALUES ({4}, @NewID, @BinCheck, {5})
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck WHERE(Typ = {6}) and (ID_eParametry = {7}) and (Doklad = @NewID)

                                        Select @NewID"
                                        , _ID_ObjedHla, _BincheckFieldsObjedAkce, (int)enBinCheckTyp.ObjedAkce, _eshop.ID, (int)enBinCheckTyp.ObjedAkce, _eshop.ID, (int)enBinCheckTyp.ObjedAkce, _eshop.ID);

                                        _ID_ObjedHlaAkce = App.AppConn.ExecuteScalar<int>(sql, oa, _trans);
                                        // Pairs each shop action ID with its new local
                                        // ObjedHlaAkce ID.
                                        _confirmAkce.Add(new _soObjedConfirm._ObjedAkce { ID_wObjedHlaAkce = oa.ID, ID_ObjedHlaAkce = _ID_ObjedHlaAkce });
                                    }

                                    if (_confirmAkce.Count > 0) { _confirm.Akce = _confirmAkce; }
                                    

                                    // VIP items are those with a product ID from the VIP list and
                                    // a positive quantity.
                                    List<cObjedPol> _vip = o.ObjedPol.Where(w => w.ZboziID.HasValue && w.Ks > 0 && _vipID.Contains(w.ZboziID.Value)).ToList();
                                    if (_vip.Count > 0)
                                    {
                                        // The VIP term is extended only when at least one payment
                                        // of the order is marked Uhrazeno.
                                        if (o.ObjedPlatby.Where(w => w.Uhrazeno.Equals(true)).Count() > 0)
                                        {
                                            sql = String.Format(@"Select ID_Klient, Cislo, VIP_od as VIPOd, VIP_do as VIPDo, Fak_email From Klient Where ID_Klient = {0}", o.Klient.ID_Klient.Value);
                                            // Reads the client inside the same transaction, so the
                                            // update that follows uses the same connection state
                                            // as the order inserts.
                                            cKlient _vipKlient = App.AppConn.Query<cKlient>(sql, null, _trans, true).FirstOrDefault();
                                            if (_vipKlient != null)
                                            {
                                                // Only the first matching item of each VIP product
                                                // is counted, and a missing quantity counts as 0.
                                                decimal _vipR = _vip.Where(w => w.ZboziID.Equals(App.DB.DB.VIP_rok)).Select(s => s.Ks).FirstOrDefault().GetValueOrDefault();
                                                decimal _vipM = _vip.Where(w => w.ZboziID.Equals(App.DB.DB.VIP_mes)).Select(s => s.Ks).FirstOrDefault().GetValueOrDefault();

                                                // Converts everything to months, for example 1
                                                // yearly item plus 2 monthly items gives 14 months.
                                                _vipM += (_vipR * 12);
     
                                                _vipKlient.VipOd = DateTime.Today;
                                                // Extends from the current end date when it is today
                                                // or later. When it is null or already past, the
                                                // extension starts today. Example: an end 2 months
                                                // away plus 14 months ends 16 months from now.
                                                _vipKlient.VipDo = _vipKlient.VipDo < DateTime.Today || !_vipKlient.VipDo.HasValue ? DateTime.Today : _vipKlient.VipDo;
                                                // The (int) cast drops any fractional part of the
                                                // month count.
                                                _vipKlient.VipDo = _vipKlient.VipDo.Value.AddMonths((int)_vipM);

                                                sql = "Update Klient set VIP_od = @VIPOd, VIP_do = @VIPDo Where ID_Klient = @ID_Klient";
                                                App.AppConn.Execute(sql, _vipKlient, _trans);
                                            }
                                            else
                                            {
                                                // If the client row is not found, the VIP change is
                                                // only logged and the order itself still commits.
                                                App.Log.AddLog(_param.CaptionImp + String.Format(" nepodařilo se nastavit VIP u klienta ID: {0} pro objednávku ID: {1}", o.Klient.ID_Klient, _confirm.ID_ObjedHla), true);
                                            }
                                        }
                                    }

                                    _trans.Commit();
                                    // Counts only orders saved in this run; confirmations resent
                                    // for existing orders are not counted.
                                    _importedData++;
                                }
                                catch (Exception pExc)
                                {
                                    _trans.Rollback();
                                    App.Log.AddLog(_param.CaptionImp + pExc.GetFullMessage() + String.Format(" nepodařilo se uložit objednávku ID_wObjedHla: {0} (4)", o.ID), true);
                                    // After a rollback no confirmation is sent, so the order has
                                    // no link and is treated as new on the next run.
                                    continue;
                                }
                            }
                        }

                        // Both new orders and already linked orders reach this point with a
                        // confirmation to send.
                        if (_confirm != null)
                        {
                            _soResult _result_conf = new _soResult();

                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(_confirm), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);

                                HttpResponseMessage response = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/objedhlaimportid", content).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _result_conf = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    // After the shop accepts, the pending markers on the header
                                    // link and on each item link are cleared. From then on, the
                                    // export no longer skips this order. These updates run outside
                                    // the transaction.
                                    if (_result_conf.ResultCode == 0)
                                    {
                                        App.AppConn.Execute(string.Format(@"Update eMustek set ID_wObjedHla = null where Typ = {0} and ID_eParametry = {1} and Doklad = {2}", (int)_param.BinCheckTyp, _eshop.ID, _confirm.ID_ObjedHla));
                                        foreach (_soObjedConfirm._ObjedPol po in _confirm.Polozky)
                                        {
                                            App.AppConn.Execute(string.Format(@"Update eMustek set ID_wObjedPol = null where Typ = {0} and ID_eParametry = {1} and Doklad = {2}", (int)enBinCheckTyp.ObjedPol, _eshop.ID, po.ID_ObjedPol));
                                        }
                                    }
                                    else
                                    {
                                        // When the shop rejects the confirmation, the markers stay
                                        // in place. The next run finds the link and rebuilds the
                                        // confirmation.
                                        App.Log.AddLog(_param.CaptionImp + _result_conf.ResultMsg, true);
                                    }

                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ObjedHlaImportID): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                    }
                    catch (Exception pExc)
                    {
                        // Marker (3) is a failure in one order; the loop continues with the next
                        // order.
                        App.Log.AddLog(_param.CaptionImp + pExc.GetFullMessage() + " (3)", true);
                    }
                }

                // Logs a summary only when at least one new order was saved.
                if (_importedData > 0) { App.Log.AddLog(_param.CaptionImp + " zpracováno " + _importedData.ToString() + " záznam(ů)", false); }
            }
            catch (Exception pExc)
            {
                // Marker (1) is a failure outside the per-order loop, such as the download itself.
                App.Log.AddLog(_param.CaptionImp + pExc.GetFullMessage() + " (1)", true);
            }
        }
    }
}
