// Stand-in for the PelneNor e-shop web services, the Renrenor cloud API and Aukro's backend:
// the shop's in-memory state. Exports are kept by record ID per name, shop-side data comes from
// the JSON data file and is served until TaldeRia confirms it, Aukro offers are created, updated
// and ended here. Generic JSON (Newtonsoft JObject/JArray); JSON names are the ones the callers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebServerStub
{
    sealed class Shop
    {
        // Export names whose record key is not "ID" (the local id of an order, customer, ...).
        static readonly Dictionary<string, string> KeyFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["klienti"] = "ID_Klient", ["klientimustek"] = "ID_Doklad", ["objedhla"] = "ID_ObjedHla", ["objedpol"] = "ID_ObjedPol", ["objedakce"] = "ID_ObjedHlaAkce"
        };

        readonly HashSet<string> tokens;
        readonly string dataDir;
        readonly JObject data;
        readonly Dictionary<string, SortedDictionary<long, JObject>> exports = new Dictionary<string, SortedDictionary<long, JObject>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, JArray> confirms = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, SortedSet<string>> taken = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        readonly JObject service = new JObject { ["Offline"] = false, ["Restarts"] = 0, ["LastRestart"] = null, ["Certifikat"] = null, ["Theme"] = null, ["Katalog"] = null };
        public readonly SortedDictionary<long, JObject> Offers = new SortedDictionary<long, JObject>();
        long nextOfferId;

        public Shop(string dataFile, string tokenList)
        {
            tokens = new HashSet<string>((tokenList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            dataDir = dataFile == null ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Path.GetFullPath(dataFile));
            data = dataFile == null ? new JObject() : (JObject)Parse(File.ReadAllText(dataFile));
            nextOfferId = Math.Max(1000000000, Items("offers").Select(o => Id(o["itemId"])).DefaultIfEmpty(0).Max()) + 1;
        }

        /// <summary>No --token given: every token is accepted.</summary>
        public bool TokenOk(string token) => tokens.Count == 0 || (token != null && tokens.Contains(token));

        public static JToken Parse(string text)
        {
            using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(r);
        }

        public static JObject SoResult(int code, string msg, JArray records = null) => new JObject { ["ResultCode"] = code, ["ResultMsg"] = msg, ["Records"] = records ?? new JArray() };

        /// <summary>ApiErrorResult of the Renrenor cloud.</summary>
        public static IResult Errors(int status, params string[] errors) => StubServer.Json(new JObject { ["errors"] = new JArray(errors) }, null, status);

        static long Id(JToken t) => t != null && long.TryParse(t.ToString(), out long v) ? v : 0;
        static JToken Get(JObject o, string name) => o?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        static string Now() => DateTime.Now.ToString("s");
        static string Sha256(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
        static byte[] Bytes(JToken t) { try { return t?.Type == JTokenType.String ? Convert.FromBase64String((string)t) : null; } catch (FormatException) { return null; } }

        public JToken Data(string key) => data.GetValue(key, StringComparison.OrdinalIgnoreCase);
        IEnumerable<JObject> Items(string kind) => (Data(kind) as JArray ?? new JArray()).OfType<JObject>();
        JObject Find(string kind, string idField, JToken id) => Id(id) > 0 ? Items(kind).FirstOrDefault(o => Id(o[idField]) == Id(id)) : null;
        SortedSet<string> Taken(string kind) => taken.TryGetValue(kind, out var t) ? t : taken[kind] = new SortedSet<string>();
        void Confirm(string name, JToken body) => (confirms.TryGetValue(name, out var a) ? a : confirms[name] = new JArray()).Add(body.DeepClone());

        // ---- Sync exports: POST /synchronizace/<name>, read back by GET ----

        public JObject Export(string name, JToken body)
        {
            if (!(body is JArray list)) return SoResult(1, "Očekáván seznam záznamů.");
            string keyField = KeyFields.TryGetValue(name, out var k) ? k : "ID";
            var store = exports.TryGetValue(name, out var st) ? st : exports[name] = new SortedDictionary<long, JObject>();
            var records = new JArray();
            foreach (var rec in list.Select(t => t as JObject))
            {
                long id = Id(rec?[keyField]);
                bool vymaz = rec?["_Vymaz"]?.Type == JTokenType.Boolean && (bool)rec["_Vymaz"];
                if (id <= 0) { records.Add(Zaznam(0, null, vymaz, 1, $"Záznam nemá {keyField}.")); continue; }
                if (vymaz) store.Remove(id); else store[id] = rec;
                records.Add(Zaznam(id, rec["_BinaryCheck"], vymaz, 0, ""));
            }
            return SoResult(0, "", records);
        }

        static JObject Zaznam(long id, JToken binCheck, bool vymaz, int err, string msg) =>
            new JObject { ["ID"] = id, ["BinCheck"] = binCheck?.DeepClone() ?? JValue.CreateNull(), ["Vymaz"] = vymaz, ["ErrCode"] = err, ["ErrMsg"] = msg };

        /// <summary>Records held under an export name, or the confirmations posted to an ...importid name.</summary>
        public JArray Received(string name) =>
            exports.TryGetValue(name, out var st) ? new JArray(st.Values) : confirms.TryGetValue(name, out var a) ? a : new JArray();

        // ---- Imports: served from the data file until confirmed ----

        public JObject Import(string listName, IEnumerable<JObject> items) => new JObject { ["ResultCode"] = 0, ["ResultMsg"] = "", [listName] = new JArray(items) };

        public IEnumerable<JObject> Pending(string kind, string idField) =>
            Items(kind).Where(o => !Taken(kind).Contains(Id(o[idField]).ToString())).Select(o => (JObject)o.DeepClone()).ToList();

        /// <summary>Orders not yet confirmed; the customer's ID_Klient is filled in once that customer was confirmed.</summary>
        public IEnumerable<JObject> Orders() => Pending("objed", "ID").Select(o =>
        {
            foreach (var n in new[] { "ObjedPol", "ObjedAkce", "ObjedPlatby" }) if (!(o[n] is JArray)) o[n] = new JArray();
            if (!(o["Klient"] is JObject kl)) o["Klient"] = kl = new JObject();
            if (Id(kl["ID_Klient"]) <= 0 && Find("klienti", "ID", kl["ID"]) is JObject known && Id(known["ID_Klient"]) > 0) kl["ID_Klient"] = known["ID_Klient"];
            return o;
        }).ToList();

        /// <summary>Payments not yet confirmed; ID_ObjedHla is filled in from a confirmed order named by ID_wObjedHla.</summary>
        public IEnumerable<JObject> Payments() => Pending("objedPlatby", "ID_ObjedPlatby").Select(p =>
        {
            if (Id(p["ID_ObjedHla"]) <= 0 && Find("objed", "ID", p["ID_wObjedHla"]) is JObject o && Id(o["ID_ObjedHla"]) > 0) p["ID_ObjedHla"] = o["ID_ObjedHla"];
            return p;
        }).ToList();

        /// <summary>Logins have no confirmation: each is served once.</summary>
        public IEnumerable<JObject> Logins() => Items("loginy").Where((l, i) => Taken("loginy").Add(i.ToString())).Select(l => (JObject)l.DeepClone()).ToList();

        /// <summary>Goods watches with ID above the one asked for, in ID order.</summary>
        public IEnumerable<JObject> Watches(string fromId) => Items("sledovani").Where(w => Id(w["ID"]) > Id(fromId)).OrderBy(w => Id(w["ID"])).Select(w => (JObject)w.DeepClone()).ToList();

        public JObject ConfirmKlient(JObject b)
        {
            var k = Find("klienti", "ID", b?["ID_wKlient"]);
            if (k == null || Id(b["ID_Klient"]) <= 0) return SoResult(1, $"Klient (ID_wKlient: {b?["ID_wKlient"]}) v e-shopu neexistuje nebo chybí ID_Klient.");
            k["ID_Klient"] = b["ID_Klient"];
            if (b["Cislo"]?.Type == JTokenType.String) k["Cislo"] = b["Cislo"];
            Taken("klienti").Add(Id(k["ID"]).ToString());
            Confirm("klientiimportid", b);
            return SoResult(0, "");
        }

        public JObject ConfirmObjed(JObject b)
        {
            var o = Find("objed", "ID", b?["ID_wObjedHla"]);
            if (o == null || Id(b["ID_ObjedHla"]) <= 0) return SoResult(1, $"Objednávka (ID_wObjedHla: {b?["ID_wObjedHla"]}) v e-shopu neexistuje nebo chybí ID_ObjedHla.");
            o["ID_ObjedHla"] = b["ID_ObjedHla"];
            foreach (var (list, web, local, target) in new[] { ("Polozky", "ID_wObjedPol", "ID_ObjedPol", "ObjedPol"), ("Akce", "ID_wObjedHlaAkce", "ID_ObjedHlaAkce", "ObjedAkce") })
                foreach (var c in (b[list] as JArray ?? new JArray()).OfType<JObject>())
                    if ((o[target] as JArray)?.OfType<JObject>().FirstOrDefault(p => Id(p["ID"]) == Id(c[web])) is JObject item) item[local] = c[local];
            Taken("objed").Add(Id(o["ID"]).ToString());
            Confirm("objedhlaimportid", b);
            return SoResult(0, "");
        }

        public JObject ConfirmPlatba(JToken b)
        {
            var p = Find("objedPlatby", "ID_ObjedPlatby", b is JObject o ? o["ID_ObjedPlatby"] : b);
            if (p == null) return SoResult(1, $"Platba (ID_ObjedPlatby: {b}) v e-shopu neexistuje.");
            Taken("objedPlatby").Add(Id(p["ID_ObjedPlatby"]).ToString());
            Confirm("objedplatbyimportid", b);
            return SoResult(0, "");
        }

        // ---- Service calls ----

        public JObject Restart()
        {
            service["Restarts"] = (int)service["Restarts"] + 1;
            service["LastRestart"] = Now();
            return SoResult(0, "E-shop byl restartován.");
        }

        public JObject Offline(string state)
        {
            if (!bool.TryParse(state, out bool offline)) return SoResult(1, "Chybí nebo je neplatná hlavička State.");
            service["Offline"] = offline;
            return SoResult(0, offline ? "E-shop je offline." : "E-shop je online.");
        }

        public JObject Certificate(JObject b)
        {
            var file = Bytes(b?["Soubor"]);
            if (file == null || file.Length == 0) return SoResult(1, "Chybí soubor certifikátu.");
            service["Certifikat"] = new JObject { ["Typ"] = b["Typ"], ["Password"] = b["Password"], ["Velikost"] = file.Length, ["SHA256"] = Sha256(file), ["Datum"] = Now() };
            return SoResult(0, "Certifikát byl uložen.");
        }

        public JObject Theme(JObject b)
        {
            var file = Bytes(b?["Soubor"]);
            if (file == null || file.Length == 0 || string.IsNullOrWhiteSpace((string)b["Nazev"])) return SoResult(1, "Chybí název nebo soubor barevného schématu.");
            service["Theme"] = new JObject { ["Nazev"] = b["Nazev"], ["Velikost"] = file.Length, ["SHA256"] = Sha256(file), ["Datum"] = Now() };
            return SoResult(0, "Barevné schéma bylo nastaveno.");
        }

        /// <summary>Generates the catalogue from the goods and categories the shop holds.</summary>
        public JObject Katalog()
        {
            int zbozi = Received("zbozi").Count, kategorie = Received("kategorie").Count;
            service["Katalog"] = new JObject { ["Zbozi"] = zbozi, ["Kategorie"] = kategorie, ["Datum"] = Now(), ["Pocet"] = ((int?)(service["Katalog"] as JObject)?["Pocet"] ?? 0) + 1 };
            return SoResult(0, $"Katalog: {zbozi} zboží, {kategorie} kategorií.");
        }

        public JObject State() => new JObject
        {
            ["Service"] = service.DeepClone(),
            ["Exports"] = new JObject(exports.Select(e => new JProperty(e.Key, e.Value.Count))),
            ["Taken"] = new JObject(taken.Select(t => new JProperty(t.Key, new JArray(t.Value)))),
            ["Offers"] = Offers.Count,
        };

        // ---- Renrenor cloud: Aukro offers and webhooks ----

        public IResult CreateOffer(JObject b)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(Get(b, "name")?.ToString())) errors.Add("name: Název nabídky je povinný.");
            if (Id(Get(b, "categoryId")) <= 0) errors.Add("categoryId: Kategorie nabídky je povinná.");
            if (errors.Count > 0) return Errors(400, errors.ToArray());
            var offer = (JObject)b.DeepClone();
            foreach (var img in (Get(offer, "imagesNew") as JArray ?? new JArray()).OfType<JObject>())
            {
                var fs = img.Properties().FirstOrDefault(p => p.Name.Equals("fileStream", StringComparison.OrdinalIgnoreCase));
                var bytes = Bytes(fs?.Value);
                if (bytes == null || bytes.Length == 0) return Errors(400, $"imagesNew: obrázek {Get(img, "fileName")} nemá data.");
                fs.Remove();
                img["size"] = bytes.Length;
                img["sha256"] = Sha256(bytes);
            }
            long id = nextOfferId++;
            offer["aukroOfferId"] = id;
            offer["status"] = "ACTIVE";
            offer["created"] = Now();
            Offers[id] = offer;
            return StubServer.Json(new JObject { ["aukroOfferId"] = id });
        }

        public IResult UpdateOffer(long id, JObject b)
        {
            if (!Offers.TryGetValue(id, out var offer)) return Errors(404, $"Nabídka {id} neexistuje.");
            if ((string)offer["status"] == "ENDED") return Errors(400, $"Nabídka {id} je ukončena.");
            if (Get(b, "buyNowQuantity") is JToken q && Id(q) < 0) return Errors(400, "buyNowQuantity: Množství nesmí být záporné.");
            foreach (var p in b?.Properties() ?? Enumerable.Empty<JProperty>()) offer[p.Name] = p.Value.DeepClone();
            offer["updated"] = Now();
            return StubServer.Json(offer);
        }

        public IResult EndOffer(long id)
        {
            if (!Offers.TryGetValue(id, out var offer)) return Errors(404, $"Nabídka {id} neexistuje.");
            if ((string)offer["status"] == "ENDED") return Errors(400, $"Nabídka {id} již byla ukončena.");
            offer["status"] = "ENDED";
            offer["ended"] = Now();
            return StubServer.Json(offer);
        }

        /// <summary>Events not yet confirmed; eventDetail is sent as a string (the data file may hold it as an object).</summary>
        public JArray Webhooks() => new JArray(Items("webhooks").Where(w => !Taken("webhooks").Contains(Id(Get(w, "id")).ToString())).Select(w =>
        {
            var d = Get(w, "eventDetail");
            return new JObject { ["id"] = Id(Get(w, "id")), ["eventDetail"] = d?.Type == JTokenType.String ? d.DeepClone() : (JToken)d?.ToString(Formatting.None) };
        }));

        public IResult ConfirmWebhook(long id)
        {
            if (!Items("webhooks").Any(w => Id(Get(w, "id")) == id)) return Errors(404, $"Událost {id} neexistuje.");
            Taken("webhooks").Add(id.ToString());
            return StubServer.Json(new JObject { ["id"] = id, ["confirmed"] = true });
        }

        /// <summary>Offer list for AukroLib.ImportOffers: filtered by status (comma list), paged by the data file's pageSize (default 20).</summary>
        public JObject OfferList(string status, string page)
        {
            var wanted = (status ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var all = Items("offers").Where(o => wanted.Length == 0 || wanted.Contains(Get(o, "status")?.ToString(), StringComparer.OrdinalIgnoreCase)).ToList();
            int size = Math.Max(1, (int?)Data("pageSize") ?? 20), number = int.TryParse(page, out int n) ? n : 0;
            return new JObject
            {
                ["content"] = new JArray(all.Skip(number * size).Take(size).Select(o => o.DeepClone())),
                ["page"] = new JObject { ["size"] = size, ["number"] = number, ["totalElements"] = all.Count, ["totalPages"] = (all.Count + size - 1) / size },
            };
        }

        /// <summary>An image of the data file: Base64, or "file:" and a path relative to the data file.</summary>
        public byte[] Image(string path)
        {
            var v = (Data("images") as JObject)?[path];
            if (v?.Type != JTokenType.String) return null;
            string s = (string)v;
            if (!s.StartsWith("file:")) return Bytes(v);
            string file = Path.Combine(dataDir, s.Substring(5));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
    }
}
