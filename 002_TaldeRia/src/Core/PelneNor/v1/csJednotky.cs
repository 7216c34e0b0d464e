/*
 * Sends pending changes of the Jednotky table to one eshop's web API. The constructor stores a
 * caption, the record type, the checksum columns and a query. The query compares each unit's
 * BINARY_CHECKSUM with the one kept in eMustek for this eshop and type, returning new, changed and
 * deleted units. ExportOwn flags App.generujKatalog when any unit is pending, maps each row to a
 * cJednotky and posts them in batches of _param.Davka as JSON to /synchronizace/jednotky. OK
 * responses are handed to ExportResultProcess.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RenreNor.Data.Models.DB;
using System.Linq;
using TaldeRia.Models;
using System.Net.Http;
using Newtonsoft.Json;
using RenreNor.Data.Models.Synchronizace;
using System.Text;
using System.Net;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    class csJednotky : _RenrenorBase
    {
        #region Constructor                
        public csJednotky(Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Jednotky - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Jednotky;
            // The code and the four descriptions, filtered through GetJoinString with the eshop's
            // SupportedBinCheckFields entry for this type, form the checksum; only changes to the
            // resulting columns make a unit count as changed.
            _param.BinCheckFields = "ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK";
            // Example: unit 3 whose Popis_EN was edited gets a checksum that no longer equals
            // eMustek.BinCheck and is returned with Vymaz 0. Unit 8 deleted from Jednotky survives
            // only as eMustek Doklad 8, so it comes back with ID 8 and Vymaz 1. A unit never
            // exported has no eMustek row and comes back as new.
            _param.SQLExp = "SELECT ISNULL(dataJednotky.ID_Jednotky, dataMustek.Doklad) AS ID_Jednotky, dataJednotky.Kod, dataJednotky.Popis, dataJednotky.Popis_DE, dataJednotky.Popis_EN, \r\n" +
                                "                                dataJednotky.Popis_SK, dataJednotky.BinCheck, CAST(CASE WHEN dataJednotky.ID_Jednotky IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz\r\n                            " +
                                "FROM(SELECT        ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK, BINARY_CHECKSUM(" +
                                _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]) +
                                ")\r\n                                                                                AS BinCheck\r\n                                                      FROM            dbo.Jednotky) AS dataJednotky FULL OUTER JOIN\r\n" +
                                "                                                         (" +
                                "SELECT        ID_eMustek, Doklad, BinCheck\r\n                                                           " +
                                "FROM            dbo.eMustek\r\n                                                           " +
                                "WHERE(Typ = " + (byte)_param.BinCheckTyp + ") and (ID_eParametry = " + pEshop.ID.ToString() + ")" +
                                ") AS dataMustek ON dataJednotky.ID_Jednotky = dataMustek.Doklad\r\n" +
                                "                            WHERE (dataJednotky.ID_Jednotky IS NULL) OR\r\n" +
                                "                                  (dataMustek.ID_eMustek IS NULL) OR\r\n" +
                                "                                  (dataJednotky.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }
        #endregion

        #region Implementace base třídy

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cJednotky _zaznam;
            List<cJednotky> _davka = new List<cJednotky>();

            int _radek = 0;
            // Any pending unit, including a deletion, sets the shared flag before sending starts;
            // with no rows the flag is left as it was.
            if (_data.Rows.Count > 0)
            {
                App.generujKatalog = true;
            }
            foreach (DataRow _r in _data.Rows)
            {
                try
                {
                    // The one-based position is compared with Rows.Count in finally to flush the
                    // last, possibly partial batch.
                    _radek = _data.Rows.IndexOf(_r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _radek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    _zaznam = new cJednotky
                    {
                        ID = _r.Field<int>("ID_Jednotky")
                        ,
                        _Vymaz = _r.Field<bool>("Vymaz")
                    };

                    // A deleted unit is sent with only its ID and the deletion flag; its other
                    // properties keep their defaults.
                    if (!_zaznam._Vymaz)
                    {
                        _zaznam._BinaryCheck = _r.Field<int?>("BinCheck");
                        // Kod is a string here and is trimmed like the descriptions; a NULL Kod
                        // becomes a null property rather than an error.
                        _zaznam.Kod = _r.Field<string>("Kod")?.Trim();
                        _zaznam.Popis = _r.Field<string>("Popis")?.Trim();
                        _zaznam.Popis_DE = _r.Field<string>("Popis_DE")?.Trim();
                        _zaznam.Popis_EN = _r.Field<string>("Popis_EN")?.Trim();
                        _zaznam.Popis_SK = _r.Field<string>("Popis_SK")?.Trim();
                    }

                    _davka.Add(_zaznam);
                }
                catch (Exception ex)
                {
                    // Marker (2) tags rows that failed to convert; the unit is left out of the
                    // batch and the loop moves on.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + _r.Field<int>("ID_Jednotky").ToString(), true);
                }
                finally
                {
                    // The final partial batch is sent at the last row. The check runs in finally,
                    // so an exception on the last row still sends the records collected before it.
                    if (_davka.Count > 0 && (_davka.Count == _param.Davka || _radek == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(_davka), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/jednotky", content).Result;

                                // A 200 response is deserialized into _soResult for
                                // ExportResultProcess; any other status is logged with its numeric
                                // code and reason phrase.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _res = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(_res);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (Jednotky): " + result.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Marker (3) tags failures of the send or of reading the response; the
                            // loop continues with the next row.
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Emptied after every send attempt, so records of a failed batch are
                            // not retried in this pass and the next batch starts from zero.
                            _davka.Clear();
                        }
                    }
                }
            }
        }

        protected override void ImportOwn()
        {
            // Import of units is not supported; calling it throws.
            throw new NotImplementedException();
        }
        #endregion
    }
}
