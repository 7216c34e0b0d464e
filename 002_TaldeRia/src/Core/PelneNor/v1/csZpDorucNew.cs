/*
 * Exports the delivery methods assigned to a shop to the e-shop API in batches. The constructor
 * builds a query that compares a BINARY_CHECKSUM of each active delivery method linked to the shop
 * through eParametryZpDorucMustek with the checksum stored in eMustek, and returns new, changed
 * and no-longer-exported entries. ExportOwn turns every returned row into a cZpDorucNew and posts
 * the list as JSON whenever a batch fills or the last row is reached. The shop's reply is then
 * handed to the inherited ExportResultProcess.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csZpDorucNew : _RenrenorBase
    {
        public csZpDorucNew(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Způsoby doručení - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.ZpDoruc;
            // These fields feed BINARY_CHECKSUM after GetJoinString applies the shop's
            // SupportedBinCheckFields for this type, so a change in any field that is included
            // makes the row differ from its eMustek entry.
            _param.BinCheckFields = "ID_ZpDorucNew, ID_StatSkup, ID_Dopravci, ID_DopravciSluzby, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Popis, Popis_DE, Popis_EN, Popis_SK, Aktivni, dZaklad, dSazba, dDPH, dCelkem, Poradi, URL_logo, Rezervace";
            // The change filter is always applied here; there is no CheckCRC branch. ZpDorucNew is
            // joined only once, so a deletion row carries just the ID taken from the eMustek
            // Doklad and has Vymaz = 1. A method that becomes inactive or is unlinked from the
            // shop therefore appears as a deletion.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataZpDorucZmeny.ID_ZpDorucNew, dataZpDorucZmeny.ID_ZpDorucNewDel) AS ID_ZpDorucNew, dataZpDorucZmeny.BinCheck, dataZpDorucZmeny.ID_eMustek, 
                                ZpDor1.ID_StatSkup, ZpDor1.ID_Dopravci, ZpDor1.ID_DopravciSluzby, ZpDor1.Nazev, ZpDor1.Nazev_DE, ZpDor1.Nazev_EN, ZpDor1.Nazev_SK, ZpDor1.Popis, ZpDor1.Popis_DE, 
                                ZpDor1.Popis_EN, ZpDor1.Popis_SK, ZpDor1.Aktivni, ZpDor1.dZaklad, ZpDor1.dSazba, ZpDor1.dDPH, ZpDor1.dCelkem, ZpDor1.Poradi, ZpDor1.URL_logo, ZpDor1.Rezervace,
		                        CAST(CASE WHEN dataZpDorucZmeny.ID_ZpDorucNew IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT dataZpDorucNew.ID_ZpDorucNew, dataZpDorucNew.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_ZpDorucNewDel
                                                  FROM (SELECT ID_ZpDorucNew, BINARY_CHECKSUM({0}) AS BinCheck
                                                             FROM dbo.ZpDorucNew WHERE (Aktivni = 1) and ID_ZpDorucNew in (Select ID_ZpDoruc from eParametryZpDorucMustek where ID_eParametry = {1})) AS dataZpDorucNew FULL OUTER JOIN
                                                                 (SELECT        ID_eMustek, Doklad, BinCheck
                                                                   FROM            dbo.eMustek
                                                                  WHERE(Typ = {2}) and (ID_eParametry = {3})) AS dataMustek ON dataZpDorucNew.ID_ZpDorucNew = dataMustek.Doklad
                                   WHERE (dataZpDorucNew.ID_ZpDorucNew IS NULL) OR
                                         (dataMustek.ID_eMustek IS NULL) OR
                                         (dataZpDorucNew.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataZpDorucZmeny LEFT OUTER JOIN
                                         dbo.ZpDorucNew AS ZpDor1 ON dataZpDorucZmeny.ID_ZpDorucNew = ZpDor1.ID_ZpDorucNew", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), pEshop.ID, (int)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Every row the query returns is sent without any per-row skip, because the query has
        /// already excluded methods whose checksum matches the stored one.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count));
            cZpDorucNew lZpDorucNew;
            List<cZpDorucNew> lData = new List<cZpDorucNew>();

            int lCntData = 0;
            foreach (DataRow lRow in _data.Rows)
            {
                try
                {
                    lCntData = _data.Rows.IndexOf(lRow) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + lCntData.ToString() + "/" + _data.Rows.Count.ToString() + ")");
                    // A deletion object holds only ID and _Vymaz; the field block below runs only
                    // for live rows.
                    lZpDorucNew = new cZpDorucNew
                    {
                        ID = lRow.Field<int>("ID_ZpDorucNew"),
                        _Vymaz = lRow.Field<bool>("Vymaz"),
                    };
                    if (!lZpDorucNew._Vymaz)
                    {
                        lZpDorucNew._BinaryCheck = lRow.Field<int?>("BinCheck");
                        lZpDorucNew.DopravciID = lRow.Field<int?>("ID_Dopravci");
                        lZpDorucNew.DopravciSluzbyID = lRow.Field<int?>("ID_DopravciSluzby");
                        lZpDorucNew.StatSkupID = lRow.Field<int?>("ID_StatSkup");
                        lZpDorucNew.Nazev = lRow.Field<string>("Nazev")?.Trim();
                        lZpDorucNew.Nazev_DE = lRow.Field<string>("Nazev_DE")?.Trim();
                        lZpDorucNew.Nazev_EN = lRow.Field<string>("Nazev_EN")?.Trim();
                        lZpDorucNew.Nazev_SK = lRow.Field<string>("Nazev_SK")?.Trim();
                        // Descriptions are reduced to the content of their HTML body by
                        // ExtractHtmlContentFromBodyTag, while names and the logo URL are only
                        // trimmed.
                        lZpDorucNew.Popis = lRow.Field<string>("Popis").ExtractHtmlContentFromBodyTag();
                        lZpDorucNew.Popis_DE = lRow.Field<string>("Popis_DE").ExtractHtmlContentFromBodyTag();
                        lZpDorucNew.Popis_EN = lRow.Field<string>("Popis_EN").ExtractHtmlContentFromBodyTag();
                        lZpDorucNew.Popis_SK = lRow.Field<string>("Popis_SK").ExtractHtmlContentFromBodyTag();
                        lZpDorucNew.dZaklad = lRow.Field<decimal?>("dZaklad");
                        lZpDorucNew.dSazba = lRow.Field<decimal?>("dSazba");
                        lZpDorucNew.dDPH = lRow.Field<decimal?>("dDPH");
                        lZpDorucNew.dCelkem = lRow.Field<decimal?>("dCelkem");
                        lZpDorucNew.Poradi = lRow.Field<int?>("Poradi");
                        lZpDorucNew.URL_logo = lRow.Field<string>("URL_logo")?.Trim();
                        lZpDorucNew.Aktivni = lRow.Field<bool?>("Aktivni");
                        // Rezervace is read as a non-nullable bool, so a NULL value throws; the
                        // catch below logs it and the row stays out of the batch.
                        lZpDorucNew.Rezervace = lRow.Field<bool>("Rezervace");
                        lZpDorucNew.Zmena = true;
                    }
                    lData.Add(lZpDorucNew);
                }
                catch (Exception ex)
                {
                    // A failing row is logged with its ID and is not added to the batch, so
                    // nothing is sent for it in this run.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + lRow.Field<int>("ID_ZpDorucNew").ToString(), true);
                }
                finally
                {
                    // A flush happens when the batch reaches _param.Davka or at the last row, and
                    // only if something is pending. This prevents an empty post when the last row
                    // failed.
                    if (lData.Count > 0 && (lData.Count == _param.Davka || lCntData == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var client = new HttpClient())
                            {
                                StringContent content = new StringContent(JsonConvert.SerializeObject(lData), Encoding.UTF8, "application/json");

                                content.Headers.Add("token", _eshop.API_token);
                                // Posts to the zpdoruc endpoint with the token header and waits
                                // synchronously for the reply.
                                var result = client.PostAsync(_eshop.API_URL + "/synchronizace/zpdoruc", content).Result;
                                // Only status 200 passes the deserialized _soResult to
                                // ExportResultProcess; any other status is logged with its code
                                // and reason.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    var rslt = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(rslt);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (ZpDoruc): " + result.ReasonPhrase, true);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The list is cleared even when the post fails, so each batch is sent
                            // at most once per run.
                            lData.Clear();
                        }
                    }
                }
            }
        }
    }
}
