/*
 * Keeps an e-shop's goods in step with the local Zbozi table through the shop's HTTP API, and
 * pulls the shop's watch records back into wSledovani. The constructor builds one SQL query that
 * compares current goods with this shop's eMustek rows and returns only new, changed or
 * no-longer-exported goods. ExportOwn turns those rows into cZbozi objects, posts them in batches
 * and passes each reply to ExportResultProcess. SaveMustek writes one reply record into eMustek,
 * taking the quantity from the same query result in _data. ImportSledovani runs on its own and
 * resumes from an ID kept in Registry.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Types;
using TaldeRia.Models;
using Dapper;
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
    /// Every setting goes into _param, which comes from the base class; ExportOwn and SaveMustek
    /// both read _data, whose columns are the ones _param.SQLExp selects.
    /// </summary>
    class csZbozi :_RenrenorBase
    {
        /// <summary>
        /// Log prefix for ImportSledovani, kept apart from _param.CaptionExp, which prefixes the
        /// export messages.
        /// </summary>
        string _captionImpSled;

        public csZbozi(TaldeRia.Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Zboží - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _captionImpSled = "Zboží - import sledování (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = TaldeRia.Core.enBinCheckTyp.Zbozi;
            // Columns fed to BINARY_CHECKSUM after GetJoinString combines them with the shop's
            // SupportedBinCheckFields for this type; a change in any checksummed column changes
            // BinCheck and resends the item. The four descriptions are cast to varchar(max) before
            // they go into the checksum.
            _param.BinCheckFields = "zb.ID_Zbozi, zb.ID_Nomenklatura, zb.ID_Nomenklatura2, zb.ID_Nomenklatura3, zb.ID_Nomenklatura4, zb.ID_Jednotky, zb.Cislo, zb.Typ, zb.Komise, zb.EAN, zb.PLU, zb.Storno, zb.Export_web_ID, zb.ProdCenaOK,zb.xGUID, zb.Nazev_CZ, zb.Nazev_DE, \r\n                zb.Nazev_EN, zb.Nazev_SK, CAST(zb.Popis_CZ as varchar(max)), CAST(zb.Popis_DE as varchar(max)), CAST(zb.Popis_EN as varchar(max)), CAST(zb.Popis_SK as varchar(max)), zb.Stitky, zb.StitkyPar";

            // The query below lists only differences. Goods whose Export_web_ID list contains this
            // shop's ID and that are not cancelled are full-outer-joined to this shop's eMustek
            // rows of type Zbozi. A row is kept when either side is missing, when the available
            // quantity (Mnoz_akt minus Mnoz_blok) differs from the stored Mnoz, or when the
            // checksum differs. Wrapping Export_web_ID in commas makes ID 5 match '3,5,7' but not
            // '15'. Vymaz is 1 when the goods no longer qualify; ID_Zbozi then comes from
            // eMustek.Doklad and every zb1 column is NULL.
            App.AppConn.Execute("spGetStitky");
            // When ArchivLastMonth is positive, the second query also drops goods whose available
            // quantity is zero or less, unless their latest vSkladPohyby movement is newer than
            // that many months. The value is negated for DATEADD, so 6 gives DATEADD(MONTH, -6,
            // GETDATE()). Goods with no stock and no movement at all fail that test, so any of
            // them already in eMustek come back with Vymaz = 1. Its placeholders shift by one: {3}
            // is the month offset, {4} the type and {5} the shop.
            var vFilterProdCena = "";

            // With the global price check on, only goods with ProdCenaOK = 1 qualify. Goods that
            // lose the flag drop out of the query and are reported for deletion if they are
            // already in eMustek.
            if (App.Renrenor.UseKontrolaProdCena)
                vFilterProdCena = " and (ISNULL(zb.ProdCenaOK,0) = 1)";

            //pokud je aktivovaná archivace, pak výjmout zboží bez skladových pohybů v posledních ? měsících
            if (_eshop.ArchivLastMonth <= 0)
                _param.SQLExp = string.Format(@"SELECT ISNULL(dtZbZmeny.ID_Zbozi, dtZbZmeny.ID_ZboziDel) AS ID_Zbozi, dtZbZmeny.Mnoz_akt, zb1.ID_Nomenklatura, zb1.ID_Nomenklatura2, zb1.ID_Nomenklatura3, zb1.ID_Nomenklatura4, zb1.ID_Jednotky, zb1.Cislo, zb1.Typ, 
                                zb1.Komise, zb1.EAN, zb1.PLU, zb1.Nazev_CZ, zb1.Popis_CZ, zb1.Nazev_EN, zb1.Popis_EN, zb1.Nazev_DE, zb1.Popis_DE, zb1.Nazev_SK, zb1.Popis_SK, zb1.xGUID,
		                        zb1.Stitky, zb1.StitkyPar, dtZbZmeny.BinCheck, CAST(CASE WHEN dtZbZmeny.ID_Zbozi IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT dtZb.ID_Zbozi, dtZb.Mnoz_akt, dtZb.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_ZboziDel
                            FROM (SELECT zb.ID_Zbozi, ISNULL(vZb.Mnoz_akt, 0) - ISNULL(vZb.Mnoz_blok, 0) AS Mnoz_akt, BINARY_CHECKSUM({0}) as BinCheck
                                    FROM  dbo.Zbozi zb INNER JOIN dbo.vZbozi vZb ON zb.ID_Zbozi = vZb.ID_Zbozi
                                    WHERE (',' + zb.Export_web_ID + ',' like '%,{1},%') AND (ISNULL(zb.Storno, 0) = 0) {2}) AS dtZb FULL OUTER JOIN
                                        (SELECT ID_eMustek, Doklad, Mnoz, BinCheck FROM dbo.eMustek
                                            WHERE (Typ = {3}) and (ID_eParametry = {4})) AS dataMustek ON dtZb.ID_Zbozi = dataMustek.Doklad
                             WHERE (dtZb.ID_Zbozi IS NULL) OR (dataMustek.ID_eMustek IS NULL) OR
                                   (ISNULL(dtZb.Mnoz_akt, 0) <> ISNULL(dataMustek.Mnoz, 0)) OR
                                   (dtZb.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dtZbZmeny LEFT OUTER JOIN
                             dbo.Zbozi zb1 ON dtZbZmeny.ID_Zbozi = zb1.ID_Zbozi", StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), this._eshop.ID, vFilterProdCena, (int)_param.BinCheckTyp, pEshop.ID);
            else
                _param.SQLExp = string.Format(@"SELECT ISNULL(dtZbZmeny.ID_Zbozi, dtZbZmeny.ID_ZboziDel) AS ID_Zbozi, dtZbZmeny.Mnoz_akt, zb1.ID_Nomenklatura, zb1.ID_Nomenklatura2, zb1.ID_Nomenklatura3, zb1.ID_Nomenklatura4, zb1.ID_Jednotky, zb1.Cislo, zb1.Typ, 
                                zb1.Komise, zb1.EAN, zb1.PLU, zb1.Nazev_CZ, zb1.Popis_CZ, zb1.Nazev_EN, zb1.Popis_EN, zb1.Nazev_DE, zb1.Popis_DE, zb1.Nazev_SK, zb1.Popis_SK, zb1.xGUID,
		                        zb1.Stitky, zb1.StitkyPar, dtZbZmeny.BinCheck, CAST(CASE WHEN dtZbZmeny.ID_Zbozi IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT dtZb.ID_Zbozi, dtZb.Mnoz_akt, dtZb.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_ZboziDel
                            FROM (
								    Select tmp.ID_Zbozi, tmp.Mnoz_akt, tmp.BinCheck from (
									    SELECT zb.ID_Zbozi, ISNULL(vZb.Mnoz_akt, 0) - ISNULL(vZb.Mnoz_blok, 0) AS Mnoz_akt, BINARY_CHECKSUM({0}) as BinCheck
										    FROM  dbo.Zbozi zb INNER JOIN dbo.vZbozi vZb ON zb.ID_Zbozi = vZb.ID_Zbozi
										    WHERE (',' + zb.Export_web_ID + ',' like '%,{1},%') AND (ISNULL(zb.Storno, 0) = 0) {2}
								    ) tmp left outer join (
											    Select ID_Zbozi, Datum from (
											    select ID_Zbozi, Datum, row_number() OVER (partition BY id_zbozi ORDER BY datum desc) AS poradi from vSkladPohyby where id_zbozi is not null) tmp
											    where tmp.poradi = 1
								    ) poh on tmp.ID_Zbozi = poh.ID_Zbozi
								    where (tmp.Mnoz_akt > 0) or (tmp.Mnoz_akt <= 0 and poh.Datum > DATEADD(MONTH, {3}, GETDATE()))
                                ) AS dtZb FULL OUTER JOIN
                                        (SELECT ID_eMustek, Doklad, Mnoz, BinCheck FROM dbo.eMustek
                                            WHERE (Typ = {4}) and (ID_eParametry = {5})) AS dataMustek ON dtZb.ID_Zbozi = dataMustek.Doklad
                             WHERE (dtZb.ID_Zbozi IS NULL) OR (dataMustek.ID_eMustek IS NULL) OR
                                   (ISNULL(dtZb.Mnoz_akt, 0) <> ISNULL(dataMustek.Mnoz, 0)) OR
                                   (dtZb.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dtZbZmeny LEFT OUTER JOIN
                             dbo.Zbozi zb1 ON dtZbZmeny.ID_Zbozi = zb1.ID_Zbozi", StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), this._eshop.ID, vFilterProdCena, -1 * _eshop.ArchivLastMonth, (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Export dat + následné vyhodnocení v mustku
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count));
            cZbozi item;
            var davka = new List<cZbozi>();
            int vRadek = 0;

            // Any non-empty run sets the application-wide generujKatalog flag; nothing here resets
            // it.
            if (_data.Rows.Count > 0)
                App.generujKatalog = true;

            foreach (DataRow r in _data.Rows)
            {
                try
                {
                    // vRadek is 1-based and is set before anything can fail. The finally block
                    // below therefore still recognises the last row even when that row's
                    // conversion throws, and the final partial batch is still sent.
                    vRadek = _data.Rows.IndexOf(r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + vRadek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    //data převeden do třídy, kterou žere webové rozhraní
                    item = new cZbozi()
                    {
                        ID = r.Field<int>("ID_Zbozi"),
                        _Vymaz = r.Field<bool>("Vymaz")
                    };


                    //pokud se NEMAŽE z eshopu, pak doplnit další data
                    if (!item._Vymaz)
                    {
                        // Only rows that stay in the shop get the remaining data. Rows being
                        // deleted have NULL Zbozi columns from the outer join, so they are sent
                        // with just ID and _Vymaz.
                        item._BinaryCheck = r.Field<int?>("BinCheck");
                        item.KategorieID = r.Field<int?>("ID_Nomenklatura");
                        item.KategorieID2 = r.Field<int?>("ID_Nomenklatura2");
                        item.KategorieID3 = r.Field<int?>("ID_Nomenklatura3");
                        item.KategorieID4 = r.Field<int?>("ID_Nomenklatura4");
                        item.JednotkyID = r.Field<int?>("ID_Jednotky");
                        item.Cislo = r.Field<string>("Cislo")?.Trim();
                        // A NULL Typ becomes 0 through GetValueOrDefault before the cast, so Typ
                        // is never null in the payload.
                        item.Typ = (eZboziType?)r.Field<byte?>("Typ").GetValueOrDefault();
                        item.Nazev_CZ = r.Field<string>("Nazev_CZ")?.Trim();
                        item.Komise = r.Field<bool?>("Komise");
                        item.xGUID = r.Field<Guid?>("xGUID");

                        item.EAN = r.Field<string>("EAN")?.Trim();
                        item.PLU = r.Field<string>("PLU")?.Trim();

                        item.Nazev_DE = r.Field<string>("Nazev_DE")?.Trim();
                        item.Nazev_EN = r.Field<string>("Nazev_EN")?.Trim();
                        item.Nazev_SK = r.Field<string>("Nazev_SK")?.Trim();

                        // Descriptions are not trimmed; ExtractHtmlContentFromBodyTag is applied
                        // to the raw column text.
                        item.Popis_CZ = r.Field<string>("Popis_CZ").ExtractHtmlContentFromBodyTag();
                        item.Popis_DE = r.Field<string>("Popis_DE").ExtractHtmlContentFromBodyTag();
                        item.Popis_EN = r.Field<string>("Popis_EN").ExtractHtmlContentFromBodyTag();
                        item.Popis_SK = r.Field<string>("Popis_SK").ExtractHtmlContentFromBodyTag();

                        // Mnoz is the available quantity worked out in the query: for example, 10
                        // on hand with 3 blocked sends 7.
                        item.Mnoz = r.Field<decimal?>("Mnoz_akt");
                        item.Stitky = r.Field<string>("Stitky");
                        item.StitkyPar = r.Field<string>("StitkyPar");

                        item.Zmena = true;
                    }

                    //vše dám do temp Listu
                    davka.Add(item);
                }
                catch (Exception e1)
                {
                    // A row that fails conversion is logged with its ID and left out of the batch.
                    // This code writes nothing to eMustek for it, so its difference remains for
                    // the next run.
                    App.Log.AddLog(_param.CaptionExp + e1.GetFullMessage() + " (2); ID: " + r.Field<int>("ID_Zbozi").ToString(), true);
                }
                finally
                {
                    // Pokud je v Listu Davka položek anebo se jedná o poslední dávku, pak provést Export přes API
                    if (davka.Count > 0 && ((davka.Count == _param.Davka) || (vRadek == _data.Rows.Count)))
                    {
                        // A batch is posted as soon as it holds exactly _param.Davka items, or
                        // once the last row has been handled, so a batch never grows past Davka.
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var httpClient = new HttpClient())
                            {

                                var vValueString = new StringContent(JsonConvert.SerializeObject(davka), Encoding.UTF8, "application/json");
                                // The token header is set on the content rather than on the
                                // client, so it travels with this POST body.
                                vValueString.Headers.Add("token", _eshop.API_token);

                                // The call blocks on .Result. A new HttpClient is created and
                                // disposed for each batch.
                                HttpResponseMessage response = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/zbozi", vValueString).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    //načtení výsledku
                                    var myResult = JsonConvert.DeserializeObject<RenreNor.Data.Models.Synchronizace._soResult>(response.Content.ReadAsStringAsync().Result);
                                    // Only a 200 reply is processed. Any other status is only
                                    // logged, and this code makes no eMustek change for that
                                    // batch.
                                    ExportResultProcess(myResult);
                                }
                                else
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (Zbozi): " + response.ReasonPhrase, true);

                            }
                        }
                        catch (Exception eHttp)
                        {
                            App.Log.AddLog(_param.CaptionExp + eHttp.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {

                            // The batch is emptied whatever the outcome, so a failed post is not
                            // retried in this run. Its rows still differ from eMustek and are
                            // listed again on the next run.
                            davka.Clear();
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Brings eMustek in line with one result record for this shop and type. It deletes the row
        /// when Vymaz is set; otherwise it inserts the row, or updates BinCheck and Mnoz if the row
        /// exists. It returns true once the statement has run, and database errors propagate to the
        /// caller.
        /// </summary>
        protected override bool SaveMustek(RenreNor.Data.Models.Synchronizace._soResult.Zaznam item)
        {
            var vResult = false;

            //eMustek
            using (var comm = App.AppConn.CreateCommand())
            {
                comm.CommandText = @"IF (ISNULL(@Vymaz,0) = 1) 
                                        DELETE FROM eMustek WHERE(Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)
                                      ELSE
                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE(Typ = @Typ) and (ID_eParametry = @EshopID) and (Doklad = @Doklad))
                                            INSERT INTO eMustek(Typ, Doklad, BinCheck, Mnoz, ID_eParametry) VALUES(@Typ, @Doklad, @BinCheck, @Mnoz, @EshopID)
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck, Mnoz = @Mnoz WHERE (Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)";

                comm.Parameters.AddWithValue("Typ", this._param.BinCheckTyp);
                comm.Parameters.AddWithValue("EshopID", _eshop.ID);
                comm.Parameters.AddWithValue("Doklad", item.ID);
                comm.Parameters.AddWithValue("BinCheck", item.BinCheck);
                comm.Parameters.AddWithValue("Vymaz", item.Vymaz);

                // The result record carries no quantity, so Mnoz is looked up in _data by ID and
                // the first match is used. A record with no matching row stores 0.
                var vDataRow = this._data.Select("ID_Zbozi = " + item.ID).ToList();

                if (vDataRow.Count() == 0)
                    comm.Parameters.AddWithValue("Mnoz", 0);
                else
                    comm.Parameters.AddWithValue("Mnoz", vDataRow[0].Field<decimal?>("Mnoz_akt").GetValueOrDefault());

                // The stored checksum and quantity are exactly what the next run's query compares
                // against, so the item stays unlisted until either one differs.
                comm.ExecuteNonQuery();

                vResult = true;
            }

            return vResult;
        }


        /// <summary>
        /// Downloads watch records starting from the Registry entry synchro\sledovani / LastID,
        /// upserts each one into wSledovani by ID_Sledovani, then stores the new LastID. Every
        /// error is caught and logged, and nothing is thrown to the caller.
        /// </summary>
        public void ImportSledovani()
        {
            //** IMPORT SLEDOVÁNÍ ******************************************

            try
            {
                int vIDSem = 0;
                string vSQL;
                App.Log.ShowInfo(_captionImpSled + "probíhá stažení sledovaného zboží ...");

                // The escaped C# string gives the same key text, synchro\sledovani, as the
                // verbatim string used when the value is saved below.
                vIDSem = App.AppConn.ExecuteScalar<int>("Select Hodnota from Registry where (Vlastnik = 'synchro\\sledovani') and (klic = 'LastID')");
                RenreNor.Data.Models.Synchronizace._soResultZboziSledovani _prijato = new RenreNor.Data.Models.Synchronizace._soResultZboziSledovani();

                using (var httpClient = new HttpClient())
                {
                    // Unlike the export, this request has no body, so the token goes on the client
                    // as a default header.
                    httpClient.DefaultRequestHeaders.Add("token", _eshop.API_token);

                    //získat data
                    HttpResponseMessage response = httpClient.GetAsync(_eshop.API_URL + "/synchronizace/zbozisledovani?ID=" + vIDSem.ToString()).Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        //načtení výsledku
                        _prijato = JsonConvert.DeserializeObject<RenreNor.Data.Models.Synchronizace._soResultZboziSledovani>(response.Content.ReadAsStringAsync().Result);
                    }
                    else
                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ZboziSledovani): " + response.ReasonPhrase, true);

                }


                // When the response was not 200, _prijato stays the empty object created above.
                if (_prijato.Sledovani.Count() == 0)
                {
                    // An empty result, including one left empty by a failed download, ends the
                    // call without writing Registry.
                    App.ClearCurrentConsoleLine();
                    return;
                }
                else
                    App.Log.AddLog(_captionImpSled + string.Format("ke zpracování {0} záznam(ů)", _prijato.Sledovani.Count()));


                int vimportovano = 0;
                bool vChyba = false;
                foreach (var vSledovani in _prijato.Sledovani)
                {

                    try
                    {

                        vSQL = "Select * From wSledovani Where ID_Sledovani = @ID";
                        // Insert or update is decided by ID_Sledovani. On insert, ID_Klient is the
                        // client whose trimmed Fak_email equals Email, chosen by latest login,
                        // then latest creation, then highest ID; it stays NULL when no client
                        // matches. An update leaves ID_Klient unchanged. Parameters are bound from
                        // the properties of vSledovani.
                        if (App.AppConn.Query<cZboziSledovani>(vSQL, new { ID = vSledovani.ID }).FirstOrDefault() == null)
                            App.AppConn.Execute(@"Declare @nIDKlient int
                                   set @nIDKlient = (Select TOP (1) id_klient From Klient Where rtrim(Fak_email) = @Email order by DateLastLogin desc, DateCreated desc, id_klient desc)

                                   INSERT INTO dbo.wSledovani (ID_Sledovani, ID_Zbozi, ID_Klient, Datum, Email)
                                   VALUES (@ID, @ZboziID, @nIDKlient, @Datum, @Email)", vSledovani);
                        else
                            App.AppConn.Execute(@"UPDATE dbo.wSledovani
                                    SET ID_Zbozi = @ZboziID, Datum = @Datum, Email = @Email
                                    WHERE ID_Sledovani = @ID", vSledovani);


                        vimportovano++;
                        // LastID follows the records received before the first failure, so a
                        // record that failed to save is fetched again on the next run.
                        if (!vChyba) vIDSem = vSledovani.ID;

                    }
                    catch (Exception e2)
                    {
                        vChyba = true;
                        App.Log.AddLog(_captionImpSled + e2.GetFullMessage() + " (3)", true);
                    }
                }


                // Registry is written only when at least one record was saved. If the very first
                // record failed, LastID is rewritten with its old value.
                if (vimportovano > 0)
                {
                    App.Log.AddLog(_captionImpSled + " zpracováno " + vimportovano.ToString() + " záznam(ů)");

                    // Upsert keyed on Vlastnik and Klic, which creates the entry on first use.
                    vSQL = @"IF NOT EXISTS (SELECT ID_Registry FROM Registry where Vlastnik = 'synchro\sledovani' and klic = 'LastID')
                                Insert into Registry(Vlastnik, Klic,Hodnota) Values('synchro\sledovani', 'LastID', @LastID)
                            ELSE
                                Update Registry set Hodnota = @LastID Where Vlastnik = 'synchro\sledovani' and Klic = 'LastID'";

                    App.AppConn.Execute(vSQL, new { LastID = vIDSem });
                }

            }
            catch (Exception e1)
            {
                // Catches failures of the Registry read, the download and the Registry write;
                // failures of single records are logged inside the loop with the suffix (3).
                App.Log.AddLog(_captionImpSled + e1.GetFullMessage() + " (1)", true);
            }


        }

    }
}
