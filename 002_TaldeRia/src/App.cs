using TaldeRia.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using ElreTec.Core.Extensions;

namespace TaldeRia
{
    /// <summary>
    /// The run's log: every line goes to the console at once and is kept until SaveLog appends
    /// it to _SynchroLog/synchro-yyyyMMdd.log. bLastRec marks a result line (an error or the
    /// outcome of a step) with "*".
    /// </summary>
    internal class AppLog
    {
        readonly List<string> _lines = new List<string>();

        public void AddLog(string msg, bool bLastRec = false)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (bLastRec ? " * " : "   ") + msg;
            _lines.Add(line);
            App.ClearCurrentConsoleLine();
            Console.WriteLine(line);
        }

        /// <summary>
        /// A progress line that the next console line overwrites; not kept in the log and not
        /// shown when the output is redirected.
        /// </summary>
        public void ShowInfo(string msg)
        {
            if (Console.IsOutputRedirected) return;
            App.ClearCurrentConsoleLine();
            int width = ConsoleWidth();
            Console.Write(msg.Length > width ? msg.Substring(0, width) : msg);
        }

        public void SaveLog()
        {
            Directory.CreateDirectory("_SynchroLog");
            File.AppendAllLines(Path.Combine("_SynchroLog", "synchro-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), _lines);
            _lines.Clear();
        }

        internal static int ConsoleWidth()
        {
            try { return Math.Max(1, Console.WindowWidth - 1); } catch { return 79; }
        }
    }

    /// <summary>
    /// Settings, database connection and shop list of one run, filled by SetApp.
    /// </summary>
    internal static class App
    {
        const string SettingsFile = "TaldeRia.xml";

        public static AppLog Log = new AppLog();
        public static SqlConnection AppConn;
        public static List<Eshop> Eshopy = new List<Eshop>();
        public static SQLPar DB = new SQLPar();
        public static RenrenorPar Renrenor = new RenrenorPar();
        public static bool generujKatalog;
        public static bool argRestart, argOffline, argOnline, argCreateCertificate, argUploadTheme, argImportData, argBaseData;
        public static string argThemeFile;

        /// <summary>
        /// Reads the switches and TaldeRia.xml from the working directory, opens AppConn and loads
        /// the shops (eParametry) and the application parameters (ParAplikace). False, with the
        /// reason logged, ends the run.
        /// </summary>
        public static bool SetApp(string[] args)
        {
            AppConn?.Dispose();
            AppConn = null;
            Eshopy = new List<Eshop>();
            DB = new SQLPar();
            Renrenor = new RenrenorPar();
            generujKatalog = argRestart = argOffline = argOnline = argCreateCertificate = argUploadTheme = argImportData = argBaseData = false;
            argThemeFile = null;

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-q": break;
                    case "-restart": argRestart = true; break;
                    case "-offline": argOffline = true; break;
                    case "-online": argOnline = true; break;
                    case "-cert": argCreateCertificate = true; break;
                    case "-import": argImportData = true; break;
                    case "-base": argBaseData = true; break;
                    case "-theme":
                        argUploadTheme = true;
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) argThemeFile = args[++i];
                        if (string.IsNullOrEmpty(argThemeFile) || !File.Exists(argThemeFile))
                        {
                            Log.AddLog("Parametr -theme: " + (string.IsNullOrEmpty(argThemeFile) ? "chybí soubor barevného schéma." : "soubor " + argThemeFile + " neexistuje."), true);
                            return false;
                        }
                        break;
                    default: Log.AddLog("Neznámý parametr " + args[i] + " je ignorován."); break;
                }
            }

            if (!File.Exists(SettingsFile))
            {
                Log.AddLog("Nenalezen soubor nastavení " + Path.GetFullPath(SettingsFile) + ".", true);
                return false;
            }
            try
            {
                using (var reader = File.OpenRead(SettingsFile))
                    DB = (SQLPar)new XmlSerializer(typeof(SQLPar)).Deserialize(reader);
            }
            catch (Exception ex)
            {
                Log.AddLog("Nepodařilo se načíst soubor nastavení " + Path.GetFullPath(SettingsFile) + ": " + ex.GetFullMessage(), true);
                return false;
            }

            var csb = new SqlConnectionStringBuilder
            {
                DataSource = DB.DB.Server ?? "",
                InitialCatalog = DB.DB.Database ?? "",
                UserID = DB.DB.User ?? "",
                Password = DB.DB.Password ?? "",
                Encrypt = false
            };
            try
            {
                AppConn = new SqlConnection(csb.ConnectionString);
                AppConn.Open();
            }
            catch (Exception ex)
            {
                Log.AddLog("Nepodařilo se připojit k databázi " + csb.InitialCatalog + " na serveru " + csb.DataSource + ": " + ex.GetFullMessage(), true);
                return false;
            }

            using (SqlCommand cmd = AppConn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM eParametry ORDER BY ID_eParametry";
                using (SqlDataReader rdr = cmd.ExecuteReader())
                using (DataTable data = new DataTable())
                {
                    data.Load(rdr);
                    foreach (DataRow r in data.Rows)
                    {
                        Eshopy.Add(new Eshop
                        {
                            ID = r.Field<int>("ID_eParametry"),
                            Typ = (TypEshop)(r.Field<byte?>("Typ") ?? 0),
                            Nazev = r.Field<string>("Nazev"),
                            API_URL = r.Field<string>("api_url"),
                            API_kod = r.Field<string>("API_kod"),
                            API_token = r.Field<string>("API_token"),
                            API_verze = r.Field<string>("API_verze"),
                            API_name = r.Field<string>("EshopAppName"),
                            pRadaObjed = r.Field<string>("pRadaObjed"),
                            RadaObjed = r.Field<long?>("RadaObjed"),
                            CheckCRC = r.Field<bool?>("CheckCRC"),
                            KategMenuStartID = r.Field<int?>("KategMenuStartID"),
                            CreatePayment = r.Field<bool?>("CreatePayment") ?? false,
                            ID_BankaUcty = r.Field<int?>("ID_BankaUcty"),
                            SupportedMethod = (r.Field<string>("SupportedMethod") ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
                            PrivateKeyFile = r.Field<string>("PrivateKeyFile"),
                            PrivateKeyPsw = r.Field<string>("PrivateKeyPsw"),
                            PlatebniBranaType = (RenreNor.Data.Models.Types.ePlatebniBranaType)(r.Field<byte?>("PlatebniBranaType") ?? 0),
                            KontoSynchro = r.Field<bool?>("KontoSynchro") ?? false,
                            KontoKlientSkupID = r.Field<int?>("KontoKlientSkupID"),
                            KontoSmlouvyOD = r.Field<DateTime?>("KontoSmlouvyOD"),
                            ID_CisRadyObjed = r.Field<int?>("ID_CisRadyObjed"),
                            ID_CisRadyKlient = r.Field<int?>("ID_CisRadyKlient"),
                            ID_StavObjedNew = r.Field<int?>("ID_StavObjedNew"),
                            ID_StavObjedPaid = r.Field<int?>("ID_StavObjedPaid"),
                            ID_StavObjedReceived = r.Field<int?>("ID_StavObjedReceived"),
                            ArchivLastMonth = r.Field<byte?>("ArchivLastMonth") ?? 0
                        });
                    }
                }
            }
            foreach (Eshop e in Eshopy)
            {
                foreach (var bc in AppConn.Query("SELECT Typ, BinCheckFields FROM eParametryBinCheck WHERE ID_eParametry = @ID", new { e.ID }))
                    e.SupportedBinCheckFields[(int)bc.Typ] = (string)bc.BinCheckFields;
                e.ZpDorucSelectedID = AppConn.Query<int>("SELECT ID_ZpDoruc FROM eParametryZpDorucMustek WHERE ID_eParametry = @ID", new { e.ID }).ToList();
            }

            Renrenor = AppConn.Query<RenrenorPar>("SELECT * FROM ParAplikace ORDER BY ID_ParAplikace").FirstOrDefault() ?? new RenrenorPar();
            Renrenor.ObrazkyCesta = Renrenor.ObrazkyCesta ?? "";

            Log.AddLog("Databáze " + csb.InitialCatalog + " na serveru " + csb.DataSource + ", počet e-shopů: " + Eshopy.Count + ".");
            return true;
        }

        /// <summary>
        /// Reads the whole file. A blank path gives false silently; a file that cannot be read
        /// gives false and logs errMsg (when given) with the reason.
        /// </summary>
        public static bool LoadFile(out byte[] data, string path, string errMsg = "")
        {
            data = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                data = File.ReadAllBytes(path);
                return true;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(errMsg)) Log.AddLog(errMsg + " " + ex.GetFullMessage(), true);
                return false;
            }
        }

        /// <summary>
        /// The first 8 bytes of the file's hash as a number.
        /// </summary>
        public static long GetFileChecksum(string path, HashAlgorithm alg)
        {
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToInt64(alg.ComputeHash(stream), 0);
        }

        /// <summary>
        /// Blanks the console line a progress message (ShowInfo) left behind.
        /// </summary>
        public static void ClearCurrentConsoleLine()
        {
            if (Console.IsOutputRedirected) return;
            Console.Write("\r" + new string(' ', AppLog.ConsoleWidth()) + "\r");
        }
    }
}
