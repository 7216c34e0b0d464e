/*
 * Holds the query that finds VlastnostiSkup property groups that are new, deleted or changed
 * compared with this e-shop's dbo.eMustek records, and sends them to
 * /synchronizace/vlastnostiskup. The constructor only fills _param with caption, checksum type,
 * checksummed columns and SQL. ExportOwn converts each row of _data into a cVlastnostiSkup and
 * collects the results. It posts the list as JSON at every Davka items and at the last row. A
 * status 200 reply is read into _soResult for ExportResultProcess. Failed rows (marker 2) and
 * failed sends (marker 3) are logged without stopping the loop.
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
    internal class csVlastnostiSkup : _RenrenorBase
    {
        public csVlastnostiSkup(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Skupiny vlastností - export (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = enBinCheckTyp.VlastnostiSkup;

            // These columns feed BINARY_CHECKSUM after narrowing by the e-shop's
            // SupportedBinCheckFields for this type. A renamed group or a new Poradi or Barva
            // normally changes the checksum and triggers a resend.
            _param.BinCheckFields = "ID_VlastnostiSkup, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, Barva";

            // The full outer join keeps three kinds of row. The first is a group with no eMustek
            // row yet. The second is an eMustek row whose Doklad no longer exists, which gets
            // Vymaz = 1 and its ID from Doklad. The third is a checksum that differs from the
            // stored one, a stored null counting as 0.
            _param.SQLExp =
                $@"SELECT ISNULL(dataVlastSkup.ID_VlastnostiSkup, dataMustek.Doklad) AS ID_VlastnostiSkup, dataVlastSkup.Nazev_CZ, dataVlastSkup.Nazev_DE, dataVlastSkup.Nazev_EN, dataVlastSkup.Nazev_SK,
                                dataVlastSkup.BinCheck, dataVlastSkup.Poradi, dataVlastSkup.Barva,
			                            CAST(CASE WHEN dataVlastSkup.ID_VlastnostiSkup IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            FROM (SELECT ID_VlastnostiSkup, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, Barva,
                                                        BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                                      FROM dbo.VlastnostiSkup) AS dataVlastSkup FULL OUTER JOIN
                                                          (SELECT        ID_eMustek, Doklad, BinCheck
                                                            FROM            dbo.eMustek
                                                            WHERE(Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataVlastSkup.ID_VlastnostiSkup = dataMustek.Doklad
                            WHERE (dataVlastSkup.ID_VlastnostiSkup IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataVlastSkup.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cVlastnostiSkup tmpData;

            List<cVlastnostiSkup> lsPrenos = new List<cVlastnostiSkup>();

            int i = 0;
            foreach (DataRow item in _data.Rows)
            {
                try
                {
                    // i is the 1-based row position and is set first, so the finally block can
                    // detect the last row even when that row's conversion throws.
                    i = _data.Rows.IndexOf(item) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    tmpData = new cVlastnostiSkup()
                    {
                        ID = item.Field<int>("ID_VlastnostiSkup"),
                        _Vymaz = item.Field<bool>("Vymaz"),
                    };

                    // A deletion sends only ID and _Vymaz; the remaining columns are null for it
                    // and stay at their defaults.
                    if (!tmpData._Vymaz)
                    {
                        tmpData._BinaryCheck = item.Field<int?>("BinCheck");
                        // The four names are trimmed, and a null name stays null through ?.
                        tmpData.Nazev_CZ = item.Field<string>("Nazev_CZ")?.Trim();
                        tmpData.Nazev_DE = item.Field<string>("Nazev_DE")?.Trim();
                        tmpData.Nazev_EN = item.Field<string>("Nazev_EN")?.Trim();
                        tmpData.Nazev_SK = item.Field<string>("Nazev_SK")?.Trim();
                        // Poradi is read as short?, so the column must hold a smallint-compatible
                        // value or the row is logged with marker (2) and skipped.
                        tmpData.Poradi = item.Field<short?>("Poradi");
                        // Barva is passed as stored, without trimming.
                        tmpData.Barva = item.Field<string>("Barva");
                    }

                    lsPrenos.Add(tmpData);
                }
                catch (Exception e)
                {
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + item.Field<int>("ID_VlastnostiSkup").ToString(), true);
                    // continue still runs the finally block, so the pending batch is posted even
                    // if the last row fails.
                    continue;
                }
                finally
                {
                    // Davka is not set in this constructor, so the batch size is whatever _param
                    // already holds. Count > 0 prevents an empty post when the final rows all
                    // failed.
                    if (lsPrenos.Count > 0 && (lsPrenos.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (HttpClient eClient = new HttpClient())
                            {
                                StringContent sc = new System.Net.Http.StringContent(JsonConvert.SerializeObject(lsPrenos), Encoding.UTF8, "application/json");
                                sc.Headers.Add("token", _eshop.API_token);

                                // .Result blocks until the reply arrives, and each batch uses a
                                // new HttpClient that is disposed afterwards.
                                var response = eClient.PostAsync(_eshop.API_URL + "/synchronizace/vlastnostiskup", sc).Result;

                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);

                                    // zpracování chybových hlášek
                                    ExportResultProcess(soResult);
                                }
                                else
                                {
                                    // Any status other than 200 is only logged, and those rows are
                                    // not passed to ExportResultProcess.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (VlastnostiSkup): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                        // The list is emptied even after a failed send, so those rows are dropped
                        // for this call.
                        lsPrenos.Clear();
                        }
                    }
                }
            }
        }
    }
}
