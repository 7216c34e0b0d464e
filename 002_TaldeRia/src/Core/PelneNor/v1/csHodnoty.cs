/*
 * Sends pending changes of property values from the Hodnoty table to one eshop's web API. The
 * constructor builds a checksum query that only considers values with a property and a non-empty
 * name, and outer-joins them with this eshop's eMustek rows of this type to find new, changed and
 * deleted values. ExportOwn raises the shared App.generujKatalog flag when anything is pending. It
 * then converts each row into a cHodnoty, cleaning the descriptions on the way, and posts them in
 * batches to /synchronizace/hodnoty. ExportResultProcess handles each OK response.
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
    class csHodnoty : _RenrenorBase
    {
        #region Constructor                
        public csHodnoty(Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Hodnoty vlastností - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Hodnoty;
            // The descriptions are cast to varchar(max) inside the checksum list. BINARY_CHECKSUM
            // skips noncomparable types such as text, ntext and xml, so if the Popis columns use
            // one of them, the cast is what lets description edits change the checksum.
            _param.BinCheckFields = "ID_Hodnoty, ID_Vlastnosti, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, CAST(Popis_CZ as varchar(max)), CAST(Popis_SK as varchar(max)), CAST(Popis_DE as varchar(max)), CAST(Popis_EN as varchar(max))";
            // The inner filter also decides deletions. Example: value 40 exported earlier whose
            // Nazev is later cleared to '' drops out of dataHodnoty, so its eMustek row has no
            // match and it is returned with ID 40 and Vymaz 1. A value with a NULL id_vlastnosti
            // and no eMustek row is not returned at all.
            _param.SQLExp = "SELECT ISNULL(dataHodnoty.ID_Hodnoty, dataMustek.Doklad) AS ID_Hodnoty, dataHodnoty.BinCheck, dataHodnoty.ID_Vlastnosti, dataHodnoty.Nazev, dataHodnoty.Nazev_DE,\r\n" +
                                "                                dataHodnoty.Nazev_EN, dataHodnoty.Nazev_SK,\tdataHodnoty.Popis_CZ, dataHodnoty.Popis_DE, dataHodnoty.Popis_EN, dataHodnoty.Popis_SK, dataHodnoty.Poradi,\r\n\t" +
                                "                            CAST(CASE WHEN dataHodnoty.ID_Hodnoty IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz\r\n                            " +
                                "FROM(SELECT     ID_Hodnoty, ID_Vlastnosti, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Popis_CZ, Popis_DE, Popis_EN, Popis_SK, Poradi,\r\n                                                        BINARY_CHECKSUM(" +
                                _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]) +
                                ") AS BinCheck\r\n                                                      FROM dbo.Hodnoty where id_vlastnosti is not null and ISNULL(nazev,'') <> '') AS dataHodnoty FULL OUTER JOIN\r\n" +
                                "                                                         (" +
                                "SELECT        ID_eMustek, Doklad, BinCheck\r\n                                                           " +
                                "FROM            dbo.eMustek\r\n                                                           " +
                                "WHERE(Typ = " + (byte)_param.BinCheckTyp + ") and (ID_eParametry = " + pEshop.ID.ToString() + ")" +
                                ") AS dataMustek ON dataHodnoty.ID_Hodnoty = dataMustek.Doklad\r\n" +
                                "                            WHERE(dataHodnoty.ID_Hodnoty IS NULL) OR\r\n" +
                                "                                             (dataMustek.ID_eMustek IS NULL) OR\r\n" +
                                "                                             (dataHodnoty.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }
        #endregion

        #region Implementace base třídy

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);

            cHodnoty _zaznam;
            List<cHodnoty> _davka = new List<cHodnoty>();

            int _radek = 0;
            // The flag is set before anything is sent, so it stays set even if every batch later
            // fails; with zero pending rows it is left untouched.
            if (_data.Rows.Count > 0)
            {
                App.generujKatalog = true;
            }
            foreach (DataRow _r in _data.Rows)
            {
                try
                {
                    _radek = _data.Rows.IndexOf(_r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _radek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    // Vymaz is 1 exactly when the Hodnoty side of the join is missing, which
                    // includes values filtered out by the empty name or missing property rule.
                    _zaznam = new cHodnoty
                    {
                        ID = _r.Field<int>("ID_Hodnoty")
                        ,
                        _Vymaz = _r.Field<bool>("Vymaz")
                    };

                    // Deleted values are sent with only ID and _Vymaz; every other property keeps
                    // its default.
                    if (!_zaznam._Vymaz)
                    {
                        _zaznam._BinaryCheck = _r.Field<int?>("BinCheck");
                        _zaznam.VlastnostiID = _r.Field<int?>("ID_Vlastnosti");
                        _zaznam.Nazev = _r.Field<string>("Nazev")?.Trim();
                        _zaznam.Nazev_DE = _r.Field<string>("Nazev_DE")?.Trim();
                        _zaznam.Nazev_EN = _r.Field<string>("Nazev_EN")?.Trim();
                        _zaznam.Nazev_SK = _r.Field<string>("Nazev_SK")?.Trim();
                        // Each description is trimmed and then passed through
                        // ExtractHtmlContentFromBodyTag; the null-conditional skips both steps for
                        // a NULL column, leaving the property null.
                        _zaznam.Popis_CZ = _r.Field<string>("Popis_CZ")?.Trim().ExtractHtmlContentFromBodyTag();
                        _zaznam.Popis_DE = _r.Field<string>("Popis_DE")?.Trim().ExtractHtmlContentFromBodyTag();
                        _zaznam.Popis_EN = _r.Field<string>("Popis_EN")?.Trim().ExtractHtmlContentFromBodyTag();
                        _zaznam.Popis_SK = _r.Field<string>("Popis_SK")?.Trim().ExtractHtmlContentFromBodyTag();
                        // Poradi is read as int?, so a missing order value is sent as null instead
                        // of failing the row.
                        _zaznam.Poradi = _r.Field<int?>("Poradi");
                    }

                    _davka.Add(_zaznam);
                }
                catch (Exception ex)
                {
                    // Marker (2) tags conversion failures of a single row; the row is left out of
                    // the batch and the loop continues.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + _r.Field<int>("ID_Hodnoty").ToString(), true);
                }
                finally
                {
                    // A batch is flushed when it reaches _param.Davka records or at the last row.
                    // Example: with Davka 100 and 250 pending values, sends follow rows 100, 200
                    // and 250, the last with 50 records. Running this in finally means a failing
                    // last row still flushes what was collected before it.
                    if (_davka.Count > 0 && (_davka.Count == _param.Davka || _radek == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(_davka), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                var result = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/hodnoty", content).Result;

                                // Only a 200 response is deserialized into _soResult and
                                // processed; other statuses are logged with code and reason
                                // phrase.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _res = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(_res);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (Hodnoty): " + result.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Marker (3) tags failures of the send itself, such as a connection
                            // error or an unreadable response body.
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The batch is emptied whether or not the send succeeded, so records
                            // of a failed batch are not resent in this pass.
                            _davka.Clear();
                        }
                    }
                }
            }
        }        

        protected override void ImportOwn()
        {
            // Import is not supported for property values; calling it throws.
            throw new NotImplementedException();
        }
        #endregion
    }
}
