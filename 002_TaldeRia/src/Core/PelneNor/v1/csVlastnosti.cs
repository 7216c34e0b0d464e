/*
 * Sends the eshop's exportable property records ("Vlastnosti") to its HTTP API in batches, sending
 * only rows that are new, changed or no longer exported. The constructor sets up the base-class
 * parameters: a log caption, the checksum type, the checksum column list and a SQL query. The
 * query full-outer-joins the exported Vlastnosti rows with the eMustek rows stored for this eshop
 * and checksum type. ExportOwn then reads the rows in _data, maps each one to a cVlastnosti and
 * posts them as JSON batches of _param.Davka items. OK replies go to ExportResultProcess.
 */
using TaldeRia.Models;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.Types;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csVlastnosti : _RenrenorBase
    {
        public csVlastnosti(Eshop pEshop)
            : base(pEshop)
        {
            // The caption is the prefix for every log and status message of this export.
            _param.CaptionExp = $"Vlastnosti - export (eshop č. {_eshop.ID}): ";

            _param.BinCheckTyp = enBinCheckTyp.Vlastnosti;
            // GetJoinString combines this list with the eshop's SupportedBinCheckFields for this
            // type, and the result goes into BINARY_CHECKSUM in the query below.
            _param.BinCheckFields = "ID_Vlastnosti, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, Export_web, Show_web, Aktivni, Typ, Nazev_CZ, ID_VlastnostiSkup, MultiSelect, Hyperlink, Show_filter";

            // The WHERE keeps three cases. No Vlastnosti side means the record is no longer
            // exported, so Doklad supplies the ID and Vymaz is 1. No eMustek side means a new
            // record. Both sides present with different checksums means a change. For example, if
            // record 5 was sent earlier and Export_web is now 0, only eMustek Doklad 5 matches,
            // which gives ID 5 with Vymaz 1. ISNULL treats a missing stored checksum as 0.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataVlastnosti.ID_Vlastnosti, dataMustek.Doklad) AS ID_Vlastnosti, dataVlastnosti.Nazev, dataVlastnosti.Nazev_DE, dataVlastnosti.Nazev_EN, dataVlastnosti.Nazev_SK,
                                dataVlastnosti.Nazev_CZ, dataVlastnosti.Aktivni, dataVlastnosti.BinCheck, dataVlastnosti.Export_web, dataVlastnosti.Poradi, dataVlastnosti.Show_web, dataVlastnosti.Typ, dataVlastnosti.MultiSelect,
			                    dataVlastnosti.ID_VlastnostiSkup, dataVlastnosti.Hyperlink, CAST(CASE WHEN dataVlastnosti.ID_Vlastnosti IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, dataVlastnosti.Show_filter
                            FROM (SELECT ID_Vlastnosti, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, Export_web, Show_web, Aktivni, Typ, Nazev_CZ, ID_VlastnostiSkup, MultiSelect, Hyperlink, Show_filter,
                                          BINARY_CHECKSUM({0}) AS BinCheck
                                    FROM dbo.Vlastnosti WHERE ISNULL(Export_web, 0) = 1) AS dataVlastnosti FULL OUTER JOIN
                                        (SELECT  ID_eMustek, Doklad, BinCheck
                                            FROM  dbo.eMustek
                                            WHERE(Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataVlastnosti.ID_Vlastnosti = dataMustek.Doklad
                            WHERE (dataVlastnosti.ID_Vlastnosti IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataVlastnosti.BinCheck <> ISNULL(dataMustek.BinCheck, 0))",
                                    _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]),
                                    (byte)_param.BinCheckTyp,
                                    pEshop.ID
                            );

        }

        protected override void ExportOwn()
        {
            App.Log.AddLog($"{_param.CaptionExp}ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cVlastnosti tVlastnosti;
            List<cVlastnosti> lstData = new List<cVlastnosti>();

            // vRadek is the 1-based position of the current row; the finally block compares it
            // with the row count to spot the last row.
            int vRadek = 0;
            if (_data.Rows.Count > 0)
            {
                // The shared flag is set as soon as there is anything to export, before any
                // request succeeds.
                App.generujKatalog = true;
            }

            foreach (DataRow drow in _data.Rows)
            {
                try
                {
                    vRadek = _data.Rows.IndexOf(drow) + 1;

                    App.Log.ShowInfo($"{_param.CaptionExp} příprava dávky  ({vRadek}/{_data.Rows.Count})");

                    // A deletion carries only ID and _Vymaz, and every other property keeps its
                    // default.
                    tVlastnosti = new cVlastnosti
                    {
                        ID = drow.Field<int>("ID_Vlastnosti"),
                        _Vymaz = drow.Field<bool>("Vymaz"),
                    };

                    if (!tVlastnosti._Vymaz)
                    {
                        tVlastnosti._BinaryCheck = drow.Field<int?>("BinCheck");
                        // A Czech name that is null, empty or only spaces after trimming falls
                        // back to Nazev; for example, Nazev_CZ "  " with Nazev "Barva" gives
                        // "Barva".
                        tVlastnosti.Nazev = string.IsNullOrEmpty(drow.Field<string>("Nazev_CZ")?.Trim()) ? drow.Field<string>("Nazev")?.Trim() : drow.Field<string>("Nazev_CZ")?.Trim();
                        tVlastnosti.Nazev_DE = drow.Field<string>("Nazev_DE")?.Trim();
                        tVlastnosti.Nazev_EN = drow.Field<string>("Nazev_EN")?.Trim();
                        tVlastnosti.Nazev_SK = drow.Field<string>("Nazev_SK")?.Trim();
                        // A NULL in any of these flag columns becomes false.
                        tVlastnosti.Aktivni = drow.Field<bool?>("Aktivni").GetValueOrDefault();
                        tVlastnosti.Poradi = drow.Field<short?>("Poradi");
                        tVlastnosti.Show_web = drow.Field<bool?>("Show_web").GetValueOrDefault();
                        tVlastnosti.Show_filter = drow.Field<bool?>("Show_filter").GetValueOrDefault();
                        tVlastnosti.MultiSelect = drow.Field<bool?>("MultiSelect").GetValueOrDefault();
                        tVlastnosti.Hyperlink = drow.Field<bool?>("Hyperlink").GetValueOrDefault();
                        // Typ is read as a non-nullable byte, so a NULL here throws, and the catch
                        // below drops that row.
                        tVlastnosti.Typ = (eVlastnostiType)drow.Field<byte>("Typ");
                        tVlastnosti.VlastnostiSkupID = drow.Field<int?>("ID_VlastnostiSkup");
                    }

                    lstData.Add(tVlastnosti);
                }
                catch (Exception ex)
                {
                    // A row that fails to map is logged and never added to the batch. The suffix
                    // (2) marks mapping errors and (3) marks sending errors.
                    App.Log.AddLog($"{_param.CaptionExp}{ex.GetFullMessage()} (2); ID: {drow.Field<int>("ID_Vlastnosti")}", true);
                }
                finally
                {
                    // This runs after every row, failed ones included, so the last row still
                    // flushes a partial batch. For example, with Davka 50 and 120 rows, sends
                    // happen at rows 50, 100 and 120, with 50, 50 and 20 items.
                    if (lstData.Count > 0 && ((lstData.Count == _param.Davka) || (vRadek == _data.Rows.Count)))
                    {

                        try
                        {
                            App.Log.ShowInfo($"{_param.CaptionExp} odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                StringContent dJson = new StringContent(JsonConvert.SerializeObject(lstData), Encoding.UTF8, "application/json");
                                // The API token goes as a header on the request content.
                                dJson.Headers.Add("token", _eshop.API_token);

                                // .Result blocks until the POST completes.
                                HttpResponseMessage responseVlastnosti = httpClient.PostAsync($"{_eshop.API_URL}/synchronizace/vlastnosti", dJson).Result;

                                if (responseVlastnosti.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(responseVlastnosti.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(soResult);
                                }
                                else
                                {
                                    // On a non-OK status the batch is only logged; the finally
                                    // block then clears it, so it is not resent.
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)responseVlastnosti.StatusCode}, chyba (Vlastnosti): {responseVlastnosti.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog($"{_param.CaptionExp}{ex.GetFullMessage()} (3)", true);
                        }
                        finally
                        {
                            // Clearing always happens, even after an error, so the next batch
                            // starts empty and the count check against Davka stays valid.
                            lstData.Clear();
                        }
                    }
                }

            }
        }
    }
}
