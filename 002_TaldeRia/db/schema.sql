-- Database schema of TaldeRia (SQL Server T-SQL): the tables and views that TaldeRia and the
-- RenreNor.Utils library (AukroLib.ImportOffers, KomiseLib.KomiseToVykup) read or write, with the
-- column types the code reads (DataRow.Field<T> is strict). Used by stubs/SqlServer to create a
-- new database; it runs unchanged on a real server.

-- Shops and application settings
CREATE TABLE dbo.eParametry (
    ID_eParametry int IDENTITY(1,1) PRIMARY KEY,
    Typ tinyint, -- TypEshop: 0 none, 1 PelneNor, 2 Renrenor cloud
    Nazev nvarchar(100), api_url nvarchar(500), API_kod nvarchar(100),
    API_token nvarchar(500), -- cloud shop: TTCrypt.XorEncode(key)
    API_verze nvarchar(10), EshopAppName nvarchar(100),
    SupportedMethod nvarchar(max), -- comma list of the shop's endpoint names
    CheckCRC bit, CreatePayment bit, ID_BankaUcty int, KontoSynchro bit, KontoKlientSkupID int, KontoSmlouvyOD datetime,
    ID_CisRadyObjed int, ID_CisRadyKlient int, ID_StavObjedNew int, ID_StavObjedPaid int, ID_StavObjedReceived int,
    ArchivLastMonth tinyint, aukro_bearer nvarchar(max), aukrodemo bit,
    CustomSablonyID nvarchar(200), -- comma list of extra Sablony IDs
    pRadaObjed nvarchar(10), RadaObjed bigint, Objednavat bit,
    ID_SablObjed int, ID_SablHeslo int, ID_SablRegistrace int, ID_SablKontForm int, ID_SablRezervace int, ID_SablWishlist int,
    Kos_pocpol int, Kos_blokace int, Aviza_Use bit, Aviza_Minut int, Aviza_MaxPocEmail smallint,
    MenyUse nvarchar(100), VlastnostiSearch nvarchar(500), KategorieUse bit,
    pKontaktOsoba nvarchar(100), pUlice nvarchar(100), pMisto nvarchar(100), pPSC nvarchar(10), pStat nvarchar(100),
    pTelefon nvarchar(50), pMobil nvarchar(50), pEmailAdresa nvarchar(100), pEmailJmeno nvarchar(100), pPoznamka text,
    ID_eClanekOffline int, Facebook nvarchar(500), Twitter nvarchar(500), Instagram nvarchar(500), Youtube nvarchar(500), SelfHosting bit,
    smtp_server nvarchar(100), smtp_login nvarchar(100), smtp_psw nvarchar(100), smtp_port int, RequireConfirmedEmail bit,
    pswRequireUppercase bit, pswRequireLowercase bit, pswRequireNonAlphanumeric bit, pswRequireDigit bit,
    pswRequiredLength int, pswRequiredUniqueChars int, loMaxFailedAccessAttempts int, loLockoutOnFailure bit,
    loDefaultLockoutTimeSpan int, coExpireTimeSpan int, coSlidingExpiration bit,
    Logo nvarchar(500), LangUse nvarchar(100), Captcha_SiteKey nvarchar(200), Captcha_SecretKey nvarchar(200), CaptchaUse bit,
    MenuHeader text, MenuMain text, MenuFooter1 text, MenuFooter2 text, KategMenuStartID int, Maplink text, LangRedirect bit,
    Firma nvarchar(200), IC nvarchar(20), DIC nvarchar(20), Rejstrik nvarchar(500), Favicon nvarchar(500),
    ShowKategType tinyint, ShowStockType tinyint, HeaderMeta text, FooterMeta text, Def_lang nvarchar(10), FulltextSearch nvarchar(100),
    FilterPropertyType tinyint, ProductOnPage int, ShowStockStateType tinyint, ShowStockStateLimit smallint,
    Title_default nvarchar(500), Keywords_default nvarchar(500), Description_default nvarchar(500),
    ImgProcessSmall nvarchar(200), ImgProcessMiddle nvarchar(200), ImgProcessHigh nvarchar(200), GroupingProperties bit,
    BodyTopMeta nvarchar(max), HomePageType tinyint, PlatebniBranaType tinyint, CustomerNr nvarchar(200), CustomerDesc nvarchar(200),
    PrivateKeyPsw nvarchar(200), IsSandBox bit, PrivateKeyFile nvarchar(500), MobileLogoText nvarchar(200),
    DlazdiceHTML_CZ nvarchar(max), DlazdiceHTML_EN nvarchar(max), DlazdiceHTML_DE nvarchar(max), DlazdiceHTML_SK nvarchar(max), DlazdiceType tinyint
);
CREATE TABLE dbo.eParametryBinCheck (
    ID_eParametryBinCheck int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int NOT NULL,
    Typ tinyint NOT NULL, -- enBinCheckTyp
    BinCheckFields nvarchar(max) NOT NULL -- checksum fields spelled as in the unit's BinCheckFields
);
CREATE TABLE dbo.eParametryZpDorucMustek (ID_eParametryZpDorucMustek int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, ID_ZpDoruc int);
CREATE TABLE dbo.eParametryZpDorucPlatbyMustek (
    ID_eParametryZpDorucPlatbyMustek int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, ID_ZpDorucPlatby int,
    BranaKodSluzby smallint -- the shop's payment-gateway code for this payment
);
CREATE TABLE dbo.eParametryVazby (ID_eParametryVazby int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, Domena nvarchar(200), Def_lang nvarchar(10), ID_Meny int, Poradi tinyint);
CREATE TABLE dbo.ParAplikace (ID_ParAplikace int IDENTITY(1,1) PRIMARY KEY, UseKontrolaProdCena bit, ObrazkyCesta nvarchar(500), PlatceDph bit, Sazba decimal(5,2));
CREATE TABLE dbo.Registry (ID_Registry int IDENTITY(1,1) PRIMARY KEY, Vlastnik nvarchar(100), Klic nvarchar(100), Hodnota nvarchar(500));
CREATE TABLE dbo.CisRady (
    ID_CisRady int IDENTITY(1,1) PRIMARY KEY, Typ nvarchar(10), -- series code: K, OB, BA, VS, ZB
    Prefix nvarchar(10), Cislo bigint, PocetNul tinyint, PlatnostOd datetime, Defaultni bit
);

-- Sync state: what was sent to each shop (Typ = enBinCheckTyp, Doklad = the record's ID)
CREATE TABLE dbo.eMustek (
    ID_eMustek int IDENTITY(1,1) PRIMARY KEY, Typ tinyint, Doklad int, BinCheck int, ID_eParametry int, CRC bigint, Mnoz decimal(18,3),
    ID_wKlient int, ID_wObjedHla int, ID_wObjedPol int, Konto_dobropis decimal(18,2), Konto_komise decimal(18,2), Konto_vykup decimal(18,2)
);

-- Code lists
CREATE TABLE dbo.Stat (ID_Stat int IDENTITY(1,1) PRIMARY KEY, Kod nvarchar(10), Nazev nvarchar(100), Nazev_EN nvarchar(100), Nazev_DE nvarchar(100), Nazev_SK nvarchar(100), Aktivni bit, Poradi tinyint);
CREATE TABLE dbo.StatSkup (ID_StatSkup int IDENTITY(1,1) PRIMARY KEY, NazevSkup nvarchar(100));
CREATE TABLE dbo.StatSkupMustek (ID_StatSkupMustek int IDENTITY(1,1) PRIMARY KEY, ID_StatSkup int, ID_Stat int, Aktivni bit);
CREATE TABLE dbo.Meny (ID_Meny int IDENTITY(1,1) PRIMARY KEY, Kod nvarchar(3), Nazev nvarchar(50), Symbol nvarchar(5), Vychozi_kurz decimal(18,4));
CREATE TABLE dbo.Kurzy (ID_Kurzy int IDENTITY(1,1) PRIMARY KEY, ID_Meny int, Datum datetime, Kurz decimal(18,4));
CREATE TABLE dbo.StavObj (
    ID_StavObj int IDENTITY(1,1) PRIMARY KEY, Nazev_stavu nvarchar(100), Nazev_stavu_DE nvarchar(100), Nazev_stavu_EN nvarchar(100), Nazev_stavu_SK nvarchar(100),
    Interni bit, Ukoncovaci bit, Stornovaci bit
);
CREATE TABLE dbo.Jednotky (ID_Jednotky int IDENTITY(1,1) PRIMARY KEY, Kod nvarchar(10), Popis nvarchar(50), Popis_DE nvarchar(50), Popis_EN nvarchar(50), Popis_SK nvarchar(50));
CREATE TABLE dbo.TypCenik (ID_TypCenik int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(100), Aktivni bit);
CREATE TABLE dbo.Dopravci (ID_Dopravci int IDENTITY(1,1) PRIMARY KEY, Kod tinyint, Nazev nvarchar(100), URL_track nvarchar(500), Aktivni bit);
CREATE TABLE dbo.DopravciSluzby (
    ID_DopravciSluzby int IDENTITY(1,1) PRIMARY KEY, ID_Dopravci int, Nazev_sluzby nvarchar(100), Kod_sluzby nvarchar(20), Hodnota nvarchar(100),
    URL_sluzby nvarchar(500), URL_pobocky nvarchar(500), Use_pobocky bit, Aktivni bit
);
CREATE TABLE dbo.ZpPlatby (
    Id_ZpPlatby int IDENTITY(1,1) PRIMARY KEY, Popis nvarchar(max), Popis_DE nvarchar(max), Popis_EN nvarchar(max), Popis_SK nvarchar(max),
    Hotovostni bit, Bezhotovostni bit, Zapocet bit, EET bit
);
CREATE TABLE dbo.ZpDorucNew (
    ID_ZpDorucNew int IDENTITY(1,1) PRIMARY KEY, ID_StatSkup int, ID_Dopravci int, ID_DopravciSluzby int,
    Nazev nvarchar(100), Nazev_DE nvarchar(100), Nazev_EN nvarchar(100), Nazev_SK nvarchar(100),
    Popis nvarchar(max), Popis_DE nvarchar(max), Popis_EN nvarchar(max), Popis_SK nvarchar(max), Aktivni bit,
    dZaklad decimal(18,2), dSazba decimal(18,2), dDPH decimal(18,2), dCelkem decimal(18,2), Poradi int, URL_logo nvarchar(500), Rezervace bit
);
CREATE TABLE dbo.ZpDorucNewPlatby (
    ID_ZpDorucNewPlatby int IDENTITY(1,1) PRIMARY KEY, ID_ZpDorucNew int, Id_ZpPlatby int,
    Nazev nvarchar(100), Nazev_DE nvarchar(100), Nazev_EN nvarchar(100), Nazev_SK nvarchar(100),
    Popis nvarchar(max), Popis_DE nvarchar(max), Popis_EN nvarchar(max), Popis_SK nvarchar(max), Aktivni bit,
    pZaklad decimal(18,2), pSazba decimal(18,2), pDPH decimal(18,2), pCelkem decimal(18,2), Poradi int
);

-- Catalogue
CREATE TABLE dbo.Nomenklatura (
    ID_Nomenklatura int IDENTITY(1,1) PRIMARY KEY, ID_NomenVazba int, -- parent category
    ID_Jednotky int, Kod int, Popis nvarchar(200), Popis_DE nvarchar(200), Popis_EN nvarchar(200), Popis_SK nvarchar(200),
    HTML_CZ text, HTML_DE text, HTML_EN text, HTML_SK text, Poradi int, Aktivni bit, TypSazbyDPH tinyint, Img nvarchar(500),
    Title_CZ nvarchar(200), Title_DE nvarchar(200), Title_EN nvarchar(200), Title_SK nvarchar(200),
    Description_CZ nvarchar(500), Description_DE nvarchar(500), Description_EN nvarchar(500), Description_SK nvarchar(500),
    Keywords_CZ nvarchar(500), Keywords_DE nvarchar(500), Keywords_EN nvarchar(500), Keywords_SK nvarchar(500),
    URL_CZ nvarchar(500), URL_DE nvarchar(500), URL_EN nvarchar(500), URL_SK nvarchar(500),
    H1_CZ nvarchar(200), H1_DE nvarchar(200), H1_EN nvarchar(200), H1_SK nvarchar(200), NoInheritHTML bit,
    CategID_Google int, CategID_Seznam int, CategID_Heureka int,
    CategName_Google nvarchar(500), CategName_Seznam nvarchar(500), CategName_Heureka nvarchar(500),
    PopisFull nvarchar(1000), PopisFull_DE nvarchar(1000), PopisFull_EN nvarchar(1000), PopisFull_SK nvarchar(1000) -- path from the root
);
CREATE TABLE dbo.VlastnostiSkup (ID_VlastnostiSkup int IDENTITY(1,1) PRIMARY KEY, Nazev_CZ nvarchar(100), Nazev_DE nvarchar(100), Nazev_EN nvarchar(100), Nazev_SK nvarchar(100), Poradi smallint, Barva nvarchar(20));
CREATE TABLE dbo.Vlastnosti (
    ID_Vlastnosti int IDENTITY(1,1) PRIMARY KEY, Nazev nvarchar(100), Nazev_CZ nvarchar(100), Nazev_DE nvarchar(100), Nazev_EN nvarchar(100), Nazev_SK nvarchar(100),
    Poradi smallint, Export_web bit, Show_web bit, Aktivni bit, Typ tinyint, ID_VlastnostiSkup int, MultiSelect bit, Hyperlink bit, Show_filter bit
);
CREATE TABLE dbo.Hodnoty (
    ID_Hodnoty int IDENTITY(1,1) PRIMARY KEY, ID_Vlastnosti int, Nazev nvarchar(200), Nazev_DE nvarchar(200), Nazev_EN nvarchar(200), Nazev_SK nvarchar(200),
    Poradi int, Popis_CZ text, Popis_DE text, Popis_EN text, Popis_SK text
);
CREATE TABLE dbo.NomenVlast (ID_NomenVlast int IDENTITY(1,1) PRIMARY KEY, ID_Nomenklatura int, ID_Vlastnosti int, Zdedeno bit);
CREATE TABLE dbo.Stitky (
    ID_Stitky int IDENTITY(1,1) PRIMARY KEY, Typ tinyint, Umisteni tinyint,
    Nazev_CZ nvarchar(100), Nazev_DE nvarchar(100), Nazev_EN nvarchar(100), Nazev_SK nvarchar(100),
    Popis_CZ nvarchar(500), Popis_DE nvarchar(500), Popis_EN nvarchar(500), Popis_SK nvarchar(500), BackColor nvarchar(20), FontColor nvarchar(20),
    Poradi smallint, ProcentoSlevy tinyint,
    ID_Vlastnosti int, -- goods with a value of this property get the label (spGetStitky)
    PocetDnu smallint, eFiltrovat bit, eFiltrNazev_CZ nvarchar(100), eFiltrNazev_DE nvarchar(100), eFiltrNazev_EN nvarchar(100), eFiltrNazev_SK nvarchar(100)
);
CREATE TABLE dbo.Zbozi (
    ID_Zbozi int IDENTITY(1,1) PRIMARY KEY, ID_Nomenklatura int, ID_Nomenklatura2 int, ID_Nomenklatura3 int, ID_Nomenklatura4 int,
    ID_Jednotky int, ID_Katalog int, Cislo nvarchar(20), Typ tinyint, Komise bit, EAN nvarchar(20), PLU nvarchar(20), Storno bit,
    Export_web_ID nvarchar(100), -- comma list of the shops (eParametry IDs) the goods are sold in
    ProdCenaOK bit, xGUID uniqueidentifier,
    Nazev_CZ nvarchar(200), Nazev_DE nvarchar(200), Nazev_EN nvarchar(200), Nazev_SK nvarchar(200),
    Popis_CZ text, Popis_DE text, Popis_EN text, Popis_SK text, Poznamka nvarchar(max), ComputedText nvarchar(max),
    Stitky nvarchar(max), StitkyPar nvarchar(max) -- filled by spGetStitky
);
CREATE TABLE dbo.Cenik (
    ID_Cenik int IDENTITY(1,1) PRIMARY KEY, ID_Zbozi int, ID_TypCenik int, Platnost_od datetime, Smluvni bit,
    CenaProdZaklad decimal(18,2), CenaProdSazba decimal(18,2), CenaProdDPH decimal(18,2), CenaProdCelkem decimal(18,2), CenaProdMin decimal(18,2),
    ZvlastniRez bit, Storno bit
);
CREATE TABLE dbo.ZboziHodn (
    ID_ZboziHodn int IDENTITY(1,1) PRIMARY KEY, ID_Vlastnosti int, Hodnota nvarchar(500), HodnotaAsDate datetime,
    xGUID uniqueidentifier -- Zbozi.xGUID
);
CREATE TABLE dbo.ZboziObr (
    ID_ZboziObr int IDENTITY(1,1) PRIMARY KEY, ID_Zbozi int, Popis nvarchar(200), Soubor nvarchar(500), SouborZdroj nvarchar(500),
    Vychozi bit, Druhy bit, Interni bit, Export_web bit, Storno bit, Poradi smallint, CRC bigint
);
CREATE TABLE dbo.SkladPohyby (
    ID_SkladPohyby int IDENTITY(1,1) PRIMARY KEY, ID_Zbozi int, Datum datetime,
    Mnoz decimal(18,3) -- receipt > 0, issue < 0
);
CREATE TABLE dbo.Sablony (
    ID_Sablony int IDENTITY(1,1) PRIMARY KEY, Nazev_sabl nvarchar(100), Agenda nvarchar(50), Typ tinyint,
    Sablona text, Sablona_EN text, Sablona_SK text, Sablona_DE text,
    Subjekt nvarchar(200), Subjekt_EN nvarchar(200), Subjekt_DE nvarchar(200), Subjekt_SK nvarchar(200), Prilohy nvarchar(500)
);

-- Shop content
CREATE TABLE dbo.eClankyHla (
    ID_eClankyHla int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, Kod int, Oznaceni nvarchar(50),
    Nazev nvarchar(200), Nazev_DE nvarchar(200), Nazev_EN nvarchar(200), Nazev_SK nvarchar(200),
    Title_CZ nvarchar(200), Title_DE nvarchar(200), Title_EN nvarchar(200), Title_SK nvarchar(200),
    Description_CZ nvarchar(500), Description_DE nvarchar(500), Description_EN nvarchar(500), Description_SK nvarchar(500),
    Keywords_CZ nvarchar(500), Keywords_DE nvarchar(500), Keywords_EN nvarchar(500), Keywords_SK nvarchar(500),
    URL_CZ nvarchar(500), URL_DE nvarchar(500), URL_EN nvarchar(500), URL_SK nvarchar(500)
);
CREATE TABLE dbo.eClankyPol (ID_eClankyPol int IDENTITY(1,1) PRIMARY KEY, ID_eClankyHla int, Platnost_OD datetime, Text_CZ text, Text_DE text, Text_EN text, Text_SK text, Aktivni bit, MasterPage bit);
CREATE TABLE dbo.eRoutyHla (
    ID_eRoutyHla int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, Nazev nvarchar(200), Nazev_DE nvarchar(200), Nazev_EN nvarchar(200), Nazev_SK nvarchar(200),
    RoutaTyp tinyint, QueryString text, Aktivni bit,
    Title_CZ nvarchar(200), Title_DE nvarchar(200), Title_EN nvarchar(200), Title_SK nvarchar(200),
    Description_CZ nvarchar(500), Description_DE nvarchar(500), Description_EN nvarchar(500), Description_SK nvarchar(500),
    Keywords_CZ nvarchar(500), Keywords_DE nvarchar(500), Keywords_EN nvarchar(500), Keywords_SK nvarchar(500),
    URL_CZ nvarchar(500), URL_DE nvarchar(500), URL_EN nvarchar(500), URL_SK nvarchar(500),
    HTML_CZ text, HTML_DE text, HTML_EN text, HTML_SK text, HTML2_CZ text, HTML2_DE text, HTML2_EN text, HTML2_SK text, Img nvarchar(500)
);
CREATE TABLE dbo.eBaneryHla (ID_eBaneryHla int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, Typ tinyint, Sirka int, Vyska int);
CREATE TABLE dbo.eBaneryPol (
    ID_eBaneryPol int IDENTITY(1,1) PRIMARY KEY, ID_eBaneryHla int, Nazev nvarchar(200), Plat_Od datetime, Plat_Do datetime,
    Img_CZ nvarchar(500), Img_DE nvarchar(500), Img_EN nvarchar(500), Img_SK nvarchar(500), Aktivni bit, Poradi smallint,
    Text_CZ text, Text_DE text, Text_EN text, Text_SK text, RoutaTyp tinyint, RoutaID int
);
CREATE TABLE dbo.eBlackList (ID_eBlackList int IDENTITY(1,1) PRIMARY KEY, ID_eParametry int, ID_eParametryVazby int, RoutaTyp tinyint, RoutaID int);

-- Promotions
CREATE TABLE dbo.Akce (
    ID_Akce int IDENTITY(1,1) PRIMARY KEY, Typ tinyint, Nazev_CZ nvarchar(200), Nazev_DE nvarchar(200), Nazev_EN nvarchar(200), Nazev_SK nvarchar(200),
    Platnost_OD datetime, Platnost_DO datetime, Aktivni bit, HodnotaTyp tinyint, Hodnota decimal(18,2), Voucher nvarchar(50), SlevPol_Sazba decimal(18,2),
    PouzitiPocet tinyint, LimitObjed decimal(18,2), ZboziTyp tinyint, KlientTyp tinyint, Oznaceni nvarchar(100), VoucherTyp tinyint,
    Postovne_where nvarchar(max), Postovne_whereText nvarchar(max), CenaOD decimal(18,2), CenaDO decimal(18,2), KlientSkupiny nvarchar(200),
    ID_Stitky int, Komise bit, Platba_zdarma bit, Darek_ZboziID int, PouzitiTyp tinyint
);
CREATE TABLE dbo.AkceKlient (ID_AkceKlient int IDENTITY(1,1) PRIMARY KEY, ID_Akce int, ID_Klient int, Voucher nvarchar(50));
CREATE TABLE dbo.AkceZbozi (ID_AkceZbozi int IDENTITY(1,1) PRIMARY KEY, ID_Akce int, ID_Zbozi int);
CREATE TABLE dbo.AkceZboziVlast (ID_AkceZboziVlast int IDENTITY(1,1) PRIMARY KEY, ID_Akce int, ID_Vlastnosti int, sWhere nvarchar(max), sWhereText nvarchar(max));

-- Customers, orders, payments, sales
CREATE TABLE dbo.Klient (
    ID_Klient int IDENTITY(1,1) PRIMARY KEY, Cislo nvarchar(20), Ucet nvarchar(50), SWIFT nvarchar(20), IC nvarchar(10), DIC nvarchar(20),
    Fak_nazev nvarchar(80), Fak_firma nvarchar(100), Fak_ulice nvarchar(40), Fak_misto nvarchar(45), Fak_PSC nvarchar(10), Fak_tel nvarchar(20), Fak_email nvarchar(100),
    Dod_nazev nvarchar(80), Dod_firma nvarchar(100), Dod_ulice nvarchar(40), Dod_misto nvarchar(45), Dod_PSC nvarchar(10), Dod_tel nvarchar(20), Dod_email nvarchar(100),
    ID_StatFak int, ID_StatDod int, Storno bit, Aktivni bit, Pohlavi tinyint, VIP_od datetime, VIP_do datetime,
    DateCreated datetime, DateLastLogin datetime, Poznamka nvarchar(max)
);
CREATE TABLE dbo.KlientSkupMustek (ID_KlientSkupMustek int IDENTITY(1,1) PRIMARY KEY, Id_Klient int, ID_KlientSkup int, Aktivni bit);
CREATE TABLE dbo.ObjedHla (
    ID_ObjedHla int IDENTITY(1,1) PRIMARY KEY, ExtID nvarchar(50), ID_Klient int, ID_Meny int, ID_StatDod int, ID_StavObj int,
    ID_ZpDorucNew int, ID_ZpDorucNewPlatby int, Cislo nvarchar(20), Datum datetime, Typ smallint, Kurz decimal(18,4),
    Dod_nazev nvarchar(80), Dod_firma nvarchar(100), Dod_ulice nvarchar(40), Dod_misto nvarchar(45), Dod_PSC nvarchar(10), Dod_tel nvarchar(20), Dod_email nvarchar(100),
    Storno bit, Poznamka nvarchar(max), Vcelku bit, UseKonto bit, Sml_na_dalku bit, JazykObjed nvarchar(10),
    DopravcePobockaName nvarchar(200), DopravcePobockaID nvarchar(50), DopravcePobockaJSON nvarchar(max), DopravceExterni tinyint
);
CREATE TABLE dbo.ObjedPol (
    ID_ObjedPol int IDENTITY(1,1) PRIMARY KEY, ID_ObjedHla int, ID_Zbozi int, ID_Aukro int, ExtID nvarchar(50), Typ tinyint, Nazev nvarchar(200),
    Ks decimal(18,3), CenaJedn decimal(18,2), CenaJednZaklad decimal(18,2), CenaJednDPH decimal(18,2), CenaSazba decimal(18,2),
    CenaZaklad decimal(18,2), CenaDPH decimal(18,2), CenaCelkem decimal(18,2), Sleva decimal(18,2), ID_ZboziSleva int, ID_Akce int,
    Poznamka nvarchar(max), MJ nvarchar(10), Storno bit, ZvlastniRez bit
);
CREATE TABLE dbo.ObjedHlaAkce (ID_ObjedHlaAkce int IDENTITY(1,1) PRIMARY KEY, ID_ObjedHla int, ID_Akce int, Voucher nvarchar(50), Aktivni bit, StavTxt nvarchar(200), ID_ProdejHla int);
CREATE TABLE dbo.ObjedPlatTrans (
    ID_ObjedPlatTrans int PRIMARY KEY, -- the shop's payment ID
    ID_ObjedHla int, Platba decimal(18,2), Datum datetime, Poznamka nvarchar(max), Uhrazeno bit, ObjedRef nvarchar(100)
);
CREATE TABLE dbo.Platby (
    ID_Platby int IDENTITY(1,1) PRIMARY KEY, ID_Klient int, ID_ZpPlatby int, ID_BankaUcty int,
    Agenda tinyint, ID_Doklad int, -- Agenda 4: ID_Doklad is an ObjedHla
    Datum datetime, Castka decimal(18,2), VS nvarchar(20), Pozn_platby1 nvarchar(200), Cislo nvarchar(20), Typ tinyint,
    Storno bit, bZapocet bit, bPujcka bit, bDobropis bit, EET_aktual bit, EET_default bit
);
CREATE TABLE dbo.ProdejHla (
    ID_ProdejHla int IDENTITY(1,1) PRIMARY KEY, Cislo nvarchar(20), Datum datetime, Id_Klient int,
    Typ tinyint, -- 1 sale, 2 credit note (negative amounts)
    Celkem decimal(18,2), Uhrazeno decimal(18,2), Storno bit
);
CREATE TABLE dbo.wSledovani (ID_Sledovani int PRIMARY KEY, ID_Zbozi int, ID_Klient int, Datum datetime, Email nvarchar(100));

-- Consignment (komise) and buyout (výkup) contracts
CREATE TABLE dbo.Smlouvy (
    ID_Smlouvy int IDENTITY(1,1) PRIMARY KEY, CisloSml nvarchar(20),
    DruhSml tinyint, -- 1 buyout, 2 consignment
    StavsmlKod tinyint, Dat_Smlouvy datetime, kDat_ukonceni datetime, ProdlouzenoDo datetime, ID_ZpVyplaceni int, Koncept bit, Storno bit,
    DoklZdroj nvarchar(20), ID_Klient int, Poznamka text
);
CREATE TABLE dbo.SmlouvyPol (ID_SmlouvyPol int IDENTITY(1,1) PRIMARY KEY, ID_Smlouvy int, Nazev nvarchar(200), Ks decimal(18,3), ID_Nomenklatura int, ID_Jednotky int, Storno bit, xGUID uniqueidentifier);
CREATE TABLE dbo.ParOdmeny (ID_ParOdmeny int PRIMARY KEY);
-- One goods item of a contract: Ks taken in; of them returned, paid out and sold but not yet paid out (VyplatitKs).
CREATE TABLE dbo.ZboziPol (
    ID_ZboziPol int IDENTITY(1,1) PRIMARY KEY, ID_Zbozi int, ID_SmlouvyPol int, ID_Smlouvy int, ID_ParOdmeny int,
    Ks decimal(18,3), VracenoKs decimal(18,3), VyplacenoKs decimal(18,3), VyplatitKs decimal(18,3),
    Cena decimal(18,2), -- payout to the client per piece
    Dat_splat datetime, -- when the payout for VyplatitKs falls due
    Storno bit, Datum datetime
);

-- Aukro
CREATE TABLE dbo.Aukro (
    ID_Aukro int IDENTITY(1,1) PRIMARY KEY, ID_Zbozi int, ID_Eshop int, EntityID bigint, StateType tinyint, CreatedDate datetime,
    Name nvarchar(200), Description nvarchar(max), AuctionPrice decimal(18,2), BuyNowPrice decimal(18,2), BuyNowQuantity int,
    CategoryId bigint, CategoryId_Full nvarchar(500), ShippingTemplateId bigint, Duration tinyint,
    Loc_CountryCode nvarchar(10), Loc_City nvarchar(100), Loc_PostCode nvarchar(10), ReexposeType int, StartingAt datetime,
    Attributes nvarchar(max), BestOffer bit, AuctionType int, TopOffer bit, BoldTitle bit, HighlightOffer bit, AutoExtend bit, OnlyVerified bit,
    Storno bit, Imported bit
);
CREATE TABLE dbo.AukroObr (ID_AukroObr int IDENTITY(1,1) PRIMARY KEY, ID_Aukro int, Soubor nvarchar(500), Poradi int);
CREATE TABLE dbo.AukroLog (
    ID_AukroLog int IDENTITY(1,1) PRIMARY KEY, ID_Aukro int, Datum datetime, Log nvarchar(max), IsError bit, Castka decimal(18,2),
    Typ tinyint, WebhookType int, WebhookTime bigint, WebhookName nvarchar(200), WebhookEventID bigint, BuyerEmail nvarchar(100), OrderItemId bigint
);
GO

CREATE VIEW dbo.vNomenklatura AS SELECT * FROM dbo.Nomenklatura
GO

CREATE VIEW dbo.vSkladPohyby AS SELECT * FROM dbo.SkladPohyby
GO

-- One row per goods item: stock (sum of movements), stock blocked by open orders (neither
-- finished nor cancelled) and the current base price (newest valid Cenik row without a price-list type).
CREATE VIEW dbo.vZbozi AS
SELECT z.ID_Zbozi, z.ID_Jednotky, z.xGUID,
       CAST(ISNULL(s.Mnoz, 0) AS decimal(18,3)) AS Mnoz_akt, CAST(ISNULL(b.Ks, 0) AS decimal(18,3)) AS Mnoz_blok,
       c.ID_Cenik AS id_cenik, c.ZvlastniRez, c.CenaProdZaklad, c.CenaProdSazba, c.CenaProdDPH, c.CenaProdCelkem
FROM dbo.Zbozi z
LEFT OUTER JOIN (SELECT ID_Zbozi, SUM(Mnoz) AS Mnoz FROM dbo.vSkladPohyby GROUP BY ID_Zbozi) s ON s.ID_Zbozi = z.ID_Zbozi
LEFT OUTER JOIN (SELECT op.ID_Zbozi, SUM(op.Ks) AS Ks
                 FROM dbo.ObjedPol op INNER JOIN dbo.ObjedHla oh ON op.ID_ObjedHla = oh.ID_ObjedHla
                 LEFT OUTER JOIN dbo.StavObj so ON oh.ID_StavObj = so.ID_StavObj
                 WHERE ISNULL(op.Storno, 0) = 0 AND ISNULL(oh.Storno, 0) = 0 AND ISNULL(so.Ukoncovaci, 0) = 0 AND ISNULL(so.Stornovaci, 0) = 0
                 GROUP BY op.ID_Zbozi) b ON b.ID_Zbozi = z.ID_Zbozi
LEFT OUTER JOIN (SELECT ID_Cenik, ID_Zbozi, ZvlastniRez, CenaProdZaklad, CenaProdSazba, CenaProdDPH, CenaProdCelkem,
                        ROW_NUMBER() OVER (PARTITION BY ID_Zbozi ORDER BY Platnost_od DESC, ID_Cenik DESC) AS radek
                 FROM dbo.Cenik
                 WHERE ISNULL(Storno, 0) = 0 AND ID_TypCenik IS NULL AND (Platnost_od IS NULL OR Platnost_od <= GETDATE())) c
     ON c.ID_Zbozi = z.ID_Zbozi AND c.radek = 1
GO

-- Offers tied to goods can sell what the goods have available; the others their own quantity.
CREATE VIEW dbo.vAukro AS
SELECT a.*, CAST(CASE WHEN a.ID_Zbozi IS NULL THEN a.BuyNowQuantity ELSE z.Mnoz_akt - z.Mnoz_blok END AS decimal(18,3)) AS Mnoz_dostupne
FROM dbo.Aukro a LEFT OUTER JOIN dbo.vZbozi z ON a.ID_Zbozi = z.ID_Zbozi
GO

-- Paid = the payments recorded against the order (Platby, Agenda 4).
CREATE VIEW dbo.vObjed AS
SELECT oh.ID_ObjedHla AS ID_ObjedHla, oh.ID_Klient AS ID_Klient, oh.Cislo AS Cislo, zp.Id_ZpPlatby AS Id_ZpPlatby,
       CAST(ISNULL(p.SumObjed, 0) AS decimal(18,2)) AS SumObjed, CAST(ISNULL(u.Uhrazeno, 0) AS decimal(18,2)) AS Uhrazeno
FROM dbo.ObjedHla oh
LEFT OUTER JOIN dbo.ZpDorucNewPlatby zp ON oh.ID_ZpDorucNewPlatby = zp.ID_ZpDorucNewPlatby
LEFT OUTER JOIN (SELECT ID_ObjedHla, SUM(CenaCelkem) AS SumObjed FROM dbo.ObjedPol WHERE ISNULL(Storno, 0) = 0 GROUP BY ID_ObjedHla) p ON p.ID_ObjedHla = oh.ID_ObjedHla
LEFT OUTER JOIN (SELECT ID_Doklad, SUM(Castka) AS Uhrazeno FROM dbo.Platby WHERE Agenda = 4 AND ISNULL(Storno, 0) = 0 GROUP BY ID_Doklad) u ON u.ID_Doklad = oh.ID_ObjedHla
GO

CREATE VIEW dbo.vProdej AS
SELECT ID_ProdejHla, Cislo, Datum, Id_Klient, Typ, Storno, CAST(ISNULL(Celkem, 0) - ISNULL(Uhrazeno, 0) AS decimal(18,2)) AS Zbyva
FROM dbo.ProdejHla
GO

-- Items of all contracts; Vyrizeno = every piece returned or paid out.
CREATE VIEW dbo.vKomiseNewPol AS
SELECT zp.ID_ZboziPol, zp.ID_Smlouvy, zp.ID_Zbozi, zp.ID_ParOdmeny, z.Cislo, z.Nazev_CZ, z.ID_Nomenklatura, vz.CenaProdCelkem AS aktCenaProdCelkem,
       CAST(ISNULL(zp.Ks, 0) AS decimal(18,3)) AS Ks, CAST(ISNULL(zp.VracenoKs, 0) AS decimal(18,3)) AS VracenoKs,
       CAST(ISNULL(zp.VyplacenoKs, 0) AS decimal(18,3)) AS VyplacenoKS, CAST(ISNULL(zp.VyplatitKs, 0) AS decimal(18,3)) AS VyplatitKS,
       CAST(CASE WHEN ISNULL(zp.Ks, 0) <= ISNULL(zp.VracenoKs, 0) + ISNULL(zp.VyplacenoKs, 0) THEN 1 ELSE 0 END AS bit) AS Vyrizeno,
       CAST(ISNULL(zp.Storno, 0) AS bit) AS Storno
FROM dbo.ZboziPol zp INNER JOIN dbo.Zbozi z ON zp.ID_Zbozi = z.ID_Zbozi LEFT OUTER JOIN dbo.vZbozi vz ON zp.ID_Zbozi = vz.ID_Zbozi
GO

-- The client's claims: pieces sold but not yet paid out, with their amount and due date.
CREATE VIEW dbo.vKomiseNewKonto AS
SELECT ID_ZboziPol, VyplatitKs AS Ks, CAST(VyplatitKs * ISNULL(Cena, 0) AS decimal(18,2)) AS kntNarok, Dat_splat
FROM dbo.ZboziPol
WHERE ISNULL(Storno, 0) = 0 AND VyplatitKs > 0
GO

-- Konto = still to pay out, Vyplaceno = settled (paid or due), Zaplaceno = paid out.
CREATE VIEW dbo.vKomiseNew AS
SELECT s.ID_Smlouvy, s.ID_Klient, s.CisloSml, s.DruhSml, s.StavsmlKod, s.Dat_Smlouvy AS Dat_smlouvy, s.kDat_ukonceni, s.ProdlouzenoDo, s.Storno,
       CAST(ISNULL(p.Konto, 0) AS decimal(18,2)) AS Konto, CAST(ISNULL(p.Vyplaceno, 0) AS decimal(18,2)) AS Vyplaceno,
       CAST(ISNULL(p.Zaplaceno, 0) AS decimal(18,2)) AS Zaplaceno
FROM dbo.Smlouvy s
LEFT OUTER JOIN (SELECT ID_Smlouvy, SUM(ISNULL(VyplatitKs, 0) * Cena) AS Konto,
                        SUM((ISNULL(VyplacenoKs, 0) + ISNULL(VyplatitKs, 0)) * Cena) AS Vyplaceno, SUM(ISNULL(VyplacenoKs, 0) * Cena) AS Zaplaceno
                 FROM dbo.ZboziPol WHERE ISNULL(Storno, 0) = 0 GROUP BY ID_Smlouvy) p ON p.ID_Smlouvy = s.ID_Smlouvy
GO

CREATE VIEW dbo.vKomise AS
SELECT ID_Smlouvy, ID_Klient, CisloSml, Storno, Konto AS ZbyvaZaplatit FROM dbo.vKomiseNew WHERE DruhSml = 2
GO

CREATE VIEW dbo.vVykup AS
SELECT ID_Smlouvy, ID_Klient, CisloSml, Storno, Konto AS Zbyva FROM dbo.vKomiseNew WHERE DruhSml = 1
GO

CREATE FUNCTION dbo.fcSplitStringsToTable(@List nvarchar(max), @Delimiter nvarchar(10)) RETURNS TABLE AS RETURN
    (SELECT LTRIM(RTRIM(value)) AS FieldName FROM STRING_SPLIT(@List, @Delimiter))
GO

-- Goods labels: a label with a property marks the goods that have a value of that property;
-- Zbozi.Stitky lists the label IDs, StitkyPar the values, both in label order.
CREATE PROCEDURE dbo.spGetStitky AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.Zbozi SET
        Stitky = STUFF((SELECT ',' + CAST(s.ID_Stitky AS varchar(10)) FROM dbo.Stitky s INNER JOIN dbo.ZboziHodn zh ON zh.ID_Vlastnosti = s.ID_Vlastnosti
                        WHERE zh.xGUID = Zbozi.xGUID AND ISNULL(zh.Hodnota, '') <> '' ORDER BY s.ID_Stitky FOR XML PATH('')), 1, 1, ''),
        StitkyPar = STUFF((SELECT ';' + zh.Hodnota FROM dbo.Stitky s INNER JOIN dbo.ZboziHodn zh ON zh.ID_Vlastnosti = s.ID_Vlastnosti
                           WHERE zh.xGUID = Zbozi.xGUID AND ISNULL(zh.Hodnota, '') <> '' ORDER BY s.ID_Stitky FOR XML PATH('')), 1, 1, '')
END
GO
