/*
 * Sends the pending changes of the Dopravci table to one eshop's web API. The constructor fills
 * _param with a caption, the record type, the checksum columns and a SQL query. The query pairs
 * each Dopravci row with its eMustek row for this eshop and type, and keeps only rows that are
 * new, changed or gone. ExportOwn reads the rows in _data by the column names that query selects,
 * turns each into a cDopravci and posts them as JSON batches to /synchronizace/dopravci. Each OK
 * response goes to ExportResultProcess.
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
    class csDopravci : _RenrenorBase
    {
        #region Constructor                
        public csDopravci(Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Dopravci - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Dopravci;
            // Columns that feed BINARY_CHECKSUM once GetJoinString combines them with the eshop's
            // SupportedBinCheckFields entry. That entry is indexed by the same type byte that
            // filters eMustek.Typ below, so an edit to a column outside the resulting list does
            // not mark the row as changed.
            _param.BinCheckFields = "ID_Dopravci, Kod, Nazev, URL_track, Aktivni";
            // A row is returned in three cases. Dopravci row 7 with no eMustek row has ID_eMustek
            // NULL and is sent as new with Vymaz 0. An eMustek row with Doklad 9 and no Dopravci
            // row yields ID_Dopravci 9 through ISNULL and Vymaz 1, so it is sent as a deletion. A
            // row whose checksum is 1234 while eMustek holds 1200 is sent as changed. Rows with
            // equal checksums are not returned.
            _param.SQLExp = "SELECT ISNULL(dataDopravci.ID_Dopravci, dataMustek.Doklad) AS ID_Dopravci, dataDopravci.Kod, dataDopravci.Nazev, dataDopravci.URL_track, dataDopravci.Aktivni,\r\n" +
                            "                            dataDopravci.Bincheck, CAST(CASE WHEN dataDopravci.ID_Dopravci IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz\r\n                        " +
                            "FROM(SELECT  ID_Dopravci, Kod, Nazev, URL_track, Aktivni, BINARY_CHECKSUM(" +
                            _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]) +
                            ") AS Bincheck\r\n                                                  FROM            dbo.Dopravci) AS dataDopravci FULL OUTER JOIN\r\n" +
                            "                                                     (" +
                            "SELECT        ID_eMustek, Doklad, BinCheck\r\n                                                       " +
                            "FROM            dbo.eMustek\r\n                                                       " +
                            "WHERE(Typ = " + (byte)_param.BinCheckTyp + ") and (ID_eParametry = " + pEshop.ID.ToString() + ")" +
                            ") AS dataMustek ON dataDopravci.ID_Dopravci = dataMustek.Doklad\r\n" +
                            "                        WHERE (dataDopravci.ID_Dopravci IS NULL) OR\r\n" +
                            "                              (dataMustek.ID_eMustek IS NULL) OR\r\n" +
                            "                              (dataDopravci.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        #endregion

        #region Implementace base třídy

        /// <summary>
        /// Errors never stop the loop: a row that fails to convert is logged with marker (2) and
        /// left out, and a failed send is logged with marker (3).
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cDopravci _zaznam;
            List<cDopravci> _davka = new List<cDopravci>();

            int _radek = 0;
            foreach (DataRow _r in _data.Rows)
            {
                try
                {
                    // One-based position of the row, compared with Rows.Count in finally to spot
                    // the last row. IndexOf searches the collection again for every row.
                    _radek = _data.Rows.IndexOf(_r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _radek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    _zaznam = new cDopravci
                    {
                        ID = _r.Field<int>("ID_Dopravci")
                        ,
                        _Vymaz = _r.Field<bool>("Vymaz")
                    };

                    // Deleted rows carry only ID and _Vymaz. Their Dopravci columns are NULL from
                    // the outer join, and Field<byte> on a DBNull value throws.
                    if (!_zaznam._Vymaz)
                    {
                        // The query aliases these columns as Bincheck and URL_track. DataRow
                        // lookup by name falls back to a case-insensitive match, so BinCheck and
                        // URL_Track still find them.
                        _zaznam._BinaryCheck = _r.Field<int?>("BinCheck");
                        // Kod is read as a byte and cast to eDopravceType; a live row with a NULL
                        // Kod throws here and is logged and skipped.
                        _zaznam.Kod = (RenreNor.Data.Models.Types.eDopravceType)_r.Field<byte>("Kod");
                        _zaznam.Nazev = _r.Field<string>("Nazev")?.Trim();
                        _zaznam.URL_Track = _r.Field<string>("URL_Track")?.Trim();
                        _zaznam.Aktivni = _r.Field<bool?>("Aktivni");
                    }

                    _davka.Add(_zaznam);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + _r.Field<int>("ID_Dopravci").ToString(), true);
                }
                finally
                {
                    // A batch is sent when it is full or at the last row. The check runs in finally,
                    // so records already collected are sent even when the last row throws.
                    if (_davka.Count > 0 && (_davka.Count == _param.Davka || _radek == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(_davka), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/dopravci", content).Result;

                                // Only 200 counts as success; any other status is logged with its
                                // numeric code and reason phrase, and ExportResultProcess is not
                                // called for that batch.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _res = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(_res);
                                }
                                else
                                {
                                    App.Log.AddLog(_param.CaptionExp + "Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (Dopravci): " + result.ReasonPhrase, true);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Cleared after success, non-OK status or exception alike, so a failed
                            // batch is not resent in this pass and the next batch starts empty.
                            _davka.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Import in this direction is not supported; calling it throws.
        /// </summary>
        protected override void ImportOwn()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
