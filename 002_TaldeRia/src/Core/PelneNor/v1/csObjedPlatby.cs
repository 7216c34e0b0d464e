/*
 * Pulls order payment records from the e-shop's API, stores each new one locally and reports
 * handled IDs back to the e-shop. ImportOwn fetches the whole batch with one GET. For each record
 * it checks the order in dbo.vObjed, then writes the transaction row to ObjedPlatTrans and, when
 * conditions hold, a payment row to Platby, both in one SQL transaction. A record's ID is posted
 * back after it is stored, or when it was already stored. Failures are logged per record and the
 * loop moves on.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using ElreTec.Core.Extensions;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csObjedPlatby : _RenrenorBase
    {
        public csObjedPlatby(Models.Eshop pEshop)
            : base(pEshop)
        { 
            // Prefix for every log message of this import; it carries the e-shop ID so logs from
            // several shops can be told apart.
            _param.CaptionImp = "Objednávky (platby) - import (eshop č. " + _eshop.ID.ToString() + "): ";
        }

        protected override void ExportOwn()
        {
        }

        protected override void ImportOwn()
        {
            try
            {
                App.Log.ShowInfo(_param.CaptionImp + "probíhá stažení úhrad objednávek ...");


                // Starts as a new empty result, so a non-OK response leaves it as constructed and
                // the checks below run against its defaults.
                var resultDTO = new _soResultObjedPlatby();

                using (var httpClient = new HttpClient())
                {
                    // The API is authenticated by a custom "token" header.
                    httpClient.DefaultRequestHeaders.Add("token", _eshop.API_token);

                    // Blocks on .Result, so the import runs synchronously on the calling thread.
                    using (var response = httpClient.GetAsync(_eshop.API_URL + @"/synchronizace/objedplatbyimport").Result)
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            resultDTO = JsonConvert.DeserializeObject<_soResultObjedPlatby>(response.Content.ReadAsStringAsync().Result);
                        }
                        else
                        {
                            App.Log.AddLog(@"Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ObjedHlaImport): " + response.ReasonPhrase, true);
                        }
                    }
                }

                // A non-zero code from the e-shop aborts the whole batch before any database work.
                if (resultDTO.ResultCode != 0)
                {
                    App.Log.AddLog(_param.CaptionImp + resultDTO.ResultMsg + " (2)", true);

                    return;
                }

                if (resultDTO.ObjedPlatby.Count() == 0)
                {
                    // Nothing to import: clears the progress line written by ShowInfo above and
                    // returns without a log entry.
                    App.ClearCurrentConsoleLine();

                    return;
                }

                App.Log.AddLog(_param.CaptionImp + "ke zpracování " + String.Format("{0} záznam(ů)", resultDTO.ObjedPlatby.Count()), false);

                // Counts only payments newly inserted here, not records that were already present
                // and only acknowledged again.
                int count = 0;
                string sql;
                // Decides, per record, whether its ID is sent back to the e-shop.
                bool bIDposlano;

                foreach (var item in resultDTO.ObjedPlatby)
                {
                    try
                    {
                        // Records without an order ID, and those whose order is not found in
                        // vObjed, are skipped without their IDs being reported back.
                        if(item.ID_ObjedHla == null)
                        {
                            continue;
                        }

                        sql = "SELECT ID_ObjedHla, ID_Klient, Cislo, Id_ZpPlatby, SumObjed, Uhrazeno FROM dbo.vObjed Where ID_ObjedHla = @ID_ObjedHla";

                        var rsObjedHla = App.AppConn.Query(sql, new { item.ID_ObjedHla }).ToList();

                        if(rsObjedHla.Count == 0)
                        {
                            continue;
                        }

                        // Default for a payment already stored locally: its ID is acknowledged
                        // again, which covers a record whose earlier acknowledgment failed.
                        bIDposlano = true;

                        // The e-shop payment ID is used as the key of ObjedPlatTrans, so a record
                        // already imported is found here and not inserted twice.
                        sql = "SELECT ID_ObjedPlatTrans FROM dbo.ObjedPlatTrans Where ID_ObjedPlatTrans = @ID_ObjedPlatby";

                        // pokud platba neexistuje, doplní se
                        if(App.AppConn.Query<cObjedPlatby>(sql, new { item.ID_ObjedPlatby }).ToList().Count == 0)
                        {
                            // Cleared before the insert so that a failed transaction leaves the
                            // record unacknowledged.
                            bIDposlano = false;

                            var objed = rsObjedHla.First();

                            // Groups the transaction row, the number-series draw and the payment
                            // row so they are committed or rolled back together.
                            using (SqlTransaction tran = App.AppConn.BeginTransaction())
                            {
                                try
                                {
                                    App.AppConn.Execute(@"Insert into ObjedPlatTrans (ID_ObjedPlatTrans, ID_ObjedHla, Platba, Datum, Poznamka, Uhrazeno, ObjedRef) 
                                        Values(@ID_ObjedPlatby, @ID_ObjedHla, @Platba, @Datum, @Poznamka, @Uhrazeno, @ObjedRef)", item, tran);

                                    // samotná platba objednávky
                                    if (item.Uhrazeno == true && _eshop.CreatePayment && objed.Uhrazeno == 0)
                                    {
                                        // The amount is the order total (SumObjed), not the
                                        // transferred amount, and VS is the order number. For
                                        // example, order 2301 with a total of 1500 gives a payment
                                        // of 1500 with VS 2301 and a note naming the transaction
                                        // ID.
                                        var _pltObj = new _Platba()
                                        {
                                            ID_Klient = objed.ID_Klient,
                                            ID_ZpPlatby = objed.Id_ZpPlatby,
                                            Agenda = 4,
                                            ID_Doklad = objed.ID_ObjedHla,
                                            Datum = item.Datum,
                                            Castka = objed.SumObjed,
                                            VS = objed.Cislo,
                                            Pozn_platby1 = $"Úhrada objednávky č. {objed.Cislo}, ID transakce: {item.ID_ObjedPlatby}",
                                            ID_BankaUcty = _eshop.ID_BankaUcty,
                                            Typ = 1,
                                            Cislo = CisRady.GetNewCislo(@"BA", tran)
                                        };

                                        // Columns not set in the initializer above (Storno,
                                        // bZapocet, bPujcka, bDobropis, EET_*) take the values the
                                        // _Platba instance holds by default.
                                        App.AppConn.Execute(@"Insert into Platby (ID_Klient, ID_ZpPlatby, Agenda, ID_Doklad, Datum, Castka, VS, Pozn_platby1, Storno, bZapocet, bPujcka, ID_BankaUcty, 
                                                    Typ, Cislo, bDobropis, EET_aktual, EET_default) 
                                               Values(@ID_Klient, @ID_ZpPlatby, @Agenda, @ID_Doklad, @Datum, @Castka, @VS, @Pozn_platby1, @Storno, @bZapocet, @bPujcka, @ID_BankaUcty, 
                                                    @Typ, @Cislo, @bDobropis, @EET_aktual, @EET_default)", _pltObj, tran);
                                    }

                                    tran.Commit();

                                    count++;

                                    // The record is acknowledged only after a successful commit.
                                    bIDposlano = true;
                                }
                                catch (Exception ex)
                                {
                                    tran.Rollback();

                                    App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + $" nepodařilo se uložit platbu objednávky ID_wObjedHla: {objed.ID_ObjedHla} (4)", true);

                                    // Skips the acknowledgment step for this record.
                                    continue;
                                }
                            }
                        }

                        // vrátí se ID do eshopu pro evidenci zpracovaných dat pro synchronizaci
                        if (bIDposlano)
                        {
                            using (var httpClient = new HttpClient())
                            {
                                // The body is the transaction ID alone, serialised as a JSON
                                // value.
                                var content = new StringContent(JsonConvert.SerializeObject(item.ID_ObjedPlatby), Encoding.UTF8, "application/json");

                                // Here the token goes on the content headers, not on the client's
                                // default headers as in the GET.
                                content.Headers.Add("token", _eshop.API_token);

                                using (var response = httpClient.PostAsync(_eshop.API_URL + @"/synchronizace/objedplatbyimportid", content).Result)
                                {
                                    // A failed acknowledgment is only logged; the local rows stay
                                    // committed, and if the record is offered again, the
                                    // already-stored path sends the ID once more.
                                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                                    {
                                        App.Log.AddLog(@"Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ObjedPlatbyImportID): " + response.ReasonPhrase, true);
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Catches errors outside the transaction, such as the lookup queries or
                        // the acknowledgment POST, for this record only.
                        App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (3)", true);

                        continue;
                    }
                }

                if (count > 0)
                {
                    App.Log.AddLog(_param.CaptionImp + " zpracováno " + count.ToString() + " záznam(ů)", false);
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the download or of parsing the response, which end the run.
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (1)", true);
            }
        }
    }
}
