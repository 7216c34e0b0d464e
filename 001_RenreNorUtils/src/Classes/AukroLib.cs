/*
 * Fetches the marketplace category list into a local JSON file, then returns it either as trees or
 * as a list of leaf categories. It also imports listed offers into the SQL Server database. Each
 * category reader first calls LoadAukroFileTmp, which downloads the file again only when it is
 * missing, stale or forced. The reader then parses the file and builds a tree with GetTree;
 * GetChildItems and FilterCategory work on that tree. ImportOffers reads its settings row, pages
 * through an offer list and fetches each new offer's detail and images. It then inserts the offer,
 * its image rows and an eMustek row in one transaction. AukroBaseUrl is shared static state read
 * by both parts.
 */
using RenreNor.Utils.Models;
using RenreNor.Utils.Models.Aukro;
using RenreNor.Utils.Models.Renrenor;
using Dapper;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;
using static RenreNor.Utils.Classes.ExtensionsLib;

namespace RenreNor.Utils.Classes
{
    /// <summary>
    /// All members are static; the only shared state is AukroBaseUrl and the per-thread cache that
    /// GetTree uses.
    /// </summary>
    public class AukroLib
    {
        /// <summary>
        /// Base address (e.g. "http://127.0.0.1:5080") used instead of both Aukro hosts (backend.aukro.cz
        /// and the sandbox be.djp.aukro.cloud); null keeps the real hosts.
        /// </summary>
        public static string AukroBaseUrl { get; set; }

        /// <summary>
        /// Slouzi k jednorazovemu stazeni kategorii z Aukra
        /// </summary>
        public static Result GetAukroCategories(string fileName, string token, bool sandbox, bool getTree, bool getChildIDs)
        {
            // Success is set to 1 and ErrorMessage filled on any failure, whether LoadAukroFileTmp
            // returns a message or reading, parsing or building the tree throws; otherwise Data
            // holds the category tree or a leaf list.
            Result res = new Result();
            try
            {
                //Aktualizace souboru s kategoriemi
                string error = LoadAukroFileTmp(fileName, token, sandbox, false);
                if (error.Length > 0)
                {
                    res.Success = 1;
                    res.ErrorMessage = error;
                    return res;
                }

                using (StreamReader sr = new StreamReader(fileName))
                {
                    // GetTree with parent 0 starts from the entries whose parentCategoryId is 0,
                    // so the file's flat list becomes a tree of new nodes with fullName paths such
                    // as "Books | Novels".
                    var lCat = GetTree(JsonConvert.DeserializeObject<AukroCategories>(sr.ReadToEnd()).categories, 0, "");
                    if (getTree)
                    {
                        // childItems is filled for every node of each root subtree, because
                        // GetChildItems recurses and assigns the string on each node it visits.
                        if (getChildIDs)
                        {
                            foreach (var node in lCat)
                                node.childItems = GetChildItems(node);
                        }
                        res.Data = lCat;
                        return res;
                    }
                    else
                    {
                        // The flat form keeps only the nodes Flatten yields that have no children,
                        // returns them as anonymous objects with id, name and full_name, and sorts
                        // them by full_name; a category with subcategories is never listed itself.
                        res.Data = lCat.Flatten(f => f.child)
                            .Where(w => !w.child.Any())
                            .Select(s => new { id = s.id, name = s.name, full_name = s.fullName })
                            .OrderBy(o => o.full_name)
                            .ToList();
                        return res;
                    }
                }
            }
            catch (Exception ex)
            {
                res.Success = 1;
                res.ErrorMessage = ex.Message;
                return res;
            }
        }

        /// <summary>
        /// Returns the subtrees of the category tree that lead to any id in targetIDs, a
        /// comma-separated list such as "12,34". int.Parse throws on an empty or non-numeric entry,
        /// as in "" or "12,,34", and the catch turns that into Success 1 with the parse message.
        /// </summary>
        public static Result GetAukroUsedCategories(string fileName, string token, bool sandbox, string targetIDs)
        {
            Result res = new Result();
            try
            {
                //Aktualizace souboru s kategoriemi
                string error = LoadAukroFileTmp(fileName, token, sandbox, false);
                if (error.Length > 0)
                {
                    res.Success = 1;
                    res.ErrorMessage = error;
                    return res;
                }
                using (StreamReader sr = new StreamReader(fileName))
                {
                    var json = sr.ReadToEnd();
                    var _target = targetIDs.Split(',').Select(number => int.Parse(number)).ToList();
                    var allCategories = GetTree(JsonConvert.DeserializeObject<AukroCategories>(json).categories, 0, "");

                    // FilterCategory is applied to each root, and a root is kept only when its
                    // filtered copy has at least one child; the root's own id is not compared with
                    // the targets here.
                    var usedCategories = allCategories
                            .Select(category => FilterCategory(category, _target))
                            .Where(w => w.child.Count > 0).ToList();

                    // childItems is recomputed from the filtered subtree only, so a root 1 left
                    // with leaf children 5 and 9 gets "1;5;9".
                    foreach (var node in usedCategories)
                        node.childItems = GetChildItems(node);                    

                    res.Data = usedCategories;
                }
                Console.WriteLine("");
                return res;
            }
            catch (Exception ex)
            {
                res.Success = 1;
                res.ErrorMessage = ex.Message;
                return res;
            }
        }

        /// <summary>
        /// One per thread, and started again by every top-level call, so each call builds its tree
        /// from the category file it has just read and concurrent callers do not share it.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<int, List<AukroCategory>> memoizationCache = 
            new Dictionary<int, List<AukroCategory>>();

        /// <summary>
        /// Builds the children of parent by selecting the entries with that parentCategoryId. Each
        /// one is copied into a new node whose fullName extends parentCat with " | " and whose
        /// child list comes from a recursive call with its own id; siblings are sorted by name.
        /// Example: parent 0 yields root 1 "Books" with fullName "Books", and its child 4 "Novels"
        /// gets "Books | Novels".
        /// </summary>
        private static List<AukroCategory> GetTree(List<AukroCategory> list, int parent, string parentCat)
        {
            // This is keyed only by parent id, so a top-level call (parent 0) starts a new cache
            // for the list it is given.
            if (parent == 0) memoizationCache = new Dictionary<int, List<AukroCategory>>();
            // A parent id already built in this call returns the same list instance rather than a
            // new copy.
            if (memoizationCache.ContainsKey(parent))
            {
                return memoizationCache[parent];
            }

            var result = list
                .Where(x => x.parentCategoryId == parent)
                .Select(x => new AukroCategory
                {
                    id = x.id,
                    name = x.name,
                    fullName = string.IsNullOrEmpty(parentCat) ? x.name : parentCat + " | " + x.name,
                    parentCategoryId = x.parentCategoryId,
                    active = x.active,
                    root = x.root,
                    leaf = x.leaf,
                    child = GetTree(list, x.id, string.IsNullOrEmpty(parentCat) ? x.name : parentCat + " | " + x.name)
                })
                .OrderBy(o => o.name)
                .ToList();

            memoizationCache[parent] = result;
            return result;
        }

        /// <summary>
        /// Returns the node's id followed, depth first, by the ids of every descendant, joined with
        /// ';'. Through the recursion, the same kind of string is stored in childItems of the node
        /// and of each descendant. For node 5 with children 7 (which has child 9) and 8, the result
        /// is "5;7;9;8", and node 7 gets "7;9".
        /// </summary>
        private static string GetChildItems(AukroCategory node)
        {
            var result = new List<int>();
            result.Add(node.id);
            foreach (var child in node.child)
            {
                // Each child's string is split back into ints so its ids can be merged into this
                // node's list in order.
                result.AddRange(GetChildItems(child).Split(';').Select(int.Parse));
            }
            return node.childItems = string.Join(";", result);
        }

        /// <summary>
        /// Returns a copy of category whose children are only the parts of its subtree that lead to
        /// a target id; the input tree is left unchanged. With A &gt; B &gt; C and target C, B's
        /// copy gets a bare C, and A's copy gets that filtered B. A copy with no children means
        /// nothing below matched, and callers use that to drop it.
        /// </summary>
        private static AukroCategory FilterCategory(AukroCategory category, List<int> targetIds)
        {
            var childCategory = new AukroCategory
            {
                id = category.id,
                name = category.name,
                fullName = category.fullName,
                parentCategoryId = category.parentCategoryId,
                active = category.active,
                root = category.root,
                leaf = category.leaf,
                childItems = category.childItems,
            };

            foreach (var child in category.child)
            {
                // Check if the child should be included in the filtered category
                if (targetIds.Contains(child.id))
                {
                    childCategory.child.Add(
                    new AukroCategory
                    {
                        id = child.id,
                        name = child.name,
                        fullName = child.fullName,
                        parentCategoryId = child.parentCategoryId,
                        active = child.active,
                        root = child.root,
                        leaf = child.leaf,
                        childItems = child.childItems,
                    }
                    );
                }
            }

            // Any child that has matching descendants is added as a filtered subtree. A child that
            // both matches and has matching descendants replaces its bare copy, so it appears once.
            foreach (var child in category.child)
            {
                // If any children of the child should be included, recursively filter and add it
                AukroCategory filteredChild = FilterCategory(child, targetIds);
                if (filteredChild.child.Any())
                {
                    childCategory.child.RemoveAll(c => c.id == child.id);
                    childCategory.child.Add(filteredChild);
                }
                
            }

            return childCategory;
        }

        /// <summary>
        /// Slouzi k aktualizaci souboru s kategoriemi i k jednorazovemu stazeni kategorii z Aukra
        /// </summary>
        /// <param name="fileName">Jmeno vystupniho souboru</param>
        /// <param name="token">Aukro token</param>
        /// <param name="sandbox">instance z Aukro, false - Ostra</param>
        /// <param name="force">Vynuceni aktualizace stazenim, true se provede i kdyz byl soubor vytvoren k dnesnimu datu</param>
        public static string LoadAukroFileTmp(string fileName, string token, bool sandbox, bool force)
        {
            // A download happens when force is true, the file is missing, or its last write time
            // plus 3 days is earlier than now: a file written 2 days ago is reused, one written 4
            // days ago is replaced.
            bool isLoadAukro = false;
            if (File.Exists(fileName) && !force)
            {
                DateTime dFile = File.GetLastWriteTime(fileName).AddDays(3);
                if (DateTime.Now > dFile)
                {
                    isLoadAukro = true;
                }
            }
            else
            {
                isLoadAukro = true;
            }

            if (isLoadAukro)
            {
                try
                {
                    // SecurityProtocol is a process-wide setting, so this also applies to any
                    // other WebClient or HttpWebRequest use in the same process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("Authorization", "Bearer " + token);
                        // AukroBaseUrl, when set, replaces the host for either instance; the path
                        // and the API key header still follow the sandbox flag.
                        string apiURL;
                        if (sandbox)
                        {
                            apiURL = (AukroBaseUrl ?? "https://be.djp.aukro.cloud") + "/backend-web/api/v2/categories";
                            client.Headers.Add("X-Aukro-Api-Key", "<AUKRO_SANDBOX_API_KEY>");
                        }
                        else
                        {
                            apiURL = (AukroBaseUrl ?? "https://backend.aukro.cz") + "/backend-web/api/v2/categories";
                            client.Headers.Add("X-Aukro-Api-Key", "<AUKRO_API_KEY>");
                        }
                        // The download goes to a separate _tmp file, so a failed request throws
                        // before the existing file is touched and the old file stays in use.
                        client.DownloadFile(apiURL, fileName + "_tmp");

                        // File.Move throws when the target already exists, so the old file is
                        // deleted first.
                        if (File.Exists(fileName)) File.Delete(fileName);
                       
                        File.Move(fileName + "_tmp", fileName);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are returned as text rather than thrown; callers treat any non-empty
                    // string as failure, and an empty string means the file is current or freshly
                    // replaced.
                    return ex.Message;
                }
            }
            return "";
        }


        /// <summary>
        /// Writes the response body to outputFile, replacing any file already there, and returns
        /// true; a non-success status returns false without creating the file. Exceptions from the
        /// request or the file are not caught here and reach the caller's per-offer catch.
        /// </summary>
        private static async Task<bool> DownloadAndSaveImagesAsync(HttpClient _client, string imgURL, string outputFile)
        {            
            HttpResponseMessage fileResponse = await _client.GetAsync(imgURL);
            if (fileResponse.IsSuccessStatusCode)
            {
                using (var fileStream = new FileStream(outputFile, FileMode.Create))
                {
                    await fileResponse.Content.CopyToAsync(fileStream);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Progress and errors go only through progressCallback, called as (flag, percentage text,
        /// message), with the flag true on messages about a problem. res only carries Success,
        /// which is set to 1 when a step fails, while the import goes on with the remaining offers
        /// where it can.
        /// </summary>
        public static Result ImportOffers(ImportParams importParams, ExportDll.ProgressCallback progressCallback)
        {
            Result res = new Result();

            // Host used for per-offer detail requests; the settings row can switch it to the
            // sandbox host below.
            var aukroURL = (AukroBaseUrl ?? "https://backend.aukro.cz") + "/backend-web/api/offers";

            // Images are saved under imageStorage\Zbozi\Aukro, and the paths written to the
            // database are made relative to imageStorage.
            string zboziPath = Path.Combine(importParams.imageStorage, "Zbozi", "Aukro");
            progressCallback(false, "", $"Začátek importu: {DateTime.Now}");
            //Nactu si info o aukru
            using (SqlConnection sqlCon = new SqlConnection(importParams.connectionString))
            {
                try
                {
                    sqlCon.Open();
                    // The settings row supplies Api_URL, the base of the server that lists the
                    // offers, and the AukroDemo flag that selects the sandbox host.
                    eParametry eparametr = sqlCon.Query<eParametry>("Select id_eParametry, api_url, aukro_bearer, aukrodemo  from eParametry where id_eparametry = @eParamId", new { eParamId = importParams.eParamId }).FirstOrDefault();
                    
                    if (eparametr.AukroDemo)
                    {
                        aukroURL = (AukroBaseUrl ?? "https://be.djp.aukro.cloud") + "/backend-web/api/offers";
                    }

                    // With deleteData, every earlier imported offer is removed, with its AukroObr
                    // rows deleted first since they refer to id_aukro; rows not marked as imported
                    // stay. Without it, offers already imported are skipped below by EntityID.
                    if (importParams.deleteData)
                    {
                        sqlCon.Execute(@"Delete from AukroObr where id_aukro in (Select id_aukro from Aukro where imported = 1)");
                        sqlCon.Execute(@"Delete from Aukro where imported = 1");
                    }

                    using (var httpClient = new HttpClient(new HttpClientHandler { SslProtocols = SslProtocols.Tls12 }))
                    {
                        try
                        {
                            // The caller's token goes in X-Renrenor-ApiKey, and the User-Agent is
                            // picked at random from Kniha.userAgents; both headers go with every
                            // later request of this client, including offer details and image
                            // downloads.
                            httpClient.DefaultRequestHeaders.Add("X-Renrenor-ApiKey", importParams.token);                            
                            int randomIndex = new Random().Next(Kniha.userAgents.Length);
                            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(Kniha.userAgents[randomIndex]); // modern browser
                            progressCallback(false, "", $"Stažení nabídek.");
                            // A request that throws surfaces through .Result as an
                            // AggregateException and is reported as error (2).
                            HttpResponseMessage httpResponse = httpClient.GetAsync(eparametr.Api_URL + "/api/aukro/offers/list?status=" + importParams.status).Result;

                            // A failed first page ends the import with the response body as the
                            // message, before any offer is inserted.
                            if (!httpResponse.IsSuccessStatusCode)
                            {
                                res.Success = 1;
                                progressCallback(true, "", "Chyba při načtení základních nabídek: " + httpResponse.Content.ReadAsStringAsync().Result);
                                return res;
                            }

                            OffersResult offersJSON = JsonConvert.DeserializeObject<OffersResult>(httpResponse.Content.ReadAsStringAsync().Result);
                            List<Offer> offers = new List<Offer>();

                            if (offersJSON.content.Count > 0)
                                offers.AddRange(offersJSON.content);

                            // The first request returned page 0, so the loop fetches pages 1 to
                            // totalPages-1. A page that fails is reported and the result fails.
                            if (offersJSON.page.totalPages > 1)
                            {
                                progressCallback(false, "", $"Počet stránek k načtení: {offersJSON.page.totalPages}.");
                                for (int page = 1; page < offersJSON.page.totalPages; page++)
                                {
                                    // Progress for page p of n pages is p/(n-1)*100, rounded; with
                                    // 5 pages, page 2 reports 50 and page 4 reports 100.
                                    int percentage = (int)Math.Round((double)page / (offersJSON.page.totalPages - 1) * 100);
                                    progressCallback(false, $"{percentage}", "");

                                    // Later pages use the same status filter as the first one.
                                    httpResponse = httpClient.GetAsync($"{eparametr.Api_URL}/api/aukro/offers/list?status={importParams.status}&page={page}").Result;
                                    if (httpResponse.IsSuccessStatusCode)
                                    {
                                        offersJSON = JsonConvert.DeserializeObject<OffersResult>(httpResponse.Content.ReadAsStringAsync().Result);
                                        if (offersJSON.content.Count > 0)
                                            offers.AddRange(offersJSON.content);
                                    }
                                    else
                                    {
                                        res.Success = 1;
                                        progressCallback(true, "", "Chyba při načtení základních nabídek: " + httpResponse.Content.ReadAsStringAsync().Result);
                                    }
                                }
                            }
                            // Offers are handled in order of createTime, oldest first, so inserted
                            // rows follow creation order.
                            offers = offers.OrderBy(o => o.createTime).ToList();
                            progressCallback(false, "", $"Počet nabídek ke zpracování: {offers.Count}");
                            //Zpracuju nabidky
                            int cntNew = 0;

                            foreach (Offer item in offers)
                            {
                                try
                                {
                                    // Progress is the offer's index divided by count minus 1, and
                                    // Math.Max keeps a single offer from dividing by zero; with 10
                                    // offers, the fourth (index 3) reports 3/9*100 = 33.
                                    int percentage = (int)Math.Round((double)offers.IndexOf(item) / Math.Max(1, offers.Count - 1) * 100);
                                    progressCallback(false, $"{percentage}", "");

                                    // An offer counts as already present when an imported row has
                                    // its itemId as EntityID; such offers get no detail request
                                    // and no image downloads.
                                    if (sqlCon.ExecuteScalar<int?> ("Select id_aukro from Aukro where imported = 1 and EntityID = @itemId", new { itemId = item.itemId }) == null)
                                    {
                                        httpResponse = httpClient.GetAsync($"{aukroURL}/{item.itemId}/offerDetail").Result;
                                        if (!httpResponse.IsSuccessStatusCode)
                                        {
                                            progressCallback(true, "", $"K nabídce č. {item.itemId} se nepodařilo načíst doplňující informace, nabídka nebyla vložena.");
                                            res.Success = 1;
                                            // continue skips only this offer, which has been
                                            // reported, and Success becomes 1.
                                            continue;
                                        }
                                        OfferDetail offerDetail = JsonConvert.DeserializeObject<OfferDetail>(httpResponse.Content.ReadAsStringAsync().Result);

                                        var dostupné_intervaly = new int[] { 3, 5, 7, 10, 30 };
                                        // Duration is the number of calendar days between the
                                        // start and end dates, with times ignored; a value not in
                                        // 3, 5, 7, 10 or 30, such as 4, becomes 7. A missing start
                                        // or end time throws, and the per-offer catch reports it.
                                        int duration = (offerDetail.endingTime.Value.Date - offerDetail.startingTime.Value.Date).Days;
                                        if (!dostupné_intervaly.Contains(duration)) duration = 7;

                                        if (offerDetail.category.Count == 0)
                                        {
                                            progressCallback(true, "", $"K nabídce č. {item.itemId} se nepodařilo dohledat kategorii.");
                                            res.Success = 1;
                                            continue;
                                        }
                                        // The last category entry supplies CategoryId, and all
                                        // entry names joined with " | " give CategoryId_Full, the
                                        // same form GetTree builds for fullName, for example
                                        // "Books | Novels".
                                        long? catid = offerDetail.category.Last().id;
                                        string catids = String.Join(" | ", offerDetail.category.Select(s => s.name).ToList());
                                        string description = "";
                                        // Only the inner HTML of the body element is kept; without
                                        // a body element the description stays empty.
                                        if (offerDetail.descriptionInHtml.Trim().Length > 0)
                                        {
                                            HtmlDocument doc = new HtmlDocument();
                                            doc.LoadHtml(offerDetail.descriptionInHtml.Trim());                                            
                                            HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//body");
                                            if (htmlNode != null) description = htmlNode.InnerHtml;
                                        }


                                        // AuctionPrice is set only for itemType "bidding" in any
                                        // letter case, and a price of 0 becomes null, as does a
                                        // BuyNowPrice of 0. AuctionType is 1 for bidding and 2
                                        // otherwise, and StateType is 7 for ENDED offers and 3 for
                                        // the rest.
                                        Aukro newAukro = new Aukro()
                                        {
                                            CreatedDate = item.createTime,
                                            EntityId = item.itemId,
                                            Name = item.name,
                                            AuctionPrice = offerDetail.itemType.ToLower().Equals("bidding") ? ((item.auctionPrice == 0) ? null : item.auctionPrice) : null,
                                            BuyNowPrice = (item.buyNowPrice == 0) ? null : item.buyNowPrice,
                                            BuyNowQuantity = item.availableQuantity,
                                            Attributes = JsonConvert.SerializeObject(item.attributes, new JsonSerializerSettings
                                            {
                                                NullValueHandling = NullValueHandling.Ignore
                                            }),
                                            StateType = item.status.Equals(OfferStatusType.ENDED) ? (short?)7 : (short?)3,
                                            Storno = false,
                                            Imported = true,
                                            ID_Eshop = eparametr.ID_eParametry,
                                            CategoryId = catid,
                                            CategoryId_Full = catids,
                                            Description = description,
                                            ShippingTemplateId = importParams.shippingTemplatesId,
                                            Loc_City = offerDetail.itemLocation,
                                            Loc_PostCode = offerDetail.postCode,
                                            Loc_CountryCode = "CZ",
                                            BestOffer = offerDetail.bestOfferEnabled,
                                            AutoExtend = offerDetail.infiniteOrder,
                                            AuctionType = offerDetail.itemType.ToLower().Equals("bidding") ? 1 : 2,
                                            ReexposeType = null,
                                            StartingAt = null,
                                            OnlyVerified = false,
                                            TopOffer = offerDetail.ppPriorityList,
                                            BoldTitle = false,
                                            HighlightOffer = false,
                                            Duration = (short)duration
                                        };
                                        List<Tuple<string, string, string>> images = new List<Tuple<string, string, string>>();
                                        foreach (OfferImage image in item.images)
                                        {
                                            // rawData is largeSizeUrl with its second-to-last path
                                            // segment removed, so "a/b/c/d/e.jpg" becomes
                                            // "a/b/c/e.jpg", and the file is saved as
                                            // {itemId}_e.jpg.
                                            string rawData = string.Join("/", image.sizes.largeSizeUrl.Split('/').Reverse().Skip(2).Reverse().Append(image.sizes.largeSizeUrl.Split('/').Last()));
                                            string outputPath = Path.Combine(zboziPath, $"{item.itemId}_{Path.GetFileName(rawData)}");

                                            // CreateDirectory leaves an existing folder as it is,
                                            // so calling it for each image is harmless.
                                            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                                            // Images that fail to download are left out of images,
                                            // so they get no AukroObr row and their URLs are not
                                            // replaced in the description.
                                            if (DownloadAndSaveImagesAsync(httpClient, rawData, outputPath).Result)
                                            {
                                                // Item1 is the local path relative to imageStorage,
                                                // Item2 the shortened URL used for the download, and
                                                // Item3 the original largeSizeUrl.
                                                images.Add(new Tuple<string, string, string>(outputPath.Replace(importParams.imageStorage, ""), rawData, image.sizes.largeSizeUrl));
                                            }
                                        }
                                        // Both URL forms in the description are replaced with the
                                        // local relative path, so the stored HTML points at the
                                        // saved files.
                                        foreach (var image in images)
                                        {
                                            newAukro.Description = newAukro.Description.Replace(image.Item2, image.Item1);
                                            newAukro.Description = newAukro.Description.Replace(image.Item3, image.Item1);
                                        }

                                        // The offer row, its image rows and its eMustek row are
                                        // written in one transaction, so a failure in any insert
                                        // rolls all of them back; image files already saved to
                                        // disk stay.
                                        using (SqlTransaction trans = sqlCon.BeginTransaction())
                                        {
                                            try
                                            {
                                                //Vlozim na aukro
                                                int id_aukro = sqlCon.QuerySingle<int>(@"INSERT INTO [dbo].[Aukro] (CreatedDate,EntityID,Name,Description,AuctionPrice,BuyNowPrice,BuyNowQuantity,
                                                            CategoryId,ShippingTemplateId,Duration,Loc_CountryCode,Loc_City,Loc_PostCode,ReexposeType,StartingAt,Attributes,BestOffer,AuctionType,
                                                            CategoryId_Full,TopOffer,BoldTitle,HighlightOffer,AutoExtend,OnlyVerified,ID_Eshop,StateType,Storno,Imported)
                                                        Values(@CreatedDate,@EntityID,@Name,@Description,@AuctionPrice,@BuyNowPrice,@BuyNowQuantity,@CategoryId,@ShippingTemplateId,@Duration,
                                                            @Loc_CountryCode,@Loc_City,@Loc_PostCode,@ReexposeType,@StartingAt,@Attributes,@BestOffer,@AuctionType,@CategoryId_Full,@TopOffer,
                                                            @BoldTitle,@HighlightOffer,@AutoExtend,@OnlyVerified,@ID_Eshop,@StateType,@Storno,@Imported);SELECT CAST(SCOPE_IDENTITY() AS INT);", newAukro, trans);

                                                //Vlozim obrazky
                                                foreach (var image in images)
                                                {
                                                    // id_aukro is the identity that SCOPE_IDENTITY
                                                    // returns from the insert above; poradi is the
                                                    // image's position in images, starting at 0, which
                                                    // keeps the order of item.images among the
                                                    // downloaded ones.
                                                    sqlCon.Execute("Insert into AukroObr(id_aukro,soubor,poradi) values(@id_aukro, @soubor, @poradi)", new { id_aukro = id_aukro, soubor = image.Item1, poradi = images.IndexOf(image) }, trans);
                                                }

                                                // The eMustek row of the offer just added, so the
                                                // export sees it as already sent.
                                                sqlCon.Execute(@"insert into eMustek (typ, doklad,bincheck,ID_eParametry)
                                                                    select cast(49 as int) as typ, ID_Aukro as doklad, BINARY_CHECKSUM(ID_Aukro, AuctionPrice, BuyNowPrice, BuyNowQuantity, StateType, Mnoz_dostupne) as BinCheck, cast(@eParamId as int) as id_eparametry
                                                                        from vAukro where Imported = 1 and ID_Aukro = @id_aukro", new { eParamId = importParams.eParamId, id_aukro }, trans);
                                                trans.Commit();
                                                cntNew++;
                                            }
                                            catch (Exception )
                                            {
                                                // After the rollback the exception is rethrown to
                                                // the per-offer catch, which reports it and moves on
                                                // to the next offer.
                                                trans.Rollback();
                                                throw;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Already imported offers are reported with the problem
                                        // flag but leave Success unchanged.
                                        progressCallback(true, "", $"Import nabídky č. {item.itemId} neproběhl, již v ContOSu existuje.");
                                    }                                    
                                }
                                catch (Exception ex)
                                {
                                    // Errors from one offer, such as a failed detail parse, image
                                    // download or rolled-back insert, set Success to 1 while the
                                    // loop continues with the next offer.
                                    res.Success = 1;
                                    progressCallback(true, "", $"Chyba (1) při importu nabídky č. {item.itemId} - {ex.Message}, {ex.InnerException}");
                                }
                            }
                            progressCallback(false, "", "");
                            progressCallback(false, "", $"Vloženo {cntNew} nových nabídek.");
                        }
                        catch (Exception ex)
                        {
                            // Error (2) covers failed list requests and anything outside the
                            // per-offer catch; offers committed before it stay in the database.
                            res.Success = 1;
                            progressCallback(true, "", $"Chyba (2): {ex.Message}, {ex.InnerException}");
                        }
                        finally 
                        {
                            if (httpClient != null)
                                httpClient.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Error (3) covers opening the connection, reading the settings row and the
                    // deleteData deletes.
                    res.Success = 1;
                    progressCallback(true, "", $"Chyba (3): {ex.Message}, {ex.InnerException}");
                }
            }
            // ImportOffers sets no Data or ErrorMessage; callers learn details only from
            // progressCallback.
            return res;
        }
    }
}
