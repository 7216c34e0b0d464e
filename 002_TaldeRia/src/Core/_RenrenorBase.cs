/*
 * Writes the result of a web-service export back into the eMustek mirror table, which keeps one
 * checksum per shop, record type and record ID for the last version the shop accepted. Subclasses
 * post batches, parse each response into a _soResult and pass it to ExportResultProcess, which
 * logs the outcome and calls SaveMustek for every record the service accepted.
 */
using RenreNor.Data.Models.Synchronizace;
using TaldeRia.Models;
using System;
using System.Data.SqlClient;
using System.Linq;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core
{
    namespace PelneNor.v1
    {
        internal abstract class _RenrenorBase : _Base
        {
            // u Renrenor WS se zatím nepředpokládá složitější resulty
            int _insertRec;
            /// <summary>
            /// _totalRec counts every returned record and _insertRec every record saved to eMustek;
            /// neither is reset in this class, so both keep growing across all batches of one
            /// instance, e.g. batches saving 3 and then 2 records log 3 and then 5.
            /// </summary>
            int _totalRec;

            public _RenrenorBase(Eshop pEshop) : base(pEshop)
            {
            }

            protected virtual void ExportResultProcess(_soResult res)
            {
                // A non-zero ResultCode fails the whole batch and only ResultMsg is logged; on
                // zero a non-empty ResultMsg is still logged with the error flag before the
                // records are handled.
                if (res.ResultCode == 0)
                {
                    if (res.ResultMsg.Trim().Length > 0)
                        App.Log.AddLog(_param.CaptionExp + res.ResultMsg + " (6)", true);

                    if (res.Records.Count() == 0) return;

                    foreach (var rec in res.Records)
                    {
                        // Each record has its own try, so a failing SaveMustek is logged with
                        // "(5)" and the remaining records are still processed.
                        try
                        {
                            _totalRec++;
                            App.Log.ShowInfo(_param.CaptionExp + " zpracování dávky  (" + _totalRec.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                            // A record with a non-zero ErrCode is not written to eMustek, so its
                            // row still differs from the mirror and the export query selects it
                            // again on the next run.
                            if (rec.ErrCode == 0)
                            {
                                if (SaveMustek(rec)) _insertRec++;
                            }
                            else
                            {
                                App.Log.AddLog(_param.CaptionExp + " chyba webservice, záznam ID(" + rec.ID.ToString() + ") - " + rec.ErrMsg, true);
                            }
                        }
                        catch (Exception ex) { App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (5)", true); }
                    }

                    App.Log.AddLog(_param.CaptionExp + " zpracováno " + _insertRec.ToString() + " záznamů", false);
                }
                else
                {
                    App.Log.AddLog(_param.CaptionExp + res.ResultMsg + " (4)", true);
                }
            }

            /// <summary>
            /// One T-SQL batch keyed by (Typ, Doklad, ID_eParametry): a set Vymaz removes the
            /// mirror row, otherwise the row is inserted when absent or its BinCheck updated, so
            /// this never creates a second row for a key. Returns true whenever ExecuteNonQuery
            /// returns; an exception goes to the caller's catch instead.
            /// </summary>
            protected virtual bool SaveMustek(_soResult.Zaznam item)
            {
                bool _res = false;

                using (var cmd = App.AppConn.CreateCommand())
                {
                    // ISNULL(@Vymaz,0) treats a null flag as not deleted.
                    cmd.CommandText = @"IF (ISNULL(@Vymaz,0) = 1) 
                                            DELETE FROM eMustek WHERE(Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)
                                          ELSE
                                            IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE(Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID))
                                                INSERT INTO eMustek(Typ, Doklad, BinCheck, ID_eParametry) VALUES(@Typ, @Doklad, @BinCheck, @EshopID)
                                            ELSE
                                                UPDATE eMustek set BinCheck = @BinCheck WHERE (Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)";

                    cmd.Parameters.AddWithValue("Typ", _param.BinCheckTyp);
                    cmd.Parameters.AddWithValue("EshopID", _eshop.ID);
                    cmd.Parameters.AddWithValue("Doklad", item.ID);
                    cmd.Parameters.AddWithValue("BinCheck", item.BinCheck);
                    cmd.Parameters.AddWithValue("Vymaz", item.Vymaz);
                    cmd.ExecuteNonQuery();

                    _res = true;
                }

                return _res;
            }



        }
    }  // namespace PelneNor.v1
}  // namespace  TaldeRia.Core
