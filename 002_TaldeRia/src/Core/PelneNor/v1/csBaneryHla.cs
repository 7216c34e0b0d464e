/*
 * Finds the banner headers of one e-shop that are new, changed or gone since the last sync and
 * posts them to the e-shop API in batches. The constructor fills the shared _param with the
 * caption, checksum type, checksum field list and comparison SQL. ExportOwn walks the rows in
 * _data and turns each into a cBaneryHla. It posts batches of up to _param.Davka items as JSON to
 * /synchronizace/baneryhla and passes each OK response, read as _soResult, to the base class's
 * ExportResultProcess.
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
    internal class csBaneryHla : _RenrenorBase
    {
        public csBaneryHla(Eshop pEshop) : base(pEshop)
        {
            //Defaultní nastavení pro export
            _param.CaptionExp = $"Banery (hlavičky) - export (eshop č. {_eshop.ID}): ";
            // The enum value selects the eMustek rows that belong to banners through their Typ
            // column and also indexes SupportedBinCheckFields, so both parts of the SQL refer to
            // the same type.
            _param.BinCheckTyp = enBinCheckTyp.BaneryHla;
            _param.BinCheckFields = "ID_eBaneryHla,Typ,Vyska,Sirka";
            // The FULL OUTER JOIN pairs this e-shop's banners with their eMustek records by ID,
            // and the WHERE keeps only rows missing on one side or whose checksum differs. A
            // record with no banner left takes its ID from Doklad and gets Vymaz = 1. A new or
            // changed banner gets Vymaz = 0. A NULL stored BinCheck compares as 0.
            _param.SQLExp = $@"SELECT  ISNULL(dataBanery.ID_eBaneryHla, dataMustek.Doklad) AS ID_eBaneryHla, dataBanery.Typ, dataBanery.BinCheck, 
		                                CAST(CASE WHEN dataBanery.ID_eBaneryHla IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, dataBanery.Sirka, dataBanery.Vyska
                                FROM  (SELECT  ID_eBaneryHla, Typ, Sirka, Vyska, 
                                        BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                            FROM dbo.eBaneryHla Where ID_eParametry = {pEshop.ID}) AS dataBanery FULL OUTER JOIN
                                             (SELECT  ID_eMustek, Doklad, BinCheck
                                                      FROM dbo.eMustek
                                                      WHERE (Typ = { (byte)_param.BinCheckTyp }) AND (ID_eParametry = { pEshop.ID })) AS dataMustek ON dataBanery.ID_eBaneryHla = dataMustek.Doklad
                                WHERE	(dataBanery.ID_eBaneryHla IS NULL) OR
                                        (dataMustek.ID_eMustek IS NULL) OR
                                        (dataBanery.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        protected override void ExportOwn()
        {
            int vStep = 0;

            App.Log.AddLog($"{_param.CaptionExp}" + $"ke zpracování {_data.Rows.Count} záznam(ů)");

            //Zpracování do pole DB modelu
            List<cBaneryHla> vData = new List<cBaneryHla>();
            foreach (DataRow vRow in _data.Rows)
            {
                try
                {
                    // The 1-based position feeds the progress text and marks the last row, which
                    // must flush the final partial batch.
                    vStep = _data.Rows.IndexOf(vRow) + 1;
                    App.Log.ShowInfo($"{_param.CaptionExp}" + $" příprava dávky  ({vStep.ToString()}/{_data.Rows.Count.ToString()})");

                    cBaneryHla data = new cBaneryHla()
                    {
                        ID = vRow.Field<int>("ID_eBaneryHla"),
                        _Vymaz = vRow.Field<bool>("Vymaz")
                    };

                    // Deletion items carry only ID and the flag, because their banner columns are
                    // NULL.
                    if (!data._Vymaz)
                    {//Není mazání

                        data._BinaryCheck = vRow.Field<int?>("BinCheck");
                        // Casting byte? to byte throws when Typ is NULL; the catch below then logs
                        // the ID and the row is not added.
                        data.Typ = (byte)vRow.Field<byte?>("Typ");
                        data.Sirka = vRow.Field<int?>("Sirka");
                        data.Vyska = vRow.Field<int?>("Vyska");

                    }//if (!data._Vymaz)

                    //Připraveno pro přenos
                    vData.Add(data);
                }
                catch (Exception ex2)
                {
                    App.Log.AddLog($"{_param.CaptionExp}" + $"{ex2.GetFullMessage()} (2); ID: {vRow.Field<int>("ID_eBaneryHla")}", true);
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
                                // The token is sent as a "token" header on the request content,
                                // not on the client.
                                content.Headers.Add("token", _eshop.API_token);
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/baneryhla", content).Result;
                                // Only status 200 counts as success; any other code, other 2xx
                                // codes included, is logged with its reason phrase.
                                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    //Vyhodnocení
                                    var resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(resultObj);
                                }
                                else
                                {//Došlo k chybě, zapsat chybu
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)result.StatusCode}, chyba (BaneryHla): {result.ReasonPhrase}", true);
                                }

                            }//using (var httpClient = new HttpClient())
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog($"{_param.CaptionExp}" + $"{ex.GetFullMessage()} (3)", true);
                        }
                        finally
                        {
                            // The list is emptied whether the post succeeded, failed or threw, so
                            // a failed batch is not resent in this pass.
                            vData.Clear();
                        }
                    }//if ((vData.Count == _param.Davka) || (vStep == _data.Rows.Count))
                }

            }

        }
    }
}
