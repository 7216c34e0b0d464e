/*
 * Runs the synchronisation program end to end against the shared Hosts fixture, then reads back
 * what the web service holds and what the eMustek table records for shop 1. Each test seeds its
 * rows through Reset and calls Run one or more times. Between runs it changes rows with Sql or
 * files with Put, so later asserts can check three things: only changed rows are sent again,
 * deleted or withdrawn rows disappear, and failed rows are retried. Log text returned by Run is
 * matched by its Czech fragments, and eMustek rows are picked by Typ, Doklad and ID_eParametry.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TaldeRia.Tests
{
    /// <summary>Full-sync exports to the PelneNor shop (shop 1) and what eMustek keeps of them.</summary>
    [Collection("hosts")]
    public class ExportTests
    {
        /// <summary>
        /// xUnit creates one Hosts for the "hosts" collection and injects it here. Tests in one
        /// collection do not run in parallel, so each test can Reset it first.
        /// </summary>
        readonly Hosts hosts;
        public ExportTests(Hosts hosts) { this.hosts = hosts; }

        /// <summary>Runs TaldeRia, expects exit code 0 and returns the log lines of this run.</summary>
        string Run(params string[] args)
        {
            var run = hosts.RunLogged(args);
            Assert.Equal(0, run.Code);
            return run.Log;
        }

        /// <summary>
        /// Reads a whole collection from the web service. The cast throws if the path returns
        /// anything other than a JSON array.
        /// </summary>
        JArray Shop(string name) => (JArray)hosts.Get("synchronizace/" + name);
        /// <summary>
        /// Single throws when no record, or more than one, carries the ID, so Record also checks
        /// that exactly one exists.
        /// </summary>
        JObject Record(string name, int id) => Shop(name).OfType<JObject>().Single(r => (int)r["ID"] == id);
        /// <summary>
        /// A missing token gives 0 instead of a failed cast. The goods test expects the count to
        /// rise only on runs that send goods changes.
        /// </summary>
        int Katalog() => (int?)hosts.Get("service/state").SelectToken("Service.Katalog.Pocet") ?? 0;
        /// <summary>
        /// Each helper opens and disposes its own connection, so they can be called between runs
        /// without keeping one open.
        /// </summary>
        T Scalar<T>(string sql) { using var con = hosts.Db(); return con.ExecuteScalar<T>(sql); }
        int[] Ids(string sql) { using var con = hosts.Db(); return con.Query<int>(sql).ToArray(); }
        void Sql(string sql) { using var con = hosts.Db(); con.Execute(sql); }
        /// <summary>
        /// Writes under the working folder, which is the current directory during Run, so relative
        /// names in rows such as ZboziObr.Soubor point here. Missing parent folders are created
        /// first.
        /// </summary>
        void Put(string name, byte[] data)
        {
            string path = Path.Combine(hosts.WorkDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        [Fact]
        public void Goods_SentWithLabelsStockPricesValuesAndImages_ThenOnlyChangesAndDeletions()
        {
            // Z2's Export_web_ID '11' contains the digit 1 but does not name shop 1, while '2,1'
            // does, so only Z1 and Z3 should go.
            hosts.Reset(@"INSERT INTO dbo.Vlastnosti (Nazev, Typ, Export_web) VALUES (N'Barva', 1, 1);
                INSERT INTO dbo.Hodnoty (ID_Vlastnosti, Nazev) VALUES (1, N'modrá');
                INSERT INTO dbo.Stitky (Nazev_CZ, Typ, Umisteni, ID_Vlastnosti) VALUES (N'Barevné', 1, 1, 1);
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, Export_web_ID, xGUID) VALUES
                    ('Z1', N'Hrnek', '2,1', 'A1B2C3D4-0000-0000-0000-000000000001'),
                    ('Z2', N'Talíř', '11', 'A1B2C3D4-0000-0000-0000-000000000002'),
                    ('Z3', N'Miska', '1', 'A1B2C3D4-0000-0000-0000-000000000003');
                INSERT INTO dbo.ZboziHodn (ID_Vlastnosti, Hodnota, xGUID) VALUES (1, N'Modrá', 'A1B2C3D4-0000-0000-0000-000000000001');
                INSERT INTO dbo.SkladPohyby (ID_Zbozi, Datum, Mnoz) VALUES (1, '2024-01-01', 5), (3, '2024-01-01', 1);
                INSERT INTO dbo.ObjedHla (ID_StavObj, Datum) VALUES (1, '2024-01-02');
                INSERT INTO dbo.ObjedPol (ID_ObjedHla, ID_Zbozi, Ks) VALUES (1, 1, 2);
                INSERT INTO dbo.Cenik (ID_Zbozi, CenaProdCelkem) VALUES (1, 121), (2, 99);
                INSERT INTO dbo.ZboziObr (ID_Zbozi, Soubor, Export_web) VALUES (1, 'hrnek.jpg', 1);");
            byte[] img = { 1, 2, 3, 4 };
            Put("obrazky/hrnek.jpg", img);

            Run();
            var zbozi = Shop("zbozi");
            Assert.Equal(new[] { 1, 3 }, zbozi.Select(z => (int)z["ID"]));
            // Z1 carries label 1, whose property value comes from ZboziHodn ('Modrá', not the
            // Hodnoty spelling). Its Mnoz is 5 moved in minus 2 ordered = 3.
            Assert.Equal(("1", "Modrá", 3m), ((string)zbozi[0]["Stitky"], (string)zbozi[0]["StitkyPar"], (decimal)zbozi[0]["Mnoz"]));
            // eMustek keeps the same quantity 3 on the goods record, Typ 1 and Doklad 1.
            Assert.Equal(3m, Scalar<decimal>("SELECT Mnoz FROM eMustek WHERE Typ = 1 AND Doklad = 1 AND ID_eParametry = 1"));
            // Z2 also has a price row, but only prices of exported goods are sent.
            Assert.Equal(1, (int)Shop("cenik").Single()["ZboziID"]);
            Assert.Equal(1, (int)Record("zbozihodn", 1)["HodnotyID"]);
            // Image bytes arrive base64-encoded in Img, read from the file named by
            // ZboziObr.Soubor.
            Assert.Equal(Convert.ToBase64String(img), (string)Record("zboziobr", 1)["Img"]);
            Assert.Equal(1, Katalog());

            // A second run with no changes must log no 'ke zpracování' line, and the Katalog count
            // stays at 1.
            Assert.DoesNotContain("ke zpracování", Run());
            Assert.Equal(1, Katalog());

            // Three changes are made: Z1 is renamed, Z3 gets a +2 movement (1 + 2 = 3) and Z1's
            // price goes up. The goods export reports 2 records, Z1 and Z3, and the new price is
            // checked in cenik.
            Sql("UPDATE Zbozi SET Nazev_CZ = N'Hrnek velký' WHERE ID_Zbozi = 1; INSERT INTO SkladPohyby (ID_Zbozi, Datum, Mnoz) VALUES (3, '2024-02-01', 2); UPDATE Cenik SET CenaProdCelkem = 150 WHERE ID_Cenik = 1");
            Assert.Contains("Zboží - export (eshop č. 1): ke zpracování 2 záznam(ů)", Run());
            Assert.Equal("Hrnek velký", (string)Record("zbozi", 1)["Nazev_CZ"]);
            Assert.Equal(3m, (decimal)Record("zbozi", 3)["Mnoz"]);
            Assert.Equal(150m, (decimal)Record("cenik", 1)["CenaProdCelkem"]);
            Assert.Equal(2, Katalog());

            // Deleting Z1 must also remove its price, property value and image from the shop.
            Sql("DELETE FROM Zbozi WHERE ID_Zbozi = 1");
            Run();
            Assert.Equal(new[] { 3 }, Shop("zbozi").Select(z => (int)z["ID"]));
            Assert.Empty(Shop("cenik"));
            Assert.Empty(Shop("zbozihodn"));
            Assert.Empty(Shop("zboziobr"));
            // One row is left among types 1 to 4: Z3's goods record. Z3 never had a price, value
            // or image.
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ IN (1, 2, 3, 4) AND ID_eParametry = 1"));
        }

        [Fact]
        public void Goods_PriceCheckAndArchiveLeaveOutUnpricedAndLongUnmovedGoods()
        {
            // With the price check on, Z2 (ProdCenaOK 0) is left out. With a six-month archive
            // window, Z3 nets to zero with only old movements and is left out. Z4 also nets to
            // zero but moved ten days ago, so it stays, and Z1 still holds one piece.
            hosts.Reset(@"UPDATE ParAplikace SET UseKontrolaProdCena = 1; UPDATE eParametry SET ArchivLastMonth = 6 WHERE ID_eParametry = 1;
                INSERT INTO dbo.Zbozi (Cislo, Export_web_ID, ProdCenaOK) VALUES ('Z1', '1', 1), ('Z2', '1', 0), ('Z3', '1', 1), ('Z4', '1', 1);
                INSERT INTO dbo.SkladPohyby (ID_Zbozi, Datum, Mnoz) VALUES (1, '2020-01-01', 1), (2, '2020-01-01', 1),
                    (3, '2020-01-01', 1), (3, '2020-02-01', -1), (4, '2020-01-01', 1), (4, DATEADD(DAY, -10, GETDATE()), -1);");
            Run();
            Assert.Equal(new[] { 1, 4 }, Shop("zbozi").Select(z => (int)z["ID"]));
        }

        [Fact]
        public void GoodsImages_WithCheckCrc_FileChangeResendsTheImage_MissingFileHoldsBackOnlyItsRow()
        {
            hosts.Reset(@"UPDATE eParametry SET CheckCRC = 1 WHERE ID_eParametry = 1;
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, Export_web_ID) VALUES ('Z1', N'Hrnek', '1');
                INSERT INTO dbo.ZboziObr (ID_Zbozi, Soubor, Export_web) VALUES (1, 'hrnek.jpg', 1);");
            Put("obrazky/hrnek.jpg", new byte[] { 1, 2, 3 });
            Run();
            // With CheckCRC set, the image's eMustek row (Typ 4) stores a checksum of the file,
            // which must be non-zero after the first send.
            long crc = Scalar<long>("SELECT CRC FROM eMustek WHERE Typ = 4 AND Doklad = 1 AND ID_eParametry = 1");
            Assert.NotEqual(0, crc);

            // The file and rows are unchanged, so the second run processes no image.
            Assert.DoesNotContain("Zboží obrázky - export (eshop č. 1):  zpracováno", Run());

            // The new image (last row) names a file not on disk: only that row waits for it.
            byte[] img = { 9, 8, 7, 6 };
            Put("obrazky/hrnek.jpg", img);
            Sql("INSERT INTO ZboziObr (ID_Zbozi, Soubor, Export_web) VALUES (1, 'miska.jpg', 1)");
            string log = Run();
            Assert.Contains("nenalezen soubor", log);
            // The missing file is logged, yet the rewritten hrnek.jpg is still processed as 1
            // record.
            Assert.Contains("Zboží obrázky - export (eshop č. 1):  zpracováno 1", log);
            Assert.Equal(Convert.ToBase64String(img), (string)Record("zboziobr", 1)["Img"]);
            // The stored checksum follows the new file content.
            Assert.NotEqual(crc, Scalar<long>("SELECT CRC FROM eMustek WHERE Typ = 4 AND Doklad = 1 AND ID_eParametry = 1"));
            // No Typ 4 row is written for image 2, so it stays pending for the next run.
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ = 4 AND Doklad = 2"));

            // Once the file exists, the held-back row is sent.
            Put("obrazky/miska.jpg", img);
            Run();
            Assert.Equal(Convert.ToBase64String(img), (string)Record("zboziobr", 2)["Img"]);
        }

        [Fact]
        public void Templates_OnlyThoseTheShopSettingsNameAreSent()
        {
            // The order template 1, the password template 2 and the list '3, 4' (with a space
            // after the comma) select four templates. Template 5 is named by no setting and stays
            // out.
            hosts.Reset(@"INSERT INTO dbo.Sablony (Nazev_sabl, Subjekt) VALUES
                    (N'Objednávka', N'Vaše objednávka'), (N'Heslo', N'Nové heslo'), (N'Vlastní A', 'A'), (N'Vlastní B', 'B'), (N'Nepoužitá', 'X');
                UPDATE eParametry SET ID_SablObjed = 1, ID_SablHeslo = 2, CustomSablonyID = '3, 4' WHERE ID_eParametry = 1;");
            Run();
            Assert.Equal(new[] { 1, 2, 3, 4 }, Shop("sablony").Select(s => (int)s["ID"]));
            Assert.Equal("Vaše objednávka", (string)Record("sablony", 1)["Subjekt"]);
            Assert.Equal(4, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ = 25 AND ID_eParametry = 1"));
        }

        [Fact]
        public void Customers_WithEmailAndSettingsFilterSentWithGroups_ThenTheirAccountBalances_ChangesAndCancellation()
        {
            // K2's e-mail is a single space, which counts as none. K1 is active in groups 3 and 5
            // but not 7. The unpaid −100 credit note gives a balance of 100. The contract lines
            // give 40 (1 × 40, DruhSml 2) and 60 (2 × 30, DruhSml 1).
            hosts.Reset(@"INSERT INTO dbo.Klient (Cislo, Fak_nazev, Fak_email) VALUES ('K1', N'Jan', 'jan@example.cz'), ('K2', N'Bez e-mailu', ' '), ('K3', N'Eva', 'eva@example.cz');
                INSERT INTO dbo.KlientSkupMustek (Id_Klient, ID_KlientSkup, Aktivni) VALUES (1, 3, 1), (1, 5, 1), (1, 7, 0), (3, 3, 1);
                INSERT INTO dbo.ProdejHla (Id_Klient, Typ, Celkem, Uhrazeno, Storno) VALUES (1, 2, -100, 0, 0);
                INSERT INTO dbo.Smlouvy (ID_Klient, DruhSml, StavsmlKod, Storno) VALUES (1, 1, 2, 0), (1, 2, 2, 0);
                INSERT INTO dbo.ZboziPol (ID_Smlouvy, Ks, VyplatitKs, Cena) VALUES (1, 2, 2, 30), (2, 1, 1, 40);");
            string settings = Path.Combine(hosts.WorkDir, "TaldeRia.xml");
            // Fills the settings file's klient_where element with an extra condition. &lt;&gt; is
            // the XML escape of <>, so K3 should be left out.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<klient_where></klient_where>", "<klient_where> AND Cislo &lt;&gt; 'K3'</klient_where>"));
            Run();
            var klient = Shop("klienti").Single();
            Assert.Equal((1, "3;5"), ((int)klient["ID_Klient"], (string)klient["Skupiny"]));
            var konto = Shop("klientimustek").Single();
            Assert.Equal((1, 100m, 40m, 60m), ((int)konto["ID_Doklad"], (decimal)konto["klKonto_dobropisy"], (decimal)konto["klKonto_komise"], (decimal)konto["klKonto_vykup"]));
            // eMustek Typ 5 keeps the three balances that were sent.
            using (var con = hosts.Db())
                Assert.Equal((100m, 40m, 60m), con.QuerySingle<(decimal, decimal, decimal)>("SELECT Konto_dobropis, Konto_komise, Konto_vykup FROM eMustek WHERE Typ = 5 AND ID_eParametry = 1"));

            Assert.DoesNotContain("ke zpracování", Run());
            // A second −50 credit note raises the balance to 150. The customer record itself is
            // unchanged, so no customer export line is expected.
            Sql("INSERT INTO ProdejHla (Id_Klient, Typ, Celkem, Uhrazeno, Storno) VALUES (1, 2, -50, 0, 0)");
            string log = Run();
            Assert.DoesNotContain("Klienti - export", log);
            Assert.Equal(150m, (decimal)Shop("klientimustek").Single()["klKonto_dobropisy"]);

            Sql("UPDATE Klient SET Fak_nazev = N'Jan Novák' WHERE ID_Klient = 1");
            Run();
            Assert.Equal("Jan Novák", (string)Shop("klienti").Single()["Fak_nazev"]);
            // Storno on the customer removes it from the shop.
            Sql("UPDATE Klient SET Storno = 1 WHERE ID_Klient = 1");
            Run();
            Assert.Empty(Shop("klienti"));
        }

        [Fact]
        public void Categories_UnderTheMenuStartAreSentWithTheirImage()
        {
            // With the menu start at 1, its descendants 2 and 3 are sent, but 1 itself is not.
            // Category 3 has Aktivni NULL and still goes. Category 5 (Aktivni 0) and the other
            // root, 4, do not.
            hosts.Reset(@"INSERT INTO dbo.Nomenklatura (ID_NomenVazba, Popis, Img, Aktivni) VALUES
                    (NULL, N'Kuchyň', NULL, 1), (1, N'Hrnky', 'kat/hrnky.png', 1), (2, N'Porcelán', NULL, NULL), (NULL, N'Zahrada', NULL, 1), (1, N'Stará', NULL, 0);
                UPDATE eParametry SET KategMenuStartID = 1 WHERE ID_eParametry = 1;");
            byte[] img = { 5, 6, 7 };
            Put("kat/hrnky.png", img);
            Run();
            Assert.Equal(new[] { 2, 3 }, Shop("kategorie").Select(k => (int)k["ID"]));
            var hrnky = Record("kategorie", 2);
            // The image goes under the name kat_ plus the category ID with the file's extension,
            // its bytes go in Img_img, and the parent ID goes in KategVazbaID.
            Assert.Equal(("kat_2.png", Convert.ToBase64String(img), 1), ((string)hrnky["Img"], (string)hrnky["Img_img"], (int)hrnky["KategVazbaID"]));
            Assert.Equal(2, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ = 26 AND ID_eParametry = 1"));
        }

        [Fact]
        public void Banners_OfTheShopSentWithImages_AndAgainWhenAnImageFileChanges()
        {
            // Header 2 belongs to shop 2, so neither it nor its item reaches shop 1.
            hosts.Reset(@"INSERT INTO dbo.eBaneryHla (ID_eParametry, Typ, Sirka, Vyska) VALUES (1, 1, 800, 200), (2, 1, 400, 100);
                INSERT INTO dbo.eBaneryPol (ID_eBaneryHla, Nazev, Img_CZ, Aktivni, Poradi) VALUES (1, N'Léto', 'ban/leto.png', 1, 1), (2, N'Cizí', NULL, 1, 1);");
            Put("ban/leto.png", new byte[] { 1, 1, 1 });
            Run();
            Assert.Equal(1, (int)Shop("baneryhla").Single()["ID"]);
            Assert.Equal(1, (int)Shop("banerypol").Single()["ID"]);
            // The Typ 45 row for item 1 holds a checksum of its image file.
            long crc = Scalar<long>("SELECT CRC FROM eMustek WHERE Typ = 45 AND Doklad = 1 AND ID_eParametry = 1");
            Assert.NotEqual(0, crc);
            Assert.DoesNotContain("Banery", Run());

            byte[] img = { 2, 2, 2, 2 };
            // Changing only the file's content makes the item pending again.
            Put("ban/leto.png", img);
            Assert.Contains("Banery (položky) - export (eshop č. 1): ke zpracování 1", Run());
            Assert.Equal(Convert.ToBase64String(img), (string)Record("banerypol", 1)["Image_CZ"]);
            Assert.NotEqual(crc, Scalar<long>("SELECT CRC FROM eMustek WHERE Typ = 45 AND Doklad = 1 AND ID_eParametry = 1"));
        }

        [Fact]
        public void ShopParameters_SentWithLogoAndFavicon()
        {
            // Logo and Favicon name files in the working folder. Their bytes arrive base64 in
            // Logo_img and Favicon_img, and Firma is sent as Spolecnost.
            hosts.Reset("UPDATE eParametry SET Logo = 'logo.png', Favicon = 'favicon.ico', Firma = N'Obchod s.r.o.' WHERE ID_eParametry = 1");
            byte[] logo = { 1, 2 }, favicon = { 3, 4 };
            Put("logo.png", logo);
            Put("favicon.ico", favicon);
            Run();
            var par = Shop("parametry").Single();
            Assert.Equal((1, "Obchod s.r.o.", Convert.ToBase64String(logo), Convert.ToBase64String(favicon)),
                ((int)par["ID"], (string)par["Spolecnost"], (string)par["Logo_img"], (string)par["Favicon_img"]));
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ = 10 AND ID_eParametry = 1"));
        }

        [Fact]
        public void ConsignmentContracts_FollowKontoSynchroGroupAndDate_AndAreWithdrawnWhenSwitchedOff()
        {
            // Only S1 qualifies: S2's customer is not in group 9, S3 has StavsmlKod 1 and S4 is
            // dated before KontoSmlouvyOD. S1's line has Ks 2 but VyplatitKs 1 at price 40, so
            // Vyplatit is 1 × 40 = 40.
            hosts.Reset(@"UPDATE eParametry SET KontoSynchro = 1, KontoKlientSkupID = 9, KontoSmlouvyOD = '2023-01-01' WHERE ID_eParametry = 1;
                INSERT INTO dbo.Klient (Cislo, Fak_email) VALUES ('K1', 'jan@example.cz'), ('K2', 'eva@example.cz');
                INSERT INTO dbo.KlientSkupMustek (Id_Klient, ID_KlientSkup, Aktivni) VALUES (1, 9, 1);
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ) VALUES ('Z1', N'Kolo');
                INSERT INTO dbo.Smlouvy (CisloSml, ID_Klient, DruhSml, StavsmlKod, Dat_Smlouvy, Storno) VALUES
                    ('S1', 1, 2, 2, '2024-03-01', 0), ('S2', 2, 2, 2, '2024-03-01', 0), ('S3', 1, 2, 1, '2024-03-01', 0), ('S4', 1, 2, 2, '2022-03-01', 0);
                INSERT INTO dbo.ZboziPol (ID_Zbozi, ID_Smlouvy, Ks, VyplatitKs, Cena, Dat_splat, Storno) VALUES (1, 1, 2, 1, 40, '2024-04-01', 0), (1, 2, 1, 1, 10, '2024-04-01', 0);");
            Run();
            var smlouva = Shop("smlouvy").Single();
            Assert.Equal((1, "S1", 40m), ((int)smlouva["ID"], (string)smlouva["Cislo"], (decimal)smlouva["Vyplatit"]));
            var pol = Shop("smlouvypol").Single();
            Assert.Equal((1, 1, 1m, 40m), ((int)pol["ID"], (int)pol["SmlouvyID"], (decimal)pol["Mnoz_vyplatitAkt"], (decimal)pol["NarokAkt"]));

            // Turning KontoSynchro off withdraws the contract and its line from the shop and
            // deletes their eMustek rows, types 29 and 47.
            Sql("UPDATE eParametry SET KontoSynchro = 0 WHERE ID_eParametry = 1");
            Run();
            Assert.Empty(Shop("smlouvy"));
            Assert.Empty(Shop("smlouvypol"));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ IN (29, 47)"));
        }

        [Fact]
        public void BaseDataMode_ExportsCodeListsAndAukroOffersButNoCustomersOrdersOrGoods()
        {
            hosts.Reset(@"INSERT INTO dbo.Klient (Cislo, Fak_email) VALUES ('K1', 'jan@example.cz');
                INSERT INTO dbo.ObjedHla (ID_Klient, ID_StavObj, Cislo, Datum, Sml_na_dalku, Storno) VALUES (1, 1, 'OB1', '2024-05-01', 0, 0);
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, Export_web_ID) VALUES ('Z1', N'Kolo', '1');
                INSERT INTO dbo.Aukro (Name, StateType, CategoryId, ShippingTemplateId, Duration, BuyNowQuantity, BuyNowPrice, BestOffer, HighlightOffer, TopOffer, OnlyVerified, BoldTitle, AutoExtend, Storno)
                    VALUES (N'Kolo', 2, 100, 5, 7, 1, 500, 0, 0, 0, 0, 0, 0, 0);");
            // -base is passed together with the -q that Hosts.Run always adds. The seeded
            // customer, order and goods must not be sent in this mode.
            Run("-base");
            // The two states come from the sample data.
            Assert.Equal(2, Shop("staty").Count);
            Assert.Equal("Kolo", (string)hosts.Get("api/v1/aukro/offers").Single()["name"]);
            Assert.Empty(Shop("klienti"));
            Assert.Empty(Shop("objedhla"));
            Assert.Empty(Shop("zbozi"));

            // A normal run afterwards does send the customer, the order and the goods.
            Run();
            Assert.Single(Shop("klienti"));
            Assert.Single(Shop("objedhla"));
            Assert.Single(Shop("zbozi"));
        }

        [Fact]
        public void RejectedRecordsLeaveMustekAndAreSentAgain_UnsupportedMethodsAreSkipped()
        {
            // Without the zbozi and zpdoruc entries, zbozisledovani and zpdorucplatby alone do not enable those exports.
            hosts.Reset(@"UPDATE eParametry SET API_token = 'wrong-token', SupportedMethod = REPLACE(REPLACE(REPLACE(SupportedMethod, 'jednotky,', ''), ',zbozi,', ','), ',zpdoruc,', ',') WHERE ID_eParametry = 1;
                SET IDENTITY_INSERT dbo.Meny ON;
                INSERT INTO dbo.Meny (ID_Meny, Kod, Nazev) VALUES (0, 'XXX', N'Bez ID'), (1, 'CZK', N'Koruna');
                SET IDENTITY_INSERT dbo.Meny OFF;
                INSERT INTO dbo.Jednotky (Kod, Popis) VALUES ('ks', N'kus');
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, Export_web_ID) VALUES ('Z1', N'Hrnek', '1');
                INSERT INTO dbo.ZpDorucNew (ID_StatSkup, Nazev, Aktivni, Rezervace) VALUES (1, N'Do ruky', 1, 0);
                INSERT INTO dbo.eParametryZpDorucMustek (ID_eParametry, ID_ZpDoruc) VALUES (1, 1);");
            // The token is wrong, so the shop answers 401 and nothing is sent or recorded in
            // eMustek.
            Assert.Contains("Eshop (č. 1) - status: 401", Run());
            Assert.Empty(Shop("staty"));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE ID_eParametry = 1"));

            Sql("UPDATE eParametry SET API_token = 'pelnenor-token' WHERE ID_eParametry = 1");
            // The web service rejects currency ID 0 and accepts ID 1, so eMustek Typ 16 holds only
            // Doklad 1.
            Assert.Contains("Měny - export (eshop č. 1):  chyba webservice, záznam ID(0)", Run());
            Assert.Equal(2, Shop("staty").Count);
            Assert.Equal(1, (int)Shop("meny").Single()["ID"]);
            Assert.Equal(new[] { 1 }, Ids("SELECT Doklad FROM eMustek WHERE Typ = 16 AND ID_eParametry = 1"));

            // The rejected currency is pending again on the next run. Units are no longer in
            // SupportedMethod and are not even logged.
            string log = Run();
            Assert.Contains("Měny - export (eshop č. 1): ke zpracování 1 záznam(ů)", log);
            Assert.DoesNotContain("Jednotky", log);
            Assert.Empty(Shop("jednotky"));
            Assert.Empty(Shop("zbozi"));
            Assert.Empty(Shop("zpdoruc"));
        }

        [Fact]
        public void CodeLists_EachSentOnce_ThenOnlyChangedRowsAndDeletions()
        {
            hosts.Reset(@"INSERT INTO dbo.eParametryVazby (ID_eParametry, Domena, Def_lang, ID_Meny, Poradi) VALUES (1, 'shop.cz', 'cs', 1, 1);
                INSERT INTO dbo.Meny (Kod, Nazev, Symbol, Vychozi_kurz) VALUES ('CZK', N'Koruna', N'Kč', 1), ('EUR', 'Euro', N'€', 25);
                INSERT INTO dbo.Kurzy (ID_Meny, Datum, Kurz) VALUES (2, '2024-01-01', 25.1);
                INSERT INTO dbo.Jednotky (Kod, Popis) VALUES ('ks', N'kus');
                INSERT INTO dbo.VlastnostiSkup (Nazev_CZ, Poradi) VALUES (N'Vzhled', 1);
                INSERT INTO dbo.Vlastnosti (Nazev, Typ, Export_web, ID_VlastnostiSkup) VALUES (N'Barva', 1, 1, 1);
                INSERT INTO dbo.Hodnoty (ID_Vlastnosti, Nazev) VALUES (1, N'modrá');
                INSERT INTO dbo.Dopravci (Kod, Nazev, Aktivni) VALUES (1, N'Pošta', 1);
                INSERT INTO dbo.DopravciSluzby (ID_Dopravci, Nazev_sluzby, Aktivni) VALUES (1, N'Balík', 1);
                INSERT INTO dbo.ZpPlatby (Popis, Hotovostni) VALUES (N'Hotově', 1);
                INSERT INTO dbo.ZpDorucNew (ID_StatSkup, ID_Dopravci, ID_DopravciSluzby, Nazev, Aktivni, Rezervace) VALUES (1, 1, 1, N'Balík do ruky', 1, 0);
                INSERT INTO dbo.ZpDorucNewPlatby (ID_ZpDorucNew, Id_ZpPlatby, Nazev, Aktivni) VALUES (1, 1, N'Dobírka', 1);
                INSERT INTO dbo.eParametryZpDorucMustek (ID_eParametry, ID_ZpDoruc) VALUES (1, 1);
                INSERT INTO dbo.eParametryZpDorucPlatbyMustek (ID_eParametry, ID_ZpDorucPlatby, BranaKodSluzby) VALUES (1, 1, 5);
                INSERT INTO dbo.Nomenklatura (Kod, Popis, Aktivni) VALUES (1, N'Nádobí', 1);
                INSERT INTO dbo.NomenVlast (ID_Nomenklatura, ID_Vlastnosti, Zdedeno) VALUES (1, 1, 0);
                INSERT INTO dbo.eClankyHla (ID_eParametry, Kod, Nazev) VALUES (1, 1, N'O nás');
                INSERT INTO dbo.eClankyPol (ID_eClankyHla, Platnost_OD, Text_CZ, Aktivni) VALUES (1, '2024-01-01', N'Text', 1);
                INSERT INTO dbo.eRoutyHla (ID_eParametry, Nazev, RoutaTyp, Aktivni) VALUES (1, N'Akce', 1, 1);
                INSERT INTO dbo.eBlackList (ID_eParametry, ID_eParametryVazby, RoutaTyp, RoutaID) VALUES (1, 1, 1, 1);
                INSERT INTO dbo.TypCenik (Nazev, Aktivni) VALUES (N'Základní', 1);");
            Run();
            // Lists each collection the service state reports with a count above zero, sorted in
            // ordinal order. Lists not seeded here, such as staty, come from the sample data.
            Assert.Equal(new[] { "blacklist", "clankyhla", "clankypol", "dopravci", "dopravcisluzby", "hodnoty", "jednotky", "kategorie", "kategorievlast",
                    "kurzy", "meny", "parametry", "parametryvazby", "routy", "staty", "statyskup", "statyskupmustek", "stavobjed", "typcenik",
                    "vlastnosti", "vlastnostiskup", "zpdoruc", "zpdorucplatby", "zpplatby" },
                ((JObject)hosts.Get("service/state")["Exports"]).Properties().Where(p => (int)p.Value > 0).Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));

            // A second run has nothing pending.
            Assert.DoesNotContain("ke zpracování", Run());

            // Two rows are renamed and two lists are emptied. The log is checked only for the
            // currency change.
            Sql("UPDATE Meny SET Nazev = N'Euro (EUR)' WHERE ID_Meny = 2; UPDATE TypCenik SET Nazev = N'Akční'; DELETE FROM Jednotky; DELETE FROM eBlackList;");
            string log = Run();
            Assert.Contains("Měny - export (eshop č. 1): ke zpracování 1 záznam(ů)", log);
            Assert.Equal("Euro (EUR)", (string)Record("meny", 2)["Nazev"]);
            Assert.Equal("Akční", (string)Record("typcenik", 1)["Nazev"]);
            Assert.Empty(Shop("jednotky"));
            Assert.Empty(Shop("blacklist"));
            // Deleted rows also lose their eMustek records, types 19 and 43.
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ IN (19, 43)"));
        }

        [Fact]
        public void Batches_HoldDavkaRecords_OnlyVersion1PelneNorShopsAreServed()
        {
            // Shop 2 gets version 1.0 with only jednotky supported, yet must never appear in the
            // log. 501 units are inserted.
            hosts.Reset(@"UPDATE eParametry SET API_verze = '1.0', SupportedMethod = 'jednotky' WHERE ID_eParametry = 2;
                INSERT INTO dbo.Jednotky (Kod) VALUES " + string.Join(", ", Enumerable.Range(1, 501).Select(i => $"('j{i}')")));
            string log = Run();
            // The 501 units go in two batches: the log first shows a total of 500, then 501.
            Assert.Contains("Jednotky - export (eshop č. 1):  zpracováno 500 záznamů", log);
            Assert.Contains("Jednotky - export (eshop č. 1):  zpracováno 501 záznamů", log);
            Assert.Equal(501, Shop("jednotky").Count);
            Assert.DoesNotContain("eshop č. 2", log);

            // With shop 1 on version 2.0 its unit export stops, so the new unit is not sent and
            // the shop keeps 501.
            Sql("UPDATE eParametry SET API_verze = '2.0' WHERE ID_eParametry = 1; INSERT INTO Jednotky (Kod) VALUES ('nová')");
            Assert.DoesNotContain("Jednotky", Run());
            Assert.Equal(501, Shop("jednotky").Count);
        }

        [Fact]
        public void Orders_SentWithItemsAndActions_ThenChangesAndCancelledItems()
        {
            // OB2's customer has no e-mail and OB3 is old, so only OB1 goes. Its line with goods
            // is named from Zbozi (Hrnek, not the line's own text), and the line without goods
            // keeps its own name.
            hosts.Reset(@"INSERT INTO dbo.Klient (Cislo, Fak_nazev, Fak_email) VALUES ('K1', N'Jan', 'jan@example.cz'), ('K2', N'Bez e-mailu', NULL);
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ) VALUES ('Z1', N'Hrnek');
                INSERT INTO dbo.Akce (Typ, Nazev_CZ, Aktivni, PouzitiTyp) VALUES (1, N'Sleva', 1, 1);
                INSERT INTO dbo.ObjedHla (ID_Klient, ID_StavObj, Cislo, Datum, Sml_na_dalku, Storno) VALUES (1, 1, 'OB1', '2024-05-01', 0, 0), (2, 1, 'OB2', '2024-05-01', 0, 0), (1, 1, 'OB3', '2016-05-01', 0, 0);
                INSERT INTO dbo.ObjedPol (ID_ObjedHla, ID_Zbozi, Ks, CenaJedn, Nazev) VALUES (1, 1, 2, 100, N'hrnek z pokladny'), (1, NULL, 1, 99, N'Doprava'), (2, 1, 1, 100, NULL);
                INSERT INTO dbo.ObjedHlaAkce (ID_ObjedHla, ID_Akce, Voucher, Aktivni) VALUES (1, 1, 'SLEVA10', 1);");
            Run();
            Assert.Equal("OB1", (string)Shop("objedhla").Single()["Cislo"]);
            Assert.Equal(new[] { "Hrnek", "Doprava" }, Shop("objedpol").Select(p => (string)p["Nazev"]));
            Assert.Equal("SLEVA10", (string)Shop("objedakce").Single()["Voucher"]);

            Assert.DoesNotContain("ke zpracování", Run());

            Sql("UPDATE ObjedHla SET ID_StavObj = 3 WHERE ID_ObjedHla = 1; UPDATE ObjedPol SET Storno = 1 WHERE ID_ObjedPol = 2");
            Assert.Contains("Objednávky (hlavičky) - export (eshop č. 1): ke zpracování 1 záznam(ů)", Run());
            Assert.Equal(3, (int)Shop("objedhla").Single()["StavObjID"]);
            Assert.Equal(new[] { 1 }, Shop("objedpol").Select(p => (int)p["ID_ObjedPol"]));
        }

        [Fact]
        public void Promotions_SentWithCustomersGoodsAndProperties_WithdrawnWhenInactive_AndLabels()
        {
            // Promotion 1 (PouzitiTyp 2) is sent with its customer, goods and property rows.
            // Promotion 2 (PouzitiTyp 1) is not.
            hosts.Reset(@"INSERT INTO dbo.Klient (Cislo, Fak_email) VALUES ('K1', 'jan@example.cz');
                INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ) VALUES ('Z1', N'Hrnek');
                INSERT INTO dbo.Vlastnosti (Nazev, Typ, Export_web) VALUES (N'Barva', 1, 1);
                INSERT INTO dbo.Akce (Typ, Nazev_CZ, Aktivni, PouzitiTyp, Voucher) VALUES (1, N'Sleva', 1, 2, 'SLEVA10'), (1, N'Pokladna', 1, 1, NULL);
                INSERT INTO dbo.AkceKlient (ID_Akce, ID_Klient, Voucher) VALUES (1, 1, 'SLEVA10');
                INSERT INTO dbo.AkceZbozi (ID_Akce, ID_Zbozi) VALUES (1, 1);
                INSERT INTO dbo.AkceZboziVlast (ID_Akce, ID_Vlastnosti, sWhere) VALUES (1, 1, N'modrá');
                INSERT INTO dbo.Stitky (Nazev_CZ, Typ, Umisteni) VALUES (N'Novinka', 1, 1);");
            Run();
            Assert.Equal("SLEVA10", (string)Shop("akce").Single()["Voucher"]);
            Assert.Equal(1, (int)Shop("akceklient").Single()["ID_Klient"]);
            Assert.Equal(1, (int)Shop("akcezbozi").Single()["ZboziID"]);
            Assert.Single(Shop("akcezbozivlast"));
            Assert.Equal("Novinka", (string)Shop("stitky").Single()["Nazev_CZ"]);

            // Deactivating promotion 1 withdraws it from the shop.
            Sql("UPDATE Akce SET Aktivni = 0 WHERE ID_Akce = 1");
            Run();
            Assert.Empty(Shop("akce"));
        }

        [Fact]
        public void LastRowThatFails_DoesNotHoldBackTheRowsCollectedBeforeIt()
        {
            // In each unit the last row fails (a NULL read as a value) or is skipped (an order line with unconfirmed shop changes).
            hosts.Reset(@"INSERT INTO dbo.Stat (Kod, Nazev, Aktivni) VALUES ('XX', N'Bez příznaku', NULL);
                INSERT INTO dbo.StatSkupMustek (ID_StatSkup, ID_Stat, Aktivni) VALUES (1, NULL, 1);
                INSERT INTO dbo.Dopravci (Kod, Nazev, Aktivni) VALUES (1, N'Pošta', 1), (NULL, N'Bez kódu', 1);
                INSERT INTO dbo.ZpDorucNew (ID_StatSkup, ID_Dopravci, Nazev, Aktivni, Rezervace) VALUES (1, 1, N'Do ruky', 1, 0), (1, 1, N'Na poštu', 1, NULL);
                INSERT INTO dbo.eParametryZpDorucMustek (ID_eParametry, ID_ZpDoruc) VALUES (1, 1), (1, 2);
                INSERT INTO dbo.Vlastnosti (Nazev, Typ, Export_web) VALUES (N'Barva', 1, 1), (N'Bez typu', NULL, 1);
                INSERT INTO dbo.Stitky (Nazev_CZ, Typ, Umisteni) VALUES (N'Novinka', 1, 1), (N'Bez typu', NULL, 1);
                INSERT INTO dbo.Akce (Typ, Nazev_CZ, Aktivni, PouzitiTyp) VALUES (1, N'Sleva', 1, 2), (NULL, N'Bez typu', 1, 2);
                INSERT INTO dbo.Klient (Cislo, Fak_email) VALUES ('K1', 'jan@example.cz');
                INSERT INTO dbo.ObjedHla (ID_Klient, ID_StavObj, Cislo, Datum, Sml_na_dalku, Storno) VALUES (1, 1, 'OB1', '2024-05-01', 0, 0), (1, 1, 'OB2', '2024-05-01', NULL, 0);
                INSERT INTO dbo.ObjedPol (ID_ObjedHla, Ks, Nazev) VALUES (1, 1, N'Hrnek'), (1, 1, N'Talíř');
                INSERT INTO dbo.eMustek (Typ, Doklad, BinCheck, ID_wObjedPol, ID_eParametry) VALUES (31, 2, 0, 7, 1);
                UPDATE eParametry SET KontoSynchro = 1 WHERE ID_eParametry = 1;
                INSERT INTO dbo.Smlouvy (CisloSml, ID_Klient, DruhSml, StavsmlKod, Dat_Smlouvy, Storno) VALUES ('S1', 1, 2, 2, '2024-03-01', 0), ('S2', 1, NULL, 2, '2024-03-01', 0);");
            Run();
            // Each collection is only required to contain record 1; the failing second row is not
            // asserted either way.
            foreach (var (name, key) in new[] { ("staty", "ID"), ("statyskupmustek", "ID"), ("dopravci", "ID"), ("zpdoruc", "ID"), ("vlastnosti", "ID"),
                ("stitky", "ID"), ("akce", "ID"), ("objedhla", "ID_ObjedHla"), ("objedpol", "ID_ObjedPol"), ("smlouvy", "ID") })
                Assert.Contains(1, Shop(name).Select(r => (int)r[key]));
        }
    }
}
