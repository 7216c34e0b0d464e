/*
 * Pushes local records to an eshop's synchronization API in batches. Each class sets its caption,
 * record type, checksum fields and a SQL query in its constructor, and its ExportOwn turns the
 * rows in _data, read by the column names that query selects, into API items. Each query joins the
 * source data against eMustek rows of the same type and eshop. It returns only records that are
 * new, gone from the source, or whose checksum or sums differ from the stored ones. Items are
 * posted as JSON whenever the list reaches _param.Davka or the last row has been handled, and an
 * OK reply is deserialized into _soResult and passed to ExportResultProcess.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

using ElreTec.Core.Extensions;

using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.Types;

using Dapper;

using TaldeRia.Models;

namespace TaldeRia.Core.PelneNor.v1
{
    #region Klienti Mustek
    /// <summary>
    /// Exports per-client account balances (credit notes, consignment, buy-out) for clients already
    /// tracked in eMustek, and writes the sent sums back so unchanged balances are skipped on the
    /// next run.
    /// </summary>
    class csKlientMustek : _RenrenorBase
    {
        /// <summary>
        /// Davka is not set here, so the batch size stays whatever _param held before this
        /// constructor ran.
        /// </summary>
        public csKlientMustek(Eshop pEshop) : base (pEshop)
        {
            _param.CaptionExp = $"Konto klienta - export (eshop č. {_eshop.ID}): ";
            _param.BinCheckTyp = enBinCheckTyp.Klienti;
            // dataKlienti holds only clients that have an eMustek row of this type and eshop, with
            // each missing sum turned into 0. KontoDobropis negates the summed Zbyva of non-storno
            // Typ 2 sales, so a total of -300 becomes 300. A mustek row without a matching client
            // leaves the dataKlienti columns NULL, and NULL <> x is never true, so such rows drop
            // out. The result is only clients whose current sums differ from Konto_dobropis,
            // Konto_komise or Konto_vykup, with NULL stored values counting as 0.
            _param.SQLExp = $@"SELECT dataKlienti.Id_Klient, dataKlienti.SumDobropis, dataKlienti.SumKomise, dataKlienti.SumVykup
                            FROM (SELECT dbo.Klient.Id_Klient, ISNULL(KontoKomise.SumKomise, 0) AS SumKomise, ISNULL(KontoVykup.SumVykup, 0) AS SumVykup, ISNULL(KontoDobropis.SumDobropis, 0) AS SumDobropis
                                         FROM  dbo.Klient LEFT OUTER JOIN
                                               (SELECT        Id_Klient, -(1 * SUM(Zbyva)) AS SumDobropis
                                                                                      FROM            dbo.vProdej
                                                                                      WHERE(Storno = 0) AND (Typ = 2)
                                                                                      GROUP BY Id_Klient) AS KontoDobropis ON dbo.Klient.Id_Klient = KontoDobropis.Id_Klient LEFT OUTER JOIN
                                                                                    (SELECT        ID_Klient, SUM(Zbyva) AS SumVykup
                                                                                      FROM            dbo.vVykup
                                                                                      WHERE(Storno = 0)
                                                                                      GROUP BY ID_Klient) AS KontoVykup ON dbo.Klient.Id_Klient = KontoVykup.ID_Klient LEFT OUTER JOIN
                                                                                    (SELECT        ID_Klient, SUM(ZbyvaZaplatit) AS SumKomise
                                                                                      FROM            dbo.vKomise
                                                                                      WHERE(Storno = 0)
                                                                                      GROUP BY ID_Klient) AS KontoKomise ON dbo.Klient.Id_Klient = KontoKomise.ID_Klient
                                                      WHERE(dbo.Klient.Id_Klient IN
                                                                                    (SELECT        Doklad AS ID_Klient
                                                                                      FROM            dbo.eMustek
                                                                                      WHERE(Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})))) AS dataKlienti FULL OUTER JOIN
                                                 (SELECT        ID_eMustek, Doklad, Konto_dobropis, Konto_komise, Konto_vykup
                                                   FROM            dbo.eMustek AS eMustek_1
                                                   WHERE(Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataKlienti.Id_Klient = dataMustek.Doklad
                            WHERE (dataKlienti.SumDobropis <> ISNULL(dataMustek.Konto_dobropis, 0)) OR
                                  (dataKlienti.SumKomise <> ISNULL(dataMustek.Konto_komise, 0)) OR
                                  (dataKlienti.SumVykup <> ISNULL(dataMustek.Konto_vykup, 0))";

            System.Console.WriteLine("");
        }

        /// <summary>
        /// Every row becomes a cMustek of type _023 carrying the client ID and the three sums;
        /// batches go to /synchronizace/klientimustek.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cMustek item;
            List<cMustek> items = new List<cMustek>();
            int i = 0;

            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    // i is set before anything that can fail, so the finally block still
                    // recognizes the last row and sends the remaining batch even when building
                    // that row's item throws.
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + $" příprava dávky  ({i}/{_data.Rows.Count})");

                    // Client balances are never sent as deletions here: _Vymaz is always false, so
                    // the branch below always fills the fields.
                    item = new cMustek()
                    {
                        _Vymaz = false
                    };

                    if (!item._Vymaz)
                    {
                        item.Typ = eMustekType._023;
                        // The client ID is what eMustek stores as Doklad for this type, as the
                        // join in SQLExp shows.
                        item.ID_Doklad = dr.Field<int>("ID_Klient");


                        item.klKonto_dobropisy = dr.Field<decimal?>("SumDobropis");
                        item.klKonto_komise = dr.Field<decimal?>("SumKomise");
                        item.klKonto_vykup = dr.Field<decimal?>("SumVykup");
                    }

                    items.Add(item);
                }
                catch (Exception ex)
                {
                    // A failing row is logged with suffix (2) and its ID and is not added, so it
                    // is missing from the batch and later rows fill the batch instead.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + dr.Field<int?>("ID_Klient"), true);
                }
                finally
                {
                    #region Odeslání dávky k vyřízení
                    // Flush rule: with Davka 1000 and 2500 rows, batches go out at rows 1000 and
                    // 2000 with 1000 items each, and at row 2500 with the remaining 500. The Count
                    // > 0 test skips posting when every row since the last flush failed.
                    if (items.Count > 0 && (items.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            #region Odeslání dat ke zpracování
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // A new HttpClient is created and disposed per batch, and the calls
                            // block on .Result, so ExportOwn sends one batch at a time and waits
                            // for each reply.
                            using (var client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(items), Encoding.UTF8, "application/json");
                                // The eshop's API token travels as a custom "token" header on the
                                // content, not as an Authorization header.
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/klientimustek", content).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    // Only status 200 counts as success. Any other status is
                                    // logged with its numeric code and reason phrase, and that
                                    // batch's results are not processed.
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(soResult);
                                }
                                else App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (KlientiMustek): {response.ReasonPhrase}", true);
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Clearing in finally empties the list whether the post succeeded,
                            // returned an error status or threw, so a failed batch is dropped for
                            // this run rather than retried.
                            items.Clear();
                        }
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Writes the sums sent for one client back into its eMustek row, so the comparison in
        /// SQLExp finds them equal next time and the client is not resent. Returns false and
        /// changes nothing when item.ID is not among the rows in _data.
        /// </summary>
        protected override bool SaveMustek(_soResult.Zaznam item)
        {
            bool result = false;
            // DataTable.Select filter on the ID from the result record; the first matching row
            // supplies the sums.
            DataRow[] drs = _data.Select($"ID_Klient = {item.ID}");

            if (drs.Count() > 0)
            {
                using (var cmd = App.AppConn.CreateCommand())
                {
                    cmd.CommandText = @"Update eMustek set Konto_komise = @Konto_komise, Konto_vykup = @Konto_vykup, Konto_dobropis = @Konto_dobropis 
                    WHERE (Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)";
                    cmd.Parameters.AddWithValue("Typ", _param.BinCheckTyp);
                    cmd.Parameters.AddWithValue("EshopID", _eshop.ID);
                    cmd.Parameters.AddWithValue("Doklad", item.ID);
                    cmd.Parameters.AddWithValue("Konto_komise", drs[0].Field<decimal?>("SumKomise"));
                    cmd.Parameters.AddWithValue("Konto_vykup", drs[0].Field<decimal?>("SumVykup"));
                    cmd.Parameters.AddWithValue("Konto_dobropis", drs[0].Field<decimal?>("SumDobropis"));

                    // Updates every eMustek row that matches the type, client and eshop.
                    cmd.ExecuteNonQuery();

                    result = true;
                }
            }

            return result;
        }
    }
    #endregion


    #region BlackList
    /// <summary>
    /// Exports eBlackList route entries, including deletions of entries that were synced before but
    /// no longer exist.
    /// </summary>
    class csBlackList : _RenrenorBase
    {
        public csBlackList(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = $"Blacklist (routy) - export (eshop č. {_eshop.ID}): ";
            _param.BinCheckTyp = enBinCheckTyp.BlackList;
            _param.BinCheckFields = "ID_eBlackList,ID_eParametry,RoutaTyp,RoutaID,ID_eParametryVazby";
            // ISNULL takes the ID from eMustek.Doklad when the blacklist row is gone, and Vymaz is
            // 1 exactly then. For example, a Doklad 15 with no eBlackList row 15 yields
            // ID_eBlackList 15, Vymaz 1 and NULL data columns. New entries (no eMustek row) and
            // entries whose BINARY_CHECKSUM differs from the stored BinCheck (NULL counting as 0)
            // come back with Vymaz 0. The checksum covers BinCheckFields passed through
            // GetJoinString with the eshop's SupportedBinCheckFields entry for this type.
            _param.SQLExp = $@"SELECT  ISNULL(dataBL.ID_eBlackList, dataMustek.Doklad) AS ID_eBlackList, dataBL.BinCheck, CAST(CASE WHEN dataBL.ID_eBlackList IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, dataBL.ID_eParametry, 
                                    dataBL.ID_eParametryVazby, dataBL.RoutaTyp, dataBL.RoutaID
                            FROM  (SELECT ID_eBlackList, ID_eParametry, RoutaTyp, RoutaID, ID_eParametryVazby, BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS BinCheck
                                    FROM  dbo.eBlackList) AS dataBL FULL OUTER JOIN
                                        (SELECT   ID_eMustek, Doklad, BinCheck
                                            FROM  dbo.eMustek
                                            WHERE (Typ = {(int)_param.BinCheckTyp}) AND (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataBL.ID_eBlackList = dataMustek.Doklad
                        WHERE    (dataBL.ID_eBlackList IS NULL) OR
                                 (dataMustek.ID_eMustek IS NULL) OR
                                 (dataBL.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        /// <summary>
        /// Builds cBlackList items, sending only ID and the deletion flag for removed entries, and
        /// posts them to /synchronizace/blacklist.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cBlackList item;
            List<cBlackList> items = new List<cBlackList>();
            int i = 0;

            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + $" příprava dávky  ({i}/{_data.Rows.Count})");

                    // A deletion item carries only ID and _Vymaz, because its data columns are all
                    // NULL.
                    item = new cBlackList()
                    {
                        ID = dr.Field<int>("ID_eBlackList"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };

                    if (!item._Vymaz)
                    {
                        item._BinaryCheck = dr.Field<int?>("BinCheck");
                        item.ParametryID = dr.Field<int?>("ID_eParametry");
                        item.ParametryVazbyID = dr.Field<int?>("ID_eParametryVazby");
                        // A NULL RoutaTyp stays null after the cast and is replaced by 0; a stored
                        // 3 becomes (eRoutaType)3.
                        item.RoutaTyp = (eRoutaType?)dr.Field<byte?>("RoutaTyp") ?? 0;
                        item.RoutaID = dr.Field<int?>("RoutaID");
                    }

                    items.Add(item);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + dr.Field<int>("ID_eBlackList"), true);
                }
                finally
                {
                    #region Odeslání dávky k vyřízení
                    // Same batching as the other exports: post when the list reaches Davka or
                    // after the last row.
                    if (items.Count > 0 && (items.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            #region Odeslání dat ke zpracování
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(items), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/blacklist", content).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(soResult);
                                }
                                else App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (Blacklist): {response.ReasonPhrase}", true);
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            items.Clear();
                        }
                    }
                    #endregion
                }
            }
        }
    }
    #endregion


    #region Komise položky
    /// <summary>
    /// Exports consignment contract items, but only for contracts the eshop already tracks (eMustek
    /// rows with Typ 29), in batches of 1000.
    /// </summary>
    class csKomisePol : _RenrenorBase
    {
        public csKomisePol(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = $"Komise položky - export (eshop č. {_eshop.ID}): ";
            _param.BinCheckTyp = enBinCheckTyp.KomisePol;
            // The p. and k. prefixes match the aliases inside SQLExp; without them ID_ZboziPol
            // would be ambiguous there.
            _param.BinCheckFields = "p.ID_ZboziPol,ID_Smlouvy,ID_Zbozi,Cislo,Nazev_CZ,Vyrizeno,aktCenaProdCelkem,Ks,VyplacenoKS,VracenoKs,VyplatitKS,k.VyplatitAkt,k.Narok";
            _param.Davka = 1000;
            // The source reads non-storno items from vKomiseNewPol and left-joins per-item sums of
            // Ks and kntNarok from vKomiseNewKonto rows whose Dat_splat is not later than now, so
            // VyplatitAkt and Narok stay NULL for items without such rows. A missing source side
            // shows as NULL ID_Smlouvy, which marks a deletion, and the ID then comes from
            // eMustek.Doklad. Because the checksum includes VyplatitAkt and Narok, an item can be
            // resent just because more konto rows have become due.
            _param.SQLExp = $@"SELECT ISNULL(dataKomPol.ID_ZboziPol, dataMustek.Doklad) AS ID_ZboziPol, dataKomPol.ID_Smlouvy, dataKomPol.ID_Zbozi, dataKomPol.Cislo, dataKomPol.Nazev_CZ, dataKomPol.Vyrizeno, dataKomPol.aktCenaProdCelkem as CenaProd, 
	                            dataKomPol.Ks, dataKomPol.VyplacenoKS, dataKomPol.VracenoKs, dataKomPol.VyplatitKS, dataKomPol.BinCheck, CAST(CASE WHEN dataKomPol.ID_Smlouvy IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz,
	                            dataKomPol.VyplatitAkt, dataKomPol.Narok
                            FROM (Select p.ID_ZboziPol, ID_Smlouvy, ID_Zbozi, Cislo, Nazev_CZ, Vyrizeno, aktCenaProdCelkem, Ks, VyplacenoKS, VracenoKs, VyplatitKS, k.VyplatitAkt, k.Narok,
	                            BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS BinCheck
	                            from vKomiseNewPol p left outer join
		                            (Select ID_ZboziPol, SUM(Ks) VyplatitAkt,SUM(kntNarok) Narok from vKomiseNewKonto where Dat_splat <= getdate() group by ID_ZboziPol) k on p.ID_ZboziPol = k.ID_ZboziPol
		                            Where ID_Smlouvy in (Select Doklad as ID_Smlovy From eMustek Where typ = 29 and ID_eParametry = {pEshop.ID}) and p.Storno = 0) AS dataKomPol FULL OUTER JOIN
			                            (SELECT  ID_eMustek, Doklad, BinCheck FROM dbo.eMustek
		                            WHERE (Typ = {(int)_param.BinCheckTyp}) AND (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataKomPol.ID_ZboziPol = dataMustek.Doklad
                            WHERE (dataKomPol.ID_ZboziPol IS NULL) OR
	                            (dataMustek.ID_eMustek IS NULL) OR
                                (dataKomPol.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        /// <summary>
        /// Maps each row to a cSmlouvyPol, with the quantity and amount columns kept nullable, and
        /// posts batches to /synchronizace/smlouvypol.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cSmlouvyPol item;
            List<cSmlouvyPol> items = new List<cSmlouvyPol>();
            int i = 0;

            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + $" příprava dávky  ({i}/{_data.Rows.Count})");

                    // ID and Vymaz are read for every row. A deletion row has NULL ID_Smlouvy and
                    // ID_Zbozi, where Field<int> would throw, and the branch below reads them only
                    // when _Vymaz is false.
                    item = new cSmlouvyPol()
                    {
                        ID = dr.Field<int>("ID_ZboziPol"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };

                    if (!item._Vymaz)
                    {
                        item._BinaryCheck = dr.Field<int?>("BinCheck");
                        item.SmlouvyID = dr.Field<int>("ID_Smlouvy");
                        item.ZboziID = dr.Field<int>("ID_Zbozi");
                        // Number and name are trimmed, and a NULL stays null through the ?.
                        // operator.
                        item.CisloZb = dr.Field<string>("Cislo")?.Trim();
                        item.NazevZb = dr.Field<string>("Nazev_CZ")?.Trim();
                        item.CenaProd = dr.Field<decimal?>("CenaProd");
                        item.Mnoz_celkem = dr.Field<decimal?>("Ks");
                        item.Mnoz_vyplaceno = dr.Field<decimal?>("VyplacenoKS");
                        item.Mnoz_vraceno = dr.Field<decimal?>("VracenoKs");
                        item.Mnoz_vyplatit = dr.Field<decimal?>("VyplatitKS");
                        item.Mnoz_vyplatitAkt = dr.Field<decimal?>("VyplatitAkt");
                        item.NarokAkt = dr.Field<decimal?>("Narok");
                    }

                    items.Add(item);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + dr.Field<int>("ID_ZboziPol"), true);
                }
                finally
                {
                    #region Odeslání dávky k vyřízení
                    // Batches hold up to the 1000 items set in the constructor.
                    if (items.Count > 0 && (items.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            #region Odeslání dat ke zpracování
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(items), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/smlouvypol", content).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(soResult);
                                }
                                else App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (Komise položky): {response.ReasonPhrase}", true);
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            items.Clear();
                        }
                    }
                    #endregion
                }
            }
        }
    }
    #endregion


    #region Komise smlouvy
    /// <summary>
    /// Exports consignment contracts themselves, filtered by the eshop's account-sync settings, in
    /// batches of 1000.
    /// </summary>
    class csKomise : _RenrenorBase
    {
        public csKomise(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = $"Komise smlouvy - export (eshop č. {_eshop.ID}): ";
            _param.BinCheckTyp = enBinCheckTyp.Komise;
            _param.BinCheckFields = "ID_Smlouvy, ID_Klient, CisloSml, DruhSml, Dat_smlouvy, Dat_platnost, StavsmlKod, Konto, Vyuctovano, Vyplaceno";
            _param.Davka = 1000;
            // soucinosti is extra WHERE text appended to the vKomiseNew filter. It starts empty,
            // so with KontoSynchro on and neither option set, every non-storno contract with
            // StavsmlKod above 1 is a candidate.
            string soucinosti = "";
            if (!pEshop.KontoSynchro)
            {
                // With account sync off, the source is narrowed to ID_Smlouvy -1. Contracts synced
                // earlier then have no source row and come back as deletions (Vymaz 1), unless one
                // has ID -1.
                soucinosti += " and (ID_Smlouvy = -1)";
            }
            else
            {
                if (pEshop.KontoKlientSkupID != null)
                {
                    // Limits contracts to clients of the configured group; a NULL Aktivni counts
                    // as active through ISNULL(..., 1).
                    soucinosti += $" and ID_Klient in (Select ID_Klient from KlientSkupMustek where ISNULL(Aktivni,1) = 1 and ID_KlientSkup = {pEshop.KontoKlientSkupID})";
                }
                if (pEshop.KontoSmlouvyOD != null)
                {
                    // Only the date part is written, so with >= a contract dated at any time on
                    // that day is included.
                    soucinosti += " and (Dat_smlouvy >= '" + pEshop.KontoSmlouvyOD.Value.ToString("yyyy-MM-dd") + "')";
                }
            }

            // Dat_platnost is ProdlouzenoDo when set, otherwise kDat_ukonceni. The inner select
            // renames columns: the view's Vyplaceno becomes Vyuctovano and its Zaplaceno becomes
            // Vyplaceno, and the checksum is computed over these renamed columns. DruhSml and
            // StavsmlKod are cast to tinyint so ExportOwn can read them as byte.
            _param.SQLExp = $@"SELECT ISNULL(dataKomise.ID_Smlouvy, dataMustek.Doklad) AS ID_Smlouvy, dataKomise.ID_Klient, dataKomise.CisloSml, dataKomise.Dat_smlouvy, dataKomise.Dat_platnost, dataKomise.DruhSml, dataKomise.StavsmlKod, dataKomise.Konto,
                                       dataKomise.BinCheck, CAST(CASE WHEN dataKomise.ID_Smlouvy IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, dataKomise.Vyuctovano, dataKomise.Vyplaceno
                                FROM (SELECT ID_Smlouvy, ID_Klient, CisloSml, Dat_smlouvy, Dat_platnost, Konto, Cast(DruhSml as tinyint) DruhSml, cast(StavsmlKod as tinyint) StavsmlKod, Vyuctovano, Vyplaceno,
                                    BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS BinCheck
		                                FROM (SELECT ID_Smlouvy, ID_Klient, CisloSml, Dat_smlouvy, CASE WHEN ProdlouzenoDo IS NULL THEN kDat_ukonceni ELSE ProdlouzenoDo END AS Dat_platnost, DruhSml, StavsmlKod, Konto, Vyplaceno as Vyuctovano, Zaplaceno as Vyplaceno
				                                FROM dbo.vKomiseNew WHERE (Storno = 0) AND (StavsmlKod > 1) {soucinosti}) AS tmp) AS dataKomise FULL OUTER JOIN
					                                (SELECT  ID_eMustek, Doklad, BinCheck FROM dbo.eMustek
					                                 WHERE (Typ = {(int)_param.BinCheckTyp}) AND (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataKomise.ID_Smlouvy = dataMustek.Doklad
                                WHERE (dataKomise.ID_Smlouvy IS NULL) OR
                                      (dataMustek.ID_eMustek IS NULL) OR
                                      (dataKomise.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        /// <summary>
        /// Maps each row to a cSmlouvy and posts batches to /synchronizace/smlouvy; status errors
        /// are logged under "Smlouvy".
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cSmlouvy item;
            List<cSmlouvy> items = new List<cSmlouvy>();
            int i = 0;

            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + $" příprava dávky  ({i}/{_data.Rows.Count})");

                    item = new cSmlouvy()
                    {
                        ID = dr.Field<int>("ID_Smlouvy"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };

                    if (!item._Vymaz)
                    {
                        item._BinaryCheck = dr.Field<int?>("BinCheck");
                        item.KlientID = dr.Field<int>("ID_Klient");
                        item.Cislo = dr.Field<string>("CisloSml")?.Trim();
                        // The contract's Konto column is sent as Vyplatit.
                        item.Vyplatit = dr.Field<decimal?>("Konto");
                        item.Vyuctovano = dr.Field<decimal?>("Vyuctovano");
                        item.Vyplaceno = dr.Field<decimal?>("Vyplaceno");
                        item.DatSml = dr.Field<DateTime?>("Dat_smlouvy");
                        item.PlatDo = dr.Field<DateTime?>("Dat_platnost");
                        // The bytes are cast straight to the enums; a code with no named enum
                        // member still casts without error.
                        item.DruhSml = (eSmlouvyDruhType)dr.Field<byte>("DruhSml");
                        item.Stav = (eSmlouvyStavType)dr.Field<byte>("StavsmlKod");
                    }


                    items.Add(item);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + dr.Field<int>("ID_Smlouvy"), true);
                }
                finally
                {
                    #region Odeslání dávky k vyřízení
                    // Flushes at 1000 items or after the last row, like the other exports.
                    if (items.Count > 0 && (items.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            #region Odeslání dat ke zpracování
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(items), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/smlouvy", content).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(soResult);
                                }
                                else App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (Smlouvy): {response.ReasonPhrase}", true);
                            }
                            #endregion
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            items.Clear();
                        }
                    }
                    #endregion
                }
            }
        }
    }
    #endregion
}
