/*
 * Exports the routes of dbo.eRoutyHla for one e-shop to that e-shop's API, with multilingual
 * names, titles, descriptions, keywords, URLs, HTML blocks and an optional image. The
 * constructor's query keeps only active routes whose ID_eParametry equals the e-shop ID and
 * matches them against the checksums in dbo.eMustek, returning new, changed and deleted routes.
 * ExportOwn maps each row of _data to a cRoutyHla. Text columns are trimmed, HTML columns go
 * through ExtractHtmlContentFromBodyTag, and the image file's bytes are loaded when a path is set.
 * It then posts batches of up to _param.Davka as JSON to /synchronizace/routy and passes the
 * _soResult of a 200 response to ExportResultProcess.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.IO;
using ElreTec.Core.Extensions;
using RenreNor.Data.Models.Types;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Synhronizace "čísílek" - routy.
    /// </summary>
    class csRoutyHla : _RenrenorBase
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        /// <param name="pEshop">Specifikace kamoše.</param>
        public csRoutyHla(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Routy - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.RoutyHla;
            // These are the columns fed into the checksum. QueryString and the HTML columns are
            // wrapped in CAST(... as varchar(max)), so their contents enter BINARY_CHECKSUM as
            // varchar(max). Aktivni is part of the checksum even though the result does not select
            // it.
            _param.BinCheckFields = "ID_eRoutyHla,ID_eParametry,Nazev,Nazev_DE,Nazev_EN,Nazev_SK,RoutaTyp,CAST(QueryString as varchar(max)),Aktivni,Title_CZ,Title_DE,Title_EN,Title_SK,Description_CZ,Description_DE,Description_EN,\r\n                Description_SK,Keywords_CZ,Keywords_DE,Keywords_EN,Keywords_SK,URL_CZ,URL_DE,URL_EN,URL_SK,CAST(HTML_CZ as varchar(max)),CAST(HTML_DE as varchar(max)),CAST(HTML_EN as varchar(max)),CAST(HTML_SK as varchar(max)),Img,CAST(HTML2_CZ as varchar(max)),CAST(HTML2_DE as varchar(max)),CAST(HTML2_EN as varchar(max)),CAST(HTML2_SK as varchar(max))";
            // Arguments: {0} is the checksum column list, {1} the e-shop ID for the route filter,
            // {2} the type number and {3} the e-shop ID for the bridge filter. ISNULL(Aktivni,1) =
            // 1 treats a null Aktivni as active. A route switched to inactive drops out of
            // dataRouty, so its bridge entry comes back with Vymaz 1 and it is exported as a
            // deletion. Other rows come back when a route has no bridge entry or its checksum
            // differs from the stored one, with a null stored checksum counted as 0.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataRouty.ID_eRoutyHla, dataMustek.Doklad) AS ID_eRoutyHla, dataRouty.BinCheck, CAST(CASE WHEN dataRouty.ID_eRoutyHla IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz,
		                            dataRouty.ID_eParametry, dataRouty.RoutaTyp, dataRouty.QueryString, dataRouty.Nazev, dataRouty.Title_CZ, dataRouty.Title_DE, dataRouty.Title_EN, dataRouty.Title_SK, 
                                dataRouty.Description_CZ, dataRouty.Description_DE, dataRouty.Description_EN, dataRouty.Description_SK, dataRouty.Keywords_CZ, dataRouty.Keywords_DE, dataRouty.Keywords_EN, 
                                dataRouty.Keywords_SK, dataRouty.URL_CZ, dataRouty.URL_DE, dataRouty.URL_EN, dataRouty.URL_SK, dataRouty.HTML_CZ, dataRouty.HTML_DE, dataRouty.HTML_EN, dataRouty.HTML_SK, dataRouty.Img, 
                                dataRouty.HTML2_CZ, dataRouty.HTML2_DE, dataRouty.HTML2_EN, dataRouty.HTML2_SK, dataRouty.Nazev_DE, dataRouty.Nazev_EN, dataRouty.Nazev_SK
                            FROM (SELECT ID_eRoutyHla, ID_eParametry, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, RoutaTyp, QueryString, Aktivni, Title_CZ, Title_DE, Title_EN, Title_SK, Description_CZ, Description_DE, Description_EN, Description_SK, 
                                Keywords_CZ, Keywords_DE, Keywords_EN, Keywords_SK, URL_CZ, URL_DE, URL_EN, URL_SK, HTML_CZ, HTML_DE, HTML_EN, HTML_SK, Img, HTML2_CZ, HTML2_DE, HTML2_EN, HTML2_SK, 
                                BINARY_CHECKSUM({0}) AS BinCheck
		                            FROM  dbo.eRoutyHla Where (ISNULL(Aktivni,1) = 1) and ID_eParametry = {1}) AS dataRouty FULL OUTER JOIN
			                            (SELECT        ID_eMustek, Doklad, BinCheck
			                            FROM            dbo.eMustek
			                            WHERE        (Typ = {2}) AND (ID_eParametry = {3})) AS dataMustek ON dataRouty.ID_eRoutyHla = dataMustek.Doklad
                            WHERE	(dataRouty.ID_eRoutyHla IS NULL) OR
                                    (dataMustek.ID_eMustek IS NULL) OR
                                    (dataRouty.BinCheck <> ISNULL(dataMustek.BinCheck, 0))",
                StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]),
                pEshop.ID, (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Synchronizace - export.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)");
            cRoutyHla routa;
            List<cRoutyHla> routyDav = new List<cRoutyHla>();
            int i = 0;
            foreach (DataRow pr in _data.Rows)
            {
                try
                {
                    // 1-based position, used for the progress text and to recognise the last row
                    // in finally.
                    i = _data.Rows.IndexOf(pr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i + "/" + _data.Rows.Count + ")");
                    // A deletion carries only ID and the delete flag; every other field keeps its
                    // default.
                    routa = new cRoutyHla() { ID = pr.Field<int>("ID_eRoutyHla"), _Vymaz = pr.Field<bool>("Vymaz") };
                    if (!routa._Vymaz)
                    {
                        routa._BinaryCheck = pr.Field<Int32?>("BinCheck");
                        routa.ParametryID = pr.Field<Int32?>("ID_eParametry");
                        // A null RoutaTyp becomes eRoutaType.Routa; otherwise the stored byte is
                        // cast directly to the enum.
                        routa.RoutaTyp = (eRoutaType?)pr.Field<Byte?>("RoutaTyp")??eRoutaType.Routa;
                        // Text fields are trimmed; thanks to ?. a null column stays null instead
                        // of throwing.
                        routa.Nazev_CZ = pr.Field<string>("Nazev")?.Trim();
                        routa.Nazev_DE = pr.Field<string>("Nazev_DE")?.Trim();
                        routa.Nazev_EN = pr.Field<string>("Nazev_EN")?.Trim();
                        routa.Nazev_SK = pr.Field<string>("Nazev_SK")?.Trim();
                        routa.QueryString = pr.Field<string>("QueryString")?.Trim();
                        routa.Title_CZ = pr.Field<string>("Title_CZ")?.Trim();
                        routa.Title_DE = pr.Field<string>("Title_DE")?.Trim();
                        routa.Title_EN = pr.Field<string>("Title_EN")?.Trim();
                        routa.Title_SK = pr.Field<string>("Title_SK")?.Trim();
                        routa.Description_CZ = pr.Field<string>("Description_CZ")?.Trim();
                        routa.Description_DE = pr.Field<string>("Description_DE")?.Trim();
                        routa.Description_EN = pr.Field<string>("Description_EN")?.Trim();
                        routa.Description_SK = pr.Field<string>("Description_SK")?.Trim();
                        routa.Keywords_CZ = pr.Field<string>("Keywords_CZ")?.Trim();
                        routa.Keywords_DE = pr.Field<string>("Keywords_DE")?.Trim();
                        routa.Keywords_EN = pr.Field<string>("Keywords_EN")?.Trim();
                        routa.Keywords_SK = pr.Field<string>("Keywords_SK")?.Trim();
                        routa.URL_CZ = pr.Field<string>("URL_CZ")?.Trim();
                        routa.URL_DE = pr.Field<string>("URL_DE")?.Trim();
                        routa.URL_EN = pr.Field<string>("URL_EN")?.Trim();
                        routa.URL_SK = pr.Field<string>("URL_SK")?.Trim();
                        // HTML fields are not trimmed but passed through
                        // ExtractHtmlContentFromBodyTag; null stays null.
                        routa.HTML_CZ = pr.Field<string>("HTML_CZ")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML_DE = pr.Field<string>("HTML_DE")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML_EN = pr.Field<string>("HTML_EN")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML_SK = pr.Field<string>("HTML_SK")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML2_CZ = pr.Field<string>("HTML2_CZ")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML2_DE = pr.Field<string>("HTML2_DE")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML2_EN = pr.Field<string>("HTML2_EN")?.ExtractHtmlContentFromBodyTag();
                        routa.HTML2_SK = pr.Field<string>("HTML2_SK")?.ExtractHtmlContentFromBodyTag();
                        // Img defaults to an empty name, so a route without a path, or whose file
                        // fails to load, is sent with "" and no image bytes.
                        routa.Img = "";
                        if (!string.IsNullOrEmpty(pr.Field<string>("Img")))
                        {
                            byte[] buff;
                            // LoadFile gets the trimmed path and a message text; only when it
                            // returns true are the bytes and the file name set.
                            if (App.LoadFile(out buff, pr.Field<string>("Img")?.Trim(), _param.CaptionExp + " nepodařilo se načíst obrázek routy."))
                            {
                                routa.Img_img = buff;
                                // The sent name is built from the route ID and the source file's
                                // extension, dot included: ID 42 with path C:\img\a.png gives
                                // routa_42.png.
                                routa.Img = "routa_" + pr.Field<Int32>("ID_eRoutyHla") + Path.GetExtension(pr.Field<string>("Img")?.Trim());
                            }
                        }
                    }
                    // Deletions and updates share one list, so a batch can mix both, in row order.
                    routyDav.Add(routa);
                }
                catch (Exception e)
                {
                    // A failure here skips only this route; if it is the last row, the pending
                    // batch is still sent in finally.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + pr.Field<int>("ID_eRoutyHla"), true);
                }
                finally
                {
                    // Sends at _param.Davka items or at the last row; for example, Davka 20 and 45
                    // routes post 20, 20 and 5. Since routes carry image bytes, Davka also limits
                    // how many images travel in one request.
                    if (routyDav.Count > 0 && (routyDav.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // A new HttpClient is created for each batch and disposed after use;
                            // .Result blocks until the response and its body arrive.
                            using (HttpClient client = new HttpClient())
                            {
                                StringContent content = new StringContent(JsonConvert.SerializeObject(routyDav), Encoding.UTF8, "application/json");
                                // The e-shop's API_token goes in a "token" header on the request
                                // content.
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/routy", content).Result;
                                // Only status 200 leads to ExportResultProcess; any other status
                                // is logged with its code and reason phrase.
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult sr = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(sr);
                                }
                                else
                                {
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (Routy): {response.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures while serializing, sending or processing the result are
                            // logged with (3) and do not stop later batches.
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The list is emptied in every case, so a batch that failed is not
                            // sent again within this run.
                            routyDav.Clear();
                        }
                    }
                }
            }
        }
    }
}
