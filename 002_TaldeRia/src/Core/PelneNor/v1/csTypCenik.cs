/*
 * Holds the query that compares TypCenik rows with this e-shop's dbo.eMustek entries and sends
 * new, changed or deleted price-list types to /synchronizace/typcenik. The constructor sets the
 * caption, checksum type, checksummed columns and SQL in _param. ExportOwn maps each row of _data
 * to a cTypCenik with a trimmed Nazev. It posts the list as JSON in batches of Davka items, and
 * the remainder at the last row. Replies with status 200 go to ExportResultProcess.
 */
using TaldeRia.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using ElreTec.Core.Extensions;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.DB;
using System.Linq;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csTypCenik : _RenrenorBase
    {
        public csTypCenik(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Typ ceníku - export (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = enBinCheckTyp.TypCeniku;

            // Aktivni takes part in the checksum, so toggling it normally causes a resend, but
            // ExportOwn does not copy Aktivni into cTypCenik.
            _param.BinCheckFields = "ID_TypCenik, Nazev, Aktivni";

            // Rows are kept when the type is missing from eMustek or from TypCenik, or when the
            // checksums differ, a stored null checksum counting as 0. For a deleted type the ID
            // comes from Doklad and Vymaz is 1.
            _param.SQLExp =
                $@"SELECT  ISNULL(dtTypCen.ID_TypCenik, dataMustek.Doklad) AS ID_TypCenik, dtTypCen.Nazev, dtTypCen.Aktivni, dtTypCen.BinCheck, 
                                    CAST(CASE WHEN dtTypCen.ID_TypCenik IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            FROM (SELECT  ID_TypCenik, Nazev, Aktivni, BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck FROM dbo.TypCenik) AS dtTypCen FULL OUTER JOIN
                                             (SELECT        ID_eMustek, Doklad, BinCheck
                                               FROM            dbo.eMustek
                                               WHERE (Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dtTypCen.ID_TypCenik = dataMustek.Doklad
                            WHERE (dtTypCen.ID_TypCenik IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dtTypCen.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";

        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cTypCenik tmpData;

            List<cTypCenik> lsPrenos = new List<cTypCenik>();

            int i = 0;
            foreach (DataRow item in _data.Rows)
            {
                try
                {
                    // i is the 1-based row position, set first so a row that fails later can still
                    // be recognised as the last one.
                    i = _data.Rows.IndexOf(item) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    tmpData = new cTypCenik()
                    {
                        ID = item.Field<int>("ID_TypCenik"),
                        _Vymaz = item.Field<bool>("Vymaz"),
                    };

                    // Deleted types carry only ID and _Vymaz, because their source columns are
                    // null.
                    if (!tmpData._Vymaz)
                    {
                        tmpData._BinaryCheck = item.Field<int?>("BinCheck");
                        tmpData.Nazev = item.Field<string>("Nazev")?.Trim();
                    }

                    lsPrenos.Add(tmpData);
                }
                catch (Exception e)
                {
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + item.Field<int>("ID_TypCenik").ToString(), true);
                    // continue still passes through the finally block, so the last batch is sent
                    // even if the final row failed.
                    continue;
                }
                finally
                {
                    // A batch closes at Davka rows or at the last row.
                    if (lsPrenos.Count > 0 && (lsPrenos.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(lsPrenos), System.Text.Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                // .Result blocks until the e-shop responds, and a new HttpClient
                                // is created and disposed for each batch.
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/typcenik", content).Result;
                                // Only status 200 leads to ExportResultProcess; any other status
                                // is logged with its code and reason phrase.
                                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                    ExportResultProcess(JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result));
                                else
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (TypCenik): " + result.ReasonPhrase, true);
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                        // The list is cleared even after a failed send, so those rows are not
                        // retried in this call.
                        lsPrenos.Clear();
                        }
                    
                    }
                }
            }
        }

    }
}
