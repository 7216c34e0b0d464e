/*
 * Exports the links between discount actions and goods properties (dbo.AkceZboziVlast) for one
 * eshop, including the sWhere and sWhereText columns. The constructor builds the SQL that returns
 * only new, deleted or checksum-changed rows compared with dbo.eMustek for this type and eshop.
 * ExportOwn maps those _data rows to cAkceZboziVlast records and posts them in batches of
 * _param.Davka to the eshop API. Each OK response goes to ExportResultProcess.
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
    class csAkceZboziVlast : _RenrenorBase
    {

        public csAkceZboziVlast(Eshop pEshop) : base(pEshop)
        {
            //Nastavení parametrů exportu
            _param.CaptionExp = "Slevové akce vlastnosti - export (eshop č. " + _eshop.ID + "): ";
            // The type value selects both the eMustek records (Typ) and this export's entry in the
            // eshop's SupportedBinCheckFields.
            _param.BinCheckTyp = enBinCheckTyp.AkceZboziVlast;
            // These are the candidate columns for the checksum, so a change in any included
            // column, such as sWhere or sWhereText, makes the row differ from eMustek.
            _param.BinCheckFields = "ID_AkceZboziVlast,ID_Akce,ID_Vlastnosti,sWhere,sWhereText";
            // The FULL OUTER JOIN pairs source rows with eMustek records by ID = Doklad. The WHERE
            // returns new rows, deleted rows (ID from Doklad, Vymaz = 1, other columns NULL) and
            // rows whose checksum differs from the stored one, where a missing stored value counts
            // as 0.
            _param.SQLExp = String.Format(@"Select	ISNULL(dataAkceVla.ID_AkceZboziVlast, dataMustek.Doklad) AS ID_AkceZboziVlast, dataAkceVla.ID_Akce, dataAkceVla.ID_Vlastnosti, dataAkceVla.sWhere, dataAkceVla.sWhereText, dataAkceVla.BinCheck, CAST(CASE WHEN dataAkceVla.ID_AkceZboziVlast IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                            From (SELECT ID_AkceZboziVlast,ID_Akce,ID_Vlastnosti,sWhere,sWhereText,BINARY_CHECKSUM({0}) as BinCheck FROM  dbo.AkceZboziVlast) as dataAkceVla FULL OUTER JOIN
                            (SELECT        ID_eMustek, Doklad, BinCheck
                                                           FROM            dbo.eMustek
                                                           WHERE        (Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataAkceVla.ID_AkceZboziVlast = dataMustek.Doklad
                            WHERE        (dataAkceVla.ID_AkceZboziVlast IS NULL) OR
                                         (dataMustek.ID_eMustek IS NULL) OR
                                         (dataAkceVla.Bincheck <> ISNULL(dataMustek.BinCheck, 0))", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), (int)_param.BinCheckTyp, pEshop.ID);
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);
            cAkceZboziVlast Zazn;
            List<cAkceZboziVlast> Data = new List<cAkceZboziVlast>();
            int i = 0;
            // Promítnutí dat do struktury specifické pro export
            foreach (DataRow dr in _data.Rows)
            {
                try
                {
                    // i is the 1-based position of the row in _data; the flush test compares it
                    // with Rows.Count to recognise the final row.
                    i = _data.Rows.IndexOf(dr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i + "/" + _data.Rows.Count + ")");
                    Zazn = new cAkceZboziVlast
                    {
                        ID = dr.Field<int>("ID_AkceZboziVlast"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };
                    // Deleted records send only ID and _Vymaz, because their other columns are
                    // NULL after the outer join and Field<int> on them would throw.
                    if (!Zazn._Vymaz)
                    {
                        Zazn._BinaryCheck = dr.Field<int?>("BinCheck");
                        Zazn.AkceID = dr.Field<int>("ID_Akce");
                        Zazn.VlastnostiID = dr.Field<int>("ID_Vlastnosti");
                        // Both text columns are trimmed, and ?. keeps a NULL column as null
                        // instead of throwing.
                        Zazn.sWhere = dr.Field<string>("sWhere")?.Trim();
                        Zazn.sWhereText = dr.Field<string>("sWhereText")?.Trim();
                    }

                    Data.Add(Zazn);
                }
                catch (Exception ex2)
                {
                    // A failed row is logged with its ID and skipped. The finally block still runs
                    // afterwards, so the last partial batch is posted even if the final row fails.
                    App.Log.AddLog(_param.CaptionExp + ex2.GetFullMessage() + " (2); ID: " + dr.Field<int>("ID_AkceZboziVlast"), true);
                }
                finally
                {
                    //Pokud je v dávce dostatek dat, provede se export do eshopu
                    if (Data.Count > 0 && (Data.Count == _param.Davka || i == _data.Rows.Count))
                    {
                        // Sending happens when the batch reaches _param.Davka records or when the
                        // last row has been handled. Example: with Davka 50 and 120 rows, three
                        // posts go out, of 50, 50 and 20 records.
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (HttpClient httpClient = new HttpClient())
                            {
                                //sends the request to the api
                                var httpContent = new StringContent(JsonConvert.SerializeObject(Data), Encoding.UTF8, "application/json");
                                httpContent.Headers.Add("token", _eshop.API_token);
                                // The POST blocks on .Result; the whole batch is sent as one JSON
                                // array to the akcezbozivlast endpoint with the token header.
                                var httpResponse = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/akcezbozivlast", httpContent).Result;
                                // Only HTTP 200 leads to ExportResultProcess; any other status is
                                // logged with its code and reason phrase.
                                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soRes = JsonConvert.DeserializeObject<_soResult>(httpResponse.Content.ReadAsStringAsync().Result);
                                    // Opracování výsledků exportu:
                                    ExportResultProcess(soRes);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + (int)httpResponse.StatusCode + ", chyba (AkceZboziVlast): " + httpResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // Clearing in finally empties the batch after every attempt, so
                            // records from a failed post are not resent in this run.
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
