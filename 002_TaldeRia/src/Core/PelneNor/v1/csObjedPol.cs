/*
 * Exports new, changed and deleted order items of one e-shop to its web API in batches. The
 * constructor builds a query that compares a checksum of each live item with the checksum stored
 * per item in eMustek for this type and e-shop. Only rows that are new, changed or gone come back,
 * and gone rows have Vymaz set. ExportOwn turns the rows in _data into cObjedPol entries and posts
 * them as JSON once Davka entries have gathered or the last row is reached. It hands each OK reply
 * to ExportResultProcess.
 */
using RenreNor.Data.Models;
using RenreNor.Data.Models.DB;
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
    class csObjedPol : _RenrenorBase
    {
        public csObjedPol(Models.Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = $"Objednávky (položky) - export (eshop č. {_eshop.ID}): ";

            _param.BinCheckTyp = enBinCheckTyp.ObjedPol;
            // Batch size: with 3200 rows to send and none skipped, ExportOwn posts 1500, 1500 and
            // then 200 entries.
            _param.Davka = 1500;
            // Columns fed into BINARY_CHECKSUM. op is ObjedPol and zb is the joined Zbozi, so a
            // change in the goods name also changes an item's checksum.
            _param.BinCheckFields = "op.ID_ObjedPol, op.ID_ObjedHla, op.ID_Zbozi, op.Ks, op.CenaJedn, op.CenaZaklad, op.CenaDPH, op.CenaCelkem, op.CenaSazba, op.ZvlastniRez, op.Nazev, op.Typ, op.Sleva, op.CenaJednZaklad, op.CenaJednDPH, op.ID_ZboziSleva, op.ID_Akce, zb.Nazev_CZ";
            // The inner query keeps items that are not cancelled and whose header is not cancelled
            // and dated after 2016. The header's client must not be cancelled, must have a
            // non-blank invoice e-mail and must meet Klient_where. The FULL OUTER JOIN with
            // eMustek keeps rows missing on either side or with differing checksums. An eMustek
            // row with no live item gets Vymaz = 1 and takes its ID from Doklad. Placeholders: {0}
            // checksum columns, {1} client filter, {2} type byte, {3} e-shop ID.
            _param.SQLExp = String.Format(
            @"SELECT ISNULL(dataObjedPolZmeny.ID_ObjedPol, dataObjedPolZmeny.ID_ObjedPolDel) AS ID_ObjedPol, dataObjedPolZmeny.BinCheck, dataObjedPolZmeny.ID_wObjedPol, 
                         ObjedPol1.ID_ObjedHla, ObjedPol1.ID_Zbozi, ObjedPol1.Ks, ObjedPol1.CenaJedn, ObjedPol1.CenaZaklad, ObjedPol1.CenaDPH, ObjedPol1.CenaCelkem, 
                         ObjedPol1.CenaSazba, ObjedPol1.ZvlastniRez, case when ObjedPol1.ID_Zbozi is not null then dataObjedPolZmeny.Nazev_CZ else ObjedPol1.Nazev end Nazev, ObjedPol1.Typ, ObjedPol1.Sleva, CAST(CASE WHEN dataObjedPolZmeny.ID_ObjedPol IS NULL 
                         THEN 1 ELSE 0 END AS Bit) AS Vymaz, ObjedPol1.CenaJednZaklad, ObjedPol1.CenaJednDPH, ObjedPol1.ID_ZboziSleva, ObjedPol1.ID_Akce
                        FROM  (SELECT dataObjedPol.ID_ObjedPol, dataObjedPol.Nazev_CZ, dataObjedPol.BinCheck, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_ObjedPolDel, dataMustek.ID_wObjedPol
                              FROM (SELECT op.ID_ObjedPol, zb.Nazev_CZ, BINARY_CHECKSUM({0}) AS BinCheck
									FROM  dbo.ObjedPol op left outer join Zbozi zb on op.ID_Zbozi = zb.ID_Zbozi
										WHERE (ISNULL(op.Storno, 0) = 0) 
											AND (ID_ObjedHla IN (SELECT ID_ObjedHla FROM  dbo.ObjedHla WHERE (ISNULL(Storno, 0) = 0) 
											AND (Id_Klient IN (SELECT Id_Klient FROM dbo.Klient WHERE (LEN(LTRIM(RTRIM(Fak_email))) > 0) AND (ISNULL(Storno, 0) = 0) {1})) and (YEAR(ObjedHla.Datum) > 2016)))) 
											AS dataObjedPol FULL OUTER JOIN
                                            (SELECT  ID_eMustek, Doklad, BinCheck, ID_wObjedPol FROM  dbo.eMustek
												WHERE (Typ = {2}) and (ID_eParametry = {3})) AS dataMustek ON dataObjedPol.ID_ObjedPol = dataMustek.Doklad
                          WHERE (dataObjedPol.ID_ObjedPol IS NULL) OR
                                (dataMustek.ID_eMustek IS NULL) OR
                                (dataObjedPol.BinCheck <> ISNULL(dataMustek.BinCheck, 0))) AS dataObjedPolZmeny LEFT OUTER JOIN
                         dbo.ObjedPol AS ObjedPol1 ON dataObjedPolZmeny.ID_ObjedPol = ObjedPol1.ID_ObjedPol",
             _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]),App.DB.DB.Klient_where, (byte)_param.BinCheckTyp, pEshop.ID);
        }

        /// <summary>
        /// Sending happens inside the loop's finally block, so a batch is flushed even after a
        /// skipped or failing row.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)");

            cObjedPol lData;
            List<cObjedPol> lDataList = new List<cObjedPol>();
            Int32 lRadek = 0;

            foreach (System.Data.DataRow row in _data.Rows)
            {
                try
                {
                    // This is the 1-based row position. It is used for progress and to detect the
                    // last row when deciding whether to flush.
                    lRadek = _data.Rows.IndexOf(row) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + $" příprava dávky  ({lRadek}/{_data.Rows.Count})");

                    // A live item whose eMustek entry still has ID_wObjedPol is logged and
                    // skipped. The continue still runs the finally block, so a pending batch is
                    // sent even when the last row is skipped.
                    if (!row.Field<Boolean>("Vymaz"))
                    {
                        if (row.Field<Int32?>("ID_ObjedPol").HasValue)
                        {
                            if (row.Field<Int32?>("ID_wObjedPol").HasValue)
                            {
                                App.Log.AddLog(_param.CaptionExp + $@"při exportu položky objednávky {row.Field<Int32?>("ID_ObjedPol")} nedošlo k potvrzení stažených změn.
                            Při následující synchronizaci budou změny potvrzeny.", true);
                                continue;
                            }
                        }
                    }
                    // Deletion entries carry only the ID and the _Vymaz flag. All other fields
                    // stay unset.
                    lData = new cObjedPol
                    {
                        ID_ObjedPol = row.Field<Int32>("ID_ObjedPol"),
                        _Vymaz = row.Field<Boolean>("Vymaz")
                    };

                    if (!lData._Vymaz)
                    {
                        lData._BinaryCheck = row.Field<Int32?>("BinCheck");
                        lData.CenaCelkem = row.Field<Decimal?>("CenaCelkem");
                        lData.CenaDPH = row.Field<Decimal?>("CenaDPH");
                        lData.CenaJedn = row.Field<Decimal?>("CenaJedn");
                        lData.CenaJednDPH = row.Field<Decimal?>("CenaJednDPH");
                        lData.CenaJednZaklad = row.Field<Decimal?>("CenaJednZaklad");
                        lData.CenaSazba = row.Field<Decimal?>("CenaSazba");
                        lData.CenaZaklad = row.Field<Decimal?>("CenaZaklad");
                        lData.AkceID = row.Field<Int32?>("ID_Akce");
                        lData.ID_ObjedHla = row.Field<Int32?>("ID_ObjedHla");
                        lData.ZboziID = row.Field<Int32?>("ID_Zbozi");
                        lData.ZboziSlevaID = row.Field<Int32?>("ID_ZboziSleva");
                        lData.Ks = row.Field<Decimal?>("Ks");
                        // Nazev is the goods name when ID_Zbozi is set and the item's own name
                        // otherwise, as chosen in the query.
                        lData.Nazev = row.Field<String>("Nazev")?.Trim();
                        lData.Sleva = row.Field<Decimal?>("Sleva");
                        lData.Typ = row.Field<Byte?>("Typ");
                        lData.ZvlastniRez = row.Field<Boolean?>("ZvlastniRez");
                    }
                    lDataList.Add(lData);
                }
                catch (Exception ex)
                {
                    // A failing row is logged and left out of the batch. The finally block below
                    // still checks whether to send.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + $" (2); ID: {row.Field<Int32>("ID_ObjedPol")}", true);
                }
                finally
                {
                    // Sends when the list reaches Davka or this is the last row. The Count check
                    // prevents an empty post when every row since the last flush was skipped or
                    // failed.
                    if (lDataList.Count > 0 && (lDataList.Count == _param.Davka || lRadek == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var client = new HttpClient())
                            {
                                var lStrCon = new StringContent(JsonConvert.SerializeObject(lDataList), Encoding.UTF8, "application/json");
                                lStrCon.Headers.Add("token", _eshop.API_token);
                                // The call blocks on Result. Only HTTP 200 counts as success, and
                                // any other status is logged with its reason phrase.
                                HttpResponseMessage response = client.PostAsync(_eshop.API_URL + "/synchronizace/objedpol", lStrCon).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    var result = JsonConvert.DeserializeObject<RenreNor.Data.Models.Synchronizace._soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(result);
                                }
                                else
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID + $") - status: {(Int32)response.StatusCode}, chyba (ObjedPol): " + response.ReasonPhrase, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The list is emptied whether the post succeeded or not, so the next
                            // batch starts fresh and a failed batch is not resent in this run.
                            lDataList.Clear();
                        }
                    }
                }
            }
        }
    }
}
