/*
 * Exports e-shop product categories. The constructor builds an SQL query that compares a checksum
 * of each active category with the checksum stored in dbo.eMustek for this e-shop, so only new,
 * changed or vanished categories come back. ExportOwn turns each row in _data into a cKategorie,
 * loading the category image from disk when one is set. It then posts the objects as JSON, in
 * batches, to the e-shop's synchronizace/kategorie endpoint and hands each successful response to
 * ExportResultProcess. ImportOwn does nothing, so categories flow only from the database to the
 * e-shop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using RenreNor.Data.Models;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.Types;
using TaldeRia.Models;
using Newtonsoft.Json;
using Serilog;
using ElreTec.Core;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csKategorie : _RenrenorBase
    {
        /// <summary>
        /// Fills _param with the log caption, the checksum settings and the change-detection query
        /// for this e-shop; the query text depends on whether the e-shop has a KategMenuStartID.
        /// </summary>
        public csKategorie(Eshop pEshop) : base(pEshop)
        {
            // The caption carries the e-shop ID and is put in front of every log and status
            // message written during the export.
            _param.CaptionExp = "Kategorie zboží - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Nomen;
            // These columns feed BINARY_CHECKSUM in both queries, filtered through
            // pEshop.SupportedBinCheckFields for the Nomen type. Adding or removing a column here
            // changes every computed checksum, so on the next run every category whose new
            // checksum differs from its stored one is sent again.
            _param.BinCheckFields = "Id_Nomenklatura,ID_NomenVazba,ID_Jednotky,Kod,Popis,Popis_DE,Popis_EN,Popis_SK,CAST(HTML_CZ as varchar(max))," +
                "CAST(HTML_DE as varchar(max)),CAST(HTML_EN as varchar(max)),CAST(HTML_SK as varchar(max)),Poradi,Aktivni,TypSazbyDPH,Img,Title_CZ,Title_DE,Title_EN,Title_SK,"+
                "Description_CZ,Description_DE,Description_EN,Description_SK,Keywords_CZ,Keywords_DE,Keywords_EN,Keywords_SK,URL_CZ,URL_DE,URL_EN,URL_SK,H1_CZ," +
                "H1_DE,H1_EN,H1_SK,NoInheritHTML,CategID_Google,CategID_Seznam,CategID_Heureka,CategName_Google,CategName_Seznam,CategName_Heureka,PopisFull,"+
                "PopisFull_DE,PopisFull_EN,PopisFull_SK";
            // Without a start ID the whole active category table is compared; with one, only the
            // subtree below that category is.
            if (!pEshop.KategMenuStartID.HasValue)
            {
                // The full outer join keeps three kinds of rows. Take category 15 with checksum
                // 222 and a stored row with Doklad 15 and BinCheck 111: it is returned as changed.
                // A category with no stored row is returned as new. A stored Doklad 17 with no
                // active category is returned as Id 17 with Vymaz 1 and null data columns. A
                // category whose Aktivni is 0 counts as missing, while a null Aktivni counts as
                // active. A stored null BinCheck is compared as 0.
                _param.SQLExp = $@"SELECT ISNULL(dataNomen.Id_Nomenklatura, dataMustek.Doklad) AS Id_Nomenklatura, dataNomen.BinCheck, dataNomen.Aktivni, dataNomen.HTML_CZ, dataNomen.HTML_DE, dataNomen.HTML_EN, dataNomen.HTML_SK, 
                         dataNomen.ID_Jednotky, dataNomen.ID_NomenVazba, dataNomen.Kod, dataNomen.Popis, dataNomen.Popis_DE, dataNomen.Popis_EN, dataNomen.Popis_SK, dataNomen.Poradi, dataNomen.TypSazbyDPH, dataNomen.Img, 
                         dataNomen.Title_CZ, dataNomen.Title_DE, dataNomen.Title_EN, dataNomen.Title_SK, dataNomen.Description_CZ, dataNomen.Description_DE, dataNomen.Description_EN, dataNomen.Description_SK, 
                         dataNomen.Keywords_CZ, dataNomen.Keywords_DE, dataNomen.Keywords_EN, dataNomen.Keywords_SK, dataNomen.URL_CZ, dataNomen.URL_DE, dataNomen.URL_EN, dataNomen.URL_SK, dataNomen.H1_CZ, 
                         dataNomen.H1_DE, dataNomen.H1_EN, dataNomen.H1_SK, dataNomen.NoInheritHTML, dataNomen.CategID_Google, dataNomen.CategID_Heureka, dataNomen.CategID_Seznam, dataNomen.CategName_Google, dataNomen.CategName_Heureka, 
                         dataNomen.CategName_Seznam, dataNomen.PopisFull, dataNomen.PopisFull_DE, dataNomen.PopisFull_EN, dataNomen.PopisFull_SK,
                         CAST(CASE WHEN dataNomen.Id_Nomenklatura IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                                FROM (SELECT Id_Nomenklatura, ID_NomenVazba, ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK, HTML_CZ, HTML_DE, HTML_EN, HTML_SK, Poradi, Aktivni, TypSazbyDPH, Img, Title_CZ, Title_DE, Title_EN, Title_SK, 
                                     Description_CZ, Description_DE, Description_EN, Description_SK, Keywords_CZ, Keywords_DE, Keywords_EN, Keywords_SK, URL_CZ, URL_DE, URL_EN, URL_SK, H1_CZ, H1_DE, H1_EN, H1_SK, NoInheritHTML, 
                                     CategID_Google, CategID_Heureka, CategID_Seznam, CategName_Google, CategName_Heureka, CategName_Seznam, PopisFull, PopisFull_DE, PopisFull_EN, PopisFull_SK,
                                     BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS BinCheck
                                 FROM  dbo.vNomenklatura WHERE (ISNULL(Aktivni, 1) = 1)) AS dataNomen FULL OUTER JOIN
                                   (SELECT ID_eMustek, Doklad, BinCheck
                                    FROM   dbo.eMustek
                                    WHERE  (Typ = {(int) enBinCheckTyp.Nomen}) AND (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataNomen.Id_Nomenklatura = dataMustek.Doklad
                                WHERE (dataNomen.Id_Nomenklatura IS NULL) OR
                         (dataMustek.ID_eMustek IS NULL) OR
                         (dataNomen.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
            }
            else
            {
                // The recursive CTE starts at the start category and adds every active row whose
                // ID_NomenVazba points to a row already found. An inactive category therefore also
                // cuts off all its descendants. The kt.Id_Nomenklatura != cte.Id_Nomenklatura test
                // stops a row that names itself as parent from recursing endlessly. The outer
                // query then drops the start category itself. Any stored entry for a category
                // outside the subtree is reported with Vymaz 1.
                _param.SQLExp = $@"with cte as
                        (select Id_Nomenklatura, ID_NomenVazba, ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK, HTML_CZ, HTML_DE, HTML_EN, HTML_SK, Poradi, Aktivni, TypSazbyDPH,Img,Title_CZ,Title_DE,Title_EN,Title_SK,
                            Description_CZ,Description_DE,Description_EN,Description_SK,Keywords_CZ,Keywords_DE,Keywords_EN,Keywords_SK,URL_CZ,URL_DE,URL_EN,URL_SK,H1_CZ,H1_DE,H1_EN,H1_SK,NoInheritHTML,CategID_Google,CategID_Seznam,
							CategID_Heureka,CategName_Google,CategName_Seznam,CategName_Heureka,PopisFull,PopisFull_DE,PopisFull_EN,PopisFull_SK
		                    from vNomenklatura where ISNULL(Aktivni,1) = 1 and Id_Nomenklatura = {pEshop.KategMenuStartID}
	                     union all
	                        select kt.Id_Nomenklatura, kt.ID_NomenVazba, kt.ID_Jednotky, kt.Kod, kt.Popis, kt.Popis_DE, kt.Popis_EN, kt.Popis_SK, kt.HTML_CZ, kt.HTML_DE, kt.HTML_EN, kt.HTML_SK, kt.Poradi, kt.Aktivni, kt.TypSazbyDPH, kt.Img, kt.Title_CZ, kt.Title_DE, kt.Title_EN, kt.Title_SK, 
                            kt.Description_CZ, kt.Description_DE, kt.Description_EN, kt.Description_SK, kt.Keywords_CZ, kt.Keywords_DE, kt.Keywords_EN, kt.Keywords_SK, kt.URL_CZ, kt.URL_DE, kt.URL_EN, kt.URL_SK, kt.H1_CZ, kt.H1_DE, kt.H1_EN, kt.H1_SK, kt.NoInheritHTML,
							kt.CategID_Google, kt.CategID_Seznam, kt.CategID_Heureka, kt.CategName_Google, kt.CategName_Seznam, kt.CategName_Heureka, kt.PopisFull, kt.PopisFull_DE, kt.PopisFull_EN, kt.PopisFull_SK
                            from vNomenklatura kt join cte on kt.ID_NomenVazba = cte.Id_Nomenklatura where kt.Id_Nomenklatura != cte.Id_Nomenklatura and ISNULL(kt.Aktivni,1) = 1
                        )
                        SELECT ISNULL(dataNomen.Id_Nomenklatura, dataMustek.Doklad) AS Id_Nomenklatura, dataNomen.BinCheck, dataNomen.Aktivni, dataNomen.HTML_CZ, dataNomen.HTML_DE,
		                        dataNomen.HTML_EN, dataNomen.HTML_SK, dataNomen.ID_Jednotky, dataNomen.ID_NomenVazba, dataNomen.Kod, dataNomen.Popis, dataNomen.Popis_DE,
		                        dataNomen.Popis_EN, dataNomen.Popis_SK, dataNomen.Poradi, dataNomen.TypSazbyDPH, dataNomen.Img, dataNomen.Title_CZ, dataNomen.Title_DE, dataNomen.Title_EN, 
                                dataNomen.Title_SK, dataNomen.Description_CZ, dataNomen.Description_DE, dataNomen.Description_EN, dataNomen.Description_SK, dataNomen.Keywords_CZ, 
                                dataNomen.Keywords_DE, dataNomen.Keywords_EN, dataNomen.Keywords_SK, dataNomen.URL_CZ, dataNomen.URL_DE, dataNomen.URL_EN, dataNomen.URL_SK, 
                                dataNomen.H1_CZ, dataNomen.H1_DE, dataNomen.H1_EN, dataNomen.H1_SK, dataNomen.NoInheritHTML, dataNomen.CategID_Google, dataNomen.CategID_Heureka, dataNomen.CategID_Seznam, dataNomen.CategName_Google, 
										dataNomen.CategName_Heureka, dataNomen.CategName_Seznam,dataNomen.PopisFull,dataNomen.PopisFull_DE,dataNomen.PopisFull_EN,dataNomen.PopisFull_SK,
                                CAST(CASE WHEN dataNomen.Id_Nomenklatura IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT Id_Nomenklatura, ID_NomenVazba, ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK, HTML_CZ, HTML_DE, HTML_EN, HTML_SK, Poradi, Aktivni, TypSazbyDPH,Img,Title_CZ,Title_DE,Title_EN,Title_SK,
                            Description_CZ,Description_DE,Description_EN,Description_SK,Keywords_CZ,Keywords_DE,Keywords_EN,Keywords_SK,URL_CZ,URL_DE,URL_EN,URL_SK,H1_CZ,H1_DE,H1_EN,H1_SK,NoInheritHTML,CategID_Google,CategID_Seznam,
							CategID_Heureka,CategName_Google,CategName_Seznam,CategName_Heureka,PopisFull,PopisFull_DE,PopisFull_EN,PopisFull_SK,
                            BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS BinCheck
                        FROM CTE WHERE Id_Nomenklatura <> {pEshop.KategMenuStartID}) AS dataNomen FULL OUTER JOIN
	                        (SELECT  ID_eMustek, Doklad, BinCheck
		                        FROM dbo.eMustek
                                WHERE(Typ = {(int) enBinCheckTyp.Nomen}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataNomen.Id_Nomenklatura = dataMustek.Doklad
                        WHERE (dataNomen.Id_Nomenklatura IS NULL) OR
	                          (dataMustek.ID_eMustek IS NULL) OR
	                          (dataNomen.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
            }
        }

        /// <summary>
        /// Builds cKategorie objects from the query rows and sends them in batches of _param.Davka.
        /// A row that fails to build is logged and skipped, and a batch that fails to send is
        /// logged and dropped. Neither stops the loop.
        /// </summary>
        protected override void ExportOwn()
        {
            //Aktualizace Kategorií
            cKategorie kategorie;

            App.Log.AddLog($"{_param.CaptionExp}ke zpracování {_data.Rows.Count} záznam(ů)", false);

            // Receives the image bytes from App.LoadFile; it is reused for every row.
            byte[] _imgFile;
            // The current batch. It is emptied after every send attempt, successful or not.
            List<cKategorie> odesilaneKategorie = new List<cKategorie>();
            // 1-based position of the current row; the finally block compares it with the row
            // count to spot the last row.
            int i = 0;
            // The flag is raised only when there is at least one category to send or delete.
            if (_data.Rows.Count > 0)
                App.generujKatalog = true;
            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    // With 250 rows and Davka 100, sends happen at i = 100, 200 and 250.
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i + "/" + _data.Rows.Count + ")");
                    // A deletion row gets only ID and _Vymaz; its other fields keep the defaults
                    // of cKategorie.
                    kategorie = new cKategorie
                    {
                        ID = dr.Field<int>("ID_Nomenklatura"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };
                    if (!kategorie._Vymaz)
                    {
                        // Keeps the checksum computed by the query with the object sent to the
                        // e-shop.
                        kategorie._BinaryCheck = dr.Field<int?>("BinCheck");

                        kategorie.KategVazbaID = dr.Field<int?>("ID_NomenVazba");
                        kategorie.JednotkyID = dr.Field<int?>("ID_Jednotky");
                        kategorie.Kod = dr.Field<int?>("Kod");
                        // Names, titles, SEO texts, URLs and H1 values are trimmed, but the HTML
                        // and PopisFull columns are sent exactly as stored.
                        kategorie.Popis_CZ = dr.Field<string>("Popis")?.Trim();
                        kategorie.Popis_DE = dr.Field<string>("Popis_DE")?.Trim();
                        kategorie.Popis_EN = dr.Field<string>("Popis_EN")?.Trim();
                        kategorie.Popis_SK = dr.Field<string>("Popis_SK")?.Trim();
                        kategorie.HTML_CZ = dr.Field<string>("HTML_CZ");
                        kategorie.HTML_DE = dr.Field<string>("HTML_DE");
                        kategorie.HTML_EN = dr.Field<string>("HTML_EN");
                        kategorie.HTML_SK = dr.Field<string>("HTML_SK");
                        kategorie.Poradi = dr.Field<int?>("Poradi");
                        kategorie.Aktivni = dr.Field<bool?>("Aktivni");
                        // A null TypSazbyDPH is sent as value 1 of eSazbaDPHType.
                        kategorie.TypSazbyDPH = (eSazbaDPHType)(dr.Field<byte?>("TypSazbyDPH") ?? 1);

                        kategorie.Title_CZ = dr.Field<string>("Title_CZ")?.Trim();
                        kategorie.Title_DE = dr.Field<string>("Title_DE")?.Trim();
                        kategorie.Title_EN = dr.Field<string>("Title_EN")?.Trim();
                        kategorie.Title_SK = dr.Field<string>("Title_SK")?.Trim();
                        kategorie.Description_CZ = dr.Field<string>("Description_CZ")?.Trim();
                        kategorie.Description_DE = dr.Field<string>("Description_DE")?.Trim();
                        kategorie.Description_EN = dr.Field<string>("Description_EN")?.Trim();
                        kategorie.Description_SK = dr.Field<string>("Description_SK")?.Trim();
                        kategorie.Keywords_CZ = dr.Field<string>("Keywords_CZ")?.Trim();
                        kategorie.Keywords_DE = dr.Field<string>("Keywords_DE")?.Trim();
                        kategorie.Keywords_EN = dr.Field<string>("Keywords_EN")?.Trim();
                        kategorie.Keywords_SK = dr.Field<string>("Keywords_SK")?.Trim();
                        kategorie.URL_CZ = dr.Field<string>("URL_CZ")?.Trim();
                        kategorie.URL_DE = dr.Field<string>("URL_DE")?.Trim();
                        kategorie.URL_EN = dr.Field<string>("URL_EN")?.Trim();
                        kategorie.URL_SK = dr.Field<string>("URL_SK")?.Trim();
                        kategorie.H1_CZ = dr.Field<string>("H1_CZ")?.Trim();
                        kategorie.H1_DE = dr.Field<string>("H1_DE")?.Trim();
                        kategorie.H1_EN = dr.Field<string>("H1_EN")?.Trim();
                        kategorie.H1_SK = dr.Field<string>("H1_SK")?.Trim();
                        kategorie.PopisFull_CZ = dr.Field<string>("PopisFull");
                        kategorie.PopisFull_DE = dr.Field<string>("PopisFull_DE");
                        kategorie.PopisFull_EN = dr.Field<string>("PopisFull_EN");
                        kategorie.PopisFull_SK = dr.Field<string>("PopisFull_SK");

                        // A null NoInheritHTML is sent as false.
                        kategorie.NoInheritHTML = dr.Field<bool?>("NoInheritHTML") ?? false;

                        // Img stays empty unless the image file below loads, so a category with a
                        // missing or unreadable file is sent without an image name.
                        kategorie.Img = "";

                        kategorie.CategID_Google = dr.Field<int?>("CategID_Google");
                        kategorie.CategID_Seznam = dr.Field<int?>("CategID_Seznam");
                        kategorie.CategID_Heureka = dr.Field<int?>("CategID_Heureka");
                        kategorie.CategName_Google = dr.Field<string>("CategName_Google");
                        kategorie.CategName_Heureka = dr.Field<string>("CategName_Heureka");
                        kategorie.CategName_Seznam = dr.Field<string>("CategName_Seznam");


                        // The short-circuit skips App.LoadFile when the Img column is null or
                        // empty. The path is trimmed before loading.
                        if (!string.IsNullOrEmpty(dr.Field<string>("Img")) && App.LoadFile(out _imgFile, dr.Field<string>("Img")?.Trim(), _param.CaptionExp + " nepodařilo se načíst obrázek kategorie."))
                        {
                            kategorie.Img_img = _imgFile;
                            // The sent name is built from the ID and the extension of the stored
                            // path: ID 42 with Img "foto.jpg " gives "kat_42.jpg".
                            kategorie.Img = "kat_" + dr.Field<int>("ID_Nomenklatura") + Path.GetExtension(dr.Field<string>("Img")?.Trim());
                        }

                        // Zmena is set only on non-deletion rows.
                        kategorie.Zmena = true;

                    }

                    // Reached only if every field read above succeeded, so a row that throws is
                    // not in the batch.
                    odesilaneKategorie.Add(kategorie);
                }
                catch (Exception e)
                {
                    // The "(2)" marker tells row-preparation errors apart from "(3)" send errors.
                    // The message includes the category ID.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " +
                                dr.Field<int>("ID_Nomenklatura"), true);
                }
                finally
                {
                    // The batch is sent when it reaches _param.Davka rows or when the last row is
                    // reached, so a final partial batch is never left behind. A row whose
                    // preparation threw is not added, and the check in finally still sends the
                    // batch when that row is the last one.
                    if (odesilaneKategorie.Count > 0 && (odesilaneKategorie.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        // If _param.Davka is 0 or below, the size test never matches, so every
                        // prepared row goes out in one batch at the last row.
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // A new HttpClient is created and disposed for each batch.
                            using (var client = new HttpClient())
                            {
                                // The whole batch goes out as one JSON array in the request body.
                                var content = new StringContent(JsonConvert.SerializeObject(odesilaneKategorie), Encoding.UTF8,
                                    "application/json");
                                // The e-shop's API token travels in a custom "token" header on the
                                // content rather than in the Authorization header.
                                content.Headers.Add("token", _eshop.API_token);
                                // The call blocks on .Result, so batches are sent one after
                                // another on the exporting thread. A transport failure surfaces as
                                // an exception caught below.
                                var result = client.PostAsync(_eshop.API_URL + "/synchronizace/kategorie", content).Result;
                                // Only status 200 is treated as success; any other code, including
                                // other 2xx codes, is logged as an error and the response body is
                                // not read.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    // The response body is parsed as _soResult and passed on for
                                    // per-category result handling.
                                    _soResult resultSO = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    // výsledky exportu
                                    ExportResultProcess(resultSO);
                                }
                                else
                                {
                                    // The log entry records the numeric status and the reason
                                    // phrase, with no response body.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID + ") - status: " +
                                                   (int) result.StatusCode + ", chyba (Kategorie): " +
                                                   result.ReasonPhrase, true);
                                }
                                    
                            }
                        }
                        catch (Exception e)
                        {
                            // Catches serialization, network and deserialization failures alike,
                            // so one failed batch does not end the export.
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Clearing here, even after a failure, means the categories of a
                            // failed batch are not resent in this run. The next batch starts
                            // counting from zero.
                            odesilaneKategorie.Clear();
                        }

                    }
                }

            }


        }

        /// <summary>
        /// Categories are never imported from the e-shop, so this override is left empty.
        /// </summary>
        protected override void ImportOwn()
        {
        }
    }
}
