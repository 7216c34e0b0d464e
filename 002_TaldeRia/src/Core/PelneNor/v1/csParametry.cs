/*
 * Sends one eshop's parameter record to that eshop's web API and keeps the eMustek change-tracking
 * table in step with it. The constructor builds a query that compares a BINARY_CHECKSUM of the
 * eshop's eParametry row with the checksum stored in eMustek for the same type and eshop, so only
 * new, changed or deleted records come back. ExportOwn reads rows in _data, which carry the
 * columns that query selects, maps each one to a cParametry object and loads its favicon and logo
 * files. It posts the objects in batches as JSON and passes each OK response to
 * ExportResultProcess. SaveMustek writes the checksum for a returned record into eMustek, or
 * deletes that record's entry.
 */
using RenreNor.Data.Models.DB;
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net.Http;
using RenreNor.Data.Models.Synchronizace;
using Newtonsoft.Json;
using System.Data.SqlClient;
using ElreTec.Core.Extensions;

namespace TaldeRia.Core.PelneNor.v1
{
    /// <summary>
    /// Parameters export for one eshop, built on _RenrenorBase. It supplies its own query, row
    /// mapping and eMustek write for the parameters type.
    /// </summary>
    class csParametry : _RenrenorBase
    {
        /// <summary>
        /// Only sets up _param: the log caption, the tracking type, the checksummed column list and
        /// the change-detection query. No data is read here.
        /// </summary>
        public csParametry(Models.Eshop pEshop) : base(pEshop)
        {
            // Every log line below starts with this prefix, so messages from several eshops can be
            // told apart by ID.
            _param.CaptionExp = "Parametry - export (eshop č. " + _eshop.ID + "): ";
            // This type is the Typ value that filters and writes eMustek rows. It also selects the
            // eshop's supported checksum field list that is passed to GetJoinString.
            _param.BinCheckTyp = enBinCheckTyp.Parametry;
            //eshop dle ID pro export
            _param.BinCheckFields = @"ID_eParametry, pRadaObjed, RadaObjed, Objednavat, ID_SablObjed, ID_SablHeslo, ID_SablRegistrace, ID_SablKontForm, Kos_pocpol, Kos_blokace, ID_SablRezervace, ID_SablWishlist, Aviza_Use, Aviza_Minut,
                Aviza_MaxPocEmail, API_kod, MenyUse, VlastnostiSearch, KategorieUse, EshopAppName, pKontaktOsoba, pUlice, pMisto, pPSC, pStat, pTelefon, pMobil, pEmailAdresa, pEmailJmeno, CAST(pPoznamka as varchar(max)),
                ID_eClanekOffline, Facebook, Twitter, Instagram, Youtube, SelfHosting, smtp_server, smtp_login, smtp_psw, smtp_port, RequireConfirmedEmail, pswRequireUppercase, pswRequireLowercase, pswRequireNonAlphanumeric, pswRequireDigit, 
                pswRequiredLength, pswRequiredUniqueChars, loMaxFailedAccessAttempts, loLockoutOnFailure, loDefaultLockoutTimeSpan, coExpireTimeSpan, coSlidingExpiration, Logo, LangUse, Captcha_SiteKey, Captcha_SecretKey, CaptchaUse,
                CAST(MenuHeader as varchar(max)), CAST(MenuMain as varchar(max)), CAST(MenuFooter1 as varchar(max)), CAST(MenuFooter2 as varchar(max)), KategMenuStartID, CAST(Maplink as varchar(max)), LangRedirect, Firma, IC, DIC, Rejstrik,
                Favicon, ShowKategType, ShowStockType, CAST(HeaderMeta as varchar(max)), CAST(FooterMeta as varchar(max)),Def_lang,FulltextSearch,FilterPropertyType,ProductOnPage,ShowStockStateType,ShowStockStateLimit,Title_default,
                Keywords_default,Description_default,ImgProcessSmall,ImgProcessMiddle,ImgProcessHigh,GroupingProperties,BodyTopMeta,HomePageType,PlatebniBranaType,CustomerNr,CustomerDesc,PrivateKeyPsw,IsSandBox,PrivateKeyFile,MobileLogoText,
                DlazdiceHTML_CZ,DlazdiceHTML_EN,DlazdiceHTML_DE,DlazdiceHTML_SK,DlazdiceType";

            // The full outer join pairs the eshop's current row (dataPar) with its stored eMustek
            // entry, matching ID_eParametry to Doklad. There are three cases. A row with no entry
            // has ID_eMustek NULL and is new. An entry with no row has ePar.ID_eParametry NULL, so
            // Vymaz is 1 and the ID comes from Doklad. A row whose checksum differs, for example
            // BinCheck 1234 against a stored 1200, has changed. A stored NULL checksum counts as
            // 0. CRCAll is always the constant 0 here. The eshop ID and type are written into the
            // SQL text as numbers. The varchar(max) casts in BinCheckFields let long-text columns
            // enter the checksum if they are text or ntext, because BINARY_CHECKSUM ignores such
            // types.
            _param.SQLExp = $@"SELECT ISNULL(dataHlaZmeny.ID_eParametry, dataHlaZmeny.ID_eParametryDel) AS ID_eParametry, CAST(CASE WHEN dataHlaZmeny.ID_eParametry IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz,
	                dataHlaZmeny.ID_eMustek, dataHlaZmeny.BinCheck, dataHlaZmeny.BinCheckMustek, ePar.pRadaObjed, ePar.RadaObjed, ePar.Objednavat, ePar.ID_SablObjed, ePar.ID_SablHeslo, ePar.ID_SablRegistrace, ePar.ID_SablKontForm, 
	                ePar.Kos_pocpol, ePar.Kos_blokace, ePar.ID_SablRezervace, ePar.ID_SablWishlist, ePar.Aviza_Use, ePar.Aviza_Minut, ePar.Aviza_MaxPocEmail, ePar.API_kod, ePar.MenyUse, 
	                ePar.VlastnostiSearch, ePar.KategorieUse, ePar.EshopAppName, ePar.pKontaktOsoba, ePar.pUlice, ePar.pMisto, ePar.pPSC, ePar.pStat, ePar.pTelefon, ePar.pMobil, ePar.pEmailAdresa, 
	                ePar.pEmailJmeno, ePar.pPoznamka, ePar.ID_eClanekOffline, ePar.Facebook, ePar.Twitter, ePar.Instagram, ePar.Youtube, ePar.SelfHosting, ePar.smtp_server, ePar.smtp_login, 
	                ePar.smtp_psw, ePar.smtp_port, ePar.RequireConfirmedEmail, ePar.pswRequireUppercase, ePar.pswRequireLowercase, ePar.pswRequireNonAlphanumeric, ePar.pswRequireDigit, 
	                ePar.pswRequiredLength, ePar.pswRequiredUniqueChars, ePar.loMaxFailedAccessAttempts, ePar.loLockoutOnFailure, ePar.loDefaultLockoutTimeSpan, ePar.coExpireTimeSpan,
	                ePar.coSlidingExpiration, ePar.Logo, ePar.LangUse, ePar.Captcha_SiteKey, ePar.Captcha_SecretKey, ePar.CaptchaUse, ePar.MenuHeader, ePar.MenuMain, ePar.MenuFooter1, ePar.MenuFooter2, 
                    ePar.KategMenuStartID, ePar.Maplink, ePar.LangRedirect, ePar.Firma, ePar.IC, ePar.DIC, ePar.Rejstrik, ePar.Favicon, ePar.ShowKategType, ePar.ShowStockType, ePar.HeaderMeta, ePar.FooterMeta,
                    CAST(0 AS bigint) AS CRCAll, dataHlaZmeny.CRC, ePar.Def_lang, ePar.FulltextSearch, ePar.FilterPropertyType, ePar.ProductOnPage, ePar.ShowStockStateType, ePar.ShowStockStateLimit, ePar.Title_default,
                    ePar.Keywords_default, ePar.Description_default, ePar.ImgProcessSmall, ePar.ImgProcessMiddle, ePar.ImgProcessHigh, ePar.GroupingProperties, ePar.BodyTopMeta, ePar.HomePageType, ePar.PlatebniBranaType,
                    ePar.CustomerNr, ePar.CustomerDesc, ePar.PrivateKeyPsw, ePar.IsSandBox, ePar.PrivateKeyFile, ePar.MobileLogoText, ePar.DlazdiceHTML_CZ, ePar.DlazdiceHTML_EN, ePar.DlazdiceHTML_DE, ePar.DlazdiceHTML_SK, ePar.DlazdiceType
                        FROM (SELECT dataPar.ID_eParametry, dataPar.BinCheck, dataMustek.BinCheck as BinCheckMustek, dataMustek.ID_eMustek, dataMustek.Doklad AS ID_eParametryDel, dataMustek.CRC
                            FROM  (SELECT ID_eParametry, BINARY_CHECKSUM({_param.BinCheckFields.GetJoinString(pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp])}) AS BinCheck
                                                    FROM dbo.eParametry WHERE (ID_eParametry =  {pEshop.ID})) AS dataPar FULL OUTER JOIN
                                                        (SELECT        ID_eMustek, Doklad, BinCheck, CRC
                                                          FROM            dbo.eMustek
                                                          WHERE        (Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataPar.ID_eParametry = dataMustek.Doklad
                          ) AS dataHlaZmeny LEFT OUTER JOIN
                                dbo.eParametry AS ePar ON dataHlaZmeny.ID_eParametry = ePar.ID_eParametry
                    WHERE (ePar.ID_eParametry IS NULL) OR
	                    (dataHlaZmeny.ID_eMustek IS NULL) OR
	                    (dataHlaZmeny.Bincheck <> ISNULL(dataHlaZmeny.BinCheckMustek, 0))";
        }

        /// <summary>
        /// Turns each changed or deleted row into a cParametry object and buffers it in ilistOwn.
        /// The buffer is posted whenever it reaches _param.Davka items, or when the last row has
        /// been handled. A row that throws while being mapped is logged and left out, and the loop
        /// goes on.
        /// </summary>
        protected override void ExportOwn()
        {
            // This variable is reassigned for every row, and the object is added to the list by
            // reference. That is safe because a new object is created each time.
            cParametry itemOwn;
            List<cParametry> ilistOwn = new List<cParametry>();
            // CrcAll comes from a constant expression and is made writable here so values can be
            // stored in it. SaveMustek later reads it as the CRC value.
            _data.Columns["CrcAll"].ReadOnly = false;

            // Any returned row sets the global flag. With no rows, the loop below never runs and
            // nothing is posted.
            if (_data.Rows.Count > 0)
                App.generujKatalog = true;

            // pos is the 1-based position of the current row. Comparing it with Rows.Count in
            // finally detects the last row, so a final partial batch is still sent.
            int pos = 0;
            foreach (DataRow item in _data.Rows)
            {
                try
                {
                    pos = _data.Rows.IndexOf(item) + 1;
                    App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);
                    // For a deleted record, ID_eParametry holds the eMustek Doklad because the
                    // query uses ISNULL, so the eshop receives the ID of the record to remove.
                    itemOwn = new cParametry
                    {
                        ID = item.Field<int>("ID_eParametry"),
                        _Vymaz = item.Field<bool>("Vymaz")
                    };

                    // A deleted record is sent with only ID and _Vymaz set. Every other property
                    // keeps its default.
                    if (!itemOwn._Vymaz)
                    {

                        // This is the checksum of the current row. It is sent with the data,
                        // presumably so the response can return it for SaveMustek.
                        itemOwn._BinaryCheck = item.Field<int?>("BinCheck");

                        itemOwn.ID_SablHeslo = item.Field<int?>("ID_SablHeslo");
                        itemOwn.ID_SablKontForm = item.Field<int?>("ID_SablKontForm");
                        itemOwn.ID_SablObjed = item.Field<int?>("ID_SablObjed");
                        itemOwn.ID_SablRegistrace = item.Field<int?>("ID_SablRegistrace");
                        itemOwn.ID_SablRezervace = item.Field<int?>("ID_SablRezervace");
                        itemOwn.ID_SablWishlist = item.Field<int?>("ID_SablWishlist");
                        itemOwn.ID_ClanekOffline = item.Field<int?>("ID_eClanekOffline");
                        itemOwn.pRadaObjed = item.Field<string>("pRadaObjed")?.Trim();
                        itemOwn.RadaObjed = item.Field<long?>("RadaObjed");
                        itemOwn.API_kod = item.Field<string>("API_kod")?.Trim();
                        itemOwn.APP_name = item.Field<string>("EshopAppName")?.Trim();
                        itemOwn.SelfHosting = item.Field<bool?>("SelfHosting");
                        itemOwn.Objednavat = item.Field<bool?>("Objednavat");
                        itemOwn.Aviza_Use = item.Field<bool?>("Aviza_Use");
                        itemOwn.Aviza_Minut = item.Field<int?>("Aviza_Minut");
                        itemOwn.Aviza_MaxPocEmail = item.Field<short?>("Aviza_MaxPocEmail");
                        itemOwn.Kos_blokace = item.Field<int?>("Kos_blokace");
                        itemOwn.Kos_pocpol = item.Field<int?>("Kos_pocpol");
                        itemOwn.MenyUse = item.Field<string>("MenyUse")?.Trim();
                        itemOwn.VlastnostiSearch = item.Field<string>("VlastnostiSearch");
                        itemOwn.FulltextSearch = item.Field<string>("FulltextSearch");
                        itemOwn.KategorieUse = item.Field<bool?>("KategorieUse");
                        itemOwn.KontaktOsoba = item.Field<string>("pKontaktOsoba")?.Trim();
                        itemOwn.Ulice = item.Field<string>("pUlice")?.Trim();
                        itemOwn.PSC = item.Field<string>("pPSC")?.Trim();
                        itemOwn.Misto = item.Field<string>("pMisto")?.Trim();
                        itemOwn.Stat = item.Field<string>("pStat")?.Trim();
                        itemOwn.EmailAdresa = item.Field<string>("pEmailAdresa")?.Trim();
                        itemOwn.EmailJmeno = item.Field<string>("pEmailJmeno")?.Trim();
                        itemOwn.Poznamka = item.Field<string>("pPoznamka")?.Trim();
                        itemOwn.Telefon = item.Field<string>("pTelefon")?.Trim();
                        itemOwn.Mobil = item.Field<string>("pMobil")?.Trim();
                        itemOwn.Facebook = item.Field<string>("Facebook")?.Trim();
                        itemOwn.Twitter = item.Field<string>("Twitter")?.Trim();
                        itemOwn.Instagram = item.Field<string>("Instagram")?.Trim();
                        itemOwn.Youtube = item.Field<string>("Youtube")?.Trim();
                        // The stored digits are turned into language codes by plain character
                        // replacement, so "1,3" becomes "cs,de". Characters other than 1 to 4 pass
                        // through unchanged.
                        itemOwn.LangUse = item.Field<string>("LangUse")?.Trim().Replace("1", "cs").Replace("2", "en").Replace("3", "de").Replace("4", "sk");
                        itemOwn.smtp_server = item.Field<string>("smtp_server")?.Trim();
                        itemOwn.smtp_login = item.Field<string>("smtp_login")?.Trim();
                        itemOwn.smtp_psw = item.Field<string>("smtp_psw");
                        itemOwn.smtp_port = item.Field<int?>("smtp_port");
                        // The security and lockout settings below never stay null. A missing
                        // boolean becomes false and a missing number becomes 0.
                        itemOwn.RequireConfirmedEmail = item.Field<bool?>("RequireConfirmedEmail") ?? false;
                        itemOwn.pswRequireUppercase = item.Field<bool?>("pswRequireUppercase") ?? false;
                        itemOwn.pswRequireLowercase = item.Field<bool?>("pswRequireLowercase") ?? false;
                        itemOwn.pswRequireNonAlphanumeric = item.Field<bool?>("pswRequireNonAlphanumeric") ?? false;
                        itemOwn.pswRequireDigit = item.Field<bool?>("pswRequireDigit") ?? false;
                        itemOwn.pswRequiredUniqueChars = item.Field<int?>("pswRequiredUniqueChars") ?? 0;
                        itemOwn.pswRequiredLength = item.Field<int?>("pswRequiredLength") ?? 0;
                        itemOwn.loDefaultLockoutTimeSpan = item.Field<int?>("loDefaultLockoutTimeSpan") ?? 0;
                        itemOwn.loMaxFailedAccessAttempts = item.Field<int?>("loMaxFailedAccessAttempts") ?? 0;
                        itemOwn.loLockoutOnFailure = item.Field<bool?>("loLockoutOnFailure") ?? false;
                        itemOwn.coExpireTimeSpan = item.Field<int?>("coExpireTimeSpan") ?? 0;
                        itemOwn.coSlidingExpiration = item.Field<bool?>("coSlidingExpiration") ?? false;
                        itemOwn.Captcha_SecretKey = item.Field<string>("Captcha_SecretKey")?.Trim();
                        itemOwn.Captcha_SiteKey = item.Field<string>("Captcha_SiteKey")?.Trim();
                        // For a bool this default is false, the same as the fallbacks above.
                        itemOwn.CaptchaUse = item.Field<bool?>("CaptchaUse") ?? default;
                        itemOwn.MenuHeader = item.Field<string>("MenuHeader");
                        itemOwn.MenuMain = item.Field<string>("MenuMain");
                        itemOwn.MenuFooter1 = item.Field<string>("MenuFooter1");
                        itemOwn.MenuFooter2 = item.Field<string>("MenuFooter2");
                        itemOwn.KategMenuStartID = item.Field<int?>("KategMenuStartID");
                        itemOwn.MapLink = item.Field<string>("MapLink");
                        itemOwn.LangRedirect = item.Field<bool?>("LangRedirect");
                        itemOwn.Spolecnost = item.Field<string>("Firma");
                        itemOwn.IC = item.Field<string>("IC");
                        itemOwn.DIC = item.Field<string>("DIC");
                        itemOwn.Rejstrik = item.Field<string>("Rejstrik");
                        itemOwn.HeaderMeta = item.Field<string>("HeaderMeta");
                        itemOwn.FooterMeta = item.Field<string>("FooterMeta");
                        itemOwn.ShowKategType = item.Field<byte?>("ShowKategType");
                        itemOwn.ShowStockType = item.Field<byte?>("ShowStockType");
                        itemOwn.Def_lang = item.Field<string>("Def_lang");
                        itemOwn.ProductOnPage = item.Field<int?>("ProductOnPage");
                        itemOwn.FilterPropertyType = item.Field<byte?>("FilterPropertyType");
                        itemOwn.ShowStockStateType = item.Field<byte?>("ShowStockStateType");
                        itemOwn.ShowStockStateLimit = item.Field<short?>("ShowStockStateLimit");
                        itemOwn.Title_default = item.Field<string>("Title_default");
                        itemOwn.Description_default = item.Field<string>("Description_default");
                        itemOwn.Keywords_default = item.Field<string>("Keywords_default");
                        itemOwn.ImgProcessSmall = item.Field<string>("ImgProcessSmall");
                        itemOwn.ImgProcessMiddle = item.Field<string>("ImgProcessMiddle");
                        itemOwn.ImgProcessHigh = item.Field<string>("ImgProcessHigh");
                        itemOwn.GroupingProperties = item.Field<bool?>("GroupingProperties") ?? false;
                        itemOwn.BodyTopMeta = item.Field<string>("BodyTopMeta");
                        itemOwn.HomePageType = item.Field<byte?>("HomePageType") ?? 1; //0 - kategorie; 1 - katalog
                        itemOwn.PlatebniBranaType = item.Field<byte?>("PlatebniBranaType") ?? 0;
                        itemOwn.IsSandBox = item.Field<bool?>("IsSandBox") ?? false;
                        itemOwn.CustomerNr = item.Field<string>("CustomerNr");
                        itemOwn.CustomerDesc = item.Field<string>("CustomerDesc");
                        itemOwn.PrivateKeyPsw = item.Field<string>("PrivateKeyPsw");
                        itemOwn.MobileLogoText = item.Field<string>("MobileLogoText");
                        itemOwn.DlazdiceHTML_CZ = item.Field<string>("DlazdiceHTML_CZ");
                        itemOwn.DlazdiceHTML_DE = item.Field<string>("DlazdiceHTML_DE");
                        itemOwn.DlazdiceHTML_EN = item.Field<string>("DlazdiceHTML_EN");
                        itemOwn.DlazdiceHTML_SK = item.Field<string>("DlazdiceHTML_SK");
                        // A missing tile type falls back to 1, just as HomePageType falls back to
                        // 1 above.
                        itemOwn.DlazdiceType = item.Field<byte?>("DlazdiceType") ?? 1;


                        //načtení obrázků
                        if (!string.IsNullOrEmpty(item.Field<string>("Favicon")))
                        {
                            // The favicon is read only when a path is stored. Favicon and
                            // Favicon_img are set only if LoadFile reports success, so a failed
                            // load sends neither the path nor the bytes.
                            if (App.LoadFile(out byte[] image, item.Field<string>("Favicon")?.Trim(), _param.CaptionExp + " nepodařilo se načíst favicon."))
                            {
                                itemOwn.Favicon_img = image;
                                itemOwn.Favicon = item.Field<string>("Favicon")?.Trim();
                            }
                        }

                        if (!string.IsNullOrEmpty(item.Field<string>("Logo")))
                        {
                            // The logo follows the same rule as the favicon: both the name and the
                            // bytes are sent, or neither is.
                            if (App.LoadFile(out byte[] image, item.Field<string>("Logo")?.Trim(), _param.CaptionExp + " nepodařilo se načíst logo."))
                            {
                                itemOwn.Logo_img = image;
                                itemOwn.Logo = item.Field<string>("Logo")?.Trim();
                            }
                        }
                    }

                    // Deleted and updated records share one list, so a single POST can carry both
                    // kinds.
                    ilistOwn.Add(itemOwn);
                }
                catch (Exception ex)
                {
                    // The "(2)" marker shows that the failure happened while mapping a row. The
                    // finally block still runs, so the batch check happens even for a failed row.
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + item.Field<int>("ID_eParametry"), true);
                }
                finally
                {
                    // Example: with Davka 50 and 120 rows, batches go out after rows 50 and 100,
                    // and the last 20 go out at row 120. The Count > 0 test stops an empty POST
                    // when the final rows all failed.
                    if (ilistOwn.Count > 0 && (ilistOwn.Count == _param.Davka || pos == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            // Each batch gets its own client and request. The calls block on
                            // .Result, so the loop waits for every response before it reads the
                            // next row.
                            using (var client = new HttpClient())
                            {
                                var content = new StringContent(JsonConvert.SerializeObject(ilistOwn), Encoding.UTF8, "application/json");
                                // The eshop's API token travels as a custom "token" header next to
                                // the JSON body.
                                content.Headers.Add("token", _eshop.API_token);
                                var result = client.PostAsync(_eshop.API_URL + "/synchronizace/parametry", content).Result;
                                // Only status 200 is parsed and passed to ExportResultProcess. For
                                // any other status the code and reason are logged, and nothing in
                                // this method updates eMustek for that batch.
                                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    _soResult sores = JsonConvert.DeserializeObject<_soResult>(result.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(sores);
                                }
                                else
                                {
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)result.StatusCode}, chyba (Parametry): {result.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // "(3)" marks a failure while sending or reading the response, as
                            // opposed to the "(2)" mapping errors.
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {
                            // The buffer is cleared after every send attempt, whether it succeeds
                            // or fails. So the next batch starts empty, and a failed batch is not
                            // resent during this run.
                            ilistOwn.Clear();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Keeps eMustek matched to what the eshop accepted, keyed by Typ, Doklad and the eshop ID.
        /// If Vymaz is 1 it deletes the entry. Otherwise it inserts a new entry or updates BinCheck
        /// and CRC on the existing one. The change-detection query then treats the record as
        /// unchanged until its checksum moves again.
        /// </summary>
        protected override bool SaveMustek(_soResult.Zaznam item)
        {
            bool result = false;
            using (SqlCommand cmd = App.AppConn.CreateCommand())
            {
                // ISNULL(@Vymaz,0) makes a missing delete flag count as an insert or update, not a
                // delete.
                cmd.CommandText = @"IF (ISNULL(@Vymaz,0) = 1) 
                                        DELETE FROM eMustek WHERE(Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)
                                      ELSE
                                        IF NOT EXISTS(SELECT Doklad FROM eMustek WHERE(Typ = @Typ) and (ID_eParametry = @EshopID) and (Doklad = @Doklad))
                                            INSERT INTO eMustek(Typ, Doklad, BinCheck, CRC, ID_eParametry) VALUES(@Typ, @Doklad, @BinCheck, @CRC, @EshopID)
                                        ELSE
                                            UPDATE eMustek set BinCheck = @BinCheck, CRC = @CRC WHERE (Typ = @Typ) and (Doklad = @Doklad) and (ID_eParametry = @EshopID)";
                // The enum goes in as a parameter here, while the constructor query writes it as
                // (int). Both must resolve to the same number for the row to be found again.
                cmd.Parameters.AddWithValue("Typ", _param.BinCheckTyp);
                cmd.Parameters.AddWithValue("EshopID", _eshop.ID);
                // Doklad is the eParametry ID that the eshop returned. It is the key that the
                // constructor query joins on.
                cmd.Parameters.AddWithValue("Doklad", item.ID);
                cmd.Parameters.AddWithValue("BinCheck", item.BinCheck);
                cmd.Parameters.AddWithValue("Vymaz", item.Vymaz);
                // The exported row is looked up again to get its CrcAll value. For a deleted
                // record the value barely matters, because the entry is removed anyway.
                DataRow[] row = _data.Select($"ID_eParametry = {item.ID}");
                if (row.Count() == 0)
                {
                    // No matching row in _data stores CRC 0.
                    cmd.Parameters.AddWithValue("CRC", 0);
                }
                else
                {
                    // CrcAll is a bigint column from the query, so it is read as long. It stays 0
                    // unless something writes to the column after ExportOwn unlocks it.
                    cmd.Parameters.AddWithValue("CRC", row[0].Field<long>("CrcAll"));
                }
                cmd.ExecuteNonQuery();
                // True is returned only after the command has run. A database error surfaces as an
                // exception instead of returning false.
                result = true;
            }
            return result;
        }

    }


}
