/*
 * Sends the pending changes of the DopravciSluzby table to one eshop's web API. The constructor
 * sets a caption, the record type, the checksum columns and a query that outer-joins the services
 * with this eshop's eMustek rows of that type, keeping new, changed and deleted records. ExportOwn
 * converts each row of _data into a cDopravciSluzby, collects them into batches of _param.Davka
 * and posts each batch as JSON to /synchronizace/dopravcisluzby. The parsed result of an OK
 * response is passed to ExportResultProcess.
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
    class csDopravciSluzby : _RenrenorBase
    {
        #region Constructor                
        public csDopravciSluzby(Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Dopravci služby - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.DopravciSluzby;
            // These eight columns, combined by GetJoinString with the eshop's
            // SupportedBinCheckFields entry for this type, decide what counts as a change; an edit
            // to Nazev_sluzby changes the checksum, while a column outside the list would not.
            _param.BinCheckFields = "ID_DopravciSluzby, ID_Dopravci, Nazev_sluzby, Hodnota, Aktivni, URL_sluzby, URL_pobocky, Use_pobocky";
            // Example: service 12 edited after its last export has a new checksum that differs
            // from eMustek.BinCheck and is returned with Vymaz 0. Service 15 that was deleted
            // leaves only its eMustek row, so ID_DopravciSluzby becomes Doklad 15 and Vymaz 1. A
            // service never exported has no eMustek row and is returned as new.
            _param.SQLExp = "SELECT  ISNULL(dataDS.ID_DopravciSluzby, dataMustek.Doklad) AS ID_DopravciSluzby, dataDS.ID_Dopravci, dataDS.Nazev_sluzby, dataDS.Hodnota, dataDS.Aktivni,\r\n" +
                            "                            dataDS.URL_pobocky, dataDS.URL_sluzby, dataDS.Use_pobocky, dataDS.Bincheck, CAST(CASE WHEN dataDS.ID_DopravciSluzby IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz\r\n                        " +
                            "FROM(SELECT  ID_DopravciSluzby, ID_Dopravci, Nazev_sluzby, Hodnota, Aktivni, URL_sluzby, URL_pobocky, Use_pobocky,\r\n                                                BINARY_CHECKSUM(" +
                            _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]) +
                            ") AS Bincheck\r\n                                                  FROM            dbo.DopravciSluzby) AS dataDS FULL OUTER JOIN\r\n" +
                            "                                                     (" +
                            "SELECT        ID_eMustek, Doklad, BinCheck\r\n                                                       " +
                            "FROM            dbo.eMustek\r\n                                                       " +
                            "WHERE(Typ = " + (byte)_param.BinCheckTyp + ") and (ID_eParametry = " + pEshop.ID.ToString() + ")" +
                            ") AS dataMustek ON dataDS.ID_DopravciSluzby = dataMustek.Doklad\r\n" +
                            "                        WHERE (dataDS.ID_DopravciSluzby IS NULL) OR\r\n" +
                            "                              (dataMustek.ID_eMustek IS NULL) OR\r\n" +
                            "                              (dataDS.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }
        #endregion

        #region Implementace base třídy

        /// <summary>
        /// A failure on one row or one batch is logged and the loop goes on with the next row, so a
        /// single bad record does not block the others.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cDopravciSluzby _zaznam;
            List<cDopravciSluzby> _davka = new List<cDopravciSluzby>();

            int _radek = 0;
            foreach (DataRow _r in _data.Rows)
            {
                try
                {
                    // The one-based row number is what lets finally recognise the last row and
                    // flush a partly filled batch.
                    _radek = _data.Rows.IndexOf(_r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _radek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    _zaznam = new cDopravciSluzby
                    {
                        ID = _r.Field<int>("ID_DopravciSluzby")
                        ,
                        _Vymaz = _r.Field<bool>("Vymaz")
                    };

                    // For a deletion only the ID and the flag are filled; the remaining properties
                    // keep their defaults, since the service no longer exists to read from.
                    if (!_zaznam._Vymaz)
                    {
                        // The query aliases this column as Bincheck; DataRow name lookup matches
                        // it case-insensitively when no exact match exists.
                        _zaznam._BinaryCheck = _r.Field<int?>("BinCheck");
                        // Read as int?, so a service without a carrier is sent with a null
                        // DopravciID rather than failing the row.
                        _zaznam.DopravciID = _r.Field<int?>("ID_Dopravci");
                        _zaznam.Nazev_sluzby = _r.Field<string>("Nazev_sluzby")?.Trim();
                        _zaznam.Hodnota = _r.Field<string>("Hodnota")?.Trim();
                        _zaznam.URL_sluzby = _r.Field<string>("URL_sluzby")?.Trim();
                        _zaznam.URL_pobocky = _r.Field<string>("URL_pobocky")?.Trim();
                        _zaznam.Use_pobocky = _r.Field<bool?>("Use_pobocky");
                        _zaznam.Aktivni = _r.Field<bool?>("Aktivni");
                    }

                    _davka.Add(_zaznam);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + _r.Field<int>("ID_DopravciSluzby").ToString(), true);
                }
                finally
                {
                    // A batch goes out when it reaches _param.Davka records or at the last row.
                    // Example: with Davka 50 and 120 rows, sends follow rows 50, 100 and 120, the
                    // last carrying 20 records. The check sits in finally, so records collected
                    // before a failing last row are still sent.
                    if (_davka.Count > 0 && (_davka.Count == _param.Davka || _radek == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(_davka), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                // The token travels as a header on the request content, next to
                                // the JSON body.
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/dopravcisluzby", content).Result;

                                // Any status other than 200 is logged together with its reason
                                // phrase, and that batch gets no result processing.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _res = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(_res);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (DopravciSluzby): " + result.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The batch is emptied however the send ended, so failed records are
                            // not retried during this export.
                            _davka.Clear();
                        }
                    }
                }
            }
        }        

        /// <summary>
        /// Only the export direction is implemented; calling this throws.
        /// </summary>
        protected override void ImportOwn()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
