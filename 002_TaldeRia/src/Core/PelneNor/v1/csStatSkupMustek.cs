/*
 * Holds the query that picks StatSkupMustek rows that are new, deleted or changed compared with
 * this e-shop's dbo.eMustek records, and sends them to /synchronizace/statyskupmustek. The
 * constructor fills _param with a caption, the checksum type, the checksummed columns and the SQL
 * text. ExportOwn turns each row of _data into a cStatSkupMustek and collects them. It posts the
 * list as JSON each time it reaches Davka items, and once more at the last row. Replies with
 * status 200 go to ExportResultProcess; other replies and exceptions are logged.
 */
using TaldeRia.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Text;
using Dapper;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using ElreTec.Core.Extensions;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.DB;
using System.Linq;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csStatSkupMustek : _RenrenorBase
    {
        public csStatSkupMustek(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Můstek států - export (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = enBinCheckTyp.StatSkupMustek;

            // These columns feed BINARY_CHECKSUM, narrowed by the e-shop's SupportedBinCheckFields
            // for this type. An edit to one of them normally changes the checksum and brings the
            // row back.
            _param.BinCheckFields = "ID_StatSkupMustek, ID_StatSkup, ID_Stat, Aktivni";

            // Davka is not set in this constructor, so the batch size is whatever _param already
            // holds. A row with no source record gets Vymaz = 1 and takes its ID from
            // eMustek.Doklad. A stored null checksum is compared as 0.
            _param.SQLExp =
                $@"Select	ISNULL(dataStatSkupMustek.ID_StatSkupMustek, dataMustek.Doklad) AS ID_StatSkupMustek, dataStatSkupMustek.ID_StatSkup, dataStatSkupMustek.ID_Stat,  
                                dataStatSkupMustek.Aktivni, dataStatSkupMustek.BinCheck, CAST(CASE WHEN dataStatSkupMustek.ID_StatSkupMustek IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From(SELECT        ID_StatSkupMustek, ID_StatSkup, ID_Stat, Aktivni, BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) as BinCheck
                            FROM            dbo.StatSkupMustek) as dataStatSkupMustek FULL OUTER JOIN
                            (SELECT        ID_eMustek, Doklad, BinCheck
                                                           FROM            dbo.eMustek
                                                           WHERE(Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataStatSkupMustek.ID_StatSkupMustek = dataMustek.Doklad
                            WHERE (dataStatSkupMustek.ID_StatSkupMustek IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataStatSkupMustek.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cStatSkupMustek tmpData;

            List<cStatSkupMustek> lsPrenos = new List<cStatSkupMustek>();

            int i = 0;
            foreach (DataRow item in _data.Rows)
            {
                try
                {
                    // i is the 1-based row position and is set before anything that can throw, so
                    // the last-row test below still works for a failing row.
                    i = _data.Rows.IndexOf(item) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    tmpData = new cStatSkupMustek()
                    {
                        ID = item.Field<int>("ID_StatSkupMustek"),
                        _Vymaz = item.Field<bool>("Vymaz"),
                    };

                    if (!tmpData._Vymaz)
                    {
                        tmpData._BinaryCheck = item.Field<int?>("BinCheck");
                        // StatID and StatSkupID are read as non-nullable int. A null value makes
                        // Field<int> throw, and the row is then logged with marker (2) and left
                        // out of the batch.
                        tmpData.StatID = item.Field<int>("ID_Stat");
                        tmpData.StatSkupID = item.Field<int>("ID_StatSkup");
                        // Aktivni keeps null when the column is null.
                        tmpData.Aktivni = item.Field<bool?>("Aktivni");
                    }

                    lsPrenos.Add(tmpData);
                }
                catch (Exception e)
                {
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + item.Field<int>("ID_StatSkupMustek").ToString(), true);
                    // continue still runs the finally block, so a batch pending at a bad last row
                    // is still sent.
                    continue;
                }
                finally
                {
                    // A batch is sent when it holds exactly Davka items or when the last row has
                    // been handled. The Count > 0 test avoids posting an empty list.
                    if (lsPrenos.Count > 0 && (lsPrenos.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (HttpClient eClient = new HttpClient())
                            {
                                StringContent sc = new System.Net.Http.StringContent(JsonConvert.SerializeObject(lsPrenos), Encoding.UTF8, "application/json");
                                sc.Headers.Add("token", _eshop.API_token);

                                // .Result blocks until the e-shop answers, and each batch uses its
                                // own HttpClient.
                                var response = eClient.PostAsync(_eshop.API_URL + "/synchronizace/statyskupmustek", sc).Result;

                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);

                                    // zpracování chybových hlášek
                                    ExportResultProcess(soResult);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (StatySkupMustek): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                        // Cleared even after a failed send, so those rows are not retried within
                        // this call.
                        lsPrenos.Clear();
                        }
                    }
                }
            }
        }
    }
}
