/*
 * Exports the country list (dbo.Stat) to the e-shop API at {API_URL}/synchronizace/staty. It
 * follows the same pattern as the other exporters: the constructor sets a checksum-based
 * difference query, and ExportOwn converts each changed, new or deleted row into a cStat. The
 * objects are posted in batches of _param.Davka, and a 200 reply is handed to ExportResultProcess.
 * Row failures are logged with "(2)" and batch failures with "(3)".
 */
using TaldeRia.Models;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;
using static TaldeRia.Models.Eshop;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csStat : _RenrenorBase
    {
        public csStat(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Státy - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Stat;
            _param.BinCheckFields = "ID_Stat, Kod, Nazev, Nazev_EN, Nazev_DE, Nazev_SK, Aktivni, Poradi";
            // All countries are compared, with no filter. A row is returned when the country has
            // no eMustek entry for this e-shop, when its entry has lost its country (then Vymaz =
            // 1 and the ID comes from Doklad), or when the checksum over BinCheckFields differs
            // from the stored one, with NULL treated as 0.
            _param.SQLExp = $@"SELECT ISNULL(dataStat.ID_Stat, dataMustek.Doklad) AS ID_Stat, dataStat.Kod, dataStat.Nazev, dataStat.Nazev_EN, dataStat.Nazev_DE, dataStat.Nazev_SK, dataStat.Aktivni, dataStat.Poradi,
                             dataStat.Bincheck, CAST(CASE WHEN dataStat.ID_Stat IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                                FROM(SELECT ID_Stat, Kod, Nazev, Nazev_EN, Nazev_DE, Nazev_SK, Aktivni, Poradi, BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS Bincheck
                                        FROM dbo.Stat) AS dataStat FULL OUTER JOIN
                                             (SELECT  ID_eMustek, Doklad, BinCheck
                                                FROM  dbo.eMustek
                                                WHERE (Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataStat.ID_Stat = dataMustek.Doklad
                                WHERE (dataStat.ID_Stat IS NULL) OR
                                      (dataMustek.ID_eMustek IS NULL) OR
                                      (dataStat.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }
        /// <summary>
        /// Builds and sends the batches. The send check sits in finally, so the last batch still
        /// goes out if the last row throws.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cStat _stat;
            List<cStat> _staty = new List<cStat>();

            int _ind = 0;
            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    _ind = _data.Rows.IndexOf(row) + 1;

                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _ind + "/" + _data.Rows.Count + ")");

                    _stat = new cStat
                    {
                        ID = row.Field<int>("ID_Stat"),
                        _Vymaz = row.Field<bool>("Vymaz"),
                    };

                    // A deleted country carries only its ID and the _Vymaz flag.
                    if (!_stat._Vymaz)
                    {
                        // The query names this column Bincheck. DataRow lookup by name falls back
                        // to a case-insensitive match, so "BinCheck" finds it.
                        _stat._BinaryCheck = row.Field<int?>("BinCheck");
                        _stat.Kod = row.Field<string>("Kod")?.Trim();
                        _stat.Nazev = row.Field<string>("Nazev")?.Trim();
                        _stat.Nazev_DE = row.Field<string>("Nazev_DE")?.Trim();
                        _stat.Nazev_EN = row.Field<string>("Nazev_EN")?.Trim();
                        _stat.Nazev_SK = row.Field<string>("Nazev_SK")?.Trim();
                        _stat.Aktivni = row.Field<bool>("Aktivni");
                        // The Poradi column is sent as KodRazeni. It stays null when the column is
                        // NULL.
                        _stat.KodRazeni = row.Field<byte?>("Poradi");
                    }

                    _staty.Add(_stat);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_Stat"), true);
                }
                finally
                {
                    // A batch is sent when it reaches Davka items or when the 1-based _ind reaches
                    // the last row. For example, 5 rows with Davka 2 send 2, 2 and then 1.
                    if (_staty.Count > 0 && (_staty.Count == _param.Davka || _ind == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                StringContent _content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(_staty), Encoding.UTF8, "application/json");
                                _content.Headers.Add("token", _eshop.API_token);

                                // Blocking POST. The list is cleared afterwards in finally whether
                                // or not the call succeeds.
                                HttpResponseMessage _serviceResponse = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/staty", _content).Result;

                                if (_serviceResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _result = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(_serviceResponse.Content.ReadAsStringAsync().Result);

                                    ExportResultProcess(_result);

                                }
                                else
                                {

                                    App.Log.AddLog("Eshop (č. " + _eshop.ID + ") - status: " + (int)_serviceResponse.StatusCode + ", chyba (Staty): " + _serviceResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // HTTP or deserialisation failures of a whole batch are logged with
                            // "(3)", to tell them apart from row errors logged with "(2)".
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally { _staty.Clear(); }
                    }
                }
            }
        }
    }
}
