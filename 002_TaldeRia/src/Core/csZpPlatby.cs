/*
 * Exports every payment method (ZpPlatby row) to one shop's web API and keeps the eMustek mirror
 * in step. The constructor builds a query comparing all ZpPlatby rows with the shop's mirror
 * entries of type ZpPlatby; ExportOwn converts the rows in _data into cZpPlatby objects, posts
 * them in batches of _param.Davka and hands each response to ExportResultProcess, which stores the
 * accepted checksums. The query has no active or shop filter, so any payment method in the table
 * is a candidate. Import is not supported.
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
        internal class csZpPlatby : _RenrenorBase
        {
            public csZpPlatby(Eshop pEshop) : base(pEshop)
            {
                _param.CaptionExp = "Způsoby platby - export (eshop č. " + _eshop.ID.ToString() + "): ";
                _param.BinCheckTyp = enBinCheckTyp.ZpPlatby;
                // Fields are separated by ", " here; GetJoinString trims each item, so " Popis"
                // still matches "popis" from the shop's supported list, and the checksum is built
                // from the lowercased, trimmed intersection.
                _param.BinCheckFields = "Id_ZpPlatby, Popis, Popis_DE, Popis_EN, Popis_SK, Hotovostni, Bezhotovostni, Zapocet, EET";
                // Format arguments are {0} the checksum fields, {1} the type and {2} the shop ID.
                // In the FULL OUTER JOIN, rows only in ZpPlatby are new, rows only in the mirror
                // were deleted and get Vymaz = 1 with the ID from Doklad and all other columns
                // null, and rows present in both are kept only when the checksum changed, a mirror
                // row with null BinCheck comparing as 0.
                _param.SQLExp = string.Format(@"SELECT ISNULL(dataZpPlatby.Id_ZpPlatby, dataMustek.Doklad) AS Id_ZpPlatby, dataZpPlatby.Popis, dataZpPlatby.Popis_DE, dataZpPlatby.Popis_EN, dataZpPlatby.Popis_SK,
                            dataZpPlatby.Hotovostni, dataZpPlatby.Bezhotovostni, dataZpPlatby.Zapocet, dataZpPlatby.EET, dataZpPlatby.BinCheck, 
			                        CAST(CASE WHEN dataZpPlatby.Id_ZpPlatby IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM(SELECT Id_ZpPlatby, Popis, Popis_DE, Popis_EN, Popis_SK, Hotovostni, Bezhotovostni, Zapocet, EET,
                                                    BINARY_CHECKSUM({0}) AS BinCheck
                                                  FROM dbo.ZpPlatby) AS dataZpPlatby FULL OUTER JOIN
                                                     (SELECT        ID_eMustek, Doklad, BinCheck
                                                       FROM            dbo.eMustek
                                                       WHERE(Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataZpPlatby.Id_ZpPlatby = dataMustek.Doklad
                        WHERE  (dataZpPlatby.Id_ZpPlatby IS NULL) OR
                               (dataMustek.ID_eMustek IS NULL) OR
                               (dataZpPlatby.BinCheck <> ISNULL(dataMustek.BinCheck, 0))"

                        , _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])
                        , (byte)_param.BinCheckTyp, pEshop.ID);
            }

            protected override void ExportOwn()
            {
                #region  Export
                App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

                const string _url = @"/synchronizace/zpplatby";
                cZpPlatby to;
                List<cZpPlatby> dataPlatby = new List<cZpPlatby>();

                int _cnt = 0;
                foreach (DataRow row in _data.Rows)
                {
                    try
                    {
                        // _cnt is the 1-based row position, used below to recognise the last row.
                        _cnt = _data.Rows.IndexOf(row) + 1;
                        App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _cnt.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                        to = new cZpPlatby
                        {
                            ID = row.Field<int>("ID_ZpPlatby"),
                            _Vymaz = row.Field<bool>("Vymaz"),
                        };
                        // A deletion carries only ID and _Vymaz.
                        if (!to._Vymaz)
                        {
                            to._BinaryCheck = row.Field<int?>("BinCheck");
                            
                            // Descriptions are trimmed and then passed through
                            // ExtractHtmlContentFromBodyTag; the ?. leaves a null description null
                            // without calling either.
                            to.Popis = row.Field<string>("Popis")?.Trim().ExtractHtmlContentFromBodyTag();
                            to.Popis_DE = row.Field<string>("Popis_DE")?.Trim().ExtractHtmlContentFromBodyTag();
                            to.Popis_EN = row.Field<string>("Popis_EN")?.Trim().ExtractHtmlContentFromBodyTag();
                            to.Popis_SK = row.Field<string>("Popis_SK")?.Trim().ExtractHtmlContentFromBodyTag();
                            to.Hotovostni = row.Field<bool?>("Hotovostni");
                            to.Bezhotovostni = row.Field<bool?>("Bezhotovostni");
                            to.Zapocet = row.Field<bool?>("Zapocet");
                            to.EET = row.Field<bool?>("EET");
                            to.Zmena = true;
                        }
                        dataPlatby.Add(to);
                    }
                    catch (Exception ex)
                    {
                        // A row that fails to convert is logged and skipped; the finally block
                        // still runs, so the batch can still be flushed at the last row.
                        App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_ZpPlatby").ToString(), true);
                    }
                    finally
                    {
                        // Flushes at _param.Davka items or at the last row; e.g. with Davka 50 and
                        // 120 rows, posts go out after rows 50, 100 and 120.
                        if (dataPlatby.Count > 0 && (dataPlatby.Count == _param.Davka || _cnt == _data.Rows.Count))
                        {
                            try
                            {
                                App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                                using (var _httpClient = new HttpClient())
                                {
                                    var _httpContent = new StringContent(JsonConvert.SerializeObject(dataPlatby), Encoding.UTF8, "application/json");
                                    _httpContent.Headers.Add("token", _eshop.API_token);

                                    var r = _httpClient.PostAsync(_eshop.API_URL + _url, _httpContent).Result;

                                    // A status other than 200 is only logged; with the mirror
                                    // unchanged, those rows are selected again on the next run.
                                    if (r.StatusCode == HttpStatusCode.OK)
                                    {
                                        var soResult = JsonConvert.DeserializeObject<_soResult>(r.Content.ReadAsStringAsync().Result);
                                        ExportResultProcess(soResult);
                                    }
                                    else
                                    {
                                        App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)r.StatusCode).ToString() + ", chyba (ZpPlatby): " + r.ReasonPhrase, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                            }
                            finally
                            {
                                // The batch is cleared even after a failed post, so its rows are
                                // not resent during this run.
                                dataPlatby.Clear();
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
    }      // namespace PelneNor.v1

}      // namespace TaldeRia.Core
