/*
 * Runs the program with single service switches against the two seeded shops and checks each
 * switch's effect on the shop, the log and the exit code. Shop 1 accepts the calls; shop 2's
 * failures are logged while the run may still end 0. RunLogged returns both the exit code and the
 * log of that run.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Xunit;

namespace TaldeRia.Tests
{
    /// <summary>The service switches: each calls every shop of eParametry and ends with its own exit code.</summary>
    [Collection("hosts")]
    public class ServiceTests
    {
        readonly Hosts hosts;
        public ServiceTests(Hosts hosts) { this.hosts = hosts; }

        /// <summary>
        /// Writes into the work directory but returns only the bare name, which the tests pass to
        /// the program as its file argument.
        /// </summary>
        string WriteFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(hosts.WorkDir, name), text);
            return name;
        }

        [Fact]
        public void Restart_RestartsEachShop_WrongTokenIsOnlyLogged_RejectedRestartGives2()
        {
            hosts.Reset();
            var run = hosts.RunLogged("-restart");
            Assert.Equal(0, run.Code);
            // Restarts counts the calls shop 1 received: one per run.
            Assert.Equal(1, (int)hosts.Get("service/state")["Service"]["Restarts"]);
            // The cloud shop's stored (encoded) token is not the shop's token: its 401 is logged, the run still ends 0.
            Assert.Contains("Eshop (č. 2) - status: 401", run.Log);
            Assert.Contains("Restart e-shopu TaldeRia proběhl úspěšně.", run.Log);
            // A shop answering ResultCode 1 (here the state call, which refuses a request without its State header).
            using (var con = hosts.Db()) con.Execute("UPDATE eParametry SET api_url = api_url + '/service/offlineeshop?to=' WHERE ID_eParametry = 1");
            run = hosts.RunLogged("-restart");
            // Exit code 2 marks a restart the shop refused, unlike the 0 of a run where a shop
            // only answered 401.
            Assert.Equal(2, run.Code);
            Assert.Contains("Chyba při restartu e-shopu TaldeRia: Chybí nebo je neplatná hlavička State.", run.Log);
        }

        [Fact]
        public void OfflineOnline_SetTheShopsState_OfflineWins()
        {
            hosts.Reset();
            // Both switches in one run leave the shop offline; -online alone turns it back.
            Assert.Equal(0, hosts.Run("-online", "-offline"));
            Assert.True((bool)hosts.Get("service/state")["Service"]["Offline"]);
            Assert.Equal(0, hosts.Run("-online"));
            Assert.False((bool)hosts.Get("service/state")["Service"]["Offline"]);
        }

        [Fact]
        public void Certificate_ShopsKeyFileIsSent_MissingFileSkipsTheShop_RejectedGives1()
        {
            hosts.Reset("UPDATE eParametry SET PrivateKeyFile = 'key.pfx', PrivateKeyPsw = 'heslo', PlatebniBranaType = 2 WHERE ID_eParametry = 1");
            WriteFile("key.pfx", "certifikát");
            var run = hosts.RunLogged("-cert");
            Assert.Equal(0, run.Code);
            var cert = hosts.Get("service/state")["Service"]["Certifikat"];
            // The shop keeps the type, the password and an uppercase hex SHA-256 of the file
            // bytes, recomputed here from the written text.
            Assert.Equal((2, "heslo", System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("certifikát")))),
                ((int)cert["Typ"], (string)cert["Password"], (string)cert["SHA256"]));
            Assert.Contains("(eshop ID: 2), chyba: neexistuje soubor", run.Log);
            // An empty key file is still sent, and shop 1 refuses it, giving exit code 1.
            WriteFile("key.pfx", "");
            run = hosts.RunLogged("-cert");
            Assert.Equal(1, run.Code);
            Assert.Contains("(eshop ID: 1), chyba: Chybí soubor certifikátu.", run.Log);
        }

        [Fact]
        public void Theme_FileIsSentToEveryShop_MissingOrRejectedFileGives1()
        {
            hosts.Reset();
            var run = hosts.RunLogged("-theme", WriteFile("modra.css", "body { color: blue }"));
            Assert.Equal(0, run.Code);
            var theme = hosts.Get("service/state")["Service"]["Theme"];
            // Velikost is the file's byte length: the written CSS is 20 ASCII characters.
            Assert.Equal(("modra.css", 20), ((string)theme["Nazev"], (int)theme["Velikost"]));
            Assert.Contains("Nahrání barevného schéma pro eshop ID: 1 bylo dokončeno.", run.Log);
            Assert.Contains("Nahrání barevného schéma pro eshop ID: 2, chyba: Unauthorized", run.Log);
            run = hosts.RunLogged("-theme");
            Assert.Equal(1, run.Code);
            Assert.Contains("chybí soubor barevného schéma", run.Log);
            run = hosts.RunLogged("-theme", WriteFile("prazdna.css", ""));
            Assert.Equal(1, run.Code);
            Assert.Contains("eshop ID: 1, chyba: Chybí název nebo soubor barevného schématu.", run.Log);
        }
    }
}
