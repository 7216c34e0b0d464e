/*
 * Checks the full sync's start: countries reach the shop once and are recorded in eMustek, while a
 * missing settings file or unreachable database ends the run with 1.
 */
using System.IO;
using System.Linq;
using Dapper;
using Xunit;

namespace TaldeRia.Tests
{
    [Collection("hosts")]
    public class StartTests
    {
        readonly Hosts hosts;
        public StartTests(Hosts hosts) { this.hosts = hosts; }

        [Fact]
        public void FullSync_ExportsCountriesOnceAndRecordsThemInMustek()
        {
            hosts.Reset();
            Assert.Equal(0, hosts.Run());
            var staty = hosts.Get("synchronizace/staty");
            Assert.Equal(new[] { "CZ", "SK" }, staty.Select(s => (string)s["Kod"]).OrderBy(k => k));
            using (var con = hosts.Db())
                Assert.Equal(staty.Count(), con.ExecuteScalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ = 14 AND ID_eParametry = 1"));
            Assert.Equal(0, hosts.Run());
            Assert.Equal(staty.Count(), hosts.Get("synchronizace/staty").Count());
            Assert.Contains("počet e-shopů: 2", hosts.Log());
        }

        [Fact]
        public void Start_EndsWithCode1WithoutSettingsOrServer()
        {
            hosts.Reset();
            File.Delete(Path.Combine(hosts.WorkDir, "TaldeRia.xml"));
            Assert.Equal(1, hosts.Run());
            Assert.Contains("Nenalezen soubor nastavení", hosts.Log());
            // Settings pointing at a server port where nothing listens.
            hosts.WriteSettings("127.0.0.1,1");
            Assert.Equal(1, hosts.Run());
            Assert.Contains("Nepodařilo se připojit k databázi", hosts.Log());
        }
    }
}
