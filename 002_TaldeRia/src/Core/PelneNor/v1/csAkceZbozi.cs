/*
 * Exports the links between discount actions and goods (dbo.AkceZbozi) for one eshop. The
 * constructor only fills _param, including the SQL that picks rows whose BINARY_CHECKSUM differs
 * from the one stored in dbo.eMustek for this type and eshop. ExportOwn reads the resulting _data
 * rows and maps them to cAkceZbozi records. It posts them as JSON in batches to the eshop API and
 * passes each OK response to ExportResultProcess.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    //Tato třída se stará o export akcí Zboží
    class csAkceZbozi : _RenrenorBase
    {

        public csAkceZbozi(Eshop pEshop) : base(pEshop)
        {
            //Nastavení parametrů exportu
            _param.CaptionExp = "Slevové akce zboží - export (eshop č. " + _eshop.ID + "): ";
            // The type value selects both the eMustek records (Typ) and this export's entry in the
            // eshop's SupportedBinCheckFields.
            _param.BinCheckTyp = enBinCheckTyp.AkceZbozi;
            _param.BinCheckFields = "ID_AkceZbozi,ID_Akce,ID_Zbozi";
            // The FULL OUTER JOIN pairs source rows with eMustek records by ID = Doklad. The WHERE
            // keeps new rows (no eMustek match), deleted rows (no source row, so the ID comes from
            // Doklad and Vymaz = 1) and rows whose checksum differs. Unchanged rows are not
            // returned. Example: a link removed from AkceZbozi but still in eMustek comes back
            // with Vymaz = 1 and NULL ID_Akce and ID_Zbozi.
            _param.SQLExp = String.Format(@"Select	ISNULL(dataAkceZB.ID_AkceZbozi, dataMustek.Doklad) AS ID_AkceZbozi, dataAkceZB.ID_Akce, dataAkceZB.ID_Zbozi, dataAkceZB.BinCheck, CAST(CASE WHEN dataAkceZB.ID_AkceZbozi IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From (SELECT ID_AkceZbozi, ID_Akce, ID_Zbozi, BINARY_CHECKSUM({0}) as BinCheck FROM  dbo.AkceZbozi) as dataAkceZB FULL OUTER JOIN
                                 (SELECT   ID_eMustek, Doklad, BinCheck
                                           FROM dbo.eMustek
                                           WHERE(Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataAkceZB.ID_AkceZbozi = dataMustek.Doklad
                            WHERE (dataAkceZB.ID_AkceZbozi IS NULL) OR
                                  (dataMustek.ID_eMustek IS NULL) OR
                                  (dataAkceZB.Bincheck <> ISNULL(dataMustek.BinCheck, 0))", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), (int)_param.BinCheckTyp, pEshop.ID);
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);
            cAkceZbozi Zazn;
            List<cAkceZbozi> Data = new List<cAkceZbozi>();
            int i = 0;
            // Promítnutí dat do struktury specifické pro export
            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    // i is the 1-based position of the current row; the flush test in finally
                    // compares it with the row count to detect the last row.
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i + "/" + _data.Rows.Count + ")");
                    Zazn = new cAkceZbozi
                    {
                        ID = dr.Field<int>("ID_AkceZbozi"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };
                    // Deleted records carry only ID and _Vymaz, because their other columns are
                    // NULL from the outer join and reading them as int would throw.
                    if (!Zazn._Vymaz)
                    {
                        Zazn._BinaryCheck = dr.Field<int?>("BinCheck");
                        Zazn.AkceID = dr.Field<int>("ID_Akce");
                        Zazn.ZboziID = dr.Field<int>("ID_Zbozi");
                    }

                    Data.Add(Zazn);
                }
                catch (Exception ex2)
                {
                    // A row that fails to map is logged and left out of the batch. The finally
                    // block still runs, so the remaining batch is sent even when the final row
                    // fails.
                    App.Log.AddLog(_param.CaptionExp + ex2.GetFullMessage() + " (2); ID: " + dr.Field<int>("ID_AkceZbozi"), true);
                }
                finally
                {
                    //Pokud je v dávce dostatek dat, provede se export do eshopu
                    if (Data.Count > 0 && (Data.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        // A batch is sent when it reaches _param.Davka records or when the last
                        // row has been processed. Example: with Davka 100 and 250 rows, posts go
                        // out after rows 100, 200 and 250.
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (HttpClient httpClient = new HttpClient())
                            {
                                //sends the request to the api
                                var httpContent = new StringContent(JsonConvert.SerializeObject(Data), Encoding.UTF8, "application/json");
                                httpContent.Headers.Add("token", _eshop.API_token);
                                // The POST blocks on .Result until the response arrives; the
                                // records travel as one JSON array with the token header added
                                // above.
                                var httpResponse = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/akcezbozi", httpContent).Result;
                                // Only HTTP 200 counts as success; any other status is logged and
                                // the response body is not processed.
                                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soRes = JsonConvert.DeserializeObject<_soResult>(httpResponse.Content.ReadAsStringAsync().Result);
                                    // Opracování výsledků exportu:
                                    ExportResultProcess(soRes);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + (int)httpResponse.StatusCode + ", chyba (AkceZbozi): " + httpResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The batch is cleared after every send attempt, successful or not, so
                            // a failed batch is not resent within this run.
                            Data.Clear();
                        }
                    }
                }
            }
        }

        protected override void ImportOwn()
        {
            //Import se nepoužívá
        }

    }
}
