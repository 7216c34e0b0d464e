/*
 * Exports product image records to the e-shop API in batches and keeps the eMustek sync table in
 * step with what was sent. The constructor builds a query that compares a BINARY_CHECKSUM of each
 * exportable image row with the checksum stored in eMustek for this shop, and returns new, changed
 * and removed rows. ExportOwn walks that result in _data, hashes each image file, decides per row
 * what to send, and posts batches as JSON. SaveMustek takes one result item and writes or deletes
 * its eMustek entry. It reads the file hash from the CRCPom column that ExportOwn filled in the
 * same _data table, so it relies on ExportOwn having processed that table first.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csZboziObr : _RenrenorBase
    {
        public csZboziObr(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Zboží obrázky - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.ZboziObr;
            _param.BinCheckFields = "ID_ZboziObr, ID_Zbozi, Popis, Soubor, Vychozi, Druhy, Storno, Poradi";
            // Davka is the batch size used by the flush test in ExportOwn; with 50, for example,
            // 120 rows to send go out as posts of 50, 50 and 20.
            _param.Davka = 50;
            // The filter keeps three kinds of rows: image rows with no eMustek entry (new),
            // eMustek entries whose image no longer meets the export conditions (to delete), and
            // rows whose checksum differs from the stored one.
            String ChangeDataFilter = " WHERE (dataZboziObr.ID_ZboziObr IS NULL) OR (dataMustek.ID_eMustek IS NULL) OR (dataZboziObr.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
            // With CheckCRC the filter is dropped, so every exported image and every eMustek entry
            // comes back; ExportOwn can then catch files whose content changed while the database
            // row did not, because the checksum covers the file name but not the file.
            if (pEshop.CheckCRC == true) ChangeDataFilter = "";
            // ZboziObr is joined twice: ZboziObr_1 supplies the live row, and ZboziObr_2 looks up
            // ID_Zbozi and Soubor through the eMustek Doklad, so removal rows still carry them
            // while the image row exists. Vymaz is 1 when there is no live match, and CRCpom
            // starts at 0. Only images of products that have their own Zbozi-type eMustek entry
            // for this shop are selected.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataZboziObrZmeny.ID_ZboziObr, dataZboziObrZmeny.ID_ZboziObrDel) AS ID_ZboziObr, ISNULL(ZboziObr_1.ID_Zbozi, ZboziObr_2.ID_Zbozi) as ID_Zbozi, 
                            ISNULL(ZboziObr_1.Soubor, ZboziObr_2.Soubor) as Soubor, ZboziObr_1.Popis, ZboziObr_1.Vychozi, ZboziObr_1.Druhy, ZboziObr_1.Storno, dataZboziObrZmeny.ID_eMustek, 
		                    dataZboziObrZmeny.CRC, dataZboziObrZmeny.BinCheck, dataZboziObrZmeny.BinCheckMustek, CAST(0 as bigint) as CRCpom,
                            CAST(CASE WHEN dataZboziObrZmeny.ID_ZboziObr IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, ZboziObr_1.Poradi
                    FROM (SELECT dataZboziObr.ID_ZboziObr, dataMustek.ID_eMustek, dataMustek.CRC, dataZboziObr.BinCheck, dataMustek.Doklad AS ID_ZboziObrDel, dataMustek.BinCheck as BinCheckMustek
                                              FROM (SELECT ID_ZboziObr, BINARY_CHECKSUM({0}) as BinCheck
                                                    FROM dbo.ZboziObr WHERE (Export_web = 1) AND (ISNULL(Storno, 0) = 0) 
                                                         AND (ID_Zbozi IN (SELECT Doklad as ID_Zbozi FROM eMustek Where Typ = {1} and (ID_eParametry = {2})))) AS dataZboziObr FULL OUTER JOIN
                                                                            (SELECT  ID_eMustek, Doklad, CRC, BinCheck FROM dbo.eMustek
                                                                              WHERE(Typ = {3}) and (ID_eParametry = {4})) AS dataMustek ON
                                            dataZboziObr.ID_ZboziObr = dataMustek.Doklad {5}) AS dataZboziObrZmeny LEFT OUTER JOIN
                                            dbo.ZboziObr AS ZboziObr_1 ON dataZboziObrZmeny.ID_ZboziObr = ZboziObr_1.ID_ZboziObr LEFT OUTER JOIN
                                            dbo.ZboziObr AS ZboziObr_2 ON dataZboziObrZmeny.ID_ZboziObrDel = ZboziObr_2.ID_ZboziObr", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), (int)enBinCheckTyp.Zbozi, pEshop.ID, (int)_param.BinCheckTyp, pEshop.ID, ChangeDataFilter);
        }

        /// <summary>
        /// Walks every row of _data in order and builds cZboziObr objects for the rows that need
        /// sending. The batch is flushed from the finally block, so a failing row still lets a full
        /// or final batch go out.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count));
            cZboziObr lZboziObr;
            List<cZboziObr> lData = new List<cZboziObr>();

            int lCntData = 0;
            bool lFileIsNeed = false;
            // CRCPom is written per row below and read back by SaveMustek, so the column is made
            // writable before the loop.
            _data.Columns["CRCPom"].ReadOnly = false;
            // Any row to process sets the shared App.generujKatalog flag; an empty result leaves
            // the flag as it was.
            if (_data.Rows.Count > 0) App.generujKatalog = true;
            foreach (DataRow lRow in _data.Rows)
            {
                try
                {
                    // lCntData is the 1-based position of the row, which the finally block
                    // compares with the row count to detect the last row.
                    lCntData = _data.Rows.IndexOf(lRow) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + lCntData.ToString() + "/" + _data.Rows.Count.ToString() + ")");
                    lFileIsNeed = false;
                    bool lSouborChybi = false;
                    // A null or blank Soubor becomes an empty name, which skips both the file
                    // check and the hashing.
                    string lFileName = lRow.Field<string>("Soubor")?.Trim() ?? "";
                    // A file is checked only for live, non-deleted rows. A relative name is
                    // resolved against ObrazkyCesta. A missing file keeps the row from being sent, so
                    // no sync state is written and the row is retried on the next run.
                    if (lFileName.Length > 0 && lRow.Field<bool?>("Storno") != true && lRow.Field<bool?>("Vymaz") != true)
                    {
                        if (!Path.IsPathRooted(lFileName)) lFileName = Path.Combine(App.Renrenor.ObrazkyCesta, lFileName);
                        if (!File.Exists(lFileName))
                        {
                            App.Log.AddLog(_param.CaptionExp + " nenalezen soubor " + lFileName + ", zboží (ID: " + lRow.Field<int>("ID_Zbozi") + ")", true);
                            lSouborChybi = true;
                        }
                        lFileIsNeed = !lSouborChybi;
                    }
                    // lCRCcur stays 0 when no file is hashed. That matches the CRC of 0 that
                    // SaveMustek stores for such rows, so on the next run they do not look changed
                    // because of the file.
                    long lCRCcur = 0;
                    if (lFileIsNeed)
                    {
                        // GetFileChecksum turns the file's SHA-256 hash into a long, which is
                        // stored in CRCPom for SaveMustek to record.
                        lCRCcur = App.GetFileChecksum(lFileName, SHA256.Create());
                        lRow["CRCPom"] = lCRCcur;
                    }
                    bool lUdajeJsouKOdeslani = false;
                    // A row is skipped only when it has an eMustek entry, its BinCheck equals the
                    // stored one, its file hash equals the stored CRC and it is not a deletion.
                    // For example, with the same BinCheck, a stored CRC of 123 and a new hash of
                    // 456, the row is sent.
                    if (!lSouborChybi && !(lRow.Field<int?>("ID_eMustek") != null && lRow.Field<int?>("BinCheck") == lRow.Field<int?>("BinCheckMustek") && lRow.Field<long?>("CRC") == lCRCcur && !lRow.Field<bool>("Vymaz")))
                        lUdajeJsouKOdeslani = true;
                    if (lUdajeJsouKOdeslani)
                    {
                        // A deletion row carries only its identifiers, the file name and the
                        // _Vymaz flag; the metadata below is filled only for live rows.
                        lZboziObr = new cZboziObr
                        {
                            ID = lRow.Field<int>("ID_ZboziObr"),
                            ZboziID = lRow.Field<int?>("ID_Zbozi"),
                            _Vymaz = lRow.Field<bool>("Vymaz"),
                            Soubor = lRow.Field<string>("Soubor"),
                        };
                        if (!lZboziObr._Vymaz)
                        {
                            lZboziObr._BinaryCheck = lRow.Field<int?>("BinCheck");
                            lZboziObr.Popis = lRow.Field<string>("Popis")?.Trim();
                            lZboziObr.Poradi = lRow.Field<short?>("Poradi");
                            lZboziObr.Storno = lRow.Field<bool?>("Storno");
                            lZboziObr.Zmena = true;

                            if (lFileIsNeed)
                            {
                                // Image bytes are sent only when the file hash differs from the
                                // recorded CRC or no sync-state entry exists; otherwise the shop
                                // gets the metadata without Img. If LoadFile fails, Img stays
                                // unset and the row is still sent, but it keeps the recorded CRC,
                                // so the image is sent again on the next run.
                                if (!(lRow.Field<int?>("ID_eMustek") != null && lRow.Field<long?>("CRC") == lCRCcur))
                                {
                                    if (App.LoadFile(out byte[] ImageData, lFileName, _param.CaptionExp + string.Format(" nepodařilo se načíst soubor (ID: {0})", lZboziObr.ID)))
                                        lZboziObr.Img = ImageData;
                                    else
                                        lRow["CRCPom"] = lRow.Field<long?>("CRC") ?? 0;
                                }
                            }
                        }

                        // Only rows chosen for sending join the batch; skipped rows never reach
                        // the shop in this pass.
                        lData.Add(lZboziObr);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per row, so one bad row does not stop the loop. The batch
                    // it would have joined is still flushed in finally.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + lRow.Field<int>("ID_ZboziObr"), true);
                }
                finally
                {
                    // The batch is flushed when it reaches Davka (50) or on the last row.
                    if (lData.Count == _param.Davka || lCntData == _data.Rows.Count)
                    {
                        // The batch can be empty at the last row when that row was skipped or
                        // failed and nothing was pending, so no empty post is made.
                        if (lData.Count > 0)
                        {

                            try
                            {
                                App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                                // Each batch creates its own HttpClient and waits synchronously
                                // for the post and for reading the response body.
                                using (var client = new HttpClient())
                                {
                                    StringContent content = new StringContent(JsonConvert.SerializeObject(lData), Encoding.UTF8, "application/json");

                                    // The shop's API token is sent in a custom "token" header on
                                    // the request content.
                                    content.Headers.Add("token", _eshop.API_token);
                                    var result = client.PostAsync(_eshop.API_URL + "/synchronizace/zboziobr", content).Result;
                                    // Only status 200 leads to result processing. Any other
                                    // status, including other 2xx codes, is just logged, and
                                    // nothing from the batch is passed to ExportResultProcess.
                                    if (result.StatusCode == HttpStatusCode.OK)
                                    {
                                        var rslt = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                        ExportResultProcess(rslt);
                                    }
                                    else
                                    {
                                        App.Log.AddLog("Eshop (č. " + _eshop.ID + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (ZboziObr): " + result.ReasonPhrase, true);
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                            }
                            finally
                            {
                                // The list is cleared in finally, even after a failed post, so the
                                // next batch starts empty and failed items are not resent in this
                                // run.
                                lData.Clear();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the sync state for one result item: a deletion removes the eMustek entry, and
        /// otherwise the entry is inserted or updated with the reported BinCheck and the CRC taken
        /// from _data. Returns true once the command has run; a SQL error propagates to the caller
        /// instead of producing false.
        /// </summary>
        protected override bool SaveMustek(_soResult.Zaznam item)
        {
            bool lResult = false;
            using (SqlCommand lComm = App.AppConn.CreateCommand())
            {
                // Entries are keyed by Typ, Doklad and shop ID. The existence check chooses
                // between INSERT and UPDATE, so this command adds a second entry for a key only if
                // none existed. A null Vymaz counts as 0.
                lComm.CommandText = @"IF (ISNULL(@Vymaz,0) = 1) 
                                        DELETE FROM eMustek WHERE(Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)
                                      ELSE
                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE(Typ = @Typ) and (ID_eParametry = @EshopID) and (Doklad = @Doklad))
                                            INSERT INTO eMustek(Typ, Doklad, BinCheck, CRC, ID_eParametry) VALUES(@Typ, @Doklad, @BinCheck, @CRC, @EshopID)
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck, CRC = @CRC WHERE (Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)";


                lComm.Parameters.AddWithValue("Typ", _param.BinCheckTyp);
                lComm.Parameters.AddWithValue("EshopID", _eshop.ID);
                lComm.Parameters.AddWithValue("Doklad", item.ID);
                lComm.Parameters.AddWithValue("BinCheck", item.BinCheck);
                lComm.Parameters.AddWithValue("Vymaz", item.Vymaz);
                // The CRC comes from the matching _data row, or 0 if the ID is not found. For
                // example, a row hashed to 456 stores 456, while a row whose image failed to load
                // stores the earlier CRC that ExportOwn put back.
                DataRow[] lDataRow = _data.Select("ID_ZboziObr = " + item.ID);
                if (lDataRow.Count() == 0)
                    lComm.Parameters.AddWithValue("CRC", 0);
                else
                    lComm.Parameters.AddWithValue("CRC", lDataRow[0].Field<long>("CRCPom"));

                lComm.ExecuteNonQuery();
                lResult = true;
            }

            return lResult;


        }
    }


}
