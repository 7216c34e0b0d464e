/*
 * Sends discount actions that differ from what the shop last received to the shop's
 * synchronization API in batches. The constructor sets the log caption, the checksum type and
 * column list, and builds a query that compares active actions with the eMustek records kept for
 * this type and shop. ExportOwn turns each row in _data into a cAkce and marks removed actions for
 * deletion. It posts the list as JSON when it reaches _param.Davka entries or the last row, and
 * hands the parsed reply to ExportResultProcess. ImportOwn does nothing.
 */
using RenreNor.Data.Models;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.Types;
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
    internal class csAkce : _RenrenorBase
    {
        public csAkce(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Slevové akce - export (eshop č. " + _eshop.ID.ToString() + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Akce;
            // The column set placed into BINARY_CHECKSUM comes from this list through
            // GetJoinString, together with the shop's SupportedBinCheckFields entry for this
            // checksum type.
            _param.BinCheckFields = "ID_Akce,Typ,Nazev_CZ,Nazev_DE,Nazev_EN,Nazev_SK,Platnost_OD,Platnost_DO," +
                "Aktivni,HodnotaTyp,Hodnota,Voucher,SlevPol_Sazba,PouzitiPocet,LimitObjed,ZboziTyp,KlientTyp,Oznaceni,VoucherTyp," +
                "Postovne_where,Postovne_whereText,CenaOD,CenaDO,KlientSkupiny,ID_Stitky,Komise,Platba_zdarma,Darek_ZboziID,PouzitiTyp";

            // The full outer join yields three kinds of rows: an action with no eMustek record
            // (never sent), an action whose checksum differs from the stored one (a missing stored
            // checksum counts as 0), and an eMustek record with no matching action, which gets
            // Vymaz = 1 and its ID from Doklad. Only actions with Aktivni = 1 and PouzitiTyp 2 or
            // 3 enter the join, so a sent action that is later deactivated comes back as a
            // deletion. Example: action 15 with checksum 123 against a stored 456 is returned with
            // Vymaz 0.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataAkce.ID_Akce, dataMustek.Doklad) AS ID_Akce, dataAkce.Typ, dataAkce.Nazev_CZ, dataAkce.Nazev_DE, dataAkce.Nazev_EN, dataAkce.Nazev_SK, dataAkce.Platnost_OD, dataAkce.Platnost_DO, dataAkce.Aktivni, 
                            dataAkce.HodnotaTyp, dataAkce.Hodnota, dataAkce.Voucher, dataAkce.SlevPol_Sazba, dataAkce.PouzitiPocet, dataAkce.LimitObjed, dataAkce.ZboziTyp, dataAkce.KlientTyp, 
                            dataAkce.PouzitiTyp, dataAkce.Oznaceni, dataAkce.VoucherTyp, dataAkce.Postovne_where, dataAkce.Postovne_whereText, dataAkce.Platba_zdarma, dataAkce.Darek_ZboziID,
                            CenaOD, CenaDO, KlientSkupiny, ID_Stitky, Komise, dataAkce.BinCheck, CAST(CASE WHEN dataAkce.ID_Akce IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM (SELECT ID_Akce, Typ, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Platnost_OD, Platnost_DO, Aktivni, HodnotaTyp, Hodnota, Voucher, SlevPol_Sazba, PouzitiPocet, LimitObjed, ZboziTyp, KlientTyp, 
                                    PouzitiTyp, Oznaceni, VoucherTyp, Postovne_where, Postovne_whereText, CenaOD, CenaDO, KlientSkupiny, ID_Stitky, Komise, Platba_zdarma, Darek_ZboziID,
                                    BINARY_CHECKSUM({0}) AS BinCheck
                                  FROM  dbo.Akce Where Aktivni = 1 and PouzitiTyp in (2,3)) AS dataAkce FULL OUTER JOIN
                                                     (SELECT        ID_eMustek, Doklad, BinCheck
                                                       FROM            dbo.eMustek
                                                       WHERE(Typ = {1}) and (ID_eParametry = {2})) AS dataMustek ON dataAkce.ID_Akce = dataMustek.Doklad
                        WHERE (dataAkce.ID_Akce IS NULL) OR
                              (dataMustek.ID_eMustek IS NULL) OR
                              (dataAkce.BinCheck <> ISNULL(dataMustek.BinCheck, 0))", _param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), (int)_param.BinCheckTyp, pEshop.ID);
        }

        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count), false);
            cAkce dataValue;
            List<cAkce> dataRows = new List<cAkce>();
            int countProcess = 0;

            foreach (DataRow drow in _data.Rows)
            {
                try
                {
                    // The 1-based position goes into a variable declared outside the loop so the
                    // finally block can compare it with the row count and detect the last row.
                    countProcess = _data.Rows.IndexOf(drow) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + countProcess.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    // Deletion rows carry only the ID and the Vymaz flag; every other field stays
                    // unset.
                    dataValue = new cAkce()
                    {
                        ID = drow.Field<int>("ID_Akce"),
                        _Vymaz = drow.Field<bool>("Vymaz"),
                    };
                    if (!dataValue._Vymaz)
                    {
                        dataValue._BinaryCheck = drow.Field<int?>("BinCheck");
                        dataValue.Aktivni = drow.Field<bool?>("Aktivni");
                        dataValue.Hodnota = drow.Field<decimal?>("Hodnota");
                        // A NULL in these byte-coded enum columns becomes the enum value 0 through
                        // GetValueOrDefault.
                        dataValue.HodnotaTyp = (eAkceSlevaType)drow.Field<byte?>("HodnotaTyp").GetValueOrDefault();
                        dataValue.KlientTyp = (eAkceKlientType)drow.Field<byte?>("KlientTyp").GetValueOrDefault();
                        dataValue.LimitObjed = drow.Field<decimal?>("LimitObjed");
                        dataValue.Nazev_CZ = drow.Field<string>("Nazev_CZ")?.Trim();
                        dataValue.Nazev_DE = drow.Field<string>("Nazev_DE")?.Trim();
                        dataValue.Nazev_EN = drow.Field<string>("Nazev_EN")?.Trim();
                        dataValue.Nazev_SK = drow.Field<string>("Nazev_SK")?.Trim();
                        dataValue.Oznaceni = drow.Field<string>("Oznaceni")?.Trim();
                        // DataRow column lookup by name falls back to a case-insensitive match, so
                        // "Platnost_do" reads the Platnost_DO column.
                        dataValue.Platnost_do = drow.Field<DateTime?>("Platnost_do");
                        dataValue.Platnost_od = drow.Field<DateTime?>("Platnost_od");
                        dataValue.Postovne_where = drow.Field<string>("Postovne_where")?.Trim();
                        dataValue.Postovne_whereText = drow.Field<string>("Postovne_whereText")?.Trim();
                        dataValue.PouzitiPocet = drow.Field<byte?>("PouzitiPocet");
                        dataValue.SlevPol_Sazba = drow.Field<decimal?>("SlevPol_Sazba");
                        // Typ and PouzitiTyp use .Value, so a NULL there throws; the catch then
                        // logs the row and it is left out of the batch.
                        dataValue.Typ = (eAkceType)drow.Field<byte?>("Typ").Value;
                        dataValue.Voucher = drow.Field<string>("Voucher")?.Trim();
                        dataValue.VoucherTyp = (eAkceVoucherType)drow.Field<byte?>("VoucherTyp").GetValueOrDefault();
                        dataValue.ZboziTyp = (eAkceZboziType)drow.Field<byte?>("ZboziTyp").GetValueOrDefault();
                        dataValue.CenaOD = drow.Field<decimal?>("CenaOD");
                        dataValue.CenaDO = drow.Field<decimal?>("CenaDO");
                        dataValue.KlientSkupiny = drow.Field<string>("KlientSkupiny")?.Trim();
                        dataValue.Komise = drow.Field<bool?>("Komise");
                        dataValue.StitkyID = drow.Field<int?>("ID_Stitky");
                        // A NULL Platba_zdarma is sent as false.
                        dataValue.Platba_zdarma = drow.Field<bool?>("Platba_zdarma").GetValueOrDefault();
                        dataValue.Darek_ZboziID = drow.Field<int?>("Darek_ZboziID");
                        dataValue.PouzitiTyp = (RenreNor.Data.Models.Types.eAkcePouzitiType)drow.Field<byte?>("PouzitiTyp").Value;
                    }

                    dataRows.Add(dataValue);
                }
                catch (Exception e)
                {
                    // Failures while building a row are logged with the marker "(2)" and the
                    // action ID, and the loop goes on with the next row.
                    App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (2); ID: " + drow.Field<int>("ID_Akce").ToString(), true);
                }
                finally
                {
                    // The finally block runs after every row, including ones that failed, so the
                    // batch is still flushed at the last row. Example: Davka 50 and 120 rows send
                    // 50, 50 and then 20.
                    if (dataRows.Count > 0 && (dataRows.Count == _param.Davka || countProcess == _data.Rows.Count))
                    {
                        //odeslání dat do eshopu
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");

                            using (HttpClient client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(dataRows), Encoding.UTF8, "application/json");
                                content.Headers.Add("token", _eshop.API_token);
                                // .Result blocks until the POST finishes, so batches go out one
                                // after another.
                                var result = client.PostAsync(_eshop.API_URL + "/synchronizace/akce", content).Result;

                                // Only a 200 reply is parsed and passed to ExportResultProcess;
                                // any other status is logged with its code and reason phrase.
                                if (result.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult tmpResult = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(tmpResult);
                                }
                                else
                                {
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (Akce): " + result.ReasonPhrase, true);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            App.Log.AddLog(_param.CaptionExp + e.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The batch is cleared whatever the outcome, so rows of a failed send
                            // are not retried in this run.
                            dataRows.Clear();
                        }
                    }
                }
            }
        }

        protected override void ImportOwn()
        {
        }
    }
}
