/*
 * Detects article headers of one e-shop that were added, edited or removed and sends them to the
 * e-shop API in batches. A header holds titles, descriptions, keywords, URLs and names in CZ, DE,
 * EN and SK, plus a code and a label. The constructor stores the caption, checksum type, checksum
 * fields and comparison SQL in _param. ExportOwn converts the rows in _data to cClankyHla objects,
 * trims their strings and posts batches of up to _param.Davka items to /synchronizace/clankyhla.
 * It passes each OK reply, parsed as _soResult, to ExportResultProcess. The header type is also
 * what the item exporter looks up in eMustek to choose which article items it may send.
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
    internal class csClankyHla : _RenrenorBase
    {
        public csClankyHla(Eshop pEshop) : base(pEshop)
        {
            //Defaultní nastavení pro export
            _param.CaptionExp = $"Články (hlavičky) - export (eshop č. {_eshop.ID}): ";
            // The enum value both filters eMustek by Typ and picks this type's entry in
            // SupportedBinCheckFields.
            _param.BinCheckTyp = enBinCheckTyp.ClankyHla;
            // This is a verbatim string over two lines, so the line break and indentation before
            // Nazev are part of the text handed to GetJoinString.
            _param.BinCheckFields = @"ID_eClankyHla,Title_CZ,Title_DE,Title_EN,Title_SK,Description_CZ,Description_DE,Description_EN,Description_SK,Keywords_CZ,Keywords_DE,Keywords_EN,Keywords_SK,
                Nazev,Nazev_DE,Nazev_EN,Nazev_SK,Kod,Oznaceni,URL_CZ,URL_DE,URL_EN,URL_SK";
            // The inner query checksums this e-shop's headers and full-outer-joins them to their
            // eMustek records by ID. It keeps only headers missing on one side or with a changed
            // checksum. The outer LEFT JOIN then fetches every text column for the kept IDs. A
            // header removed from eClankyHla appears with its ID taken from Doklad, NULL text
            // columns and Vymaz = 1. A new or edited header appears with Vymaz = 0. A stored
            // BinCheck of NULL is compared as 0.
            _param.SQLExp = $@"SELECT ISNULL(dataHlaZmeny.ID_eClankyHla, dataHlaZmeny.ID_eClankyHlaDel) AS ID_eClankyHla, dataHlaZmeny.BinCheck, dataHlaZmeny.ID_eMustek, eClanky1.Description_CZ, eClanky1.Description_DE, 
                            eClanky1.Description_EN, eClanky1.Description_SK, eClanky1.Keywords_CZ, eClanky1.Keywords_DE, eClanky1.Keywords_EN, eClanky1.Keywords_SK, eClanky1.Kod, eClanky1.Oznaceni, eClanky1.Title_CZ, eClanky1.Title_DE, 
                            eClanky1.Title_EN, eClanky1.Title_SK, eClanky1.Nazev, eClanky1.Nazev_DE, eClanky1.Nazev_EN, eClanky1.Nazev_SK, eClanky1.URL_CZ, eClanky1.URL_DE, eClanky1.URL_EN, eClanky1.URL_SK,
                            CAST(CASE WHEN dataHlaZmeny.ID_eClankyHla IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT dataClankyHla.ID_eClankyHla, dataClankyHla.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_eClankyHlaDel
                            FROM  (SELECT ID_eClankyHla, BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                FROM dbo.eClankyHla WHERE ID_eParametry = {pEshop.ID}) AS dataClankyHla FULL OUTER JOIN
						                                (SELECT ID_eMustek, Doklad, BinCheck
							                                FROM  dbo.eMustek
                                                            WHERE (Typ = {(byte)_param.BinCheckTyp}) and (ID_eParametry = { pEshop.ID })) AS dataMustek ON dataClankyHla.ID_eClankyHla = dataMustek.Doklad
                          WHERE  (dataClankyHla.ID_eClankyHla IS NULL) OR
                                 (dataMustek.ID_eMustek IS NULL) OR
                                 (dataClankyHla.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataHlaZmeny LEFT OUTER JOIN
                                    dbo.eClankyHla AS eClanky1 ON dataHlaZmeny.ID_eClankyHla = eClanky1.ID_eClankyHla";
        }

        protected override void ExportOwn()
        {
            int vStep = 0;

            App.Log.AddLog($"{_param.CaptionExp}" + $"ke zpracování {_data.Rows.Count} záznam(ů)");

            //Zpracování do pole DB modelu
            List<cClankyHla> vData = new List<cClankyHla>();
            foreach (DataRow vRow in _data.Rows)
            {
                try
                {
                    // The 1-based position drives the progress text and tells the finally block
                    // when the last row has been reached.
                    vStep = _data.Rows.IndexOf(vRow) + 1;
                    App.Log.ShowInfo($"{_param.CaptionExp}" + $" příprava dávky  ({vStep.ToString()}/{_data.Rows.Count.ToString()})");

                    cClankyHla data = new cClankyHla()
                    {
                        ID = vRow.Field<int>("ID_eClankyHla"),
                        _Vymaz = vRow.Field<bool>("Vymaz")
                    };

                    // Deleted headers are sent with only ID and the flag, because all their text
                    // columns are NULL.
                    if (!data._Vymaz)
                    {//Není mazání

                        data._BinaryCheck = vRow.Field<int?>("BinCheck");
                        // ?.Trim() keeps a NULL column null and otherwise strips outer whitespace,
                        // so " Úvod " is sent as "Úvod". The checksum in SQL uses the untrimmed
                        // values, so a whitespace-only edit still marks the header as changed.
                        data.Title_CZ = vRow.Field<string>("Title_CZ")?.Trim();
                        data.Title_DE = vRow.Field<string>("Title_DE")?.Trim();
                        data.Title_EN = vRow.Field<string>("Title_EN")?.Trim();
                        data.Title_SK = vRow.Field<string>("Title_SK")?.Trim();
                        data.Keywords_CZ = vRow.Field<string>("Keywords_CZ")?.Trim();
                        data.Keywords_DE = vRow.Field<string>("Keywords_DE")?.Trim();
                        data.Keywords_EN = vRow.Field<string>("Keywords_EN")?.Trim();
                        data.Keywords_SK = vRow.Field<string>("Keywords_SK")?.Trim();
                        data.Description_CZ = vRow.Field<string>("Description_CZ")?.Trim();
                        data.Description_DE = vRow.Field<string>("Description_DE")?.Trim();
                        data.Description_EN = vRow.Field<string>("Description_EN")?.Trim();
                        data.Description_SK = vRow.Field<string>("Description_SK")?.Trim();
                        data.URL_CZ = vRow.Field<string>("URL_CZ")?.Trim();
                        data.URL_DE = vRow.Field<string>("URL_DE")?.Trim();
                        data.URL_EN = vRow.Field<string>("URL_EN")?.Trim();
                        data.URL_SK = vRow.Field<string>("URL_SK")?.Trim();
                        // The Czech name comes from the column Nazev, which has no language
                        // suffix, and goes into Nazev_CZ.
                        data.Nazev_CZ = vRow.Field<string>("Nazev")?.Trim();
                        data.Nazev_DE = vRow.Field<string>("Nazev_DE")?.Trim();
                        data.Nazev_EN = vRow.Field<string>("Nazev_EN")?.Trim();
                        data.Nazev_SK = vRow.Field<string>("Nazev_SK")?.Trim();
                        // Kod is the only numeric value; it is copied as int? without trimming.
                        data.Kod = vRow.Field<int?>("Kod");
                        data.Oznaceni = vRow.Field<string>("Oznaceni")?.Trim();

                    }//if (!data._Vymaz)

                    //Připraveno pro přenos
                    vData.Add(data);
                }
                catch (Exception ex2)
                {
                    // A row that fails to map is logged with its ID and left out of the batch; the
                    // loop goes on with the next row.
                    App.Log.AddLog($"{_param.CaptionExp}" + $"{ex2.GetFullMessage()} (2); ID: {vRow.Field<int>("ID_eClankyHla")}", true);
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
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/clankyhla", content).Result;
                                // A reply other than status 200 is only logged with its code and
                                // reason phrase; its batch gets no result processing.
                                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    //Vyhodnocení
                                    var resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(resultObj);
                                }
                                else
                                {//Došlo k chybě, zapsat chybu
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)result.StatusCode}, chyba (ClankyHla): {result.ReasonPhrase}", true);
                                }

                            }//using (var httpClient = new HttpClient())
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog($"{_param.CaptionExp}" + $"{ex.GetFullMessage()} (3)", true);
                        }
                        finally
                        {
                            // Clearing in finally empties the batch after success, error status or
                            // exception alike, so a failed batch is not resent in this pass.
                            vData.Clear();
                        }
                    }//if ((vData.Count == _param.Davka) || (vStep == _data.Rows.Count))
                }

            }

        }
    }
}
