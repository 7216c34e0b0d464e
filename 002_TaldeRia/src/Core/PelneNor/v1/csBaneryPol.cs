/*
 * Exports banner items (dbo.eBaneryPol) with their image files for one eshop and records what was
 * sent in dbo.eMustek. For each item, eMustek holds both a column checksum and an image checksum.
 * SQLExp returns the items of already exported banner headers plus all eMustek records of this
 * type, without filtering for changes. ExportOwn first decides per row whether it changed, by
 * summing file checksums of the four images and comparing the sum and BinCheck with the stored
 * values. It then maps the marked rows to cBaneryPol records with image bytes and posts them in
 * batches. The overridden SaveMustek stores the computed image checksum, so the next run can
 * compare against it.
 */
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.Types;
using TaldeRia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    //Tato třída se stará o export Banerů
    class csBaneryPol : _RenrenorBase
    {

        public csBaneryPol(Eshop pEshop) : base(pEshop)
        {
            //Nastavení parametrů exportu
            _param.CaptionExp = "Banery (položky) - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.BaneryPol;
            // The Text_ columns are cast to varchar(max) before they enter the checksum list.
            _param.BinCheckFields = "ID_eBaneryPol,ID_eBaneryHla,Nazev,Plat_od,Plat_do,Img_CZ,Img_DE,Img_EN,Img_SK,Poradi,Aktivni,CAST(Text_CZ as varchar(max)),\r\n                CAST(Text_DE as varchar(max)),CAST(Text_EN as varchar(max)),CAST(Text_SK as varchar(max)),RoutaID,RoutaTyp";
            // A batch holds at most five records, since each record can carry up to four image
            // files as bytes.
            _param.Davka = 5;
            // Items are limited to those whose header has an eMustek record of type BaneryHla for
            // this eshop. Items of a header that was never exported are left out, and items of a
            // header whose record is gone come back only from the eMustek side with Vymaz = 1.
            // Zmena and CRCAll are constant-0 columns for ExportOwn to fill. CRC and
            // BinCheckMustek are the stored values it compares against.
            _param.SQLExp = String.Format(@"SELECT ISNULL(dataBanery.ID_eBaneryPol, dataMustek.Doklad) AS ID_eBaneryPol, dataBanery.BinCheck, dataBanery.ID_eBaneryHla, dataBanery.Img_CZ, dataBanery.Img_DE, dataBanery.Img_EN, 
	                               dataBanery.Img_SK, dataBanery.Nazev, dataBanery.Aktivni, dataBanery.Poradi, dataBanery.Plat_Od, dataBanery.Plat_Do, dataMustek.ID_eMustek, dataMustek.CRC, 
	                               dataMustek.BinCheck AS BinCheckMustek, dataBanery.Text_CZ, dataBanery.Text_DE, dataBanery.Text_EN, dataBanery.Text_SK, dataBanery.RoutaTyp, dataBanery.RoutaID,
                                   CAST(CASE WHEN dataBanery.ID_eBaneryPol IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz, CAST(0 AS bit) AS Zmena, CAST(0 AS bigint) AS CRCAll
                            FROM (SELECT ID_eBaneryPol, ID_eBaneryHla, Nazev, Plat_Od, Plat_Do, Img_CZ, Img_SK, Img_DE, Img_EN, Aktivni, Poradi, Text_CZ, Text_DE, Text_EN, Text_SK, RoutaTyp, RoutaID, 
		                            BINARY_CHECKSUM({0}) AS BinCheck
                                  FROM dbo.eBaneryPol 
                                            Where ID_eBaneryHla in (Select Doklad as ID_eBaneryHla From eMustek Where Typ = {1} and ID_eParametry = {2})) AS dataBanery FULL OUTER JOIN
                                       (SELECT ID_eMustek, Doklad, BinCheck, CRC
			                            FROM   dbo.eMustek
                                        WHERE  (Typ = {3}) AND (ID_eParametry = {4})) AS dataMustek ON dataBanery.ID_eBaneryPol = dataMustek.Doklad", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), (int)enBinCheckTyp.BaneryHla, pEshop.ID, (int)_param.BinCheckTyp, pEshop.ID);
        }

        protected override void ExportOwn()
        {
            string Soubor = "";
            long CRC = 0;
            // Zmena and CrcAll are written per row in the loop below, so their columns are made
            // writable first.
            _data.Columns["zmena"].ReadOnly = false;
            _data.Columns["CrcAll"].ReadOnly = false;
            // Načtení obrázků a kontrola, zda došlo ke změně --> logika pro export menšího množství dat, než je celkový stav
            foreach (DataRow dr in _data.Rows)
            {
                // CRC is reset for each row and becomes the sum of the App.GetFileChecksum values
                // for every image path that is non-empty and exists. Missing files add nothing.
                // Example: if only Img_CZ and Img_SK exist, CRC = checksum(CZ) + checksum(SK).
                CRC = 0;
                try
                {
                    Soubor = (dr.Field<string>("Img_CZ") ?? "").Trim();
                    if ((Soubor.Length > 0) && File.Exists(Soubor)) CRC += App.GetFileChecksum(Soubor, SHA256.Create());
                    Soubor = (dr.Field<string>("Img_DE") ?? "").Trim();
                    if ((Soubor.Length > 0) && File.Exists(Soubor)) CRC += App.GetFileChecksum(Soubor, SHA256.Create());
                    Soubor = (dr.Field<string>("Img_EN") ?? "").Trim();
                    if ((Soubor.Length > 0) && File.Exists(Soubor)) CRC += App.GetFileChecksum(Soubor, SHA256.Create());
                    Soubor = (dr.Field<string>("Img_SK") ?? "").Trim();
                    if ((Soubor.Length > 0) && File.Exists(Soubor)) CRC += App.GetFileChecksum(Soubor, SHA256.Create());
                    // Export bude proveden i pokud je smazána položka.
                    if (dr.Field<int?>("ID_eBaneryPol") != null && dr.Field<int?>("ID_eMustek") != null
                        && dr.Field<int?>("BinCheck") == dr.Field<int?>("BinCheckMustek") && dr.Field<long?>("CRC") == CRC)
                    {
                        //Tyto není potřeba exportovat:
                    }
                    else
                    {
                        // Data se musí exportovat:
                        dr["Zmena"] = true;
                        // A row is left unmarked only when it has an eMustek record and both the
                        // stored BinCheck and the stored CRC equal the current values. New rows
                        // (no ID_eMustek), deleted rows (NULL BinCheck) and rows whose images
                        // changed are marked. CrcAll keeps the sum for SaveMustek. Example: stored
                        // CRC 10 and images now summing to 12 give Zmena true and CrcAll 12.
                        dr["CrcAll"] = CRC;
                    }
                }
                catch (Exception ex)
                {
                    // A checksum failure is logged with the path last held in Soubor, and the row
                    // stays unmarked, so it is not exported in this run.
                    App.Log.AddLog(_param.CaptionExp + ex.Message + " (ID baneru: " + dr.Field<int>("ID_eBaneryPol") + ") - " + Soubor, true);
                }
            }
            // Only marked rows continue; when there are none, the method returns before logging a
            // count or contacting the eshop.
            DataRow[] zmeneneRadky = _data.Select("Zmena = true");
            if (zmeneneRadky.Count() == 0) return;
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", zmeneneRadky.Count()), false);
            cBaneryPol Zazn;
            List<cBaneryPol> Data = new List<cBaneryPol>();
            int i = 0;
            // Promítnutí dat do struktury specifické pro export
            foreach (DataRow dr in zmeneneRadky)
            {
                try
                {
                    // i counts marked rows from 1, and the flush test compares it with the number
                    // of marked rows, not with all of _data.
                    i++;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + i + "/" + _data.Rows.Count + ")");
                    Zazn = new cBaneryPol
                    {
                        ID = dr.Field<int>("ID_eBaneryPol"),
                        _Vymaz = dr.Field<bool>("Vymaz")
                    };
                    // Deleted records carry only ID and _Vymaz; their item columns are NULL after
                    // the outer join.
                    if (!Zazn._Vymaz)
                    {
                        Zazn._BinaryCheck = dr.Field<int?>("BinCheck");
                        Zazn.BaneryHlaID = dr.Field<int?>("ID_eBaneryHla");
                        Zazn.Aktivni = dr.Field<bool?>("Aktivni");
                        Zazn.Nazev = dr.Field<string>("Nazev")?.Trim();
                        Zazn.Poradi = dr.Field<short?>("Poradi");
                        Zazn.Plat_od = dr.Field<DateTime?>("Plat_Od");
                        Zazn.Plat_do = dr.Field<DateTime?>("Plat_Do");
                        Zazn.Img_CZ = dr.Field<string>("Img_CZ")?.Trim();
                        Zazn.Img_DE = dr.Field<string>("Img_DE")?.Trim();
                        Zazn.Img_EN = dr.Field<string>("Img_EN")?.Trim();
                        Zazn.Img_SK = dr.Field<string>("Img_SK")?.Trim();
                        // Text_ values are sent untrimmed, unlike Nazev and the image paths.
                        Zazn.Text_CZ = dr.Field<string>("Text_CZ");
                        Zazn.Text_DE = dr.Field<string>("Text_DE");
                        Zazn.Text_EN = dr.Field<string>("Text_EN");
                        Zazn.Text_SK = dr.Field<string>("Text_SK");
                        // A NULL RoutaTyp is sent as eRoutaType.Bez.
                        Zazn.RoutaTyp = (eRoutaType)(dr.Field<byte?>("RoutaTyp") ?? (byte)eRoutaType.Bez);
                        Zazn.RoutaID = dr.Field<int?>("RoutaID");
                        // Each image's bytes are attached only when App.LoadFile returns true.
                        // Otherwise that Image_ property is not assigned here, while the Img_ path
                        // is still sent. The same ImgByte variable is reused for all four
                        // languages.
                        if (App.LoadFile(out var ImgByte, (dr.Field<string>("Img_CZ") ?? "").Trim(), _param.CaptionExp + " nepodařilo se načíst soubor (ID: " + Zazn.ID.ToString() + ")"))
                            Zazn.Image_CZ = ImgByte;
                        if (App.LoadFile(out ImgByte, (dr.Field<string>("Img_DE") ?? "").Trim(), _param.CaptionExp + " nepodařilo se načíst soubor (ID: " + Zazn.ID.ToString() + ")"))
                            Zazn.Image_DE = ImgByte;
                        if (App.LoadFile(out ImgByte, (dr.Field<string>("Img_EN") ?? "").Trim(), _param.CaptionExp + " nepodařilo se načíst soubor (ID: " + Zazn.ID.ToString() + ")"))
                            Zazn.Image_EN = ImgByte;
                        if (App.LoadFile(out ImgByte, (dr.Field<string>("Img_SK") ?? "").Trim(), _param.CaptionExp + " nepodařilo se načíst soubor (ID: " + Zazn.ID.ToString() + ")"))
                            Zazn.Image_SK = ImgByte;
                    }

                    Data.Add(Zazn);
                }
                catch (Exception ex2)
                {
                    App.Log.AddLog(_param.CaptionExp + ex2.GetFullMessage() + " (2); ID: " + dr.Field<int>("ID_eBaneryPol"), true);
                }
                finally
                {
                    //Pokud je v dávce dostatek dat, provede se export do eshopu
                    if (Data.Count > 0 && (Data.Count == _param.Davka || i == zmeneneRadky.Count()))
                    {
                        // A post goes out when the batch reaches _param.Davka (5) records or when
                        // the last marked row has been handled. Example: 12 marked rows give posts
                        // of 5, 5 and 2 records.
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (HttpClient httpClient = new HttpClient())
                            {
                                //sends the request to the api
                                var httpContent = new StringContent(JsonConvert.SerializeObject(Data), Encoding.UTF8, "application/json");
                                httpContent.Headers.Add("token", _eshop.API_token);
                                // The POST blocks on .Result; the batch is serialized as one JSON
                                // array with the token header, and only HTTP 200 leads to
                                // ExportResultProcess.
                                var httpResponse = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/banerypol", httpContent).Result;
                                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult soRes = JsonConvert.DeserializeObject<_soResult>(httpResponse.Content.ReadAsStringAsync().Result);
                                    // Opracování výsledků exportu:
                                    ExportResultProcess(soRes);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID + ") - status: " + (int)httpResponse.StatusCode + ", chyba (BaneryPol): " + httpResponse.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The batch is cleared after every attempt, so records from a failed
                            // post are not resent in this run.
                            Data.Clear();
                        }
                    }
                }
            }
        }

        protected override bool SaveMustek(_soResult.Zaznam item)
        {
            bool Vysledek = false;
            using (SqlCommand cmd = App.AppConn.CreateCommand())
            {
                //V Select do proměnné CRC větší balast, ovšem jen pro jistotu
                cmd.CommandText = @"IF (ISNULL(@Vymaz,0) = 1) 
                                        DELETE FROM eMustek WHERE(Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)
                                      ELSE
                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE(Typ = @Typ) and (ID_eParametry = @EshopID) and (Doklad = @Doklad))
                                            INSERT INTO eMustek(Typ, Doklad, BinCheck, CRC, ID_eParametry) VALUES(@Typ, @Doklad, @BinCheck, @CRC, @EshopID)
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck, CRC = @CRC WHERE (Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)";
                // Typ, EshopID and Doklad together identify the eMustek record, matching the keys
                // used by the join in SQLExp.
                cmd.Parameters.AddWithValue("Typ", _param.BinCheckTyp);
                cmd.Parameters.AddWithValue("EshopID", _eshop.ID);
                cmd.Parameters.AddWithValue("Doklad", item.ID);
                cmd.Parameters.AddWithValue("BinCheck", item.BinCheck);
                cmd.Parameters.AddWithValue("Vymaz", item.Vymaz);
                // The CRC comes from the CrcAll computed in ExportOwn for the matching DataTable
                // row; when no row matches, 0 is stored. Example: item 42 whose images summed to
                // 12 stores 12, so the next run leaves it unmarked unless the files or columns
                // change.
                DataRow[] radky = _data.Select("ID_eBaneryPol = " + item.ID);
                if (radky.Count() == 0)
                    cmd.Parameters.AddWithValue("CRC", 0);
                else
                    cmd.Parameters.AddWithValue("CRC", radky[0].Field<long>("CrcAll"));
                cmd.ExecuteNonQuery();
                // Vysledek becomes true only after ExecuteNonQuery returns; an exception from the
                // command is not caught here and reaches the caller.
                Vysledek = true;
            }
            return Vysledek;
        }

        protected override void ImportOwn()
        {
            //Import se nepoužívá
        }

    }
}
