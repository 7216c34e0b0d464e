/*
 * Exports currency rate rows (dbo.Kurzy) to one e-shop's API. The constructor builds an SQL query.
 * It compares each rate row's BINARY_CHECKSUM with the checksum stored for that row in dbo.eMustek
 * for this e-shop and type, so only new, changed or vanished rows are selected. ExportOwn works
 * over the rows in _data, whose columns match those the query selects, and turns each into a
 * cKurzy. It posts them in batches of up to _param.Davka as JSON to /synchronizace/kurzy and
 * passes the _soResult of a 200 response to ExportResultProcess.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using RenreNor.Data.Models.DB;
using System.Text;
using System.Data;
using System.Net;
using Newtonsoft.Json;
using RenreNor.Data.Models.Synchronizace;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Synhronizace "kurzů".
    /// </summary>
    class csKurzy : _RenrenorBase
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        /// <param name="pEshop">Specifikace kamoše.</param>
        public csKurzy(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Kurzy - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Kurzy;
            _param.BinCheckFields = "ID_Kurzy, ID_Meny, Datum, Kurz";
            // The FULL OUTER JOIN yields a row in three cases: a rate has no bridge entry (new); a
            // bridge entry has no rate (deleted: the ID comes from Doklad and Vymaz is 1); or the
            // checksums differ, with a null stored checksum counted as 0. Example: rate 5 with
            // checksum 123 against bridge Doklad 5 with 123 is skipped, while bridge Doklad 7 with
            // no rate gives ID 7 and Vymaz 1. {0} is the checksum column list, {1} the type number
            // and {2} the e-shop ID.
            _param.SQLExp = string.Format(@"Select ISNULL(dataKurzy.ID_Kurzy, dataMustek.Doklad) AS ID_Kurzy, dataKurzy.ID_Meny, dataKurzy.Datum, dataKurzy.Kurz, dataKurzy.BinCheck, 
                                CAST(CASE WHEN dataKurzy.ID_Kurzy IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From(SELECT        ID_Kurzy, ID_Meny, Datum, Kurz, BINARY_CHECKSUM({0}) as BinCheck
                            FROM            dbo.Kurzy) as dataKurzy FULL OUTER JOIN
                            (SELECT        ID_eMustek, Doklad, BinCheck
                                                           FROM            dbo.eMustek
                                                           WHERE(Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataKurzy.ID_Kurzy = dataMustek.Doklad
                            WHERE (dataKurzy.ID_Kurzy IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataKurzy.Bincheck <> ISNULL(dataMustek.BinCheck, 0))",
                StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]),
                (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Synchronizace - export.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)");
            cKurzy kurz;
            List<cKurzy> kurzyDav = new List<cKurzy>();
            int _i = 0;
            // The flag is set as soon as there is at least one row, before any batch is sent, so
            // it stays set even if every send fails.
            if (_data.Rows.Count > 0)
            {
                App.generujKatalog = true;
            }
            foreach (DataRow pr in _data.Rows)
            {
                try
                {
                    // 1-based position of the row, compared with Rows.Count in finally to detect
                    // the last row.
                    _i = _data.Rows.IndexOf(pr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _i + "/" + _data.Rows.Count + ")");
                    // A deletion record carries only ID and the delete flag; the other fields keep
                    // their defaults.
                    kurz = new cKurzy() { ID = pr.Field<int>("ID_Kurzy"), _Vymaz = pr.Field<bool>("Vymaz") };
                    if (!kurz._Vymaz)
                    {
                        kurz._BinaryCheck = pr.Field<Int32?>("BinCheck");
                        // ID_Meny is read as a non-nullable int, so a null value throws and the
                        // row is logged and skipped.
                        kurz.MenyID = pr.Field<int>("ID_Meny");
                        kurz.Datum = pr.Field<DateTime?>("Datum");
                        kurz.Kurz = pr.Field<decimal?>("Kurz");
                    }
                    kurzyDav.Add(kurz);
                }
                catch (Exception e)
                {
                    // (2) in the log marks a failure while preparing a row and (3) one while
                    // sending a batch; the ID is read from the row again for the message.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + pr.Field<int>("ID_Kurzy"), true);
                }
                finally
                {
                    // The batch is flushed when it reaches _param.Davka items or at the last row;
                    // the check runs in finally, so it is reached even when the last row throws.
                    if (kurzyDav.Count > 0 && (kurzyDav.Count == _param.Davka || _i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // Example with Davka 50 and 120 rows: batches of 50, 50 and 20 are
                            // posted. A new HttpClient is created and disposed for each batch, and
                            // .Result blocks until the request completes.
                            using (HttpClient client = new HttpClient())
                            {
                                StringContent content = new StringContent(JsonConvert.SerializeObject(kurzyDav), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/kurzy", content).Result;
                                // Only status 200 is processed; any other status is logged, and
                                // the batch is still cleared, so it is not sent again within this
                                // run.
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult sr = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(sr);
                                }
                                else
                                {
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (Kurzy): {response.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Clearing in finally starts an empty batch whether the send
                            // succeeded, returned an error status or threw.
                            kurzyDav.Clear();
                        }
                    }
                }
            }
        }
    }
}
