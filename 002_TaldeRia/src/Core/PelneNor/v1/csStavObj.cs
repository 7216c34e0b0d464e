/*
 * Holds the query that finds StavObj order states that are new, deleted or changed compared with
 * this e-shop's dbo.eMustek entries, and pushes them to /synchronizace/stavobjed. The constructor
 * only sets _param: caption, checksum type, checksummed columns and SQL. ExportOwn converts each
 * row in _data into a cStavObj, trimming the four name strings. It posts batches of Davka items
 * plus the remainder at the last row. A 200 reply is deserialised into _soResult for
 * ExportResultProcess. Row errors are logged with marker (2) and send errors with marker (3);
 * neither stops the loop.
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
    internal class csStavObj : _RenrenorBase
    {
        public csStavObj(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Stav objednávky - export (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = enBinCheckTyp.StavObj;

            // All eight columns go into BINARY_CHECKSUM, narrowed by the e-shop's
            // SupportedBinCheckFields for this type. A renamed state or a changed flag therefore
            // normally yields a new checksum and a resend.
            _param.BinCheckFields = "ID_StavObj, Nazev_stavu, Nazev_stavu_DE, Nazev_stavu_EN, Nazev_stavu_SK, Interni, Ukoncovaci, Stornovaci";

            // The full outer join keeps new states (no eMustek row) and changed states (checksum
            // differs, a stored null counting as 0). It also keeps deleted states, where the ID
            // comes from Doklad and Vymaz is 1.
            _param.SQLExp =
                $@"Select ISNULL(dataStavObj.ID_StavObj, dataMustek.Doklad) AS ID_StavObj, dataStavObj.Nazev_stavu, dataStavObj.Nazev_stavu_DE, dataStavObj.Nazev_stavu_EN, dataStavObj.Nazev_stavu_SK,
                                dataStavObj.Interni, dataStavObj.Ukoncovaci, dataStavObj.Stornovaci, dataStavObj.BinCheck, CAST(CASE WHEN dataStavObj.ID_StavObj IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From(SELECT        ID_StavObj, Nazev_stavu, Nazev_stavu_DE, Nazev_stavu_EN, Nazev_stavu_SK, Interni, Ukoncovaci, Stornovaci,
                                    BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) as BinCheck
                            FROM            dbo.StavObj) AS dataStavObj FULL OUTER JOIN
                            (SELECT        ID_eMustek, Doklad, BinCheck
                                                           FROM            dbo.eMustek
                                                           WHERE(Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataStavObj.ID_StavObj = dataMustek.Doklad
                            WHERE (dataStavObj.ID_StavObj IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataStavObj.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cStavObj tmpData;

            List<cStavObj> lsPrenos = new List<cStavObj>();

            int i = 0;
            foreach (DataRow item in _data.Rows)
            {
                try
                {
                    // i is the 1-based row position and is set first, so the finally block can
                    // recognise the last row even if its conversion throws.
                    i = _data.Rows.IndexOf(item) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    tmpData = new cStavObj()
                    {
                        ID = item.Field<int>("ID_StavObj"),
                        _Vymaz = item.Field<bool>("Vymaz"),
                    };

                    // A deletion carries only ID and _Vymaz, because the source columns are all
                    // null for it.
                    if (!tmpData._Vymaz)
                    {
                        tmpData._BinaryCheck = item.Field<int?>("BinCheck");
                        // ?.Trim() keeps a null name null and strips surrounding spaces otherwise,
                        // so "  Nová " is sent as "Nová".
                        tmpData.Nazev_stavu = item.Field<string>("Nazev_stavu")?.Trim();
                        tmpData.Nazev_stavu_DE = item.Field<string>("Nazev_stavu_DE")?.Trim();
                        tmpData.Nazev_stavu_EN = item.Field<string>("Nazev_stavu_EN")?.Trim();
                        tmpData.Nazev_stavu_SK = item.Field<string>("Nazev_stavu_SK")?.Trim();
                        // The three flags stay nullable, so a null column is sent as null rather
                        // than false.
                        tmpData.Interni = item.Field<bool?>("Interni");
                        tmpData.Stornovaci = item.Field<bool?>("Stornovaci");
                        tmpData.Ukoncovaci = item.Field<bool?>("Ukoncovaci");
                    }

                    lsPrenos.Add(tmpData);
                }
                catch (Exception e)
                {
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + item.Field<int>("ID_StavObj").ToString(), true);
                    // continue still runs the finally block, so a failing last row does not keep
                    // the pending batch from being sent.
                    continue;
                }
                finally
                {
                    // Davka is not set in this class's constructor, so the batch size comes from
                    // _param as it already is. Count > 0 stops an empty post when every remaining
                    // row failed.
                    if (lsPrenos.Count > 0 && (lsPrenos.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (HttpClient eClient = new HttpClient())
                            {
                                StringContent sc = new System.Net.Http.StringContent(JsonConvert.SerializeObject(lsPrenos), Encoding.UTF8, "application/json");
                                // The token is added as a header on the request content.
                                sc.Headers.Add("token", _eshop.API_token);

                                // .Result blocks the calling thread until the reply arrives.
                                var response = eClient.PostAsync(_eshop.API_URL + "/synchronizace/stavobjed", sc).Result;

                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);

                                    // zpracování chybových hlášek
                                    ExportResultProcess(soResult);
                                }
                                else
                                {
                                    // A non-200 status is only logged, so the batch's rows never
                                    // reach ExportResultProcess.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (StavObjed): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                        // Runs even when the send failed, so those rows are dropped for this call
                        // and the next batch starts empty.
                        lsPrenos.Clear();
                        }
                    }
                }
            }
        }
    }
}
