/*
 * Drives the program end to end through the shared Hosts. Each test seeds the database with SQL
 * through Reset, and the import tests also seed the web server's data file with pending webhooks.
 * It then runs the program with its switches and checks the results three ways: rows through
 * Dapper, stored offers and state through Get, and the run's text through Log. The export test
 * runs the program three times on one seed, so each phase builds on the rows and server-side
 * offers left by the one before.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TaldeRia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so these tests never overlap on the
    /// Hosts given to the constructor, which each of them resets before use.
    /// </summary>
    [Collection("hosts")]
    public class AukroTests
    {
        readonly Hosts hosts;
        public AukroTests(Hosts hosts) { this.hosts = hosts; }

        /// <summary>An Aukro offer row (every flag the export reads set).</summary>
        static string Offer(string zbozi, int state, int qty, long category) =>
            "INSERT INTO dbo.Aukro (ID_Zbozi, StateType, Name, Description, AuctionPrice, BuyNowPrice, BuyNowQuantity, CategoryId, ShippingTemplateId, Duration, " +
            "Loc_CountryCode, Loc_City, Loc_PostCode, Attributes, BestOffer, TopOffer, BoldTitle, HighlightOffer, AutoExtend, OnlyVerified, Storno) " +
            $"VALUES ({zbozi}, {state}, N'Kniha', N'<p>Popis</p>', 100, 250.5, {qty}, {category}, 678, 7, 'CZ', 'Praha', '110 00', '[{{\"id\":5,\"value\":\"nová\"}}]', 0, 0, 0, 0, 1, 0, 0);\n";

        /// <summary>The web stand-in's data file with the given Aukro events as pending webhooks (ids from 1).</summary>
        static string Webhooks(params (string type, object detail)[] events) => JsonConvert.SerializeObject(new
        {
            webhooks = events.Select((e, i) => new { id = i + 1, eventDetail = new { eventType = e.type, eventTimestamp = "2025-01-31T10:00:00+01:00", eventDetail = e.detail } })
        });

        /// <summary>
        /// Webhook ids the server lists under Taken.webhooks in its state, as strings. A missing
        /// webhooks list gives an empty array, so the comparison sees no confirmations instead of
        /// throwing.
        /// </summary>
        string[] Confirmed() => (hosts.Get("service/state")["Taken"]["webhooks"] as JArray ?? new JArray()).Select(t => (string)t).ToArray();

        /// <summary>
        /// Seed: offer 1 is for goods with stock 3, and offer 2 is for goods with no stock. Offer 3
        /// has no goods and category 0, and offer 4 has no goods and a valid category. Offer 1 has
        /// one image file present and one missing.
        /// </summary>
        [Fact]
        public void Export_CreatesUpdatesAndEndsOffers()
        {
            hosts.Reset("INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, Storno) VALUES ('ZB1', N'Kniha', 0), ('ZB2', N'Hrnek', 0);\n" +
                "INSERT INTO dbo.SkladPohyby (ID_Zbozi, Datum, Mnoz) VALUES (1, '2025-01-01', 3);\n" +
                Offer("1", 2, 1, 12345) + Offer("2", 2, 1, 12345) + Offer("NULL", 2, 2, 0) + Offer("NULL", 2, 2, 12345) +
                "INSERT INTO dbo.AukroObr (ID_Aukro, Soubor, Poradi) VALUES (1, 'aukro/a.jpg', 1), (1, 'aukro/chybi.jpg', 2);");
            byte[] image = { 1, 2, 3, 4, 5 };
            Directory.CreateDirectory(Path.Combine(hosts.WorkDir, "obrazky", "aukro"));
            File.WriteAllBytes(Path.Combine(hosts.WorkDir, "obrazky", "aukro", "a.jpg"), image);

            Assert.Equal(0, hosts.Run("-base"));
            using var con = hosts.Db();
            var stav = con.Query<(int id, byte state, long? entity)>("SELECT ID_Aukro, StateType, EntityID FROM Aukro ORDER BY ID_Aukro").ToArray();
            // Offers 1 and 4 reach the server and get state 3, and offer 2 gets state 8. Offer 3
            // stays in state 2 with no EntityID, since its create call fails on the category.
            Assert.Equal(new byte[] { 3, 8, 2, 3 }, stav.Select(s => s.state));
            Assert.Null(stav[2].entity);
            // The created offer is read back by its EntityID to check the mapping: renrenorId is
            // ID_Aukro, the post code '110 00' loses its space, and the attributes JSON keeps its
            // non-ASCII value.
            var offer = (JObject)hosts.Get("api/v1/aukro/offers/" + stav[0].entity);
            Assert.Equal(1, (int)offer["renrenorId"]);
            Assert.Equal("11000", (string)offer["location"]["postCode"]);
            Assert.Equal(2, (int)offer["reexposeType"]);
            Assert.Equal("nová", (string)offer["attributes"][0]["value"]);
            // Only a.jpg exists under obrazky/aukro, so one image is sent and the missing one is
            // logged. Its sha256 is the uppercase hex SHA-256 of the five bytes written above.
            var img = Assert.Single(offer["imagesNew"]);
            Assert.Equal(System.Convert.ToHexString(SHA256.HashData(image)), (string)img["sha256"]);
            Assert.Contains("nenalezen soubor", hosts.Log());
            // eMustek rows of Typ 49 for eParametry 2 exist only for the two listed offers, 1 and
            // 4; the failed offers 2 and 3 get none.
            Assert.Equal(new[] { 1, 4 }, con.Query<int>("SELECT Doklad FROM eMustek WHERE Typ = 49 AND ID_eParametry = 2 ORDER BY Doklad"));
            // Ordered by ID_Aukro, the logs hold three entries. Offer 1 has its creation message
            // with the new EntityID, and offer 2 the insufficient-quantity error. Offer 3 has the
            // server's errors as a JSON array of 'field: message' strings.
            var log = con.Query<(int id, string log, bool err)>("SELECT ID_Aukro, Log, IsError FROM AukroLog ORDER BY ID_Aukro").ToArray();
            Assert.Equal((1, $"Založena nabídka č. {stav[0].entity}", false), log[0]);
            Assert.True(log[1].err && log[1].log.Contains("nedostatečného množství"));
            Assert.Equal((3, "[\"categoryId: Kategorie nabídky je povinná.\"]", true), log[2]);

            // Stock 4.5 on the listed offer: the quantity goes out rounded down; eMustek holds the checksums the next run computes.
            con.Execute("INSERT INTO dbo.SkladPohyby (ID_Zbozi, Datum, Mnoz) VALUES (1, '2025-01-02', 1.5)");
            // A run without -base still sends changes: total stock is now 3 + 1.5 = 4.5, and the
            // server receives 4.
            Assert.Equal(0, hosts.Run());
            Assert.Equal(4, (int)hosts.Get("api/v1/aukro/offers/" + stav[0].entity)["buyNowQuantity"]);
            // Both stored checksums equal BINARY_CHECKSUM over the view's current values,
            // Mnoz_dostupne included, so a following run would find offers 1 and 4 unchanged.
            Assert.Equal(2, con.ExecuteScalar<int>("SELECT COUNT(*) FROM vAukro a INNER JOIN eMustek m ON m.Doklad = a.ID_Aukro AND m.Typ = 49 " +
                "WHERE m.BinCheck = BINARY_CHECKSUM(a.ID_Aukro, a.AuctionPrice, a.BuyNowPrice, a.BuyNowQuantity, a.StateType, a.Mnoz_dostupne)"));
            // Only offer 1 gets a Typ 2 log, because its available quantity went from 3 to 4.5
            // while offer 4's checksummed values stayed as before.
            Assert.Equal(new[] { 1 }, con.Query<int>("SELECT ID_Aukro FROM AukroLog WHERE Typ = 2"));
            // Offer 3 is still in state 2, so the second run tries it again and logs a second
            // error.
            Assert.Equal(2, con.ExecuteScalar<int>("SELECT COUNT(*) FROM AukroLog WHERE ID_Aukro = 3 AND IsError = 1"));

            // State 4, and a listed offer without stock, end the offer.
            con.Execute("UPDATE Aukro SET StateType = 4 WHERE ID_Aukro = 1; UPDATE Aukro SET BuyNowQuantity = 0 WHERE ID_Aukro = 4");
            Assert.Equal(0, hosts.Run("-base"));
            // Both rows must be 5, so the query needs no ORDER BY.
            Assert.Equal(new byte[] { 5, 5 }, con.Query<byte>("SELECT StateType FROM Aukro WHERE ID_Aukro IN (1, 4)"));
            Assert.All(new[] { stav[0].entity, stav[3].entity }, e => Assert.Equal("ENDED", (string)hosts.Get("api/v1/aukro/offers/" + e)["status"]));
            // One non-error Typ 3 log per ended offer.
            Assert.Equal(new[] { 1, 4 }, con.Query<int>("SELECT ID_Aukro FROM AukroLog WHERE Typ = 3 AND IsError = 0 ORDER BY ID_Aukro"));
        }

        /// <summary>
        /// Six offers, each targeted by one known item event, plus a CancelBid_v1 event and an
        /// unknown event type; webhook ids run 1 to 8 in the order given.
        /// </summary>
        [Fact]
        public void Import_ItemEventsChangeOffersAndAreConfirmed()
        {
            // Row i gets EntityID 101 + i and state s, so the sixth row, EntityID 106, starts in
            // state 7.
            hosts.Reset(string.Concat(new[] { 3, 3, 3, 3, 3, 7 }.Select((s, i) => $"INSERT INTO dbo.Aukro (EntityID, StateType, Storno) VALUES ({101 + i}, {s}, 0);\n")),
                Webhooks(("ItemBid_v2", new { itemId = 101, amount = 120.5 }),
                    ("ItemExpired_v1", new { itemIds = new[] { 102 } }),
                    ("ItemWon_v1", new { orderItems = new[] { new { orderItemId = 77, itemId = 103, buyerEmail = "jan@example.cz" } } }),
                    ("ItemWonExpired_v1", new { expiredWonItems = new[] { new { orderItemId = 78, itemId = 104, buyerEmail = "eva@example.cz" } } }),
                    ("ItemTerminated_v1", new { itemIds = new[] { 105 } }),
                    ("ItemReexposed_v1", new { reexposedItems = new[] { new { reexposedItemId = 106 } } }),
                    ("CancelBid_v1", new { itemId = 101 }),
                    ("Neznamy_v9", new { })));

            Assert.Equal(0, hosts.Run("-import"));
            using var con = hosts.Db();
            // Per event: the bid leaves 101 at 3 and expiry sets 102 to 7. The win sets 103 to 8,
            // won-expired sets 104 to 9, termination sets 105 to 6, and reexpose moves 106 from 7
            // back to 3.
            Assert.Equal(new byte[] { 3, 7, 8, 9, 6, 3 }, con.Query<byte>("SELECT StateType FROM Aukro ORDER BY ID_Aukro"));
            // The bid is logged against offer 1 (EntityID 101) with its amount, keyed by webhook
            // id 1.
            Assert.Equal((1, 120.5m), con.QuerySingle<(int, decimal)>("SELECT ID_Aukro, Castka FROM AukroLog WHERE WebhookEventID = 1"));
            Assert.Equal(("jan@example.cz", 77L), con.QuerySingle<(string, long)>("SELECT BuyerEmail, OrderItemId FROM AukroLog WHERE WebhookEventID = 3"));
            // Only the six handled events are confirmed; CancelBid_v1 (id 7) and the unknown type
            // (id 8) are logged as unknown and stay unconfirmed.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, Confirmed());
            Assert.Contains("neznámý Webhook: Neznamy_v9 (ID: 8)", hosts.Log());
            Assert.Contains("neznámý Webhook: CancelBid_v1 (ID: 7)", hosts.Log());
        }

        /// <summary>
        /// Order 555 arrives twice, first with items and then empty, plus a payment event. Order
        /// 556 uses a pickup point and an email that matches existing client K000050 apart from
        /// case.
        /// </summary>
        [Fact]
        public void Import_NewOrdersCreateCustomersOrdersAndLines()
        {
            // Builds a NewOrderSubmitted_v2 detail whose billing last name is given, and whose
            // shippingAddress takes one of the two shapes below.
            object Order(long id, string email, string last, string shipping, string payment, double shippingPrice, object address, params object[] items) => new
            {
                orderId = id, buyerNickname = "nick", buyerEmail = email, buyerPhone = "+420777000111", buyerRegNumber = "12345678",
                shipping = new { code = shipping, name = "Doprava " + shipping }, shippingPrice, payment = new { code = payment, name = "Převodem" },
                billingAddress = new { firstName = "Jan", lastName = last, street = "Ulice 1", city = "Praha", zipCode = "11000", country = "Česká republika" },
                shippingAddress = address, orderNote = "Poznámka", orderItems = items
            };
            var standard = new { type = "STANDARD", detail = new { firstName = "Jan", lastName = "Novák", street = "Ulice 1", city = "Praha", zipCode = "11000", country = "Česká republika" } };
            var pickup = new { type = "PICKUP_POINT", detail = new { id = 12345, name = "Výdejna", address = "Ulice 2, Brno" } };
            // Delivery methods 1 and 2 share carrier and service, but only 1 is mapped to
            // eParametry 2. Goods 1 is priced 250 with 21 % VAT, and goods 2 has ZvlastniRez set.
            hosts.Reset("INSERT INTO dbo.Zbozi (Cislo, Nazev_CZ, Storno) VALUES ('ZB1', N'Kniha', 0), ('ZB2', N'Hrnek', 0);\n" +
                "INSERT INTO dbo.Cenik (ID_Zbozi, CenaProdZaklad, CenaProdSazba, CenaProdDPH, CenaProdCelkem, ZvlastniRez, Storno) VALUES (1, 206.61, 21, 43.39, 250, 0, 0), (2, 100, 21, 21, 121, 1, 0);\n" +
                "INSERT INTO dbo.Aukro (ID_Zbozi, EntityID, StateType, Storno) VALUES (1, 201, 8, 0), (2, 202, 8, 0);\n" +
                "INSERT INTO dbo.Klient (Cislo, Fak_nazev, Fak_email, Storno, Aktivni) VALUES ('K000050', N'Stará', 'eva@example.cz', 0, 1);\n" +
                "INSERT INTO dbo.Dopravci (Kod, Nazev, Aktivni) VALUES (3, N'Česká pošta', 1);\n" +
                "INSERT INTO dbo.DopravciSluzby (ID_Dopravci, Nazev_sluzby, Kod_sluzby, Aktivni) VALUES (1, N'Balík Do ruky', 'CP_BDR', 1);\n" +
                "INSERT INTO dbo.ZpDorucNew (ID_StatSkup, ID_Dopravci, ID_DopravciSluzby, Nazev, Aktivni) VALUES (1, 1, 1, N'Do ruky', 1), (1, 1, 1, N'Do ruky 2', 1);\n" +
                "INSERT INTO dbo.ZpDorucNewPlatby (ID_ZpDorucNew, Id_ZpPlatby, Nazev, Aktivni) VALUES (1, 5, N'Převodem', 1), (2, 5, N'Převodem', 1);\n" +
                "INSERT INTO dbo.eParametryZpDorucMustek (ID_eParametry, ID_ZpDoruc) VALUES (2, 1);",
                Webhooks(("NewOrderSubmitted_v2", Order(555, "Jan@Example.cz ", "Novák", "PACKAGE_TO_HAND", "WIRE_TRANSFER", 121, standard,
                        new { orderItemId = 77, itemId = 201, itemName = "Kniha", quantity = 2, amount = 242 },
                        new { orderItemId = 78, itemId = 999, itemName = "Cizí", quantity = 1, amount = 50 })),
                    ("OrderPaid_v1", new { orderIds = 555 }),
                    ("NewOrderSubmitted_v2", Order(556, "EVA@example.cz", "Nová", "AUKRO_BALIKOVNA", "PAY_VIA_AUKRO", 0, pickup,
                        new { orderItemId = 79, itemId = 202, itemName = "Hrnek", quantity = 1, amount = 121 })),
                    ("NewOrderSubmitted_v2", Order(555, "jan@example.cz", "Novák", "PACKAGE_TO_HAND", "WIRE_TRANSFER", 121, standard))));

            Assert.Equal(0, hosts.Run());
            // All four webhooks are confirmed, the repeated 555 included.
            Assert.Equal(new[] { "1", "2", "3", "4" }, Confirmed());
            using var con = hosts.Db();
            var klienti = con.Query<(int id, string cislo, string nazev, string email, string pozn)>("SELECT ID_Klient, Cislo, Fak_nazev, Fak_email, Poznamka FROM Klient ORDER BY ID_Klient").ToArray();
            // Two clients: the repeated 555 creates no third, and 556 reuses K000050, renamed from
            // its billing address as last name then first name.
            Assert.Equal(2, klienti.Length);
            Assert.Equal(("K000050", "Nová Jan"), (klienti[0].cislo, klienti[0].nazev));
            // The new client gets number K000001, its email trimmed and lower-cased from the
            // mixed-case, space-padded form sent, and the buyer's nickname in its note.
            Assert.Equal(("K000001", "Novák Jan", "jan@example.cz", "Aukro nick: nick"), (klienti[1].cislo, klienti[1].nazev, klienti[1].email, klienti[1].pozn));

            var objed = con.Query("SELECT * FROM ObjedHla ORDER BY ID_ObjedHla").ToArray();
            // Two orders: the second submission of 555 adds none.
            Assert.Equal(2, objed.Length);
            var o = objed[0];
            // Order 555 has ID_StavObj 2 after its payment event, while 556, with none, has 1.
            Assert.Equal(("555", 3, klienti[1].id, 2, "OB000001"), ((string)o.ExtID, (int)o.Typ, (int)o.ID_Klient, (int)o.ID_StavObj, (string)o.Cislo));
            // Its delivery is method 1, the one mapped to eParametry 2, not the otherwise
            // identical method 2.
            Assert.Equal((1, 1, "Novák Jan", "11000"), ((int)o.ID_ZpDorucNew, (int)o.ID_ZpDorucNewPlatby, (string)o.Dod_nazev, (string)o.Dod_PSC));
            Assert.Contains("ObjedId: 555", (string)o.Poznamka);
            var pol = con.Query<(int typ, int? zbozi, string nazev, decimal ks, decimal jedn, decimal zaklad, decimal dph, decimal sazba, decimal celkem)>(
                "SELECT Typ, ID_Zbozi, Nazev, Ks, CenaJedn, CenaJednZaklad, CenaJednDPH, CenaSazba, CenaCelkem FROM ObjedPol WHERE ID_ObjedHla = @ID ORDER BY ID_ObjedPol", new { ID = (int)o.ID_ObjedHla }).ToArray();
            Assert.Equal(3, pol.Length);
            // Item 201 maps to goods 1, and amount 242 is taken as the unit price: 242 / 1.21 =
            // 200 base and 42 VAT at the goods' 21 %, total 2 × 242 = 484.
            Assert.Equal((0, 1, null, 2m, 242m, 200m, 42m, 21m, 484m), pol[0]);
            // Item 999 has no offer row, so it becomes a text line named after the item id, with
            // no goods and no VAT.
            Assert.Equal((1, null, "Aukro nabídka č. 999", 1m, 50m, 50m, 0m, 0m, 50m), pol[1]);
            // Shipping line: 121 splits into 100 base and 21 VAT at 21 %.
            Assert.Equal((3, null, "Doprava PACKAGE_TO_HAND", 1m, 121m, 100m, 21m, 21m, 121m), pol[2]);

            o = objed[1];
            // Pickup order: no delivery method, DopravceExterni 1, and the pickup id 12345 stored
            // as '12345B'.
            Assert.Equal(("556", klienti[0].id, 1, (int?)null, (byte)1, "12345B"), ((string)o.ExtID, (int)o.ID_Klient, (int)o.ID_StavObj, (int?)o.ID_ZpDorucNew, (byte)o.DopravceExterni, (string)o.DopravcePobockaID));
            // QuerySingle proves order 556 has exactly one line, so its zero shipping price adds
            // no shipping line.
            var hrnek = con.QuerySingle<(decimal jedn, decimal zaklad, decimal dph)>("SELECT CenaJedn, CenaJednZaklad, CenaJednDPH FROM ObjedPol WHERE ID_ObjedHla = @ID", new { ID = (int)o.ID_ObjedHla });
            // Goods 2 has ZvlastniRez set, so its 121 stays whole as the base with zero VAT
            // despite the 21 % rate.
            Assert.Equal((121m, 121m, 0m), hrnek);
        }
    }
}
