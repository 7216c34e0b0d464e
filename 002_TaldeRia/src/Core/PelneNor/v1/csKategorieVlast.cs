/*
 * Holds the query that compares NomenVlast rows with what dbo.eMustek records for one e-shop, and
 * sends the rows it yields to the e-shop's /synchronizace/kategorievlast endpoint. The constructor
 * only fills _param: a caption, the checksum type, a batch size, the checksummed columns and the
 * SQL text. ExportOwn walks the rows in _data and turns each one into a cKategorieVlast. It posts
 * the collected list as JSON when the list reaches Davka items or the last row is reached. A 200
 * answer goes to ExportResultProcess; any other outcome is logged and that batch is dropped.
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
    internal class csKategorieVlast : _RenrenorBase
    {
        public csKategorieVlast(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Kategorie vlastnosti - export (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = enBinCheckTyp.NomenVlast;

            // Davka is the batch size. With 2500 rows and no failures, ExportOwn posts after rows
            // 1000, 2000 and 2500, and the last post carries 500 items.
            _param.Davka = 1000;

            _param.BinCheckFields = "ID_NomenVlast, ID_Nomenklatura, ID_Vlastnosti, Zdedeno";

            // The full outer join with this e-shop's eMustek rows of the same Typ keeps three
            // cases. The first is a NomenVlast row with no eMustek row. The second is an eMustek
            // row whose Doklad no longer exists in NomenVlast: Vymaz is 1 and the ID is taken from
            // Doklad. The third is a differing checksum, where a null stored checksum counts as 0.
            _param.SQLExp =
                $@"SELECT ISNULL(dataNomenVlast.ID_NomenVlast, dataMustek.Doklad) AS ID_NomenVlast, dataNomenVlast.ID_Nomenklatura, dataNomenVlast.ID_Vlastnosti, dataNomenVlast.Zdedeno,
                                dataNomenVlast.BinCheck, CAST(CASE WHEN dataNomenVlast.ID_NomenVlast IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            FROM (SELECT ID_NomenVlast, ID_Nomenklatura, ID_Vlastnosti, Zdedeno,
                                    BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                                      FROM dbo.NomenVlast) AS dataNomenVlast FULL OUTER JOIN
                                                          (SELECT        ID_eMustek, Doklad, BinCheck
                                                            FROM            dbo.eMustek
                                                            WHERE(Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataNomenVlast.ID_NomenVlast = dataMustek.Doklad
                            WHERE (dataNomenVlast.ID_NomenVlast IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataNomenVlast.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cKategorieVlast tmpData;
            List<cKategorieVlast> lsPrenos = new List<cKategorieVlast>();

            int i = 0;
            // The flag is set as soon as there is at least one row, before any post is attempted.
            if (_data.Rows.Count > 0) { App.generujKatalog = true; } 

            foreach (DataRow item in _data.Rows)
            {
                try
                {
                    // i is the 1-based position of the row and is set first, so the finally block
                    // can still recognise the last row when its conversion throws.
                    i = _data.Rows.IndexOf(item) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    tmpData = new cKategorieVlast()
                    {
                        ID = item.Field<int>("ID_NomenVlast"),
                        _Vymaz = item.Field<bool>("Vymaz"),
                    };

                    // A deletion sends only ID and _Vymaz. The other fields keep their defaults
                    // because the source columns are null.
                    if (!tmpData._Vymaz)
                    {
                        tmpData._BinaryCheck = item.Field<int?>("BinCheck");
                        tmpData.KategorieID = item.Field<int?>("ID_Nomenklatura");
                        tmpData.VlastnostiID = item.Field<int?>("ID_Vlastnosti");
                        // A null Zdedeno is sent as false.
                        tmpData.Zdedeno = item.Field<bool?>("Zdedeno") ?? false;
                    }

                    lsPrenos.Add(tmpData);
                }
                catch (Exception e)
                {
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + item.Field<int>("ID_NomenVlast").ToString(), true);
                    continue;
                }
                finally
                {
                    // This runs after every row, whether it was added or failed. The count test
                    // posts a full batch, the index test posts the remainder, and Count > 0 avoids
                    // an empty post.
                    if (lsPrenos.Count > 0 && (lsPrenos.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (HttpClient eClient = new HttpClient())
                            {
                                StringContent sc = new System.Net.Http.StringContent(JsonConvert.SerializeObject(lsPrenos), Encoding.UTF8, "application/json");
                                sc.Headers.Add("token", _eshop.API_token);

                                var response = eClient.PostAsync(_eshop.API_URL + "/synchronizace/kategorievlast", sc).Result;

                                // Only status 200 passes the response on; any other status is only
                                // logged.
                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soResult = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);

                                    // zpracování chybových hlášek
                                    ExportResultProcess(soResult);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (NomenVlast): " + response.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                        // The list is emptied even after a failed post, so those items are not
                        // retried in this call.
                        lsPrenos.Clear();
                        }
                    }
                }
            }
        }
    }
}
