/*
 * Finds changed entries in the price list for one e-shop and posts them to its API in batches,
 * using the same flow as the other exporters. The constructor fills _param with the caption,
 * checksum type, field list and SQL. ExportOwn maps the rows in _data to cCenik objects and posts
 * them to /synchronizace/cenik. Only prices of goods that already have an eMustek record of type
 * Zbozi for this e-shop take part, so a price appears only after its goods are on record. When any
 * row is pending, the global App.generujKatalog flag is raised before the batches are sent.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csCenik : _RenrenorBase
    {
        public csCenik(Eshop pEshop) : base(pEshop)
        {
            //Defaultní nastavení pro export
            _param.CaptionExp = $"Ceník - export (eshop č. {_eshop.ID}): ";
            _param.BinCheckTyp = enBinCheckTyp.Cenik;
            // These columns form the BINARY_CHECKSUM argument list after GetJoinString combines
            // them with the e-shop's SupportedBinCheckFields entry for Cenik.
            _param.BinCheckFields = "ID_Cenik, ID_Zbozi, Platnost_od, CenaProdZaklad, CenaProdSazba, CenaProdDPH, CenaProdCelkem, ZvlastniRez, Storno, ID_TypCenik";
            // The inner query takes live prices (Storno NULL or 0) of goods already recorded in
            // eMustek, each with a checksum. It full-outer-joins them to the eMustek price records
            // and keeps rows missing on either side or with a different checksum. The outer LEFT
            // JOIN reads the full Cenik row back for each kept ID. A price that gets cancelled, or
            // whose goods leave eMustek, drops out of the inner set. Its eMustek record then
            // surfaces alone, with its ID from Doklad, NULL price columns and Vymaz = 1.
            _param.SQLExp = $@"SELECT ISNULL(dataCenikZmeny.ID_Cenik, dataCenikZmeny.ID_CenikDel) AS ID_Cenik, Cenik1.ID_Zbozi, Cenik1.Platnost_od, Cenik1.CenaProdZaklad, Cenik1.CenaProdSazba, Cenik1.CenaProdDPH, Cenik1.CenaProdCelkem, 
                                ISNULL(Cenik1.ZvlastniRez, 0) AS ZvlastniRez, ISNULL(Cenik1.Storno, 0) AS Storno, dataCenikZmeny.BinCheck, Cenik1.ID_TypCenik,
                                CAST(CASE WHEN dataCenikZmeny.ID_Cenik IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT dataCenik.ID_Cenik, dataCenik.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_CenikDel
                                                  FROM (SELECT  ID_Cenik, BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                                            FROM dbo.Cenik WHERE (ISNULL(Storno, 0) = 0) 
                                                                AND ID_Zbozi IN (SELECT Doklad as ID_Zbozi FROM eMustek Where Typ = {(byte)enBinCheckTyp.Zbozi} and (ID_eParametry = {pEshop.ID}))) AS dataCenik FULL OUTER JOIN
                                                                    (SELECT        ID_eMustek, Doklad, BinCheck
                                                                        FROM            dbo.eMustek
                                                                        WHERE(Typ = { (byte)_param.BinCheckTyp }) and (ID_eParametry = { pEshop.ID })) AS dataMustek ON dataCenik.ID_Cenik = dataMustek.Doklad
                                                  WHERE (dataCenik.ID_Cenik IS NULL) OR
                                                        (dataMustek.ID_eMustek IS NULL) OR
                                                        (dataCenik.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataCenikZmeny LEFT OUTER JOIN
                                                 dbo.Cenik AS Cenik1 ON dataCenikZmeny.ID_Cenik = Cenik1.ID_Cenik";
        }

        protected override void ExportOwn()
        {
            int vStep = 0;
            App.Log.AddLog($"{_param.CaptionExp}" + $"ke zpracování {_data.Rows.Count} záznam(ů)");

            //Nastaví se global příznak o nutnosti vygenerování katalogu pro vedlejší vlákno
            if (_data.Rows.Count > 0) 
            {
                // Only this method sets the flag here; an empty change set leaves it as it was.
                App.generujKatalog = true;
            }

            //Zpracování do pole DB modelu
            List<cCenik> vData = new List<cCenik>();
            foreach (DataRow vRow in _data.Rows)
            {
                try
                {
                    // The 1-based position serves the progress text and detects the last row,
                    // which forces the final partial batch out.
                    vStep = _data.Rows.IndexOf(vRow) + 1;
                    App.Log.ShowInfo($"{_param.CaptionExp}" + $" příprava dávky  ({vStep.ToString()}/{_data.Rows.Count.ToString()})");

                    cCenik data = new cCenik()
                    {
                        ID = vRow.Field<int>("ID_Cenik"),
                        _Vymaz = vRow.Field<bool>("Vymaz")
                    };

                    // Deletion items keep only ID and flag, because their price columns come back
                    // NULL from the LEFT JOIN.
                    if (!data._Vymaz)
                    {//Není mazání

                        data._BinaryCheck = vRow.Field<int?>("BinCheck");
                        data.ZboziID = vRow.Field<int?>("ID_Zbozi");
                        data.TypCenikID = vRow.Field<int?>("ID_TypCenik");
                        data.Platnost_od = vRow.Field<DateTime?>("Platnost_od");
                        data.CenaProdZaklad = vRow.Field<decimal?>("CenaProdZaklad");
                        data.CenaProdSazba = vRow.Field<decimal?>("CenaProdSazba");
                        data.CenaProdDPH = vRow.Field<decimal?>("CenaProdDPH");
                        data.CenaProdCelkem = vRow.Field<decimal?>("CenaProdCelkem");
                        // The SQL wraps ZvlastniRez and Storno in ISNULL(…, 0), so for existing
                        // prices these two arrive as false rather than null.
                        data.ZvlastniRez = vRow.Field<bool?>("ZvlastniRez");
                        data.Storno = vRow.Field<bool?>("Storno");

                    }//if (!data._Vymaz)

                    //Připraveno pro přenos
                    vData.Add(data);
                }
                catch (Exception ex2)
                {
                    App.Log.AddLog($"{_param.CaptionExp}" + $"{ex2.GetFullMessage()} (2); ID: {vRow.Field<int>("ID_Cenik")}", true);
                }
                finally
                {
                    //Připravena dávka pro přenos
                    if (vData.Count > 0 && ((vData.Count == _param.Davka) || (vStep == _data.Rows.Count)))
                    {
                        try
                        {
                            App.Log.ShowInfo($"{_param.CaptionExp}" + $" odeslání dat ke zpracování");

                            //Odeslání dat
                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(vData), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/cenik", content).Result;
                                // Anything but status 200 is treated as an error and only logged.
                                if (result.StatusCode == System.Net.HttpStatusCode.OK) 
                                {
                                    //Vyhodnocení
                                    var resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    // The parsed response is passed on only for an OK reply;
                                    // failed batches never reach ExportResultProcess.
                                    ExportResultProcess(resultObj);
                                }
                                else
                                {//Došlo k chybě, zapsat chybu
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)result.StatusCode}, chyba (Cenik): {result.ReasonPhrase}", true);
                                } 

                            }//using (var httpClient = new HttpClient())
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog($"{_param.CaptionExp}" + $"{ex.GetFullMessage()} (3)", true);
                        }
                        finally
                        {
                            // The batch is discarded whatever the outcome, so the next one starts
                            // empty and a failed batch is not retried in this pass.
                            vData.Clear();
                        }
                    }//if ((vData.Count == _param.Davka) || (vStep == _data.Rows.Count))
                }

            }

        }

    }
}
