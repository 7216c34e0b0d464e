-- Sample data for schema.sql: one PelneNor shop (1) and one Renrenor cloud shop (2) on the local
-- stand-ins, application parameters, number series and a few code-list rows. No catalogue or orders.
SET IDENTITY_INSERT dbo.eParametry ON;
INSERT INTO dbo.eParametry (ID_eParametry, Typ, Nazev, api_url, API_token, API_verze, EshopAppName, SupportedMethod, CheckCRC, CreatePayment, KontoSynchro, ArchivLastMonth, PlatebniBranaType)
VALUES (1, 1, N'PelneNor', 'http://127.0.0.1:5080', 'pelnenor-token', '1.0', 'TaldeRia', 'parametry,parametryvazby,staty,statyskup,statyskupmustek,meny,kurzy,stavobjed,jednotky,vlastnosti,vlastnostiskup,hodnoty,dopravci,dopravcisluzby,zpplatby,zpdoruc,zpdorucplatby,kategorie,kategorievlast,sablony,clankyhla,clankypol,routy,baneryhla,banerypol,blacklist,klienti,klientiimport,klientiloginimport,klientimustek,objedhla,objedhlaimport,objedpol,objedakce,objedplatbyimport,typcenik,zbozi,zbozisledovani,cenik,zbozihodn,zboziobr,akce,akceklient,akcezbozi,akcezbozivlast,stitky,smlouvy,smlouvypol,generujkatalog', 0, 0, 0, 0, 0);
-- API_token = TTCrypt.XorEncode('renrenor-token')
INSERT INTO dbo.eParametry (ID_eParametry, Typ, Nazev, api_url, API_token, EshopAppName, CheckCRC, CreatePayment, KontoSynchro, ArchivLastMonth, PlatebniBranaType, ID_StavObjedNew, ID_StavObjedPaid, ID_StavObjedReceived)
VALUES (2, 2, N'Renrenor cloud', 'http://127.0.0.1:5080', 'JgQCFgA8BhN5FQMPADw=', 'TaldeRia', 0, 0, 0, 0, 0, 1, 2, 3);
SET IDENTITY_INSERT dbo.eParametry OFF;
-- Shop 1 checksums every field each unit offers (key = enBinCheckTyp)
INSERT INTO dbo.eParametryBinCheck (ID_eParametry, Typ, BinCheckFields) VALUES
(1, 1, 'zb.ID_Zbozi, zb.ID_Nomenklatura, zb.ID_Nomenklatura2, zb.ID_Nomenklatura3, zb.ID_Nomenklatura4, zb.ID_Jednotky, zb.Cislo, zb.Typ, zb.Komise, zb.EAN, zb.PLU, zb.Storno, zb.Export_web_ID, zb.ProdCenaOK, zb.xGUID, zb.Nazev_CZ, zb.Nazev_DE, zb.Nazev_EN, zb.Nazev_SK, CAST(zb.Popis_CZ as varchar(max)), CAST(zb.Popis_DE as varchar(max)), CAST(zb.Popis_EN as varchar(max)), CAST(zb.Popis_SK as varchar(max)), zb.Stitky, zb.StitkyPar'),
(1, 2, 'ID_Cenik, ID_Zbozi, Platnost_od, CenaProdZaklad, CenaProdSazba, CenaProdDPH, CenaProdCelkem, ZvlastniRez, Storno, ID_TypCenik'),
(1, 3, 'zbh.ID_ZboziHodn, zbh.ID_Vlastnosti, zbh.Hodnota, zbh.xGUID, Hodnoty.ID_Hodnoty'),
(1, 4, 'ID_ZboziObr, ID_Zbozi, Popis, Soubor, Vychozi, Druhy, Storno, Poradi'),
(1, 5, 'Id_Klient, Pohlavi, Cislo, Ucet, SWIFT, IC, DIC, Fak_nazev, Fak_firma, Fak_ulice, Fak_tel, Fak_email, Dod_nazev, Dod_firma, Dod_ulice, Dod_tel, Dod_email, ID_StatFak, ID_StatDod, Fak_PSC, Dod_PSC, Fak_misto, Dod_misto, Storno, Aktivni, Skupiny, VIP_od, VIP_do'),
(1, 6, 'ID_TypCenik, Nazev, Aktivni'),
(1, 7, 'ID_eParametryVazby, ID_eParametry, Domena, Def_lang, ID_Meny, Poradi'),
(1, 10, 'ID_eParametry, pRadaObjed, RadaObjed, Objednavat, ID_SablObjed, ID_SablHeslo, ID_SablRegistrace, ID_SablKontForm, Kos_pocpol, Kos_blokace, ID_SablRezervace, ID_SablWishlist, Aviza_Use, Aviza_Minut, Aviza_MaxPocEmail, API_kod, MenyUse, VlastnostiSearch, KategorieUse, EshopAppName, pKontaktOsoba, pUlice, pMisto, pPSC, pStat, pTelefon, pMobil, pEmailAdresa, pEmailJmeno, CAST(pPoznamka as varchar(max)), ID_eClanekOffline, Facebook, Twitter, Instagram, Youtube, SelfHosting, smtp_server, smtp_login, smtp_psw, smtp_port, RequireConfirmedEmail, pswRequireUppercase, pswRequireLowercase, pswRequireNonAlphanumeric, pswRequireDigit, pswRequiredLength, pswRequiredUniqueChars, loMaxFailedAccessAttempts, loLockoutOnFailure, loDefaultLockoutTimeSpan, coExpireTimeSpan, coSlidingExpiration, Logo, LangUse, Captcha_SiteKey, Captcha_SecretKey, CaptchaUse, CAST(MenuHeader as varchar(max)), CAST(MenuMain as varchar(max)), CAST(MenuFooter1 as varchar(max)), CAST(MenuFooter2 as varchar(max)), KategMenuStartID, CAST(Maplink as varchar(max)), LangRedirect, Firma, IC, DIC, Rejstrik, Favicon, ShowKategType, ShowStockType, CAST(HeaderMeta as varchar(max)), CAST(FooterMeta as varchar(max)), Def_lang, FulltextSearch, FilterPropertyType, ProductOnPage, ShowStockStateType, ShowStockStateLimit, Title_default, Keywords_default, Description_default, ImgProcessSmall, ImgProcessMiddle, ImgProcessHigh, GroupingProperties, BodyTopMeta, HomePageType, PlatebniBranaType, CustomerNr, CustomerDesc, PrivateKeyPsw, IsSandBox, PrivateKeyFile, MobileLogoText, DlazdiceHTML_CZ, DlazdiceHTML_EN, DlazdiceHTML_DE, DlazdiceHTML_SK, DlazdiceType'),
(1, 11, 'ID_eClankyPol, ID_eClankyHla, Platnost_OD, CAST(Text_CZ as varchar(max)), CAST(Text_DE as varchar(max)), CAST(Text_EN as varchar(max)), CAST(Text_SK as varchar(max)), Aktivni, MasterPage'),
(1, 12, 'ID_eClankyHla, Title_CZ, Title_DE, Title_EN, Title_SK, Description_CZ, Description_DE, Description_EN, Description_SK, Keywords_CZ, Keywords_DE, Keywords_EN, Keywords_SK, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Kod, Oznaceni, URL_CZ, URL_DE, URL_EN, URL_SK'),
(1, 13, 'ID_StatSkup, NazevSkup'),
(1, 14, 'ID_Stat, Kod, Nazev, Nazev_EN, Nazev_DE, Nazev_SK, Aktivni, Poradi'),
(1, 15, 'ID_StatSkupMustek, ID_StatSkup, ID_Stat, Aktivni'),
(1, 16, 'ID_Meny, Kod, Nazev, Symbol, Vychozi_kurz'),
(1, 17, 'ID_Kurzy, ID_Meny, Datum, Kurz'),
(1, 18, 'ID_StavObj, Nazev_stavu, Nazev_stavu_DE, Nazev_stavu_EN, Nazev_stavu_SK, Interni, Ukoncovaci, Stornovaci'),
(1, 19, 'ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK'),
(1, 20, 'ID_Vlastnosti, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, Export_web, Show_web, Aktivni, Typ, Nazev_CZ, ID_VlastnostiSkup, MultiSelect, Hyperlink, Show_filter'),
(1, 21, 'Id_ZpPlatby, Popis, Popis_DE, Popis_EN, Popis_SK, Hotovostni, Bezhotovostni, Zapocet, EET'),
(1, 22, 'ID_ZpDorucNew, ID_StatSkup, ID_Dopravci, ID_DopravciSluzby, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Popis, Popis_DE, Popis_EN, Popis_SK, Aktivni, dZaklad, dSazba, dDPH, dCelkem, Poradi, URL_logo, Rezervace'),
(1, 23, 'ID_ZpDorucNewPlatby, ID_ZpDorucNew, ID_ZpPlatby, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Popis, Popis_DE, Popis_EN, Popis_SK, Aktivni, pZaklad, pSazba, pDPH, pCelkem, Poradi, BranaKodSluzby'),
(1, 24, 'ID_Hodnoty, ID_Vlastnosti, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, CAST(Popis_CZ as varchar(max)), CAST(Popis_SK as varchar(max)), CAST(Popis_DE as varchar(max)), CAST(Popis_EN as varchar(max))'),
(1, 25, 'ID_Sablony, Nazev_sabl, Agenda, CAST(Sablona as varchar(max)), CAST(Sablona_EN as varchar(max)), CAST(Sablona_SK as varchar(max)), CAST(Sablona_DE as varchar(max)), Subjekt, Subjekt_EN, Subjekt_DE, Subjekt_SK, Prilohy, Typ'),
(1, 26, 'Id_Nomenklatura, ID_NomenVazba, ID_Jednotky, Kod, Popis, Popis_DE, Popis_EN, Popis_SK, CAST(HTML_CZ as varchar(max)), CAST(HTML_DE as varchar(max)), CAST(HTML_EN as varchar(max)), CAST(HTML_SK as varchar(max)), Poradi, Aktivni, TypSazbyDPH, Img, Title_CZ, Title_DE, Title_EN, Title_SK, Description_CZ, Description_DE, Description_EN, Description_SK, Keywords_CZ, Keywords_DE, Keywords_EN, Keywords_SK, URL_CZ, URL_DE, URL_EN, URL_SK, H1_CZ, H1_DE, H1_EN, H1_SK, NoInheritHTML, CategID_Google, CategID_Seznam, CategID_Heureka, CategName_Google, CategName_Seznam, CategName_Heureka, PopisFull, PopisFull_DE, PopisFull_EN, PopisFull_SK'),
(1, 27, 'ID_VlastnostiSkup, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Poradi, Barva'),
(1, 29, 'ID_Smlouvy, ID_Klient, CisloSml, DruhSml, Dat_smlouvy, Dat_platnost, StavsmlKod, Konto, Vyuctovano, Vyplaceno'),
(1, 30, 'ID_ObjedHla, Id_Klient, ID_Meny, ID_StatDod, ID_StavObj, ID_ZpDorucNew, ID_ZpDorucNewPlatby, Cislo, Datum, Dod_email, Dod_firma, Dod_misto, Dod_nazev, Dod_PSC, Dod_tel, Dod_ulice, Kurz, Typ, UseKonto, Vcelku, JazykObjed, Sml_na_dalku, DopravcePobockaName, DopravcePobockaID'),
(1, 31, 'op.ID_ObjedPol, op.ID_ObjedHla, op.ID_Zbozi, op.Ks, op.CenaJedn, op.CenaZaklad, op.CenaDPH, op.CenaCelkem, op.CenaSazba, op.ZvlastniRez, op.Nazev, op.Typ, op.Sleva, op.CenaJednZaklad, op.CenaJednDPH, op.ID_ZboziSleva, op.ID_Akce, zb.Nazev_CZ'),
(1, 32, 'ID_Dopravci, Kod, Nazev, URL_track, Aktivni'),
(1, 33, 'ID_DopravciSluzby, ID_Dopravci, Nazev_sluzby, Hodnota, Aktivni, URL_sluzby, URL_pobocky, Use_pobocky'),
(1, 36, 'ID_Akce, Typ, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Platnost_OD, Platnost_DO, Aktivni, HodnotaTyp, Hodnota, Voucher, SlevPol_Sazba, PouzitiPocet, LimitObjed, ZboziTyp, KlientTyp, Oznaceni, VoucherTyp, Postovne_where, Postovne_whereText, CenaOD, CenaDO, KlientSkupiny, ID_Stitky, Komise, Platba_zdarma, Darek_ZboziID, PouzitiTyp'),
(1, 37, 'ID_AkceZbozi, ID_Akce, ID_Zbozi'),
(1, 38, 'ID_AkceKlient, ID_Akce, ID_Klient, Voucher'),
(1, 39, 'ID_AkceZboziVlast, ID_Akce, ID_Vlastnosti, sWhere, sWhereText'),
(1, 40, 'ID_ObjedHlaAkce, ID_ObjedHla, ID_Akce, Voucher, Aktivni, StavTxt, ID_ProdejHla, Prodej_KlientID, Prodej_Storno'),
(1, 41, 'ID_eRoutyHla, ID_eParametry, Nazev, Nazev_DE, Nazev_EN, Nazev_SK, RoutaTyp, CAST(QueryString as varchar(max)), Aktivni, Title_CZ, Title_DE, Title_EN, Title_SK, Description_CZ, Description_DE, Description_EN, Description_SK, Keywords_CZ, Keywords_DE, Keywords_EN, Keywords_SK, URL_CZ, URL_DE, URL_EN, URL_SK, CAST(HTML_CZ as varchar(max)), CAST(HTML_DE as varchar(max)), CAST(HTML_EN as varchar(max)), CAST(HTML_SK as varchar(max)), Img, CAST(HTML2_CZ as varchar(max)), CAST(HTML2_DE as varchar(max)), CAST(HTML2_EN as varchar(max)), CAST(HTML2_SK as varchar(max))'),
(1, 43, 'ID_eBlackList, ID_eParametry, RoutaTyp, RoutaID, ID_eParametryVazby'),
(1, 44, 'ID_eBaneryHla, Typ, Vyska, Sirka'),
(1, 45, 'ID_eBaneryPol, ID_eBaneryHla, Nazev, Plat_od, Plat_do, Img_CZ, Img_DE, Img_EN, Img_SK, Poradi, Aktivni, CAST(Text_CZ as varchar(max)), CAST(Text_DE as varchar(max)), CAST(Text_EN as varchar(max)), CAST(Text_SK as varchar(max)), RoutaID, RoutaTyp'),
(1, 46, 'ID_NomenVlast, ID_Nomenklatura, ID_Vlastnosti, Zdedeno'),
(1, 47, 'p.ID_ZboziPol, ID_Smlouvy, ID_Zbozi, Cislo, Nazev_CZ, Vyrizeno, aktCenaProdCelkem, Ks, VyplacenoKS, VracenoKs, VyplatitKS, k.VyplatitAkt, k.Narok'),
(1, 48, 'ID_Stitky, Typ, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Popis_CZ, Popis_DE, Popis_EN, Popis_SK, BackColor, FontColor, Umisteni, Poradi, ProcentoSlevy, ID_Vlastnosti, PocetDnu, eFiltrovat, eFiltrNazev_CZ, eFiltrNazev_DE, eFiltrNazev_EN, eFiltrNazev_SK');
INSERT INTO dbo.ParAplikace (UseKontrolaProdCena, ObrazkyCesta, PlatceDph, Sazba) VALUES (0, 'obrazky', 1, 21);
INSERT INTO dbo.Registry (Vlastnik, Klic, Hodnota) VALUES ('synchro\sledovani', 'LastID', '0');
SET IDENTITY_INSERT dbo.CisRady ON;
INSERT INTO dbo.CisRady (ID_CisRady, Typ, Prefix, Cislo, PocetNul, Defaultni) VALUES
(1, 'K', 'K', 0, 6, 1),
(2, 'OB', 'OB', 0, 6, 1),
(3, 'BA', 'BA', 0, 6, 1),
(4, 'VS', 'VS', 0, 6, 1),
(5, 'ZB', 'ZB', 0, 6, 1);
SET IDENTITY_INSERT dbo.CisRady OFF;
SET IDENTITY_INSERT dbo.StavObj ON;
INSERT INTO dbo.StavObj (ID_StavObj, Nazev_stavu, Nazev_stavu_EN, Interni, Ukoncovaci, Stornovaci) VALUES
(1, N'Nová', 'New', 0, 0, 0),
(2, N'Uhrazená', 'Paid', 0, 0, 0),
(3, N'Vyřízená', 'Completed', 0, 1, 0);
SET IDENTITY_INSERT dbo.StavObj OFF;
SET IDENTITY_INSERT dbo.Stat ON;
INSERT INTO dbo.Stat (ID_Stat, Kod, Nazev, Nazev_EN, Nazev_DE, Nazev_SK, Aktivni, Poradi) VALUES
(1, 'CZ', N'Česká republika', 'Czech Republic', 'Tschechien', N'Česko', 1, 1),
(2, 'SK', 'Slovensko', 'Slovakia', 'Slowakei', 'Slovensko', 1, 2);
SET IDENTITY_INSERT dbo.Stat OFF;
SET IDENTITY_INSERT dbo.StatSkup ON;
INSERT INTO dbo.StatSkup (ID_StatSkup, NazevSkup) VALUES (1, N'Česká republika');
SET IDENTITY_INSERT dbo.StatSkup OFF;
SET IDENTITY_INSERT dbo.StatSkupMustek ON;
INSERT INTO dbo.StatSkupMustek (ID_StatSkupMustek, ID_StatSkup, ID_Stat, Aktivni) VALUES (1, 1, 1, 1);
SET IDENTITY_INSERT dbo.StatSkupMustek OFF;
GO
