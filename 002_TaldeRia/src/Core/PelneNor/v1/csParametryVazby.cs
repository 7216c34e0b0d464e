/*
 * Exports the link rows of dbo.eParametryVazby that belong to one e-shop to that e-shop's API. The
 * constructor's query keeps only links whose ID_eParametry equals the e-shop ID. It compares each
 * link's BINARY_CHECKSUM with the one stored in dbo.eMustek for this e-shop and type, returning
 * new, changed and deleted links. ExportOwn maps each row of _data to a cParametryVazby and sends
 * batches of up to _param.Davka as JSON to /synchronizace/parametryvazby with the e-shop token
 * header. It hands the _soResult of a 200 response to ExportResultProcess.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Synhronizace "čísílek" - parametry vazby.
    /// </summary>
    class csParametryVazby : _RenrenorBase
    {
        /// <summary>
        /// Konstruktor.
        /// </summary>
        /// <param name="pEshop">Specifikace kamoše.</param>
        public csParametryVazby(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Parametry (vazby) - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.ParametryVazby;
            _param.BinCheckFields = "ID_eParametryVazby,ID_eParametry,Domena,Def_lang,ID_Meny,Poradi";

            // Format arguments: {0} is the checksum column list, {1} the e-shop ID for the link
            // filter, {2} the type number and {3} the e-shop ID for the bridge filter. A row comes
            // back when a link has no bridge entry, when a bridge entry has no matching link (then
            // the ID comes from Doklad and Vymaz is 1), or when the checksums differ, with a null
            // stored checksum counted as 0. A link moved to another ID_eParametry leaves the
            // filtered set, so it is reported here for deletion.
            _param.SQLExp = string.Format(@"Select ISNULL(dataVazby.ID_eParametryVazby, dataMustek.Doklad) AS ID_eParametryVazby, dataVazby.BinCheck, CAST(CASE WHEN dataVazby.ID_eParametryVazby IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz,
		                            dataVazby.ID_eParametry, dataVazby.ID_Meny, dataVazby.Def_lang, dataVazby.Domena, dataVazby.Poradi
	                            From (SELECT  ID_eParametryVazby,ID_eParametry,Domena,Def_lang,ID_Meny,Poradi, 
                                        BINARY_CHECKSUM({0}) as BinCheck
                                     FROM   dbo.eParametryVazby  Where ID_eParametry = {1}) as dataVazby FULL OUTER JOIN
                                     (SELECT ID_eMustek, Doklad, BinCheck
                                             FROM            dbo.eMustek
                                             WHERE(Typ = {2}) and (ID_eParametry = {3})) AS dataMustek ON dataVazby.ID_eParametryVazby = dataMustek.Doklad
                                     WHERE  (dataVazby.ID_eParametryVazby IS NULL) OR
			                            (dataMustek.ID_eMustek IS NULL) OR
                                            (dataVazby.Bincheck <> ISNULL(dataMustek.BinCheck, 0))",
                StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]),
                pEshop.ID, (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Synchronizace - export.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)");
            cParametryVazby parametryVazby;
            List<cParametryVazby> parametryVazbyDav = new List<cParametryVazby>();
            int _i = 0;
            foreach (DataRow pr in _data.Rows)
            {
                try
                {
                    // 1-based row position; in finally it equals Rows.Count only for the last row.
                    _i = _data.Rows.IndexOf(pr) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _i + "/" + _data.Rows.Count + ")");
                    // For a deletion only ID and the delete flag are filled.
                    parametryVazby = new cParametryVazby() { ID = pr.Field<int>("ID_eParametryVazby"), _Vymaz = pr.Field<bool>("Vymaz") };
                    if (!parametryVazby._Vymaz)
                    {
                        parametryVazby._BinaryCheck = pr.Field<Int32?>("BinCheck");
                        // The data columns are read as nullable types, so a null value passes
                        // through to the object instead of throwing.
                        parametryVazby.ParametryID = pr.Field<Int32?>("ID_eParametry");
                        parametryVazby.MenyID = pr.Field<Int32?>("ID_Meny");
                        parametryVazby.Domena = pr.Field<string>("Domena");
                        parametryVazby.Def_lang = pr.Field<string>("Def_lang");
                        parametryVazby.Poradi = pr.Field<Byte?>("Poradi");
                    }
                    parametryVazbyDav.Add(parametryVazby);
                }
                catch (Exception e)
                {
                    // A row that fails while being prepared is logged and skipped; if it was the
                    // last row, the pending batch is still sent in finally.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + pr.Field<int>("ID_eParametryVazby"), true);
                }
                finally
                {
                    // Sends when the batch reaches _param.Davka or at the last row; for example,
                    // Davka 100 and 250 rows give posts of 100, 100 and 50. The Count > 0 check
                    // skips the send when the last row failed and nothing is pending.
                    if (parametryVazbyDav.Count > 0 && (parametryVazbyDav.Count == _param.Davka || _i == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // A fresh HttpClient is created for each batch and disposed after the
                            // call; .Result waits synchronously for the response and its body.
                            using (HttpClient client = new HttpClient())
                            {
                                StringContent content = new StringContent(JsonConvert.SerializeObject(parametryVazbyDav), Encoding.UTF8, "application/json");
                                // The e-shop's API_token travels as a custom "token" header on the
                                // request content.
                                content.Headers.Add("token", _eshop.API_token);
                                var response = client.PostAsync(_eshop.API_URL + "/synchronizace/parametryvazby", content).Result;
                                // Statuses other than 200 are only logged; the batch is still
                                // cleared below.
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult sr = JsonConvert.DeserializeObject<_soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(sr);
                                }
                                else
                                {
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)response.StatusCode}, chyba (ParametryVazby): {response.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures in serialization, the request, deserialization or
                            // ExportResultProcess land here and are logged with (3).
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The list is always emptied, so a failed batch is dropped rather than
                            // merged into the next one.
                            parametryVazbyDav.Clear();
                        }
                    }
                }
            }
        }
    }
}
