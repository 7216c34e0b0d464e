/*
 * Finds currencies whose data differs from the state last recorded in eMustek for one e-shop and
 * posts them as JSON in batches to the e-shop's synchronizace/meny endpoint. The constructor only
 * fills _param: a log caption, the checksum type and fields, and the SQL that picks new, changed
 * and deleted currencies. ExportOwn reads the rows in _data, whose columns match that query, and
 * builds one cMeny per row. It sends a batch each time _param.Davka items are collected or the
 * last row is reached, and passes each 200 reply to ExportResultProcess.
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
    class csMeny : _RenrenorBase
    {
        public csMeny(Models.Eshop pEshop) : base (pEshop) 
        {
            _param.CaptionExp = "Měny - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Meny;
            _param.BinCheckFields = "ID_Meny, Kod, Nazev, Symbol, Vychozi_kurz";

            // The FULL OUTER JOIN pairs each currency with its eMustek record for this checksum
            // type and e-shop. A row is returned when the currency is gone (Vymaz = 1, ID taken
            // from Doklad), when it has no record yet, or when its checksum differs from the
            // stored one, a stored NULL counting as 0. Unchanged currencies are left out. {0} gets
            // the checksum column list, {1} the type number and {2} the e-shop ID.
            _param.SQLExp = string.Format(@"Select	ISNULL(dataMeny.ID_Meny, dataMustek.Doklad) AS ID_Meny, dataMeny.Kod, dataMeny.Nazev, dataMeny.Symbol, dataMeny.Vychozi_kurz, dataMeny.BinCheck, 
                                CAST(CASE WHEN dataMeny.ID_Meny IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From(SELECT        ID_Meny, Kod, Nazev, Symbol, Vychozi_kurz, BINARY_CHECKSUM({0}) as BinCheck
                            FROM            dbo.Meny) as dataMeny FULL OUTER JOIN
                            (SELECT        ID_eMustek, Doklad, BinCheck
                                                           FROM            dbo.eMustek
                                                           WHERE(Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataMeny.ID_Meny = dataMustek.Doklad
                            WHERE (dataMeny.ID_Meny IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataMeny.Bincheck <> ISNULL(dataMustek.BinCheck, 0))", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp]),
                                                                                          (int)_param.BinCheckTyp, pEshop.ID);
        }
        /// <summary>
        /// A failure while building one row or sending one batch is logged, and the loop goes on
        /// with the next row.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cMeny iDB;
            List<cMeny> iDBlist = new List<cMeny>();
            int iAktRecord = 0;

            if (_data.Rows.Count > 0)
            {
                // Set only when there is at least one row; an empty result leaves the flag
                // unchanged.
                App.generujKatalog = true;
            }

            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    // This is the 1-based position, used for progress and to spot the last row.
                    // With 5 rows and Davka 2, batches go out after rows 2, 4 and 5.
                    iAktRecord = _data.Rows.IndexOf(row) + 1;

                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + iAktRecord.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    iDB = new cMeny
                    {
                        ID = row.Field<int>("ID_Meny"),
                        _Vymaz = row.Field<bool>("Vymaz"),
                    };

                    // A deleted currency carries only its ID and the delete flag, because its
                    // other columns are NULL from the outer join.
                    if (!iDB._Vymaz)
                    {
                        iDB._BinaryCheck = row.Field<int?>("BinCheck");
                        // ?. keeps a NULL text as null instead of calling Trim on it.
                        iDB.Kod = row.Field<string>("Kod")?.Trim();
                        iDB.Nazev = row.Field<string>("Nazev")?.Trim();
                        iDB.Symbol = row.Field<string>("Symbol")?.Trim();
                        iDB.Vychozi_kurz = row.Field<decimal?>("Vychozi_kurz");
                    }

                    iDBlist.Add(iDB);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_Meny").ToString(), true);
                }
                finally
                {
                    // If one row throws before this point, it is only logged and never added. The
                    // batch still flushes at the next full count or at the last row, also when the
                    // failing row is the last one.
                    if (iDBlist.Count > 0 && (iDBlist.Count == _param.Davka || (iAktRecord == _data.Rows.Count)))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // A new client is created and disposed for each batch. .Result blocks,
                            // so the next row waits until the server answers.
                            using (var iClient = new HttpClient())
                            {
                                var iContent = new StringContent(JsonConvert.SerializeObject(iDBlist), Encoding.UTF8, "application/json");

                                iContent.Headers.Add("token", _eshop.API_token);

                                var iResponse = iClient.PostAsync(_eshop.API_URL + @"/synchronizace/meny", iContent).Result;

                                if (iResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    var iResult = JsonConvert.DeserializeObject<_soResult>(iResponse.Content.ReadAsStringAsync().Result);

                                    ExportResultProcess(iResult);
                                }
                                else
                                {
                                    // Any status other than 200 is only logged, and the finally
                                    // below still clears the batch.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)iResponse.StatusCode).ToString() + ", chyba (Meny): " + iResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Runs after success, a non-200 status or an exception alike, so every
                            // batch is posted once at most and the next one starts empty.
                            iDBlist.Clear();
                        }
                    }
                }
            }
        }

    }
}
