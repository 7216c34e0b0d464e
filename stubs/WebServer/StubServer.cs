// Stand-in for the PelneNor e-shop web services, the Renrenor cloud API and Aukro's backend:
// the endpoints TaldeRia (002) and RenreNor.Utils (001) call, mapped onto the in-memory Shop.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebServerStub
{
    public static class StubServer
    {
        /// <summary>Builds the server from command-line style arguments: --urls, --data (JSON data file), --token (comma list).</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
            var shop = new Shop(builder.Configuration["data"], builder.Configuration["token"]);
            var app = builder.Build();
            Map(app, shop);
            return app;
        }

        static void Map(WebApplication app, Shop s)
        {
            // PelneNor e-shop: header "token"
            app.MapGet("/service/restarteshop", Api(s, false, (c, b) => Json(s.Restart())));
            app.MapGet("/service/offlineeshop", Api(s, false, (c, b) => Json(s.Offline(c.Request.Headers["State"]))));
            app.MapPost("/service/generatecertificate", Api(s, false, (c, b) => Json(s.Certificate(b as JObject))));
            app.MapPost("/service/changetheme", Api(s, false, (c, b) => Json(s.Theme(b as JObject))));
            app.MapGet("/service/generujkatalog", Api(s, false, (c, b) => Json(s.Katalog())));
            app.MapGet("/synchronizace/klientiimport", Api(s, false, (c, b) => Json(s.Import("Klienti", s.Pending("klienti", "ID")))));
            app.MapGet("/synchronizace/objedhlaimport", Api(s, false, (c, b) => Json(s.Import("Objed", s.Orders()))));
            app.MapGet("/synchronizace/objedplatbyimport", Api(s, false, (c, b) => Json(s.Import("ObjedPlatby", s.Payments()))));
            app.MapGet("/synchronizace/klientiloginimport", Api(s, false, (c, b) => Json(s.Import("Loginy", s.Logins()))));
            app.MapGet("/synchronizace/zbozisledovani", Api(s, false, (c, b) => Json(s.Import("Sledovani", s.Watches(c.Request.Query["ID"])))));
            app.MapPost("/synchronizace/klientiimportid", Api(s, false, (c, b) => Json(s.ConfirmKlient(b as JObject))));
            app.MapPost("/synchronizace/objedhlaimportid", Api(s, false, (c, b) => Json(s.ConfirmObjed(b as JObject))));
            app.MapPost("/synchronizace/objedplatbyimportid", Api(s, false, (c, b) => Json(s.ConfirmPlatba(b))));
            app.MapPost("/synchronizace/{name}", Api(s, false, (c, b) => Json(s.Export(Route(c, "name"), b))));

            // Renrenor cloud: header "X-Renrenor-ApiKey"
            app.MapPost("/api/v1/aukro/offers", Api(s, true, (c, b) => s.CreateOffer(b as JObject)));
            app.MapMethods("/api/v1/aukro/offers/{id:long}", new[] { "PATCH" }, Api(s, true, (c, b) => s.UpdateOffer(long.Parse(Route(c, "id")), b as JObject)));
            app.MapDelete("/api/v1/aukro/offers/{id:long}", Api(s, true, (c, b) => s.EndOffer(long.Parse(Route(c, "id")))));
            app.MapGet("/api/v1/aukro/webhooks", Api(s, true, (c, b) => Json(s.Webhooks())));
            app.MapMethods("/api/v1/aukro/webhooks/{id:long}", new[] { "PATCH" }, Api(s, true, (c, b) => s.ConfirmWebhook(long.Parse(Route(c, "id")))));
            app.MapGet("/api/aukro/offers/list", Api(s, true, (c, b) => Json(s.OfferList(c.Request.Query["status"], c.Request.Query["page"]), c)));

            // Aukro backend (public data, no key checked)
            app.MapGet("/backend-web/api/v2/categories", () => Open(s, () => s.Data("categories") is JToken t ? Json(t is JArray ? new JObject { ["categories"] = t } : t) : Shop.Errors(404, "Kategorie nejsou v datech.")));
            app.MapGet("/backend-web/api/offers/{id}/offerDetail", (HttpContext c, string id) => Open(s, () => s.Data("offerDetails")?[id] is JObject d ? Json(d, c) : Shop.Errors(404, $"Nabídka {id} neexistuje.")));
            app.MapGet("/images/{**path}", (string path) => Open(s, () => s.Image(path) is byte[] img
                ? Results.Bytes(img, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream")
                : Results.NotFound()));

            // Read-back of what the shop received (no token needed)
            app.MapGet("/synchronizace/{name}", (string name) => Open(s, () => Json(s.Received(name))));
            app.MapGet("/service/state", () => Open(s, () => Json(s.State())));
            app.MapGet("/api/v1/aukro/offers", () => Open(s, () => Json(new JArray(s.Offers.Values))));
            app.MapGet("/api/v1/aukro/offers/{id:long}", (long id) => Open(s, () => s.Offers.TryGetValue(id, out var o) ? Json(o) : Shop.Errors(404, $"Nabídka {id} neexistuje.")));
        }

        /// <summary>Checks the token header, reads the JSON body (if any) and runs the handler under the shop's lock.</summary>
        static Func<HttpContext, Task<IResult>> Api(Shop s, bool renrenor, Func<HttpContext, JToken, IResult> handler) => async c =>
        {
            if (!s.TokenOk(c.Request.Headers[renrenor ? "X-Renrenor-ApiKey" : "token"]))
                return renrenor ? Shop.Errors(401, "Neplatný API klíč.") : Json(Shop.SoResult(1, "Neplatný token."), null, 401);
            JToken body = null;
            string text = await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync();
            try { if (text.Trim().Length > 0) body = Shop.Parse(text); }
            catch (JsonException ex) { return renrenor ? Shop.Errors(400, "Neplatný JSON: " + ex.Message) : Json(Shop.SoResult(1, "Neplatný JSON: " + ex.Message), null, 400); }
            lock (s) return handler(c, body);
        };

        static string Route(HttpContext c, string name) => c.Request.RouteValues[name]?.ToString();

        static IResult Open(Shop s, Func<IResult> handler) { lock (s) return handler(); }

        /// <summary>JSON answer; with a request given, "{base}" in the data is replaced by this server's address.</summary>
        internal static IResult Json(JToken t, HttpContext c = null, int status = 200)
        {
            string text = t.ToString(Formatting.None);
            if (c != null) text = text.Replace("{base}", $"{c.Request.Scheme}://{c.Request.Host}");
            return Results.Content(text, "application/json; charset=utf-8", Encoding.UTF8, status);
        }
    }
}
