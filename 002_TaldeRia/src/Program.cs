/*
 * Runs one synchronization pass against the configured e-shops and returns its outcome as the
 * process exit code. It first refuses to run beside another process with the same name, then opens
 * a daily rolling log file and lets App.SetApp read the arguments. The restart, offline/online,
 * certificate, theme and import-only modes each loop over App.Eshopy or run a few imports, then
 * return early. Otherwise it exports code tables, runs the client, order, goods and promotion uow
 * classes unless argBaseData is set, and exports Aukro offers. Each step is a uow object created,
 * run and disposed in turn, and the finally block handles the closing work.
 */
using TaldeRia.PribeNex;
using TaldeRia.Models;
using TaldeRia.Services;
using RenreNor.Data.Models;
using RenreNor.Data.Models.Synchronizace;
using Dapper;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using ElreTec.Core.Extensions;

namespace TaldeRia
{
    class Program
    {
        static int Main(string[] args)
        {
            // The count includes the current process, so a value above 1 means another instance
            // with the same executable name is running.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1)
            {
                Console.WriteLine("Synchronizace je již spuštěna. \nPro ukončení stikněte libovolnou klávesu ...");
                if (!args.Any(a => a == "-q")) Console.ReadKey();
                // Killing the process ends it before the try block, so neither log records
                // anything and the finally block does not run.
                Process.GetCurrentProcess().Kill();
            }
            // Writes to _SynchroLog relative to the working directory, in one file per day with
            // the date added after "talderia-". Each file is capped at 1 GiB, and 30 files are
            // kept.
            Serilog.Core.Logger outLog = new LoggerConfiguration()
                .WriteTo.File("_SynchroLog/talderia-.log",
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30).CreateLogger();
            outLog.Information("Začátek synchronizace");
            // Taken before argument parsing so that the elapsed time in the finally block covers
            // every mode.
            DateTime timeStart = DateTime.Now;
            App.Log.AddLog("Začátek synchronizace.");
            try
            {
                // A false result returns exit code 1, and the finally block still saves the log
                // and waits for a key.
                if (!App.SetApp(args)) return 1;
                // Cleared before any step runs, so the catalog export further down happens only if
                // the flag is true by the time it is checked.
                App.generujKatalog = false;
                // Restart mode sends a restart request to every configured e-shop and then returns
                // without synchronizing.
                if (App.argRestart)
                {
                    int resultCode = 0;
                    foreach (var eshop in App.Eshopy)
                    {
                        App.Log.AddLog("Restart e-shopu: " + eshop.API_name);
                        // Each e-shop gets its own client and headers, since token and AppName
                        // differ per e-shop.
                        using (HttpClient client = new HttpClient())
                        {
                            client.DefaultRequestHeaders.Add("token", eshop.API_token);
                            client.DefaultRequestHeaders.Add("AppName", eshop.API_name);
                            // .Result blocks until the response arrives, so the e-shops are
                            // handled one after another.
                            HttpResponseMessage result = client.GetAsync(eshop.API_URL + "/service/restarteshop").Result;
                            if (result.StatusCode == HttpStatusCode.OK)
                            {
                                var data = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                // ResultCode 0 in the JSON body means success. Any other value
                                // sets the exit code to 2, but the loop continues with the next
                                // e-shop.
                                if (data.ResultCode == 0)
                                {
                                    App.Log.AddLog("Restart e-shopu " + eshop.API_name + " proběhl úspěšně.");
                                }
                                else
                                {
                                    resultCode = 2;
                                    App.Log.AddLog("Chyba při restartu e-shopu " + eshop.API_name + ": " + data.ResultMsg);
                                }
                            }
                            else
                            {
                                // A non-OK HTTP status is only logged and leaves resultCode
                                // unchanged, so the mode can still return 0.
                                App.Log.AddLog("Eshop (č. " + eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (RestartEshop): " + result.ReasonPhrase, true);
                            }
                        }
                    }
                    return resultCode;
                }
                // If both flags are set, argOffline decides the log texts and the State header, so
                // the e-shop is taken offline.
                if (App.argOffline || App.argOnline)
                {
                    int resultCode = 0;
                    foreach (var eshop in App.Eshopy)
                    {
                        bool State = false;
                        if (App.argOffline)
                        {
                            App.Log.AddLog("Zastavení e-shopu: " + eshop.API_name);
                            State = true;
                        }
                        else
                        {
                            App.Log.AddLog("Spuštění e-shopu: " + eshop.API_name);
                        }
                        using (HttpClient client = new HttpClient())
                        {
                            client.DefaultRequestHeaders.Add("token", eshop.API_token);
                            client.DefaultRequestHeaders.Add("AppName", eshop.API_name);
                            // bool.ToString sends "True" to stop the e-shop and "False" to start
                            // it, on the same offlineeshop endpoint.
                            client.DefaultRequestHeaders.Add("State", State.ToString());
                            HttpResponseMessage result = client.GetAsync(eshop.API_URL + "/service/offlineeshop").Result;
                            if (result.StatusCode == HttpStatusCode.OK)
                            {
                                var data = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                if (data.ResultCode == 0)
                                {
                                    if (App.argOffline)
                                        App.Log.AddLog("Zastavení e-shopu: " + eshop.API_name + " proběhlo úspěšně.");
                                    else
                                        App.Log.AddLog("Spuštění e-shopu: " + eshop.API_name + " proběhlo úspěšně.");
                                }
                                else
                                {
                                    resultCode = 2;
                                    if (App.argOffline)
                                        App.Log.AddLog("Chyba při zastavení e-shopu: " + eshop.API_name + ": " + data.ResultMsg);
                                    else
                                        App.Log.AddLog("Chyba při spuštění e-shopu: " + eshop.API_name + ": " + data.ResultMsg);
                                }
                            }
                            else
                            {
                                App.Log.AddLog("Eshop (č. " + eshop.ID.ToString() + ") - status: " + ((int)result.StatusCode).ToString() + ", chyba (RestartEshop): " + result.ReasonPhrase, true);
                            }
                        }
                    }
                    return resultCode;
                }
                // Certificate mode uploads each e-shop's payment gateway key file with its type
                // and password.
                if (App.argCreateCertificate)
                {
                    int resultCode = 0;
                    foreach (var eshop in App.Eshopy)
                    {
                        App.Log.AddLog($"Nahrání certifikátu platební brány (eshop ID: {eshop.ID}), certifikát: {eshop.PrivateKeyFile}.");
                        // A missing file is logged and the e-shop is skipped without changing
                        // resultCode.
                        if (!File.Exists(eshop.PrivateKeyFile))
                        {
                            App.Log.AddLog($"Nahrání certifikátu platební brány (eshop ID: {eshop.ID}), chyba: neexistuje soubor {eshop.PrivateKeyFile}.", true);
                            continue;
                        }
                        using (HttpClient client = new HttpClient())
                        {
                            Certifikat data = new Certifikat();
                            // If App.LoadFile returns false, the e-shop is skipped. The third
                            // argument is the message passed for that failure.
                            if (!App.LoadFile(out byte[] byteContent, eshop.PrivateKeyFile, $"Nahrání certifikátu platební brány (eshop ID: {eshop.ID}), chyba: nepodařilo se načíst soubor {eshop.PrivateKeyFile}.")) continue;
                            data.Typ = eshop.PlatebniBranaType;
                            data.Password = eshop.PrivateKeyPsw;
                            data.Soubor = byteContent;
                            // Newtonsoft.Json writes the byte array Soubor as a Base64 string in
                            // the JSON body.
                            StringContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                            // Here the token is set as a header on the content rather than on
                            // DefaultRequestHeaders, so it goes only with this POST.
                            content.Headers.Add("token", eshop.API_token);
                            HttpResponseMessage result = client.PostAsync(eshop.API_URL + "/service/generatecertificate", content).Result;
                            if (result.StatusCode == HttpStatusCode.OK)
                            {
                                var _result = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                // A service error sets exit code 1, while an HTTP failure below is
                                // only logged.
                                if (_result.ResultCode != 0)
                                {
                                    resultCode = 1;
                                    App.Log.AddLog($"Nahrání certifikátu platební brány (eshop ID: {eshop.ID}), chyba: {_result.ResultMsg}.", true);
                                }
                                else App.Log.AddLog("Nahrání certifikátu platební brány (eshop ID: {0}) bylo dokončeno.".DoFormat(eshop.ID), true);
                            }
                            else
                            {
                                App.Log.AddLog($"Nahrání certifikátu platební brány - eshop(ID): {eshop.ID}, chyba: {result.ReasonPhrase}", true);
                            }
                        }
                    }
                    return resultCode;
                }
                // Theme mode sends the same argThemeFile to every e-shop, reading it again for
                // each one. Nazev carries the path exactly as given in the arguments.
                if (App.argUploadTheme)
                {
                    int resultCode = 0;
                    foreach (var eshop in App.Eshopy)
                    {
                        App.Log.AddLog($"Nahrání barevného schéma pro eshop ID: {eshop.ID}.");
                        using (HttpClient client = new HttpClient())
                        {
                            Theme data = new Theme();
                            if (!App.LoadFile(out byte[] byteContent, App.argThemeFile, $"Nahrání barevného schéma pro eshop ID: {eshop.ID}, chyba: nepodařilo se načíst soubor { App.argThemeFile }.")) continue;
                            data.Nazev = App.argThemeFile;
                            data.Soubor = byteContent;
                            StringContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                            content.Headers.Add("token", eshop.API_token);
                            HttpResponseMessage result = client.PostAsync(eshop.API_URL + "/service/changetheme", content).Result;
                            if (result.StatusCode == HttpStatusCode.OK)
                            {
                                var _result = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                if (_result.ResultCode != 0)
                                {
                                    resultCode = 1;
                                    App.Log.AddLog($"Nahrání barevného schéma pro eshop ID: {eshop.ID}, chyba: {_result.ResultMsg}.", true);
                                }
                                else App.Log.AddLog("Nahrání barevného schéma pro eshop ID: {0} bylo dokončeno.".DoFormat(eshop.ID), true);
                            }
                            else
                            {
                                App.Log.AddLog($"Nahrání barevného schéma pro eshop ID: {eshop.ID}, chyba: {result.ReasonPhrase}", true);
                            }
                        }
                    }
                    return resultCode;
                }
                // Import-only mode pulls clients, then orders, then order payments, then Aukro
                // offers, and returns 0 without exporting anything.
                if (App.argImportData)
                {
                    using (var service = new uowKlient())
                    {
                        service.Import();
                    }
                    using (var service = new uowObjedHla())
                    {
                        service.Import();
                    }
                    using (var service = new uowObjedPlatby())
                    {
                        service.Import();
                    }
                    using (var service = new uowAukroOffers())
                    {
                        service.Import();
                    }
                    return 0;
                }
                // Full synchronization: from here on, no mode has returned early.
                outLog.Information("Číselníky - start");
                #region Číselníky
                // The code tables are exported one after another in this fixed order. Each uow is
                // disposed before the next one is created.
                using (var service = new uowParametry())
                {
                    service.Export();
                }
                using (var service = new uowParametryVazby())
                {
                    service.Export();
                }
                using (var service = new uowStatSkup())
                {
                    service.Export();
                }
                using (var service = new uowStat())
                {
                    service.Export();
                }
                using (var service = new uowStatSkupMustek())
                {
                    service.Export();
                }
                using (var service = new uowMeny())
                {
                    service.Export();
                }
                using (var service = new uowKurzy())
                {
                    service.Export();
                }
                using (var service = new uowStavObj())
                {
                    service.Export();
                }
                using (var service = new uowJednotky())
                {
                    service.Export();
                }
                using (var service = new uowVlastnosti())
                {
                    service.Export();
                }
                using (var service = new uowVlastnostiSkup())
                {
                    service.Export();
                }
                using (var service = new uowHodnoty())
                {
                    service.Export();
                }
                using (var service = new uowDopravci())
                {
                    service.Export();
                }
                using (var service = new uowDopravciSluzby())
                {
                    service.Export();
                }
                using (var service = new uowZpPlatby())
                {
                    service.Export();
                }
                using (var service = new uowZpDorucNew())
                {
                    service.Export();
                }
                using (var service = new uowZpDorucNewPlatby())
                {
                    service.Export();
                }
                using (var service = new uowKategorie())
                {
                    service.Export();
                }
                using (var service = new uowKategorieVlast())
                {
                    service.Export();
                }
                using (var service = new uowSablony())
                {
                    service.Export();
                }
                using (var service = new uowClankyHla())
                {
                    service.Export();
                }
                using (var service = new uowClankyPol())
                {
                    service.Export();
                }
                using (var service = new uowRoutyHla())
                {
                    service.Export();
                }
                using (var service = new uowBaneryHla())
                {
                    service.Export();
                }
                using (var service = new uowBaneryPol())
                {
                    service.Export();
                }
                using (var service = new uowBlackList())
                {
                    service.Export();
                }
                #endregion
                outLog.Information("Číselníky - stop");
                // With argBaseData set, every client, order, goods and promotion step is skipped,
                // and only the code tables and the Aukro export below run.
                if (!App.argBaseData)
                {
                    outLog.Information("Klienti import - start");
                    // Clients and orders are imported before they are exported in the same run, so
                    // the exports run after the imports have finished.
                    using (var service = new uowKlient())
                    {
                        service.Import();
                    }
                    outLog.Information("Klienti import - stop");

                    outLog.Information("Objednávky import - start");
                    using (var service = new uowObjedHla())
                    {
                        service.Import();
                    }
                    outLog.Information("Objednávky import - stop");
                    outLog.Information("Klienti - start");
                    using (var service = new uowKlient())
                    {
                        service.Export();
                    }
                    outLog.Information("Klienti - stop");

                    outLog.Information("Klienti můstek - start");
                    using (var service = new uowKlientMustek())
                    {
                        service.Export();
                    }
                    outLog.Information("Klienti můstek - stop");

                    outLog.Information("Objednávky - start");
                    using (var service = new uowObjedHla())
                    {
                        service.Export();
                    }
                    outLog.Information("Objednávky - stop");
                    outLog.Information("Objednávky položky - start");
                    using (var service = new uowObjedPol())
                    {
                        service.Export();
                    }
                    outLog.Information("Objednávky položky - stop");
                    outLog.Information("Objednávky akce - start");
                    using (var service = new uowObjedAkce())
                    {
                        service.Export();
                    }
                    outLog.Information("Objednávky akce - stop");
                    outLog.Information("Objednávky platby import - start");
                    // Order payments and Aukro offers are imported only after the order headers,
                    // lines and actions have been exported.
                    using (var service = new uowObjedPlatby())
                    {
                        service.Import();
                    }
                    outLog.Information("Objednávky platby import - stop");
                    outLog.Information("Aukro import - start");
                    using (var service = new uowAukroOffers())
                    {
                        service.Import();
                    }
                    outLog.Information("Aukro import - stop");

                    // uowTypCenik runs before uowZbozi and uowCenik, keeping the order in which
                    // these exports reach the e-shop.
                    using (var service = new uowTypCenik())
                    {
                        service.Export();
                    }
                    outLog.Information("Zboží - start");
                    using (var service = new uowZbozi())
                    {
                        service.Export();
                    }
                    outLog.Information("Zboží - stop");
                    outLog.Information("Ceník - start");
                    using (var service = new uowCenik())
                    {
                        service.Export();
                    }
                    outLog.Information("Ceník - stop");
                    outLog.Information("Zboží hodnoty - start");
                    using (var service = new uowZboziHodn())
                    {
                        service.Export();
                    }
                    outLog.Information("Zboží hodnoty - stop");
                    outLog.Information("Zboží obr - start");
                    using (var service = new uowZboziObr())
                    {
                        service.Export();
                    }
                    outLog.Information("Zboží obr - stop");
                    outLog.Information("Akce - start");
                    using (var service = new uowAkce())
                    {
                        service.Export();
                    }
                    using (var service = new uowAkceKlient())
                    {
                        service.Export();
                    }
                    using (var service = new uowAkceZbozi())
                    {
                        service.Export();
                    }
                    using (var service = new uowAkceZboziVlast())
                    {
                        service.Export();
                    }
                    outLog.Information("Akce - stop");
                    outLog.Information("Štítky - start");
                    using (var service = new uowStitky())
                    {
                        service.Export();
                    }
                    outLog.Information("Štítky - stop");
                    outLog.Information("Komise - start");
                    using (var service = new uowKomise())
                    {
                        service.Export();
                    }
                    outLog.Information("Komise - stop");
                    outLog.Information("Komise položky - start");
                    using (var service = new uowKomisePol())
                    {
                        service.Export();
                    }
                    outLog.Information("Komise položky - stop");
                }
                outLog.Information("Aukro export - start");
                // The Aukro export runs in both full and argBaseData runs.
                using (var service = new uowAukroOffers())
                {
                    service.Export();
                }
                outLog.Information("Aukro export - stop");
                outLog.Information("Generuj katalog - start");
                // The start and stop messages are logged even when the catalog export is skipped.
                if (App.generujKatalog)
                {
                    using (var service = new uowGenerujKatalog())
                    {
                        service.Export();
                    }
                }
                outLog.Information("Generuj katalog - stop");

                // The login and sledovani imports run last, and only when argBaseData is not set.
                if (!App.argBaseData)
                {
                    using (var service = new uowKlient())
                    {
                        service.ImportLogin();
                    }
                    using (var service = new uowZbozi())
                    {
                        service.ImportSledovani();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by a step stops every step after it, is written to both
                // logs with its full message chain and gives exit code 9.
                outLog.Error("Chyba: " + ex.GetFullMessage());
                App.Log.AddLog("Chyba: " + ex.GetFullMessage());
                return 9;
            }
            finally
            {
                // The finally block runs for every return inside try, including each mode's early
                // return. Elapsed minutes are rounded to two places, so 90 seconds is logged as
                // 1.5.
                outLog.Information("Konec zpracování. Zpracováno za: " + Math.Round(DateTime.Now.Subtract(timeStart).TotalMinutes, 2) + " min");
                App.Log.AddLog("Konec zpracování. Zpracováno za: " + Math.Round(DateTime.Now.Subtract(timeStart).TotalMinutes, 2) + " min");
                // App.Log is saved only here, so its entries from every mode are written at the
                // end of the run.
                App.Log.SaveLog();
                // The connection is closed only if App.SetApp or a step left it open. A null
                // connection is skipped.
                if (App.AppConn != null && App.AppConn.State == ConnectionState.Open) App.AppConn.Close();
                // Without the -q argument, the window waits for a key after each run, including
                // error runs.
                if (!args.Any(a => a == "-q"))
                {
                    Console.WriteLine("\nPro ukončení stikněte libovolnou klávesu...");
                    Console.ReadKey();
                }
            }
            // Only the full synchronization path reaches this line.
            return 0;
        }
    }
}
