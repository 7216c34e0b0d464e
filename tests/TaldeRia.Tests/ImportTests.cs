/*
 * Runs the program's import against a prepared database and prepared shop data, then checks what
 * ends up stored, linked and confirmed. Each test passes hosts.Reset a SQL script for the database
 * and the JSON the shop serves. It then runs the program, mostly twice, so that anything stored or
 * confirmed a second time would show in the counts. Finally it reads the database through Dapper
 * and what the shop received through hosts.Get. Every class in the "hosts" xUnit collection shares
 * one Hosts instance and none of them runs in parallel, so each test starts with Reset.
 */
using System;
using System.Linq;
using Dapper;
using Xunit;

namespace TaldeRia.Tests
{
    /// <summary>What the shop hands over (customers, orders, payments, logins, goods watches) lands in the database once.</summary>
    [Collection("hosts")]
    public class ImportTests
    {
        /// <summary>
        /// Collection fixture injected by xUnit; the same instance serves every test in the
        /// collection.
        /// </summary>
        readonly Hosts hosts;
        public ImportTests(Hosts hosts) { this.hosts = hosts; }

        /// <summary>
        /// Seeds one customer with the fixed key 1 and number K0001, which the tests refer to;
        /// IDENTITY_INSERT is on only around the insert so the explicit key is accepted.
        /// </summary>
        const string Petr = @"SET IDENTITY_INSERT dbo.Klient ON;
INSERT INTO dbo.Klient (ID_Klient, Cislo, Fak_nazev, Fak_misto, Fak_email, Storno, Aktivni) VALUES (1, 'K0001', N'Petr Starý', 'Brno', 'petr@example.cz', 0, 1);
SET IDENTITY_INSERT dbo.Klient OFF;";

        [Fact]
        public void Customers_NewGetsNumberAndLink_EditedIsUpdated_EachServedOnce()
        {
            // A series longer than 20 characters keeps the number's last digits.
            hosts.Reset(Petr + "\nUPDATE dbo.CisRady SET Prefix = 'KL', PocetNul = 19, Cislo = 41 WHERE Typ = 'K';", @"{ ""klienti"": [
  { ""ID"": 101, ""ID_Klient"": null, ""Fak_nazev"": ""Jana Nová"", ""Fak_misto"": ""Praha"", ""Fak_email"": ""jana@example.cz"", ""StatFakID"": 1, ""Pohlavi"": 2 },
  { ""ID"": 102, ""ID_Klient"": 1, ""Cislo"": ""K0001"", ""Fak_nazev"": ""Petr Starý"", ""Fak_misto"": ""Ostrava"", ""Fak_email"": ""petr@example.cz"", ""Storno"": false, ""Aktivni"": true } ] }");
            // The second run must change nothing: the row count, the series value 42 and the
            // confirmation list would each grow if a record were taken again.
            Assert.Equal(0, hosts.Run("-import"));
            Assert.Equal(0, hosts.Run("-import"));
            using var con = hosts.Db();
            // The shop customer without ID_Klient becomes a new row; StatFakID is stored as
            // ID_StatFak, and with no Aktivni in the JSON the customer is still active.
            var jana = con.QuerySingle("SELECT ID_Klient, Cislo, Fak_misto, ID_StatFak, Aktivni FROM Klient WHERE Fak_email = 'jana@example.cz'");
            Assert.Equal(("KL000000000000000042", "Praha", 1, true), ((string)jana.Cislo, (string)jana.Fak_misto, (int)jana.ID_StatFak, (bool)jana.Aktivni));
            Assert.Equal(42L, con.ExecuteScalar<long>("SELECT Cislo FROM CisRady WHERE Typ = 'K'"));
            // The shop customer carrying ID_Klient 1 updates that row in place, so the total stays
            // 2.
            Assert.Equal("Ostrava", con.ExecuteScalar<string>("SELECT Fak_misto FROM Klient WHERE ID_Klient = 1"));
            Assert.Equal(2, con.ExecuteScalar<int>("SELECT COUNT(*) FROM Klient"));
            // Both are linked to the shop; the shop's id is dropped from the link once the shop took the confirmation.
            var links = con.Query("SELECT Doklad, BinCheck, ID_wKlient FROM eMustek WHERE Typ = 5 AND ID_eParametry = 1 ORDER BY Doklad").ToList();
            Assert.Equal(new[] { 1, (int)jana.ID_Klient }, links.Select(l => (int)l.Doklad));
            Assert.All(links, l => { Assert.NotNull(l.BinCheck); Assert.Null(l.ID_wKlient); });
            // One confirmation per customer as shop id, local id and number; the seeded customer
            // reports its existing number.
            var confirms = hosts.Get("synchronizace/klientiimportid");
            Assert.Equal(new[] { "101:" + jana.ID_Klient + ":KL000000000000000042", "102:1:K0001" },
                confirms.Select(c => $"{c["ID_wKlient"]}:{c["ID_Klient"]}:{c["Cislo"]}"));
        }
            [Fact]
        public void Orders_SavedWithItemsActionsAndLinks_ConfirmedOnce_PaidVipProductsExtendVip()
        {
            // VIP end ten days ahead, so customer 1 still has a running VIP at import time.
            string soon = DateTime.Today.AddDays(10).ToString("yyyy-MM-dd");
            // Customer 2 gets a VIP that has already ended. Order 7 and item 70 are already linked
            // (Typ 30 and 31) to shop order 204 and item 2041, so that shop order counts as saved.
            hosts.Reset(Petr + $@"
SET IDENTITY_INSERT dbo.Klient ON;
INSERT INTO dbo.Klient (ID_Klient, Cislo, Fak_nazev, Fak_email, VIP_od, VIP_do) VALUES (2, 'K0002', N'Eva', 'eva@example.cz', '2019-01-01', '2020-01-01');
SET IDENTITY_INSERT dbo.Klient OFF;
UPDATE dbo.Klient SET VIP_do = '{soon}' WHERE ID_Klient = 1;
SET IDENTITY_INSERT dbo.ObjedHla ON;
INSERT INTO dbo.ObjedHla (ID_ObjedHla, ID_Klient, Cislo, Datum, Typ) VALUES (7, 1, 'W-204', '2025-01-02', 2);
SET IDENTITY_INSERT dbo.ObjedHla OFF;
SET IDENTITY_INSERT dbo.ObjedPol ON;
INSERT INTO dbo.ObjedPol (ID_ObjedPol, ID_ObjedHla, ID_Zbozi, Ks) VALUES (70, 7, 1, 1);
SET IDENTITY_INSERT dbo.ObjedPol OFF;
INSERT INTO dbo.eMustek (Typ, Doklad, BinCheck, ID_eParametry, ID_wObjedHla) VALUES (30, 7, 1, 1, 204);
INSERT INTO dbo.eMustek (Typ, Doklad, BinCheck, ID_eParametry, ID_wObjedPol) VALUES (31, 70, 1, 1, 2041);", @"{
  ""klienti"": [ { ""ID"": 101, ""Fak_nazev"": ""Jana Nová"", ""Fak_email"": ""jana@example.cz"" } ],
  ""objed"": [
    { ""ID"": 201, ""Cislo"": ""W-201"", ""Datum"": ""2025-01-20T09:15:00"", ""StavObjID"": 1, ""ParcelNazev"": ""Výdejna Praha"", ""Klient"": { ""ID"": 101 },
      ""ObjedPol"": [ { ""ID"": 2011, ""ZboziID"": 1, ""Nazev"": ""Kniha"", ""Ks"": 2, ""CenaCelkem"": 242 }, { ""ID"": 2012, ""ZboziID"": 50, ""Ks"": 1 } ],
      ""ObjedAkce"": [ { ""ID"": 2013, ""AkceID"": 3, ""Voucher"": ""SLEVA10"", ""Aktivni"": true } ], ""ObjedPlatby"": [ { ""ID_ObjedPlatby"": 1, ""Uhrazeno"": false } ] },
    { ""ID"": 202, ""Cislo"": ""W-202"", ""Datum"": ""2025-01-21T10:00:00"", ""Klient"": { ""ID"": 102, ""ID_Klient"": 1 },
      ""ObjedPol"": [ { ""ID"": 2021, ""ZboziID"": 51, ""Ks"": 1 }, { ""ID"": 2022, ""ZboziID"": 50, ""Ks"": 2 } ], ""ObjedPlatby"": [ { ""ID_ObjedPlatby"": 2, ""Uhrazeno"": true } ] },
    { ""ID"": 203, ""Cislo"": ""W-203"", ""Datum"": ""2025-01-21T11:00:00"", ""Klient"": { ""ID"": 103, ""ID_Klient"": 2 },
      ""ObjedPol"": [ { ""ID"": 2031, ""ZboziID"": 50, ""Ks"": 1 } ], ""ObjedPlatby"": [ { ""ID_ObjedPlatby"": 3, ""Uhrazeno"": true } ] },
    { ""ID"": 204, ""Cislo"": ""W-204"", ""Klient"": { ""ID"": 102, ""ID_Klient"": 1 }, ""ObjedPol"": [ { ""ID"": 2041, ""ZboziID"": 1, ""Ks"": 1 } ] },
    { ""ID"": 205, ""Cislo"": ""W-205"", ""Klient"": { ""ID"": 999 } } ] }");
            string settings = System.IO.Path.Combine(hosts.WorkDir, "TaldeRia.xml");
            // Sets VIPmes to product 50 and VIProk to product 51 in the work directory's settings
            // file; the Replace calls only hit if both values start as 0.
            System.IO.File.WriteAllText(settings, System.IO.File.ReadAllText(settings).Replace("<VIPmes>0", "<VIPmes>50").Replace("<VIProk>0", "<VIProk>51"));
            Assert.Equal(0, hosts.Run("-import"));
            Assert.Equal(0, hosts.Run("-import"));
            using var con = hosts.Db();
            int jana = con.ExecuteScalar<int>("SELECT ID_Klient FROM Klient WHERE Fak_email = 'jana@example.cz'");
            var orders = con.Query("SELECT ID_ObjedHla, ID_Klient, Cislo, Typ, Storno, DopravcePobockaName FROM ObjedHla ORDER BY ID_ObjedHla").ToList();
            // New orders get keys 8, 9 and 10 in arrival order; shop order 204 keeps key 7 and
            // shop order 205 is not stored.
            Assert.Equal(new[] { "7:1:W-204", $"8:{jana}:W-201", "9:1:W-202", "10:2:W-203" }, orders.Select(o => $"{o.ID_ObjedHla}:{o.ID_Klient}:{o.Cislo}"));
            Assert.Equal(("Výdejna Praha", 2, false), ((string)orders[1].DopravcePobockaName, (int)orders[1].Typ, (bool)orders[1].Storno));
            // Items 71 to 75 follow the shop items in order, and order 7 keeps only its seeded
            // item 70.
            Assert.Equal(new[] { (7, 1, 1m), (8, 1, 2m), (8, 50, 1m), (9, 51, 1m), (9, 50, 2m), (10, 50, 1m) },
                con.Query("SELECT ID_ObjedHla, ID_Zbozi, Ks FROM ObjedPol ORDER BY ID_ObjedPol").Select(p => ((int)p.ID_ObjedHla, (int)p.ID_Zbozi, (decimal)p.Ks)));
            var akce = con.QuerySingle("SELECT ID_ObjedHlaAkce, ID_ObjedHla, ID_Akce, Voucher FROM ObjedHlaAkce");
            Assert.Equal((8, 3, "SLEVA10"), ((int)akce.ID_ObjedHla, (int)akce.ID_Akce, (string)akce.Voucher));
            // Every saved record is linked to the shop; the shop ids are dropped from the links once the shop took the confirmation.
            Assert.Equal(new[] { "30:7", "30:8", "30:9", "30:10", "31:70", "31:71", "31:72", "31:73", "31:74", "31:75", "40:" + akce.ID_ObjedHlaAkce },
                con.Query("SELECT Typ, Doklad FROM eMustek WHERE ID_eParametry = 1 AND Typ IN (30, 31, 40) AND ID_wObjedHla IS NULL AND ID_wObjedPol IS NULL ORDER BY Typ, Doklad")
                    .Select(m => $"{m.Typ}:{m.Doklad}"));
            // The order linked before is not saved again: only its confirmation goes back. The one without a synchronised customer waits.
            var confirms = hosts.Get("synchronizace/objedhlaimportid");
            // Each confirmation pairs every local item and action key with the shop's; orders
            // without actions end with an empty part.
            Assert.Equal(new[] { "201:8:71=2011,72=2012:" + akce.ID_ObjedHlaAkce + "=2013", "202:9:73=2021,74=2022:", "203:10:75=2031:", "204:7:70=2041:" },
                confirms.Select(c => $"{c["ID_wObjedHla"]}:{c["ID_ObjedHla"]}:" + string.Join(",", c["Polozky"].Select(p => $"{p["ID_ObjedPol"]}={p["ID_wObjedPol"]}"))
                    + ":" + string.Join(",", c["Akce"].Select(a => $"{a["ID_ObjedHlaAkce"]}={a["ID_wObjedHlaAkce"]}"))));
            Assert.Contains("objednávka (ID_wObjedHla: 205) nemá ještě synchronizovaného klienta", hosts.Log());
            // VIP: a paid order extends a running VIP by 12 months a year product and 1 a month product, an expired one from today; an unpaid order does not.
            var vip = con.Query("SELECT ID_Klient, VIP_od, VIP_do FROM Klient ORDER BY ID_Klient").ToDictionary(k => (int)k.ID_Klient);
            // Customer 1's paid order 202 holds one product 51 and two of product 50: 12 + 2 = 14
            // months are added to the running end date, and VIP_od becomes today.
            Assert.Equal((DateTime.Today, DateTime.Parse(soon).AddMonths(14)), ((DateTime)vip[1].VIP_od, (DateTime)vip[1].VIP_do));
            Assert.Equal((DateTime.Today, DateTime.Today.AddMonths(1)), ((DateTime)vip[2].VIP_od, (DateTime)vip[2].VIP_do));
            // The new customer's only order is unpaid, so no VIP end is set even though it holds
            // product 50.
            Assert.Null(vip[jana].VIP_do);
        }
            [Fact]
        public void Payments_RecordedOnceWithThePaymentOfTheOrder_UnknownOrderWaits()
        {
            // The order payment below is built from CreatePayment, ID_BankaUcty 3 and the
            // ZpDorucNewPlatby row that maps delivery option 1 to payment method 2. Payment 302 is
            // already stored for order 8.
            hosts.Reset(Petr + @"
UPDATE dbo.eParametry SET CreatePayment = 1, ID_BankaUcty = 3 WHERE ID_eParametry = 1;
INSERT INTO dbo.ZpDorucNewPlatby (ID_ZpDorucNew, Id_ZpPlatby, Aktivni) VALUES (1, 2, 1);
SET IDENTITY_INSERT dbo.ObjedHla ON;
INSERT INTO dbo.ObjedHla (ID_ObjedHla, ID_Klient, Cislo, Datum, Typ, ID_ZpDorucNewPlatby) VALUES (7, 1, 'OB000007', '2025-01-20', 2, 1), (8, 1, 'OB000008', '2025-01-21', 2, 1);
SET IDENTITY_INSERT dbo.ObjedHla OFF;
INSERT INTO dbo.ObjedPol (ID_ObjedHla, Ks, CenaCelkem) VALUES (7, 2, 242), (7, 1, 8), (8, 1, 100);
INSERT INTO dbo.ObjedPlatTrans (ID_ObjedPlatTrans, ID_ObjedHla, Platba, Uhrazeno) VALUES (302, 8, 90, 0);", @"{ ""objedPlatby"": [
  { ""ID_ObjedPlatby"": 301, ""ID_ObjedHla"": 7, ""Platba"": 200, ""Datum"": ""2025-01-20T10:00:00"", ""Poznamka"": ""Platební brána"", ""Uhrazeno"": true, ""ObjedRef"": ""W-1"" },
  { ""ID_ObjedPlatby"": 302, ""ID_ObjedHla"": 8, ""Platba"": 100, ""Uhrazeno"": true },
  { ""ID_ObjedPlatby"": 303, ""ID_ObjedHla"": 99, ""Platba"": 10, ""Uhrazeno"": true } ] }");
            Assert.Equal(0, hosts.Run("-import"));
            Assert.Equal(0, hosts.Run("-import"));
            using var con = hosts.Db();
            // Payment 301 is stored with the shop's amount and reference. Payment 302 keeps its
            // seeded 90 and unpaid flag, so an existing transaction is not overwritten. Payment
            // 303 names unknown order 99 and is not stored.
            Assert.Equal(new[] { (301, 7, 200m, true, "W-1"), (302, 8, 90m, false, null) },
                con.Query("SELECT * FROM ObjedPlatTrans ORDER BY ID_ObjedPlatTrans").Select(t => ((int)t.ID_ObjedPlatTrans, (int)t.ID_ObjedHla, (decimal)t.Platba, (bool)t.Uhrazeno, (string)t.ObjedRef)));
            // The order's payment: the order total, numbered from the BA series, into the shop's bank account.
            var platba = con.QuerySingle("SELECT * FROM Platby");
            // The amount is the sum of order 7's item totals, 242 + 8 = 250, not the 200 the shop
            // reported; VS is the order number. QuerySingle proves only payment 301 produced a
            // payment row.
            Assert.Equal(("BA000001", 1, 2, 4, 7, 250m, "OB000007", 3, new DateTime(2025, 1, 20, 10, 0, 0)),
                ((string)platba.Cislo, (int)platba.ID_Klient, (int)platba.ID_ZpPlatby, (int)platba.Agenda, (int)platba.ID_Doklad, (decimal)platba.Castka, (string)platba.VS, (int)platba.ID_BankaUcty, (DateTime)platba.Datum));
            Assert.Equal("Úhrada objednávky č. OB000007, ID transakce: 301", (string)platba.Pozn_platby1);
            // Only stored or already known payments are confirmed, once each across both runs; 303
            // stays unconfirmed.
            Assert.Equal(new[] { "301", "302" }, hosts.Get("synchronizace/objedplatbyimportid").Select(c => c.ToString()));
        }
            [Fact]
        public void ImportMode_ImportsOnly_FullSyncAlsoTakesLoginsAndNewerGoodsWatches()
        {
            // LastID 1 in the registry marks watch 1 as already taken.
            hosts.Reset(Petr + "UPDATE dbo.Registry SET Hodnota = '1' WHERE Vlastnik = 'synchro\\sledovani' AND Klic = 'LastID';", @"{
  ""klienti"": [ { ""ID"": 101, ""Fak_nazev"": ""Jana Nová"", ""Fak_email"": ""jana@example.cz"" } ],
  ""loginy"": [ { ""ID_Klient"": 1, ""DateCreated"": ""2024-05-01T12:00:00"", ""DateLastLogin"": ""2025-01-21T13:55:00"" } ],
  ""sledovani"": [ { ""ID"": 1, ""ZboziID"": 4, ""Email"": ""petr@example.cz"" }, { ""ID"": 2, ""ZboziID"": 5, ""Datum"": ""2025-01-18T08:00:00"", ""Email"": ""petr@example.cz"" },
                   { ""ID"": 3, ""ZboziID"": 6, ""Datum"": ""0001-01-01T00:00:00"", ""Email"": ""petr@example.cz"" }, { ""ID"": 4, ""ZboziID"": 6, ""Email"": ""hlidac@example.cz"" } ] }");
            using var con = hosts.Db();
            // -import alone stores customers only: nothing is exported, and logins and watches
            // wait for the full run.
            Assert.Equal(0, hosts.Run("-import"));
            Assert.Equal(2, con.ExecuteScalar<int>("SELECT COUNT(*) FROM Klient"));
            Assert.Empty(hosts.Get("service/state")["Exports"]);
            Assert.Null(con.ExecuteScalar<DateTime?>("SELECT DateLastLogin FROM Klient WHERE ID_Klient = 1"));
            Assert.Equal(0, con.ExecuteScalar<int>("SELECT COUNT(*) FROM wSledovani"));

            // A run without switches is the full sync: it exports both customers and writes
            // customer 1's login times.
            Assert.Equal(0, hosts.Run());
            Assert.Equal(2, hosts.Get("synchronizace/klienti").Count());
            var login = con.QuerySingle("SELECT DateCreated, DateLastLogin FROM Klient WHERE ID_Klient = 1");
            Assert.Equal((new DateTime(2024, 5, 1, 12, 0, 0), new DateTime(2025, 1, 21, 13, 55, 0)), ((DateTime)login.DateCreated, (DateTime)login.DateLastLogin));
            // Only watches above the stored LastID are asked for; the watcher is the customer with that e-mail.
            // Watch 3 has a date SQL Server cannot hold, so LastID stays before it and it is asked for again.
            Assert.Equal(new[] { "2:5:1:2025-01-18", "4:6::" },
                con.Query("SELECT * FROM wSledovani ORDER BY ID_Sledovani").Select(w => $"{w.ID_Sledovani}:{w.ID_Zbozi}:{w.ID_Klient}:{w.Datum:yyyy-MM-dd}"));
            // LastID becomes 2, the last watch before the one that could not be stored. Watch 4 is
            // still stored, with no customer and no date.
            Assert.Equal(new[] { "2" }, con.Query<string>("SELECT Hodnota FROM Registry WHERE Vlastnik = 'synchro\\sledovani' AND Klic = 'LastID'"));
        }
    }
}
