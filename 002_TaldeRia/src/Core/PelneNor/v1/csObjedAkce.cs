/*
 * Exports the order actions (ObjedHlaAkce rows) of one e-shop that are new, changed or deleted
 * since the state last recorded in eMustek. They are posted as JSON in batches to the e-shop's
 * synchronizace/objedakce endpoint. The constructor sets up _param with the log caption, the
 * checksum type and fields, and the SQL that selects the rows. ExportOwn turns each row of _data
 * into a cObjedAkce and sends a batch whenever _param.Davka items are gathered or the last row is
 * reached. Each 200 reply is deserialized to _soResult and handed to ExportResultProcess; other
 * replies and exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using TaldeRia.Models;

using ElreTec.Core;
using ElreTec.Core.Extensions;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net;

namespace TaldeRia.Core.PelneNor.v1
{
    class csObjedAkce : _RenrenorBase
    {
        public csObjedAkce(Models.Eshop pEshop) : base (pEshop) 
        {
            _param.CaptionExp = "Objednávky (akce) - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.ObjedAkce;
            _param.BinCheckFields = "ID_ObjedHlaAkce, ID_ObjedHla, ID_Akce, Voucher, Aktivni, StavTxt, ID_ProdejHla, Prodej_KlientID, Prodej_Storno";

            // The inner LEFT OUTER JOIN adds the client ID and cancel flag of the linked sale.
            // Both go into the checksum, so a change to that sale alone selects the action again.
            // An action with no sale gets NULL for both. The FULL OUTER JOIN with the eMustek rows
            // for this type and e-shop returns three cases: deleted actions (Vymaz = 1, ID from
            // Doklad), actions never recorded, and actions whose checksum differs from the stored
            // one. A stored NULL counts as 0.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataAkce.ID_ObjedHlaAkce, dataMustek.Doklad) AS ID_ObjedHlaAkce, dataAkce.BinCheck, dataAkce.ID_ObjedHla, dataAkce.ID_Akce, dataAkce.Voucher, dataAkce.Aktivni, dataAkce.StavTxt, dataAkce.ID_ProdejHla, 
	                                dataAkce.Prodej_KlientID, dataAkce.Prodej_Storno, dataMustek.ID_eMustek, dataMustek.BinCheck AS BinCheckMustek, CAST(CASE WHEN dataAkce.ID_ObjedHlaAkce IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                                FROM (SELECT ID_ObjedHlaAkce, ID_ObjedHla, ID_Akce, Voucher, Aktivni, StavTxt, ID_ProdejHla, Prodej_KlientID, Prodej_Storno, BINARY_CHECKSUM({0}) AS BinCheck
                                      FROM (SELECT oha.ID_ObjedHlaAkce, oha.ID_ObjedHla, oha.ID_Akce, oha.Voucher, oha.Aktivni, oha.StavTxt, oha.ID_ProdejHla, ph.Id_Klient AS Prodej_KlientID, ph.Storno AS Prodej_Storno
				                                FROM dbo.ObjedHlaAkce AS oha LEFT OUTER JOIN dbo.ProdejHla AS ph ON oha.ID_ProdejHla = ph.id_prodejhla) AS pom
		                                    ) AS dataAkce FULL OUTER JOIN
                                                (SELECT ID_eMustek, Doklad, BinCheck FROM dbo.eMustek
                                                    WHERE (Typ = {1}) AND (ID_eParametry = {2})) AS dataMustek ON dataAkce.ID_ObjedHlaAkce = dataMustek.Doklad
                                WHERE	(dataAkce.ID_ObjedHlaAkce IS NULL) OR
                                        (dataMustek.ID_eMustek IS NULL) OR
                                        (dataAkce.BinCheck <> ISNULL(dataMustek.BinCheck, 0))", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp]),
                                                                                          (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// A failure while building one row or sending one batch is logged, and the loop continues
        /// with the next row.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cObjedAkce iDB;
            List<cObjedAkce> iDBlist = new List<cObjedAkce>();
            int iAktRecord = 0;

            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    // This is the 1-based position, used for progress and to detect the last row.
                    // With 7 rows and Davka 3, sends happen after rows 3, 6 and 7.
                    iAktRecord = _data.Rows.IndexOf(row) + 1;

                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + iAktRecord.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    iDB = new cObjedAkce
                    {
                        ID_ObjedHlaAkce = row.Field<int>("ID_ObjedHlaAkce"),
                        _Vymaz = row.Field<bool>("Vymaz"),
                    };

                    // A deleted action sends only its ID and the delete flag, since its other
                    // columns are NULL.
                    if (!iDB._Vymaz)
                    {
                        iDB._BinaryCheck = row.Field<int?>("BinCheck");

                        iDB.Aktivni = row.Field<bool?>("Aktivni");
                        // The ID_Akce column is stored in the AkceID property.
                        iDB.AkceID = row.Field<int?>("ID_Akce");
                        iDB.ID_ObjedHla = row.Field<int?>("ID_ObjedHla");
                        iDB.ID_ProdejHla = row.Field<int?>("ID_ProdejHla");
                        iDB.StavTxt = row.Field<string>("StavTxt")?.Trim();
                        iDB.Voucher = row.Field<string>("Voucher")?.Trim();
                        // A NULL, as for an action with no linked sale, is sent as false. The
                        // other nullable fields stay null.
                        iDB.Prodej_Storno = row.Field<bool?>("Prodej_Storno") ?? false;
                        iDB.Prodej_KlientID = row.Field<int?>("Prodej_KlientID");
                    }

                    iDBlist.Add(iDB);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_ObjedHlaAkce").ToString(), true);
                }
                finally
                {
                    // A row that threw earlier is not in the list. The batch is still sent at the
                    // next full count or at the last row, also when the failing row is the last one.
                    if (iDBlist.Count > 0 && (iDBlist.Count == _param.Davka || (iAktRecord == _data.Rows.Count)))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // There is one client per batch, disposed afterwards. .Result blocks
                            // until both the POST and the reading of the body finish.
                            using (var iClient = new HttpClient())
                            {
                                var iContent = new StringContent(JsonConvert.SerializeObject(iDBlist), Encoding.UTF8, "application/json");

                                // The API token is sent as a header on the request content.
                                iContent.Headers.Add("token", _eshop.API_token);

                                var iResponse = iClient.PostAsync(_eshop.API_URL + @"/synchronizace/objedakce", iContent).Result;

                                if (iResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    var iResult = JsonConvert.DeserializeObject<_soResult>(iResponse.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(iResult);
                                }
                                else
                                {
                                    // A non-200 reply is logged with its numeric status and reason
                                    // phrase. The finally below still drops the batch, so these
                                    // records are not sent again in this loop.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)iResponse.StatusCode).ToString() + ", chyba (ObjedAkce): " + iResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Runs after success, an error status or an exception, so the next
                            // batch never includes items from the previous one.
                            iDBlist.Clear();
                        }
                    }
                }
            }
        }

    }
}
