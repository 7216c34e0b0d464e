/*
 * Collects the article items (texts per language with a validity date, active flag and MasterPage
 * flag) that changed for one e-shop and posts them in batches to its API. The constructor puts the
 * caption, checksum type, checksum fields and SQL into _param. ExportOwn maps the rows in _data to
 * cClankyPol objects and sends batches of up to _param.Davka items to /synchronizace/clankypol. It
 * passes each OK reply to ExportResultProcess. Only items whose header already has an eMustek
 * record of type ClankyHla for this e-shop are considered, so items follow their headers.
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
    internal class csClankyPol : _RenrenorBase
    {
        public csClankyPol(Eshop pEshop) : base(pEshop)
        {
            //Defaultní nastavení pro export
            _param.CaptionExp = $"Články (položky) - export (eshop č. {_eshop.ID}): ";
            _param.BinCheckTyp = enBinCheckTyp.ClankyPol;
            // The Text columns are cast to varchar(max) in the checksum list so that their content
            // counts toward BINARY_CHECKSUM, which ignores noncomparable types such as text and
            // ntext.
            _param.BinCheckFields = "ID_eClankyPol, ID_eClankyHla, Platnost_OD, CAST(Text_CZ as varchar(max)), CAST(Text_DE as varchar(max)), CAST(Text_EN as varchar(max)), CAST(Text_SK as varchar(max)), Aktivni, MasterPage";
            // The inner query checksums items whose header is recorded in eMustek for this e-shop
            // and full-outer-joins them to the eMustek item records. It keeps rows missing on a
            // side or with a changed checksum, and the outer LEFT JOIN reloads the full item. An
            // item deleted from eClankyPol, or whose header leaves eMustek, surfaces with its ID
            // from Doklad, NULL columns and Vymaz = 1.
            _param.SQLExp = $@"SELECT ISNULL(dataPolZmeny.ID_eClankyPol, dataPolZmeny.ID_eClankyPolDel) AS ID_eClankyPol, dataPolZmeny.BinCheck, dataPolZmeny.ID_eMustek, 
                            eClanky1.ID_eClankyHla, eClanky1.Platnost_OD, eClanky1.Text_CZ, eClanky1.Text_DE, eClanky1.Text_EN, eClanky1.Text_SK, eClanky1.Aktivni, eClanky1.MasterPage,
                            CAST(CASE WHEN dataPolZmeny.ID_eClankyPol IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT dataClankyPol.ID_eClankyPol, dataClankyPol.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_eClankyPolDel
                            FROM  (SELECT ID_eClankyPol, BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                    FROM dbo.eClankyPol 
                                    WHERE ID_eClankyHla in (Select Doklad as ID_eClankyHla From eMustek Where Typ = {(byte)enBinCheckTyp.ClankyHla} and ID_eParametry = {pEshop.ID})) 
                                        AS dataClankyPol FULL OUTER JOIN
                                            (SELECT ID_eMustek, Doklad, BinCheck 
                                                FROM  dbo.eMustek
                                                WHERE (Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = { pEshop.ID })) AS dataMustek ON dataClankyPol.ID_eClankyPol = dataMustek.Doklad
                          WHERE  (dataClankyPol.ID_eClankyPol IS NULL) OR
                                 (dataMustek.ID_eMustek IS NULL) OR
                                 (dataClankyPol.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataPolZmeny LEFT OUTER JOIN
                                    dbo.eClankyPol AS eClanky1 ON dataPolZmeny.ID_eClankyPol = eClanky1.ID_eClankyPol";
        }

        protected override void ExportOwn()
        {
            int vStep = 0;

            App.Log.AddLog($"{_param.CaptionExp}" + $"ke zpracování {_data.Rows.Count} záznam(ů)");

            //Zpracování do pole DB modelu
            List<cClankyPol> vData = new List<cClankyPol>();
            foreach (DataRow vRow in _data.Rows)
            {
                try
                {
                    // The 1-based position is used for progress and to spot the last row, which
                    // sends the remaining partial batch.
                    vStep = _data.Rows.IndexOf(vRow) + 1;
                    App.Log.ShowInfo($"{_param.CaptionExp}" + $" příprava dávky  ({vStep.ToString()}/{_data.Rows.Count.ToString()})");

                    cClankyPol data = new cClankyPol()
                    {
                        ID = vRow.Field<int>("ID_eClankyPol"),
                        _Vymaz = vRow.Field<bool>("Vymaz")
                    };

                    // A deleted item is sent with just its ID and the flag.
                    if (!data._Vymaz)
                    {//Není mazání

                        data._BinaryCheck = vRow.Field<int?>("BinCheck");
                        // The header link lets the receiver attach the item to a header that was
                        // exported earlier.
                        data.ClankyHlaID = vRow.Field<int?>("ID_eClankyHla");
                        data.Platnost_OD = vRow.Field<DateTime?>("Platnost_OD");
                        // The text values are passed on untrimmed, unlike the header strings, so
                        // they are sent exactly as stored.
                        data.Text_CZ = vRow.Field<string>("Text_CZ");
                        data.Text_DE = vRow.Field<string>("Text_DE");
                        data.Text_EN = vRow.Field<string>("Text_EN");
                        data.Text_SK = vRow.Field<string>("Text_SK");
                        data.Aktivni = vRow.Field<bool?>("Aktivni");
                        data.MasterPage = vRow.Field<bool?>("MasterPage");

                    }//if (!data._Vymaz)

                    //Připraveno pro přenos
                    vData.Add(data);
                }
                catch (Exception ex2)
                {
                    // A mapping failure is logged with the item ID and the row is skipped; the
                    // loop continues.
                    App.Log.AddLog($"{_param.CaptionExp}" + $"{ex2.GetFullMessage()} (2); ID: {vRow.Field<int>("ID_eClankyPol")}", true);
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
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/clankypol", content).Result;
                                // Only status 200 leads to result processing; every other status
                                // is logged.
                                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    //Vyhodnocení
                                    var resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(resultObj);
                                }
                                else
                                {//Došlo k chybě, zapsat chybu
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)result.StatusCode}, chyba (ClankyPol): {result.ReasonPhrase}", true);
                                }

                            }//using (var httpClient = new HttpClient())
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog($"{_param.CaptionExp}" + $"{ex.GetFullMessage()} (3)", true);
                        }
                        finally
                        {
                            // The batch is cleared after every send attempt, so items from a
                            // failed post are not retried in this pass.
                            vData.Clear();
                        }
                    }//if ((vData.Count == _param.Davka) || (vStep == _data.Rows.Count))
                }

            }

        }

    }
}
