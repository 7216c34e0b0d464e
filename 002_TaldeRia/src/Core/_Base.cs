/*
 * Base for batch export and import jobs that share one SQL connection, App.AppConn. A subclass
 * fills _param (captions, export SQL, check type) in its own constructor, which runs after the
 * defaults set here. ExportData checks those settings, runs the SQL, loads the rows into _data and
 * hands them to ExportOwn. ImportData checks only the import caption and the connection, then
 * calls ImportOwn. Failures are written to App.Log, and callers never receive an exception.
 */
using TaldeRia.Models;
using System;
using System.Data;
using System.Data.SqlClient;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core
{
    internal abstract class _Base : IDisposable
    {
        /// <summary>
        /// Holds rows only while ExportOwn runs, because the table is disposed as soon as ExportOwn
        /// returns.
        /// </summary>
        protected DataTable _data;
        protected Eshop _eshop;
        protected EntitySet _param;

        #region Exporty a importy
        

        protected abstract void ExportOwn();
        protected virtual void ImportOwn() { }

        /// <summary>
        /// The empty strings and None act as "not configured" markers, so ExportData refuses to run
        /// until a subclass replaces them.
        /// </summary>
        public _Base(Eshop pEshop)
        {
            _eshop = pEshop;
            _param.CaptionExp = "";
            _param.CaptionImp = "";
            _param.SQLExp = "";
            _param.Davka = 500;  //standartní počet záznamů
            _param.BinCheckTyp = enBinCheckTyp.None;
            _param.BinCheckFields = "";
        }

        public void ExportData()
        {
            // Each check sets the flag instead of returning at once, so every missing setting gets
            // its own log line.
            bool Error = false;
            try
            {
                if (string.IsNullOrEmpty(_param.CaptionExp))
                {
                    Error = true;
                    // Fills in a fallback caption so this log line and the later ones still name
                    // the concrete class.
                    _param.CaptionExp = this.GetType().Name + ": ";
                    App.Log.AddLog(_param.CaptionExp + ": není vyplněna proměnná _Caption", true);
                }
                if (string.IsNullOrEmpty(_param.SQLExp))
                {
                    Error = true;
                    App.Log.AddLog(_param.CaptionExp + ": není vyplněna proměnná _SQL", true);
                }
                if (_param.BinCheckTyp == enBinCheckTyp.None)
                {
                    Error = true;
                    App.Log.AddLog(_param.CaptionExp + ": není vyplněna proměnná _binCheckTyp", true);
                }
                if (Error)
                    return;

                // The connection is never opened here, so a closed connection just logs a message
                // and skips the export.
                if (App.AppConn.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = App.AppConn.CreateCommand())
                    {
                        cmd.CommandText = _param.SQLExp;
                        cmd.CommandTimeout = 300;   //5 minut
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            using(_data = new DataTable())
                            {
                                _data.Load(rdr);
                                // An empty result never reaches ExportOwn.
                                if (_data.Rows.Count == 0)
                                    return;
                                ExportOwn();
                            }
                        }
                    }
                }
                else
                {
                    App.Log.AddLog(_param.CaptionExp + "connection není aktivní (1a)", true);
                }
            }
            catch (Exception ex)
            {
                // Each failure, including one inside ExportOwn, ends here, so a caller can learn
                // the outcome only from the log.
                App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (1)", true);
            }
        }

        public void ImportData()
        {
            bool Error = false;
            try
            {
                if (string.IsNullOrEmpty(_param.CaptionImp))
                {
                    Error = true;
                    _param.CaptionImp = this.GetType().Name + ": ";
                    App.Log.AddLog(_param.CaptionImp + ": není vyplněna proměnná _Caption", true);
                }
                if (Error)
                    return;

                if (App.AppConn.State == ConnectionState.Open)
                {
                    // The base ImportOwn does nothing, so a subclass that does not override it
                    // imports nothing.
                    ImportOwn();
                }
                else
                {
                    App.Log.AddLog(_param.CaptionImp + "connection není aktivní (1a)", true);
                }
            }
            catch (Exception ex)
            {
                App.Log.AddLog(_param.CaptionImp + ex.GetFullMessage() + " (1)", true);
            }
        }


        #endregion

        #region disposable
        // To detect redundant calls
        private bool disposedValue;
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            // This only sets a flag, because the base class owns nothing to release, and an
            // override can free its own resources when disposing is true.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }
        #endregion
    }
}
