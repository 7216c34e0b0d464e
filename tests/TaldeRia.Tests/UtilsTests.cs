/*
 * Calls the RenreNor.Utils library directly. It covers marketplace category trees and their cached
 * file, the offer import into the Aukro tables, moving commission goods to a buyout contract, and
 * the MARC 21 and string helpers. The marketplace calls reach the hosts' web server through the
 * static AukroLib.AukroBaseUrl. Each test sets it after Reset and clears it in finally, because
 * every caller shares it. Results report Success 0 or 1, with the payload in Data and the reason
 * in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Newtonsoft.Json.Linq;
using RenreNor.Utils.Classes;
using RenreNor.Utils.Classes.Extensions;
using RenreNor.Utils.Models;
using RenreNor.Utils.Models.Aukro;
using Xunit;

namespace TaldeRia.Tests
{
    /// <summary>The jobs of the RenreNor.Utils library through its public calls.</summary>
    [Collection("hosts")]
    public class UtilsTests
    {
        readonly Hosts hosts;
        public UtilsTests(Hosts hosts) { this.hosts = hosts; }

        /// <summary>
        /// Roots 10, 20 and 30 have parentCategoryId 0; 11 and 12 sit under 10, 13 under 11, and 21
        /// under 20; 30 is both root and leaf.
        /// </summary>
        const string Categories = @"{""categories"": [
            {""id"": 10, ""name"": ""Knihy"", ""parentCategoryId"": 0, ""root"": true}, {""id"": 11, ""name"": ""Beletrie"", ""parentCategoryId"": 10},
            {""id"": 13, ""name"": ""Detektivky"", ""parentCategoryId"": 11, ""leaf"": true}, {""id"": 12, ""name"": ""Odborná literatura"", ""parentCategoryId"": 10, ""leaf"": true},
            {""id"": 20, ""name"": ""Hudba"", ""parentCategoryId"": 0, ""root"": true}, {""id"": 21, ""name"": ""Gramofonové desky"", ""parentCategoryId"": 20, ""leaf"": true},
            {""id"": 30, ""name"": ""Sběratelství"", ""parentCategoryId"": 0, ""root"": true, ""leaf"": true}]}";

        /// <summary>
        /// A new name per call, so no test finds a category file left by another.
        /// </summary>
        string NewFile() => Path.Combine(hosts.WorkDir, Guid.NewGuid() + ".json");

        [Fact]
        public void GetAukroCategories_GivesTreeWithChildIdsOrSortedLeaves()
        {
            hosts.Reset(null, Categories);
            AukroLib.AukroBaseUrl = hosts.WebUrl;
            try
            {
                string file = NewFile();
                // The call downloads into the file. Roots come back sorted by name, and childItems
                // lists a root's own id and then its descendants depth first (10, 11, 13, 12).
                // fullName joins the names from the root with " | ".
                var tree = (List<AukroCategory>)AukroLib.GetAukroCategories(file, "token", false, true, true).Data;
                Assert.True(File.Exists(file));
                Assert.Equal(new[] { "Hudba", "Knihy", "Sběratelství" }, tree.Select(c => c.name));
                Assert.Equal("10;11;13;12", tree[1].childItems);
                Assert.Equal("Knihy | Beletrie | Detektivky", tree[1].child[0].child[0].fullName);

                var leaves = JArray.FromObject(AukroLib.GetAukroCategories(file, "token", false, false, false).Data);
                // Leaves come in order of full name: Hudba | Gramofonové desky (21), Knihy |
                // Beletrie | Detektivky (13), Knihy | Odborná literatura (12), then Sběratelství
                // (30).
                Assert.Equal(new[] { 21, 13, 12, 30 }, leaves.Select(l => (int)l["id"]));
                Assert.Equal("Knihy | Odborná literatura", (string)leaves[2]["full_name"]);

                File.WriteAllText(file, @"{""categories"": [{""id"": 40, ""name"": ""Hračky"", ""parentCategoryId"": 0}]}");   // the file changed since
                // The file is still fresh, so its new content is read instead of being downloaded
                // again.
                Assert.Equal(new[] { "Hračky" }, ((List<AukroCategory>)AukroLib.GetAukroCategories(file, "token", false, true, false).Data).Select(c => c.name));

                File.WriteAllText(file, "<html>");   // a fresh file that is not a category file
                var bad = AukroLib.GetAukroCategories(file, "token", false, true, false);
                // Content that is not a category list gives Success 1 and a message rather than an
                // exception.
                Assert.Equal(1, bad.Success);
                Assert.NotEmpty(bad.ErrorMessage);
            }
            finally { AukroLib.AukroBaseUrl = null; }
        }

        [Fact]
        public void GetAukroUsedCategories_PrunesTreeToGivenIds()
        {
            hosts.Reset(null, Categories);
            AukroLib.AukroBaseUrl = hosts.WebUrl;
            try
            {
                string file = NewFile();
                // Only the branches leading to 13 and 21 remain: 12 is pruned from Knihy, and each
                // childItems holds just the kept path.
                var used = (List<AukroCategory>)AukroLib.GetAukroUsedCategories(file, "token", false, "13, 21").Data;
                Assert.Equal(new[] { "Hudba", "Knihy" }, used.Select(c => c.name));
                Assert.Equal(new[] { "20;21", "10;11;13" }, used.Select(c => c.childItems));
                // A listed category with listed descendants appears once, with them.
                Assert.Equal("10;11;13", ((List<AukroCategory>)AukroLib.GetAukroUsedCategories(file, "token", false, "11, 13").Data).Single().childItems);

                // Ids matching nothing still succeed, with an empty list.
                var unknown = AukroLib.GetAukroUsedCategories(file, "token", false, "999");
                Assert.Equal(0, unknown.Success);
                Assert.Empty((List<AukroCategory>)unknown.Data);
                // The ids must be comma-separated; the same ids joined with semicolons give
                // Success 1.
                Assert.Equal(1, AukroLib.GetAukroUsedCategories(file, "token", false, "13;21").Success);
            }
            finally { AukroLib.AukroBaseUrl = null; }
        }

        [Fact]
        public void LoadAukroFileTmp_DownloadsWhenMissingForcedOrOlderThan3Days()
        {
            hosts.Reset(null, Categories);
            AukroLib.AukroBaseUrl = hosts.WebUrl;
            try
            {
                string file = NewFile();
                // An empty string means success; with no file present, the call downloads one.
                Assert.Equal("", AukroLib.LoadAukroFileTmp(file, "token", false, false));
                Assert.Contains("Detektivky", File.ReadAllText(file));

                // Overwrites and backdates the file, so its content shows whether a later call
                // replaced it.
                void Old(int days) { File.WriteAllText(file, "stary"); File.SetLastWriteTime(file, DateTime.Now.AddDays(-days)); }
                Old(2);
                // A two-day-old file is kept as it is.
                Assert.Equal("", AukroLib.LoadAukroFileTmp(file, "token", false, false));
                Assert.Equal("stary", File.ReadAllText(file));
                // With both flags true the download happens even for a fresh file.
                Assert.Equal("", AukroLib.LoadAukroFileTmp(file, "token", true, true));
                Assert.Contains("Detektivky", File.ReadAllText(file));
                Old(4);
                // At four days the file is past the 3-day limit and is downloaded again.
                Assert.Equal("", AukroLib.LoadAukroFileTmp(file, "token", false, false));
                Assert.Contains("Detektivky", File.ReadAllText(file));

                AukroLib.AukroBaseUrl = "http://127.0.0.1:1";
                Old(4);
                // A failed download returns its error text and leaves the old file in place.
                Assert.NotEqual("", AukroLib.LoadAukroFileTmp(file, "token", false, false));
                Assert.Equal("stary", File.ReadAllText(file));
            }
            finally { AukroLib.AukroBaseUrl = null; }
        }

        /// <summary>
        /// Base64 content served as the offer image; the test compares the saved file with its
        /// decoded bytes.
        /// </summary>
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGM4IScHAAK2AQU0pnWqAAAAAElFTkSuQmCC";

        [Fact]
        public void ImportOffers_StoresOffersWithImagesOnceAndRejectsWrongKey()
        {
            hosts.Reset(null, @"{""pageSize"": 1, ""offers"": [
                {""itemId"": 101, ""name"": ""Kniha"", ""createTime"": ""2025-01-10T10:00:00"", ""status"": ""ACTIVE"", ""auctionPrice"": 0, ""buyNowPrice"": 250.5,
                 ""availableQuantity"": 1, ""attributes"": [{""id"": 1, ""values"": [""nové""]}], ""images"": [{""sizes"": {""largeSizeUrl"": ""{base}/images/offers/101/large/kniha.png""}}]},
                {""itemId"": 102, ""name"": ""Deska"", ""createTime"": ""2025-01-05T08:00:00"", ""status"": ""ENDED"", ""auctionPrice"": 100, ""buyNowPrice"": 0, ""availableQuantity"": 0}],
              ""offerDetails"": {
                ""101"": {""startingTime"": ""2025-01-10T10:00:00"", ""endingTime"": ""2025-01-17T10:00:00"", ""itemType"": ""BUYNOW"", ""itemLocation"": ""Praha"",
                          ""category"": [{""id"": 10, ""name"": ""Knihy""}, {""id"": 11, ""name"": ""Beletrie""}],
                          ""descriptionInHtml"": ""<html><body><p>Pěkná kniha.</p><img src=\""{base}/images/offers/101/large/kniha.png\""></body></html>""},
                ""102"": {""startingTime"": ""2025-01-05T08:00:00"", ""endingTime"": ""2025-01-10T20:00:00"", ""itemType"": ""BIDDING"", ""category"": [{""id"": 20, ""name"": ""Hudba""}]}},
              ""images"": {""offers/101/kniha.png"": """ + Png + @"""}}");
            AukroLib.AukroBaseUrl = hosts.WebUrl;
            try
            {
                string storage = Path.Combine(hosts.WorkDir, "obrazky") + Path.DirectorySeparatorChar;
                var log = new List<string>();
                // Imports for shop 2 with shipping template 5 into the storage folder; the
                // callback keeps only the message of each log entry.
                Result Import(string token, string status = "active,ended") => AukroLib.ImportOffers(new ImportParams { connectionString = hosts.ConnectionString, eParamId = 2, token = token,
                    status = status, shippingTemplatesId = 5, imageStorage = storage }, (e, p, m) => log.Add(m));

                Assert.Equal(0, Import(Hosts.CloudToken).Success);
                string img = Path.Combine("Zbozi", "Aukro", "101_kniha.png");
                using (var con = hosts.Db())
                {
                    var rows = con.Query("SELECT * FROM Aukro ORDER BY ID_Aukro").ToList();
                    Assert.Equal(new long[] { 102, 101 }, rows.Select(r => (long)r.EntityID));   // oldest first, from both pages
                    // Ended offer 102 is stored with StateType 7, active 101 with 3.
                    Assert.Equal(new[] { 7, 3 }, rows.Select(r => (int)r.StateType));
                    // Offer 102 runs five and a half days and is stored as 5; 101 runs exactly 7.
                    Assert.Equal(new[] { 5, 7 }, rows.Select(r => (int)r.Duration));
                    // A zero auction or buy-now price is stored as null.
                    Assert.Equal(new decimal?[] { 100m, null }, rows.Select(r => (decimal?)r.AuctionPrice));
                    Assert.Equal(new decimal?[] { null, 250.5m }, rows.Select(r => (decimal?)r.BuyNowPrice));
                    Assert.Equal(new[] { "Hudba", "Knihy | Beletrie" }, rows.Select(r => (string)r.CategoryId_Full));
                    Assert.All(rows, r => { Assert.True((bool)r.Imported); Assert.Equal(2, (int)r.ID_Eshop); Assert.Equal(5L, (long)r.ShippingTemplateId); });
                    // CategoryId is the last category of the path (11), while CategoryId_Full
                    // joins all its names.
                    Assert.Equal(11L, (long)rows[1].CategoryId);
                    Assert.Equal("[{\"id\":1,\"values\":[\"nové\"]}]", (string)rows[1].Attributes);
                    // Only the body's inner HTML is kept, and the image link is rewritten to the
                    // relative path where the image was saved.
                    Assert.Equal($"<p>Pěkná kniha.</p><img src=\"{img}\">", (string)rows[1].Description);
                    var obr = con.QuerySingle("SELECT * FROM AukroObr");
                    // One AukroObr row per image, numbered from 0.
                    Assert.Equal(((int)rows[1].ID_Aukro, img, 0), ((int)obr.ID_Aukro, (string)obr.Soubor, (int)obr.Poradi));
                    Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(storage + img));
                    // Each stored offer gets a Typ 49 link for shop 2, with Doklad holding its
                    // local key.
                    Assert.Equal(new[] { 1, 2 }, con.Query<int>("SELECT Doklad FROM eMustek WHERE Typ = 49 AND ID_eParametry = 2 ORDER BY Doklad"));
                }

                Assert.Equal(0, Import(Hosts.CloudToken).Success);
                // The second import finds both offers already stored and inserts nothing.
                Assert.Contains("Import nabídky č. 101 neproběhl, již v ContOSu existuje.", log);
                Assert.Contains("Vloženo 0 nových nabídek.", log);
                // A wrong token gives Success 1 and a log line, and the counts below show nothing
                // was written.
                Assert.Equal(1, Import("spatny-klic").Success);
                Assert.Contains(log, m => m.StartsWith("Chyba při načtení základních nabídek"));
                using (var con = hosts.Db())
                    Assert.Equal((2, 1, 2), (con.ExecuteScalar<int>("SELECT COUNT(*) FROM Aukro"), con.ExecuteScalar<int>("SELECT COUNT(*) FROM AukroObr"),
                        con.ExecuteScalar<int>("SELECT COUNT(*) FROM eMustek WHERE Typ = 49")));

                // Every page keeps the status asked for: the ended offer between the two active ones is not taken.
                const string Detail = @"{""startingTime"": ""2025-01-05T08:00:00"", ""endingTime"": ""2025-01-10T08:00:00"", ""itemType"": ""BUYNOW"", ""category"": [{""id"": 20, ""name"": ""Hudba""}]}";
                // Three offers, one per page, with detail records only for the two active ones.
                hosts.Reset(null, @"{""pageSize"": 1, ""offers"": [{""itemId"": 201, ""createTime"": ""2025-01-05T08:00:00"", ""name"": ""A"", ""status"": ""ACTIVE""}, {""itemId"": 202, ""createTime"": ""2025-01-05T08:00:00"", ""name"": ""B"", ""status"": ""ENDED""},
                    {""itemId"": 203, ""createTime"": ""2025-01-05T08:00:00"", ""name"": ""C"", ""status"": ""ACTIVE""}], ""offerDetails"": {""201"": " + Detail + @", ""203"": " + Detail + "}}");
                AukroLib.AukroBaseUrl = hosts.WebUrl;
                Assert.Equal(0, Import(Hosts.CloudToken, "active").Success);
                using (var con = hosts.Db())
                    Assert.Equal(new long[] { 201, 203 }, con.Query<long>("SELECT EntityID FROM Aukro ORDER BY EntityID"));
            }
            finally { AukroLib.AukroBaseUrl = null; }
        }

        [Fact]
        public void KomiseToVykup_MovesUnsettledItemsToNewBuyoutContract()
        {
            // Goods 1 to 4 and contracts KS1 to KS3 get keys in insert order, which the calls
            // below rely on. KS1 holds goods 1 whole with reward 5 and goods 2 with 10 pcs, of
            // which 2 were returned and 3 paid. KS2 holds goods 3 fully returned. KS3 holds goods
            // 3 with 2 pcs and goods 4 with 6 pcs, 1 paid and 1 to pay.
            hosts.Reset(@"INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, ID_Jednotky, ID_Nomenklatura, Komise, Storno, xGUID) VALUES
                ('K1', N'Váza', 2, 7, 1, 0, NULL), ('K2', N'Lampa ', 3, 8, 1, 0, '22222222-2222-2222-2222-222222222222'), ('K3', N'Židle', 2, 7, 1, 0, NULL), ('K4', N'Stůl', 2, 7, 1, 0, NULL);
                INSERT INTO dbo.Cenik (ID_Zbozi, Smluvni, CenaProdCelkem, Storno) VALUES (2, 1, 500, 0);
                INSERT INTO dbo.ZboziObr (ID_Zbozi, Soubor, Storno, Poradi) VALUES (2, 'lampa.jpg', 0, 1);
                INSERT INTO dbo.ZboziHodn (ID_Vlastnosti, Hodnota, xGUID) VALUES (4, N'modrá', '22222222-2222-2222-2222-222222222222');
                INSERT INTO dbo.Smlouvy (CisloSml, DruhSml, ID_Klient, Poznamka, Storno) VALUES ('KS1', 2, 9, N'Komise', 0), ('KS2', 2, 9, N'Vyřízená', 0), ('KS3', 2, 9, N'Dvě', 0);
                INSERT INTO dbo.ParOdmeny (ID_ParOdmeny) VALUES (5);
                UPDATE dbo.CisRady SET PocetNul = 19, Cislo = 41 WHERE Typ = 'ZB';
                INSERT INTO dbo.ZboziPol (ID_Zbozi, ID_Smlouvy, ID_ParOdmeny, Ks, VracenoKs, VyplacenoKs, VyplatitKs, Storno) VALUES
                    (1, 1, 5, 1, 0, 0, 0, 0), (2, 1, NULL, 10, 2, 3, 0, 0), (3, 2, NULL, 1, 1, 0, 0, 0), (3, 3, NULL, 2, 0, 0, 0, 0), (4, 3, NULL, 6, 0, 1, 1, 0);");
            // Contract 1 becomes buyout contract VS000001, whose number is returned in Data.
            var r = KomiseLib.KomiseToVykup(hosts.ConnectionString, 1, false);
            Assert.Equal((0, "VS000001"), (r.Success, (string)r.Data));
            using (var con = hosts.Db())
            {
                var sml = con.QuerySingle("SELECT * FROM Smlouvy WHERE CisloSml = 'VS000001'");
                Assert.Equal((1, "KS1", 9, 5, "Odkup zboží z komisní smlouvy č. KS1"), ((int)sml.DruhSml, (string)sml.DoklZdroj, (int)sml.ID_Klient, (int)sml.ID_ZpVyplaceni, (string)sml.Poznamka));
                // The source contract's note gets a CRLF and a reference to the new contract
                // appended.
                Assert.Equal("Komise\r\nZboží převedeno na výkupní smlouvu č. VS000001", con.ExecuteScalar<string>("SELECT Poznamka FROM Smlouvy WHERE ID_Smlouvy = 1"));
                var pol = con.Query("SELECT * FROM SmlouvyPol WHERE ID_Smlouvy = @id ORDER BY ID_SmlouvyPol", new { id = (int)sml.ID_Smlouvy }).ToList();
                // Lines take name, nomenclature and unit from the goods, with the name trimmed
                // ("Lampa " becomes "Lampa"). The Lampa line has 10 − 2 returned − 3 paid = 5 pcs.
                Assert.Equal(new[] { ("Váza", 1m, 7, 2), ("Lampa", 5m, 8, 3) }, pol.Select(p => ((string)p.Nazev, (decimal)p.Ks, (int)p.ID_Nomenklatura, (int)p.ID_Jednotky)));
                // the whole item moves; the one partly taken keeps 5 pcs and a copy "ZB…" gets the other 5
                var moved = con.QuerySingle("SELECT * FROM ZboziPol WHERE ID_ZboziPol = 1");
                // The whole item moves onto the new contract and its line, and its reward link is
                // cleared.
                Assert.Equal(((int)sml.ID_Smlouvy, (int)pol[0].ID_SmlouvyPol, (int?)null), ((int)moved.ID_Smlouvy, (int)moved.ID_SmlouvyPol, (int?)moved.ID_ParOdmeny));
                // The reward row is deleted and goods 1 no longer counts as commission goods.
                Assert.Equal((0, false), (con.ExecuteScalar<int>("SELECT COUNT(*) FROM ParOdmeny"), con.ExecuteScalar<bool>("SELECT Komise FROM Zbozi WHERE ID_Zbozi = 1")));
                Assert.Equal(5m, con.ExecuteScalar<decimal>("SELECT Ks FROM ZboziPol WHERE ID_ZboziPol = 2"));
                // ZB plus a 19-digit 42 would be 21 characters, so the copy's number keeps ZB and
                // the last 18 digits. The copy keeps the untrimmed name.
                var copy = con.QuerySingle("SELECT * FROM Zbozi WHERE Cislo = 'ZB000000000000000042'");
                Assert.Equal(("Lampa ", false), ((string)copy.Nazev_CZ, (bool)copy.Komise));
                var split = con.QuerySingle("SELECT * FROM ZboziPol WHERE ID_Zbozi = @id", new { id = (int)copy.ID_Zbozi });
                Assert.Equal(((int)sml.ID_Smlouvy, (int)pol[1].ID_SmlouvyPol, 5m), ((int)split.ID_Smlouvy, (int)split.ID_SmlouvyPol, (decimal)split.Ks));
                // The copy gets one non-contract price row and the image row, and the property
                // value is found under its xGUID.
                Assert.Equal((1, 1, "modrá"), (con.ExecuteScalar<int>("SELECT COUNT(*) FROM Cenik WHERE ID_Zbozi = @id AND Smluvni = 0", new { id = (int)copy.ID_Zbozi }),
                    con.ExecuteScalar<int>("SELECT COUNT(*) FROM ZboziObr WHERE ID_Zbozi = @id", new { id = (int)copy.ID_Zbozi }),
                    con.ExecuteScalar<string>("SELECT Hodnota FROM ZboziHodn WHERE xGUID = @g", new { g = (Guid)copy.xGUID })));
            }

            r = KomiseLib.KomiseToVykup(hosts.ConnectionString, 2, false);
            // Contract 2's only item is fully returned, so nothing moves and no number is used:
            // the next contract is still VS000002.
            Assert.Equal((1, "Smlouva neobsahuje žádné zboží, které je možné převést na výkupní smlouvu."), (r.Success, r.ErrorMessage));

            // OnlyOneItem: one summary line carrying every piece taken, whole or split
            r = KomiseLib.KomiseToVykup(hosts.ConnectionString, 3, true);
            Assert.Equal((0, "VS000002"), (r.Success, (string)r.Data));
            using (var con = hosts.Db())
            {
                var pol = con.QuerySingle("SELECT p.* FROM SmlouvyPol p INNER JOIN Smlouvy s ON p.ID_Smlouvy = s.ID_Smlouvy WHERE s.CisloSml = 'VS000002'");
                // The single line holds 6 pcs: goods 3 whole (2) plus goods 4 less 1 paid and 1 to
                // pay (6 − 1 − 1 = 4).
                Assert.Equal(("Odkup zboží z komisní smlouvy č. KS3", 6m), ((string)pol.Nazev, (decimal)pol.Ks));
                Assert.Equal(new[] { 2m, 4m }, con.Query<decimal>("SELECT Ks FROM ZboziPol WHERE ID_SmlouvyPol = @id ORDER BY ID_ZboziPol", new { id = (int)pol.ID_SmlouvyPol }));
            }
        }

        [Fact]
        public void Marc21AndStringExtensions_FollowTheirRules()
        {
            // Here each result adds the next subfield to the previous one, and the uppercase |B is
            // read as a subfield.
            Assert.Equal(new[] { "Praha", "Praha :Odeon", "Praha :Odeon,1975." }, Marc21Functions.ParseMARCValue("|a Praha :|B Odeon,|c 1975."));
            // Here the |b value starts afresh and |c is appended to it with a space; the trailing
            // " :" and " /" are dropped.
            Assert.Equal(new[] { "Babička", "obrazy", "obrazy Němcová" }, Marc21Functions.ParseMARCValue("|a Babička :|b obrazy /|c Němcová"));
            // Without a space after the subfield letter, the value comes back whole as a single
            // item.
            Assert.Equal(new[] { "|aPraha" }, Marc21Functions.ParseMARCValue("|aPraha"));
            // FindMARCValue returns the named subfield's text without its trailing comma; the
            // letter is case-sensitive, so B gives an empty string.
            Assert.Equal("Odeon", Marc21Functions.FindMARCValue("b", "|aPraha :|bOdeon,|c1975."));
            Assert.Equal("", Marc21Functions.FindMARCValue("B", "|aPraha :|bOdeon,|c1975."));
            // Role codes match only in lower case; the upper-case code gives null.
            Assert.Equal(("Ilustrátor", (string)null), (Marc21Functions.GetRoleByCode("ill"), Marc21Functions.GetRoleByCode("ILL")));
            Assert.Equal("Prilis zlutoucky kun", "Příliš žluťoučký kůň".RemoveDiacritics());
            // Trailing characters from the set are stripped one after another. A string made only
            // of them becomes empty, leading ones stay, and null stays null.
            Assert.Equal(("Praha", "", ",a", (string)null), ("Praha :;, ".RemoveTrailingCharacters(",;: "), ":-".RemoveTrailingCharacters(":-"),
                ",a,".RemoveTrailingCharacters(","), ((string)null).RemoveTrailingCharacters(",")));
        }
    }
}
