/*
 * Exports delivery-and-payment combinations (ZpDorucNewPlatby rows) of one shop to its web API and
 * keeps the eMustek mirror in step. The constructor builds a query that returns only combinations
 * that are new, changed or gone compared with the mirror. ExportOwn turns the rows loaded into
 * _data into cZpDorucNewPlatby objects, posts them in batches of _param.Davka and passes each
 * response to ExportResultProcess, which writes the accepted checksums back to eMustek. A
 * combination is only considered when its delivery method is already in the mirror under the
 * ZpDoruc type, so that export has to have run first. Import is not supported.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core
{
    namespace PelneNor.v1
    {
        internal class csZpDorucNewPlatby : _RenrenorBase
        {
            /// <summary>
            /// The format arguments pair up with the numbered placeholders: {1}, {3} and {5} are
            /// the shop ID, {4} is the checksum type, and {2} is the eMustek type that lists
            /// delivery methods already sent to this shop.
            /// </summary>
            public csZpDorucNewPlatby(Eshop pEshop) : base(pEshop)
            {
                _param.CaptionExp = "Způsoby doručení můstek - export (eshop č. " + _eshop.ID.ToString() + "): ";
                _param.BinCheckTyp = enBinCheckTyp.ZpDorucPlatby;
                // Only fields listed here that also appear in the shop's SupportedBinCheckFields
                // for this type enter the checksum, through GetJoinString; e.g. if the shop
                // supports "Nazev,Popis,Kod" the checksum becomes BINARY_CHECKSUM(nazev,popis), so
                // edits to other columns never cause an export.
                _param.BinCheckFields = "ID_ZpDorucNewPlatby,ID_ZpDorucNew,ID_ZpPlatby,Nazev,Nazev_DE,Nazev_EN,Nazev_SK,Popis,Popis_DE,Popis_EN,Popis_SK,Aktivni,pZaklad,pSazba,pDPH,pCelkem,Poradi,BranaKodSluzby";
                // The innermost select takes active combinations linked to the shop in
                // eParametryZpDorucPlatbyMustek. The FULL OUTER JOIN with the mirror then keeps
                // rows absent from the mirror (new), rows absent from the source (deleted,
                // deactivated or unlinked, flagged Vymaz = 1 with the ID taken from the mirror's
                // Doklad) and rows whose checksum differs, a null mirror checksum counting as 0.
                // The final LEFT JOIN adds the full columns, which stay null for deletions.
                _param.SQLExp = string.Format(@"SELECT ISNULL(dataZpDorucPlZmeny.ID_ZpDorucNewPlatby, dataZpDorucPlZmeny.ID_ZpDorucNewPlDel) AS ID_ZpDorucNewPlatby, dataZpDorucPlZmeny.BinCheck, dataZpDorucPlZmeny.ID_eMustek, 
						ZpDorPl1.ID_ZpDorucNew, ZpDorPl1.Id_ZpPlatby, ZpDorPl1.Nazev, ZpDorPl1.Nazev_DE, ZpDorPl1.Nazev_EN, ZpDorPl1.Nazev_SK, ZpDorPl1.Popis, ZpDorPl1.Popis_DE, ZpDorPl1.Popis_EN, 
		                ZpDorPl1.Popis_SK, ZpDorPl1.Aktivni, ZpDorPl1.pZaklad, ZpDorPl1.pSazba, ZpDorPl1.pDPH, ZpDorPl1.pCelkem, ZpDorPl1.Poradi, dataZpDorucPlZmeny.BranaKodSluzby,
		                CAST(CASE WHEN dataZpDorucPlZmeny.ID_ZpDorucNewPlatby IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                    FROM (SELECT dataZpDorucNewPlatby.ID_ZpDorucNewPlatby, dataZpDorucNewPlatby.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_ZpDorucNewPlDel, dataZpDorucNewPlatby.BranaKodSluzby
                              FROM (SELECT ID_ZpDorucNewPlatby, BranaKodSluzby, BINARY_CHECKSUM({0}) AS BinCheck
                                    FROM dbo.ZpDorucNewPlatby zd inner join eParametryZpDorucPlatbyMustek ep on zd.ID_ZpDorucNewPlatby = ep.ID_ZpDorucPlatby and ep.ID_eParametry = {1}
								    WHERE (Aktivni = 1) and ID_ZpDorucNew in (Select Doklad as ID_ZpDorucNew from eMustek where Typ = {2} and ID_eParametry = {3})
							    ) AS dataZpDorucNewPlatby FULL OUTER JOIN
									    (SELECT ID_eMustek, Doklad, BinCheck FROM  dbo.eMustek
                                            WHERE (Typ = {4}) and (ID_eParametry = {5})) AS dataMustek ON dataZpDorucNewPlatby.ID_ZpDorucNewPlatby = dataMustek.Doklad
                                WHERE (dataZpDorucNewPlatby.ID_ZpDorucNewPlatby IS NULL) OR
                                    (dataMustek.ID_eMustek IS NULL) OR
                                    (dataZpDorucNewPlatby.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataZpDorucPlZmeny LEFT OUTER JOIN
                                    dbo.ZpDorucNewPlatby AS ZpDorPl1 ON dataZpDorucPlZmeny.ID_ZpDorucNewPlatby = ZpDorPl1.ID_ZpDorucNewPlatby"

                        , _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])
                        , pEshop.ID, (byte)enBinCheckTyp.ZpDoruc, pEshop.ID, (byte)_param.BinCheckTyp, pEshop.ID);
            }

            protected override void ExportOwn()
            {
                #region  Export
                App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

                // příprava kontejneru na data
                const string _url = @"/synchronizace/zpdorucplatby";
                cZpDorucNewPlatby to;

                List<cZpDorucNewPlatby> dataZpDorucNewPlatby = new List<cZpDorucNewPlatby>();
                int _cnt = 0;
                foreach (DataRow row in _data.Rows)
                {
                    try
                    {
                        // _cnt is the 1-based position of the row; it is compared with the row
                        // count below to recognise the last row.
                        _cnt = _data.Rows.IndexOf(row) + 1;
                        App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _cnt.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                        to = new cZpDorucNewPlatby
                        {
                            ID = row.Field<int>("ID_ZpDorucNewPlatby"),
                            _Vymaz = row.Field<bool>("Vymaz"),
                        };
                        // A deletion carries only ID and _Vymaz; every other field is left unset
                        // for the service.
                        if (!to._Vymaz)
                        {
                            to._BinaryCheck = row.Field<int?>("BinCheck");
                            to.ZpDorucNewID = row.Field<int?>("ID_ZpDorucNew");
                            to.ZpPlatbyID = row.Field<int?>("ID_ZpPlatby");
                            to.Nazev = row.Field<string>("Nazev")?.Trim();
                            to.Nazev_DE = row.Field<string>("Nazev_DE")?.Trim(); ;
                            to.Nazev_EN = row.Field<string>("Nazev_EN")?.Trim();
                            to.Nazev_SK = row.Field<string>("Nazev_SK")?.Trim();
                            to.Popis = row.Field<string>("Popis"); // Trim nelze, dochází k rozbití html popisu 
                            to.Popis_DE = row.Field<string>("Popis_DE");
                            to.Popis_EN = row.Field<string>("Popis_EN");
                            to.Popis_SK = row.Field<string>("Popis_SK");
                            to.pZaklad = row.Field<decimal?>("pZaklad");
                            to.pSazba = row.Field<decimal?>("pSazba");
                            to.pDPH = row.Field<decimal?>("pDPH");
                            to.pCelkem = row.Field<decimal?>("pCelkem");
                            to.Poradi = row.Field<int?>("Poradi");
                            to.Aktivni = row.Field<bool?>("Aktivni");
                            // A null BranaKodSluzby is sent as 0.
                            to.BranaKodSluzby = row.Field<short?>("BranaKodSluzby") ?? 0;
                            to.Zmena = true;
                        }
                        dataZpDorucNewPlatby.Add(to);
                    }
                    catch (Exception ex)
                    {
                        // A row that fails to convert is logged and left out of the batch; the
                        // finally block still runs, so a failure on the last row does not stop the
                        // pending batch from being sent.
                        App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_ZpDorucNewPlatby").ToString(), true);
                    }
                    finally
                    {
                        // The batch is flushed when it reaches _param.Davka items or at the last
                        // row; e.g. with Davka 100 and 250 rows, posts go out after rows 100, 200
                        // and 250. A Davka of 0 or less leaves a single post at the last row.
                        if (dataZpDorucNewPlatby.Count > 0 && (dataZpDorucNewPlatby.Count == _param.Davka || _cnt == _data.Rows.Count))
                        {
                            try
                            {

                                App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                                using (var _httpClient = new HttpClient())
                                {
                                    var _httpContent = new StringContent(JsonConvert.SerializeObject(dataZpDorucNewPlatby), Encoding.UTF8, "application/json");
                                    // The API token travels as a "token" header on the request
                                    // content, and the post is waited on synchronously through
                                    // Result.
                                    _httpContent.Headers.Add("token", _eshop.API_token);

                                    var r = _httpClient.PostAsync(_eshop.API_URL + _url, _httpContent).Result;
                                    // Any status other than 200 is only logged; the mirror stays
                                    // unchanged, so the same rows are selected again on the next
                                    // run.
                                    if (r.StatusCode == HttpStatusCode.OK)
                                    {
                                        var soResult = JsonConvert.DeserializeObject<_soResult>(r.Content.ReadAsStringAsync().Result);
                                        ExportResultProcess(soResult);
                                    }
                                    else
                                    {
                                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)r.StatusCode).ToString() + ", chyba (ZpDorucPlatby): " + r.ReasonPhrase, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                            }
                            finally
                            {
                                // Clearing in finally empties the batch even after a failed post,
                                // so its rows are not resent during this run but return through
                                // the query next time.
                                dataZpDorucNewPlatby.Clear();
                            }
                        }
                    }
                }
                #endregion

            }

            protected override void ImportOwn()
            {
                // Only export is implemented; calling import throws.
                throw new NotSupportedException();
            }

        }
    }       // namespace PelneNor.v1

}       // namespace TaldeRia.Core
