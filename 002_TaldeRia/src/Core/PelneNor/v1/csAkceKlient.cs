/*
 * Sends links between discount actions and clients to the shop's API, batched the same way as the
 * action export. The constructor builds a query over every AkceKlient row and the eMustek records
 * for this type and shop. ExportOwn converts the returned rows to cAkceKlient, batches them by
 * _param.Davka and posts them to "/synchronizace/akceklient". No filter applies to AkceKlient, so
 * a link is reported as deleted only when its row is gone. ImportOwn does nothing.
 */
using RenreNor.Data.Models;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csAkceKlient : _RenrenorBase
    {
        public csAkceKlient(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Slevové akce klienti - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.AkceKlient;
            _param.BinCheckFields = "ID_AkceKlient,ID_Akce,ID_Klient,Voucher";

            // Rows come back when a link has no eMustek record, when its checksum differs from the
            // stored one (a NULL stored checksum counts as 0), or when a stored record has no link
            // left, in which case Vymaz is 1 and the ID comes from Doklad.
            _param.SQLExp = string.Format(@"Select	ISNULL(dataAkceKL.ID_AkceKlient, dataMustek.Doklad) AS ID_AkceKlient, dataAkceKL.ID_Akce, dataAkceKL.ID_Klient, dataAkceKL.Voucher, dataAkceKL.BinCheck, CAST(CASE WHEN dataAkceKL.ID_AkceKlient IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        From (SELECT ID_AkceKlient, ID_Akce, ID_Klient, Voucher, BINARY_CHECKSUM({0}) as BinCheck FROM  dbo.AkceKlient) as dataAkceKL FULL OUTER JOIN
                             (SELECT ID_eMustek, Doklad, BinCheck
                                     FROM dbo.eMustek
                                     WHERE (Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataAkceKL.ID_AkceKlient = dataMustek.Doklad
                        WHERE (dataAkceKL.ID_AkceKlient IS NULL) OR
                              (dataMustek.ID_eMustek IS NULL) OR
                              (dataAkceKL.Bincheck <> ISNULL(dataMustek.BinCheck, 0))", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), (int)_param.BinCheckTyp, pEshop.ID);
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);
            cAkceKlient dataValue;
            List<cAkceKlient> dataRows = new List<cAkceKlient>();
            int countProcess = 0;

            foreach (DataRow drow in _data.Rows)
            {
                try
                {
                    // The 1-based position lets the finally block recognise the last row.
                    countProcess = _data.Rows.IndexOf(drow) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + countProcess.ToString() + "/" + _data.Rows.Count.ToString() + ")");
                    dataValue = new cAkceKlient()
                    {
                        ID = drow.Field<int>("ID_AkceKlient"),
                        _Vymaz = drow.Field<bool>("Vymaz"),
                    };
                    // Deleted links are sent with only their ID and the Vymaz flag.
                    if (!dataValue._Vymaz)
                    {
                        dataValue._BinaryCheck = drow.Field<int?>("BinCheck");
                        // ID_Akce is read as a non-nullable int, so a NULL there throws and the
                        // row is logged and skipped.
                        dataValue.AkceID = drow.Field<int>("ID_Akce");
                        dataValue.ID_Klient = drow.Field<int?>("ID_Klient");
                        dataValue.Voucher = drow.Field<string>("Voucher")?.Trim();
                    }

                    dataRows.Add(dataValue);
                }
                catch (Exception e)
                {
                    // Errors while building a row are logged with "(2)" and the link ID.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + drow.Field<int>("ID_AkceKlient").ToString(), true);
                }
                finally
                {
                    // Runs after every row, failed or not; a batch goes out at Davka entries or at
                    // the last row, so 7 rows with Davka 5 send 5 and then 2.
                    if (dataRows.Count > 0 && (dataRows.Count == _param.Davka || countProcess == _data.Rows.Count))
                    {
                        //odeslání dat do eshopu
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (HttpClient client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(dataRows), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                // The POST is waited on synchronously; only a 200 reply is parsed
                                // and handed to ExportResultProcess, and any other status is
                                // logged.
                                var result = client.PostAsync(_eshop.API_URL + "/synchronizace/akceklient", content).Result;

                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult tmpResult = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(tmpResult);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (AkceKlient): " + result.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Cleared in all cases, so a batch that failed to send is not retried
                            // in this run.
                            dataRows.Clear();
                        }
                    }
                }
            }
        }

        protected override void ImportOwn()
        {
        }
    }
}
