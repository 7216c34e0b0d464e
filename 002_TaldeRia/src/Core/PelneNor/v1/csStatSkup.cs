/*
 * Exports country groups (dbo.StatSkup) to the e-shop API at {API_URL}/synchronizace/statyskup.
 * The constructor builds the difference query against this e-shop's eMustek rows of type StatSkup.
 * ExportOwn turns each returned row into a cStatSkup that holds only the ID, the delete flag, the
 * checksum and the group name. It then posts them in batches of _param.Davka and hands a 200 reply
 * to ExportResultProcess.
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
    internal class csStatSkup : _RenrenorBase
    {
        public csStatSkup(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Skupiny států - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.StatSkup;
            _param.BinCheckFields = "ID_StatSkup, NazevSkup";
            // A full outer join of all groups with the stored eMustek rows returns new groups,
            // changed groups (checksum over ID_StatSkup and NazevSkup differs from the stored
            // value, NULL read as 0) and removed groups. Removed groups get Vymaz = 1 and take
            // their ID from Doklad.
            _param.SQLExp = $@"Select ISNULL(dataStatSkup.ID_StatSkup, dataMustek.Doklad) AS ID_StatSkup, dataStatSkup.NazevSkup, dataStatSkup.BinCheck,  
                                CAST(CASE WHEN dataStatSkup.ID_StatSkup IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From(SELECT        ID_StatSkup, NazevSkup, BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) as BinCheck
                            FROM            dbo.StatSkup) as dataStatSkup FULL OUTER JOIN
                            (SELECT        ID_eMustek, Doklad, BinCheck
                                                           FROM            dbo.eMustek
                                                           WHERE(Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataStatSkup.ID_StatSkup = dataMustek.Doklad
                            WHERE (dataStatSkup.ID_StatSkup IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataStatSkup.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }
        /// <summary>
        /// Conversion errors skip only the failing row. Sending is decided in finally, so it runs
        /// after every row, whether that row succeeded or not.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cStatSkup _statSkup;
            List<cStatSkup> _statSkupiny = new List<cStatSkup>();

            int _ind = 0;
            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    _ind = _data.Rows.IndexOf(row) + 1;

                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _ind + "/" + _data.Rows.Count + ")");

                    // A removed group is sent with only its ID and the _Vymaz flag set.
                    _statSkup = new cStatSkup
                    {
                        ID = row.Field<int>("ID_StatSkup"),
                        _Vymaz = row.Field<bool>("Vymaz"),
                    };

                    // The checksum goes with the object, so the stored value can later be compared
                    // by the query again.
                    if (!_statSkup._Vymaz)
                    {
                        _statSkup._BinaryCheck = row.Field<int?>("BinCheck");
                        _statSkup.NazevSkup = row.Field<string>("NazevSkup")?.Trim();
                    }

                    _statSkupiny.Add(_statSkup);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_StatSkup"), true);
                }
                finally
                {
                    // The batch is flushed at Davka items or at the last row. The list must be
                    // non-empty, so a last row that fails with nothing pending sends nothing.
                    if (_statSkupiny.Count > 0 && (_statSkupiny.Count == _param.Davka || _ind == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (var httpClient = new HttpClient())
                            {
                                StringContent _content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(_statSkupiny), Encoding.UTF8, "application/json");
                                _content.Headers.Add("token", _eshop.API_token);

                                // Blocking POST with the token header set on the JSON content.
                                HttpResponseMessage _serviceResponse = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/statyskup", _content).Result;

                                if (_serviceResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _result = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(_serviceResponse.Content.ReadAsStringAsync().Result);

                                    ExportResultProcess(_result);
                                }
                                else
                                {
                                    // Any status other than 200 is logged and the batch is
                                    // dropped, because the list is cleared in finally.
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID + ") - status: " + (int)_serviceResponse.StatusCode + ", chyba (StatySkup): " + _serviceResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally { _statSkupiny.Clear(); }
                    }
                }
            }
        }
    }
}
