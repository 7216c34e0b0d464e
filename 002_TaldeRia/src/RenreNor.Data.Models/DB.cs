using RenreNor.Data.Models.Types;
using System;
using System.Collections.Generic;

namespace RenreNor.Data.Models.DB
{
    /// <summary>
    /// Common part of the records sent to /synchronizace/*: the record's ID, the deletion flag and
    /// the checksum the shop hands back in _soResult.Zaznam.
    /// </summary>
    public abstract class cBase
    {
        public int ID { get; set; }
        public bool _Vymaz { get; set; }
        public int? _BinaryCheck { get; set; }
    }

    public class cAkce : cBase
    {
        public bool? Aktivni { get; set; }
        public decimal? Hodnota { get; set; }
        public eAkceSlevaType HodnotaTyp { get; set; }
        public eAkceKlientType KlientTyp { get; set; }
        public decimal? LimitObjed { get; set; }
        public string Nazev_CZ { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string Oznaceni { get; set; }
        public DateTime? Platnost_do { get; set; }
        public DateTime? Platnost_od { get; set; }
        public string Postovne_where { get; set; }
        public string Postovne_whereText { get; set; }
        public byte? PouzitiPocet { get; set; }
        public decimal? SlevPol_Sazba { get; set; }
        public eAkceType Typ { get; set; }
        public string Voucher { get; set; }
        public eAkceVoucherType VoucherTyp { get; set; }
        public eAkceZboziType ZboziTyp { get; set; }
        public decimal? CenaOD { get; set; }
        public decimal? CenaDO { get; set; }
        public string KlientSkupiny { get; set; }
        public bool? Komise { get; set; }
        public int? StitkyID { get; set; }
        public bool Platba_zdarma { get; set; }
        public int? Darek_ZboziID { get; set; }
        public eAkcePouzitiType PouzitiTyp { get; set; }
    }

    public class cAkceKlient : cBase
    {
        public int AkceID { get; set; }
        public int? ID_Klient { get; set; }
        public string Voucher { get; set; }
    }

    public class cAkceZbozi : cBase
    {
        public int AkceID { get; set; }
        public int ZboziID { get; set; }
    }

    public class cAkceZboziVlast : cBase
    {
        public int AkceID { get; set; }
        public int VlastnostiID { get; set; }
        public string sWhere { get; set; }
        public string sWhereText { get; set; }
    }

    public class cBaneryHla : cBase
    {
        public byte Typ { get; set; }
        public int? Sirka { get; set; }
        public int? Vyska { get; set; }
    }

    public class cBaneryPol : cBase
    {
        public int? BaneryHlaID { get; set; }
        public bool? Aktivni { get; set; }
        public string Nazev { get; set; }
        public short? Poradi { get; set; }
        public DateTime? Plat_od { get; set; }
        public DateTime? Plat_do { get; set; }
        public string Img_CZ { get; set; }
        public string Img_DE { get; set; }
        public string Img_EN { get; set; }
        public string Img_SK { get; set; }
        public string Text_CZ { get; set; }
        public string Text_DE { get; set; }
        public string Text_EN { get; set; }
        public string Text_SK { get; set; }
        public eRoutaType RoutaTyp { get; set; }
        public int? RoutaID { get; set; }
        public byte[] Image_CZ { get; set; }
        public byte[] Image_DE { get; set; }
        public byte[] Image_EN { get; set; }
        public byte[] Image_SK { get; set; }
    }

    public class cBlackList : cBase
    {
        public int? ParametryID { get; set; }
        public int? ParametryVazbyID { get; set; }
        public eRoutaType RoutaTyp { get; set; }
        public int? RoutaID { get; set; }
    }

    public class cCenik : cBase
    {
        public int? ZboziID { get; set; }
        public int? TypCenikID { get; set; }
        public DateTime? Platnost_od { get; set; }
        public decimal? CenaProdZaklad { get; set; }
        public decimal? CenaProdSazba { get; set; }
        public decimal? CenaProdDPH { get; set; }
        public decimal? CenaProdCelkem { get; set; }
        public bool? ZvlastniRez { get; set; }
        public bool? Storno { get; set; }
    }

    public class cClankyHla : cBase
    {
        public string Title_CZ { get; set; }
        public string Title_DE { get; set; }
        public string Title_EN { get; set; }
        public string Title_SK { get; set; }
        public string Keywords_CZ { get; set; }
        public string Keywords_DE { get; set; }
        public string Keywords_EN { get; set; }
        public string Keywords_SK { get; set; }
        public string Description_CZ { get; set; }
        public string Description_DE { get; set; }
        public string Description_EN { get; set; }
        public string Description_SK { get; set; }
        public string URL_CZ { get; set; }
        public string URL_DE { get; set; }
        public string URL_EN { get; set; }
        public string URL_SK { get; set; }
        public string Nazev_CZ { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public int? Kod { get; set; }
        public string Oznaceni { get; set; }
    }

    public class cClankyPol : cBase
    {
        public int? ClankyHlaID { get; set; }
        public DateTime? Platnost_OD { get; set; }
        public string Text_CZ { get; set; }
        public string Text_DE { get; set; }
        public string Text_EN { get; set; }
        public string Text_SK { get; set; }
        public bool? Aktivni { get; set; }
        public bool? MasterPage { get; set; }
    }

    public class cDopravci : cBase
    {
        public eDopravceType Kod { get; set; }
        public string Nazev { get; set; }
        public string URL_Track { get; set; }
        public bool? Aktivni { get; set; }
    }

    public class cDopravciSluzby : cBase
    {
        public int? DopravciID { get; set; }
        public string Nazev_sluzby { get; set; }
        public string Hodnota { get; set; }
        public string URL_sluzby { get; set; }
        public string URL_pobocky { get; set; }
        public bool? Use_pobocky { get; set; }
        public bool? Aktivni { get; set; }
    }

    public class cHodnoty : cBase
    {
        public int? VlastnostiID { get; set; }
        public string Nazev { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string Popis_CZ { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public int? Poradi { get; set; }
    }

    public class cJednotky : cBase
    {
        public string Kod { get; set; }
        public string Popis { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
    }

    public class cKategorie : cBase
    {
        public int? KategVazbaID { get; set; }
        public int? JednotkyID { get; set; }
        public int? Kod { get; set; }
        public string Popis_CZ { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public string HTML_CZ { get; set; }
        public string HTML_DE { get; set; }
        public string HTML_EN { get; set; }
        public string HTML_SK { get; set; }
        public int? Poradi { get; set; }
        public bool? Aktivni { get; set; }
        public eSazbaDPHType TypSazbyDPH { get; set; }
        public string Title_CZ { get; set; }
        public string Title_DE { get; set; }
        public string Title_EN { get; set; }
        public string Title_SK { get; set; }
        public string Description_CZ { get; set; }
        public string Description_DE { get; set; }
        public string Description_EN { get; set; }
        public string Description_SK { get; set; }
        public string Keywords_CZ { get; set; }
        public string Keywords_DE { get; set; }
        public string Keywords_EN { get; set; }
        public string Keywords_SK { get; set; }
        public string URL_CZ { get; set; }
        public string URL_DE { get; set; }
        public string URL_EN { get; set; }
        public string URL_SK { get; set; }
        public string H1_CZ { get; set; }
        public string H1_DE { get; set; }
        public string H1_EN { get; set; }
        public string H1_SK { get; set; }
        public string PopisFull_CZ { get; set; }
        public string PopisFull_DE { get; set; }
        public string PopisFull_EN { get; set; }
        public string PopisFull_SK { get; set; }
        public bool NoInheritHTML { get; set; }
        public string Img { get; set; }
        public int? CategID_Google { get; set; }
        public int? CategID_Seznam { get; set; }
        public int? CategID_Heureka { get; set; }
        public string CategName_Google { get; set; }
        public string CategName_Heureka { get; set; }
        public string CategName_Seznam { get; set; }
        public byte[] Img_img { get; set; }
        public bool Zmena { get; set; }
    }

    public class cKategorieVlast : cBase
    {
        public int? KategorieID { get; set; }
        public int? VlastnostiID { get; set; }
        public bool Zdedeno { get; set; }
    }

    /// <summary>
    /// Customer. ID is the shop's id (import), ID_Klient the local one.
    /// </summary>
    public class cKlient : cBase
    {
        public int? ID_Klient { get; set; }
        public bool? Aktivni { get; set; }
        public string Cislo { get; set; }
        public string DIC { get; set; }
        public string Dod_email { get; set; }
        public string Dod_firma { get; set; }
        public string Dod_misto { get; set; }
        public string Dod_nazev { get; set; }
        public string Dod_PSC { get; set; }
        public string Dod_tel { get; set; }
        public string Dod_ulice { get; set; }
        public string Fak_email { get; set; }
        public string Fak_firma { get; set; }
        public string Fak_misto { get; set; }
        public string Fak_nazev { get; set; }
        public string Fak_PSC { get; set; }
        public string Fak_tel { get; set; }
        public string Fak_ulice { get; set; }
        public string IC { get; set; }
        public int? StatDodID { get; set; }
        public int? StatFakID { get; set; }
        public ePohlaviType? Pohlavi { get; set; }
        public bool? Storno { get; set; }
        public string SWIFT { get; set; }
        public string Ucet { get; set; }
        public string Skupiny { get; set; }
        public DateTime? VipOd { get; set; }
        public DateTime? VipDo { get; set; }
    }

    public class cKurzy : cBase
    {
        public int MenyID { get; set; }
        public DateTime? Datum { get; set; }
        public decimal? Kurz { get; set; }
    }

    public class cMeny : cBase
    {
        public string Kod { get; set; }
        public string Nazev { get; set; }
        public string Symbol { get; set; }
        public decimal? Vychozi_kurz { get; set; }
    }

    /// <summary>Customer account balances (no ID or checksum of its own).</summary>
    public class cMustek
    {
        public bool _Vymaz { get; set; }
        public eMustekType Typ { get; set; }
        public int ID_Doklad { get; set; }
        public decimal? klKonto_dobropisy { get; set; }
        public decimal? klKonto_komise { get; set; }
        public decimal? klKonto_vykup { get; set; }
    }

    /// <summary>Order promotion. ID is the shop's id (import), ID_ObjedHlaAkce the local one.</summary>
    public class cObjedAkce : cBase
    {
        public int ID_ObjedHlaAkce { get; set; }
        public bool? Aktivni { get; set; }
        public int? AkceID { get; set; }
        public int? ID_ObjedHla { get; set; }
        public int? ID_ProdejHla { get; set; }
        public string StavTxt { get; set; }
        public string Voucher { get; set; }
        public bool Prodej_Storno { get; set; }
        public int? Prodej_KlientID { get; set; }
    }

    /// <summary>Order header. ID is the shop's id (import), ID_ObjedHla the local one.</summary>
    public class cObjedHla : cBase
    {
        public int? ID_ObjedHla { get; set; }
        public string Cislo { get; set; }
        public DateTime? Datum { get; set; }
        public string Dod_email { get; set; }
        public string Dod_firma { get; set; }
        public string Dod_misto { get; set; }
        public string Dod_nazev { get; set; }
        public string Dod_PSC { get; set; }
        public string Dod_tel { get; set; }
        public string Dod_ulice { get; set; }
        public int? StatDodID { get; set; }
        public int ID_Klient { get; set; }
        public int? MenyID { get; set; }
        public int? StavObjID { get; set; }
        public int? ZpDorucNewID { get; set; }
        public int? ZpDorucNewPlatbyID { get; set; }
        public string JazykObjed { get; set; }
        public decimal? Kurz { get; set; }
        public bool? UseKonto { get; set; }
        public bool? Vcelku { get; set; }
        public bool Sml_na_dalku { get; set; }
        public string ParcelID { get; set; }
        public string ParcelNazev { get; set; }
        public string ParcelJSON { get; set; }
        public string Poznamka { get; set; }
        public cKlient Klient { get; set; }
        public List<cObjedPol> ObjedPol { get; set; } = new List<cObjedPol>();
        public List<cObjedAkce> ObjedAkce { get; set; } = new List<cObjedAkce>();
        public List<cObjedPlatby> ObjedPlatby { get; set; } = new List<cObjedPlatby>();
    }

    /// <summary>Payment of an order reported by the shop.</summary>
    public class cObjedPlatby
    {
        public int ID_ObjedPlatby { get; set; }
        public int? ID_ObjedHla { get; set; }
        public decimal? Platba { get; set; }
        public DateTime? Datum { get; set; }
        public string Poznamka { get; set; }
        public bool? Uhrazeno { get; set; }
        public string ObjedRef { get; set; }
    }

    /// <summary>Order item. ID is the shop's id (import), ID_ObjedPol the local one.</summary>
    public class cObjedPol : cBase
    {
        public int ID_ObjedPol { get; set; }
        public int? ZboziID { get; set; }
        public decimal? CenaCelkem { get; set; }
        public decimal? CenaDPH { get; set; }
        public decimal? CenaJedn { get; set; }
        public decimal? CenaJednDPH { get; set; }
        public decimal? CenaJednZaklad { get; set; }
        public decimal? CenaSazba { get; set; }
        public decimal? CenaZaklad { get; set; }
        public int? AkceID { get; set; }
        public int? ID_ObjedHla { get; set; }
        public int? ZboziSlevaID { get; set; }
        public decimal? Ks { get; set; }
        public string Nazev { get; set; }
        public decimal? Sleva { get; set; }
        public byte? Typ { get; set; }
        public bool? ZvlastniRez { get; set; }
    }

    public class cParametry : cBase
    {
        public int? ID_SablHeslo { get; set; }
        public int? ID_SablKontForm { get; set; }
        public int? ID_SablObjed { get; set; }
        public int? ID_SablRegistrace { get; set; }
        public int? ID_SablRezervace { get; set; }
        public int? ID_SablWishlist { get; set; }
        public int? ID_ClanekOffline { get; set; }
        public string pRadaObjed { get; set; }
        public long? RadaObjed { get; set; }
        public string API_kod { get; set; }
        public string APP_name { get; set; }
        public bool? SelfHosting { get; set; }
        public bool? Objednavat { get; set; }
        public bool? Aviza_Use { get; set; }
        public int? Aviza_Minut { get; set; }
        public short? Aviza_MaxPocEmail { get; set; }
        public int? Kos_blokace { get; set; }
        public int? Kos_pocpol { get; set; }
        public string MenyUse { get; set; }
        public string VlastnostiSearch { get; set; }
        public string FulltextSearch { get; set; }
        public bool? KategorieUse { get; set; }
        public string KontaktOsoba { get; set; }
        public string Ulice { get; set; }
        public string PSC { get; set; }
        public string Misto { get; set; }
        public string Stat { get; set; }
        public string EmailAdresa { get; set; }
        public string EmailJmeno { get; set; }
        public string Poznamka { get; set; }
        public string Telefon { get; set; }
        public string Mobil { get; set; }
        public string Facebook { get; set; }
        public string Twitter { get; set; }
        public string Instagram { get; set; }
        public string Youtube { get; set; }
        public string LangUse { get; set; }
        public string smtp_server { get; set; }
        public string smtp_login { get; set; }
        public string smtp_psw { get; set; }
        public int? smtp_port { get; set; }
        public bool RequireConfirmedEmail { get; set; }
        public bool pswRequireUppercase { get; set; }
        public bool pswRequireLowercase { get; set; }
        public bool pswRequireNonAlphanumeric { get; set; }
        public bool pswRequireDigit { get; set; }
        public int pswRequiredUniqueChars { get; set; }
        public int pswRequiredLength { get; set; }
        public int loDefaultLockoutTimeSpan { get; set; }
        public int loMaxFailedAccessAttempts { get; set; }
        public bool loLockoutOnFailure { get; set; }
        public int coExpireTimeSpan { get; set; }
        public bool coSlidingExpiration { get; set; }
        public string Captcha_SecretKey { get; set; }
        public string Captcha_SiteKey { get; set; }
        public bool CaptchaUse { get; set; }
        public string MenuHeader { get; set; }
        public string MenuMain { get; set; }
        public string MenuFooter1 { get; set; }
        public string MenuFooter2 { get; set; }
        public int? KategMenuStartID { get; set; }
        public string MapLink { get; set; }
        public bool? LangRedirect { get; set; }
        public string Spolecnost { get; set; }
        public string IC { get; set; }
        public string DIC { get; set; }
        public string Rejstrik { get; set; }
        public string HeaderMeta { get; set; }
        public string FooterMeta { get; set; }
        public byte? ShowKategType { get; set; }
        public byte? ShowStockType { get; set; }
        public string Def_lang { get; set; }
        public int? ProductOnPage { get; set; }
        public byte? FilterPropertyType { get; set; }
        public byte? ShowStockStateType { get; set; }
        public short? ShowStockStateLimit { get; set; }
        public string Title_default { get; set; }
        public string Description_default { get; set; }
        public string Keywords_default { get; set; }
        public string ImgProcessSmall { get; set; }
        public string ImgProcessMiddle { get; set; }
        public string ImgProcessHigh { get; set; }
        public bool GroupingProperties { get; set; }
        public string BodyTopMeta { get; set; }
        public byte HomePageType { get; set; }
        public byte PlatebniBranaType { get; set; }
        public bool IsSandBox { get; set; }
        public string CustomerNr { get; set; }
        public string CustomerDesc { get; set; }
        public string PrivateKeyPsw { get; set; }
        public string MobileLogoText { get; set; }
        public string DlazdiceHTML_CZ { get; set; }
        public string DlazdiceHTML_DE { get; set; }
        public string DlazdiceHTML_EN { get; set; }
        public string DlazdiceHTML_SK { get; set; }
        public byte DlazdiceType { get; set; }
        public byte[] Favicon_img { get; set; }
        public string Favicon { get; set; }
        public byte[] Logo_img { get; set; }
        public string Logo { get; set; }
    }

    public class cParametryVazby : cBase
    {
        public int? ParametryID { get; set; }
        public int? MenyID { get; set; }
        public string Domena { get; set; }
        public string Def_lang { get; set; }
        public byte? Poradi { get; set; }
    }

    public class cRoutyHla : cBase
    {
        public int? ParametryID { get; set; }
        public eRoutaType RoutaTyp { get; set; }
        public string Nazev_CZ { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string QueryString { get; set; }
        public string Title_CZ { get; set; }
        public string Title_DE { get; set; }
        public string Title_EN { get; set; }
        public string Title_SK { get; set; }
        public string Description_CZ { get; set; }
        public string Description_DE { get; set; }
        public string Description_EN { get; set; }
        public string Description_SK { get; set; }
        public string Keywords_CZ { get; set; }
        public string Keywords_DE { get; set; }
        public string Keywords_EN { get; set; }
        public string Keywords_SK { get; set; }
        public string URL_CZ { get; set; }
        public string URL_DE { get; set; }
        public string URL_EN { get; set; }
        public string URL_SK { get; set; }
        public string HTML_CZ { get; set; }
        public string HTML_DE { get; set; }
        public string HTML_EN { get; set; }
        public string HTML_SK { get; set; }
        public string HTML2_CZ { get; set; }
        public string HTML2_DE { get; set; }
        public string HTML2_EN { get; set; }
        public string HTML2_SK { get; set; }
        public string Img { get; set; }
        public byte[] Img_img { get; set; }
    }

    public class cSablony : cBase
    {
        public string Nazev_sabl { get; set; }
        public string Agenda { get; set; }
        public string Sablona { get; set; }
        public string Sablona_DE { get; set; }
        public string Sablona_EN { get; set; }
        public string Sablona_SK { get; set; }
        public string Subjekt { get; set; }
        public string Subjekt_DE { get; set; }
        public string Subjekt_EN { get; set; }
        public string Subjekt_SK { get; set; }
        public string Prilohy { get; set; }
        public eSablonaType Typ { get; set; }
    }

    public class cSmlouvy : cBase
    {
        public int KlientID { get; set; }
        public string Cislo { get; set; }
        public decimal? Vyplatit { get; set; }
        public decimal? Vyuctovano { get; set; }
        public decimal? Vyplaceno { get; set; }
        public DateTime? DatSml { get; set; }
        public DateTime? PlatDo { get; set; }
        public eSmlouvyDruhType DruhSml { get; set; }
        public eSmlouvyStavType Stav { get; set; }
    }

    public class cSmlouvyPol : cBase
    {
        public int SmlouvyID { get; set; }
        public int ZboziID { get; set; }
        public string CisloZb { get; set; }
        public string NazevZb { get; set; }
        public decimal? CenaProd { get; set; }
        public decimal? Mnoz_celkem { get; set; }
        public decimal? Mnoz_vyplaceno { get; set; }
        public decimal? Mnoz_vraceno { get; set; }
        public decimal? Mnoz_vyplatit { get; set; }
        public decimal? Mnoz_vyplatitAkt { get; set; }
        public decimal? NarokAkt { get; set; }
    }

    public class cStat : cBase
    {
        public string Kod { get; set; }
        public string Nazev { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public bool Aktivni { get; set; }
        public byte? KodRazeni { get; set; }
    }

    public class cStatSkup : cBase
    {
        public string NazevSkup { get; set; }
    }

    public class cStatSkupMustek : cBase
    {
        public int StatID { get; set; }
        public int StatSkupID { get; set; }
        public bool? Aktivni { get; set; }
    }

    public class cStavObj : cBase
    {
        public string Nazev_stavu { get; set; }
        public string Nazev_stavu_DE { get; set; }
        public string Nazev_stavu_EN { get; set; }
        public string Nazev_stavu_SK { get; set; }
        public bool? Interni { get; set; }
        public bool? Stornovaci { get; set; }
        public bool? Ukoncovaci { get; set; }
    }

    public class cStitky : cBase
    {
        public eStitkyType Typ { get; set; }
        public eStitkyUmisteniType Umisteni { get; set; }
        public string Nazev_CZ { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string Popis_CZ { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public string BackColor { get; set; }
        public string FontColor { get; set; }
        public int? ID_Vlastnosti { get; set; }
        public short? PocetDnu { get; set; }
        public byte? ProcentoSlevy { get; set; }
        public short? Poradi { get; set; }
        public bool Filtrovat { get; set; }
        public string FiltrNazev_CZ { get; set; }
        public string FiltrNazev_EN { get; set; }
        public string FiltrNazev_DE { get; set; }
        public string FiltrNazev_SK { get; set; }
    }

    public class cTypCenik : cBase
    {
        public string Nazev { get; set; }
    }

    public class cVlastnosti : cBase
    {
        public string Nazev { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public bool Aktivni { get; set; }
        public short? Poradi { get; set; }
        public bool Show_web { get; set; }
        public bool Show_filter { get; set; }
        public bool MultiSelect { get; set; }
        public bool Hyperlink { get; set; }
        public eVlastnostiType Typ { get; set; }
        public int? VlastnostiSkupID { get; set; }
    }

    public class cVlastnostiSkup : cBase
    {
        public string Nazev_CZ { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public short? Poradi { get; set; }
        public string Barva { get; set; }
    }

    public class cZbozi : cBase
    {
        public int? KategorieID { get; set; }
        public int? KategorieID2 { get; set; }
        public int? KategorieID3 { get; set; }
        public int? KategorieID4 { get; set; }
        public int? JednotkyID { get; set; }
        public string Cislo { get; set; }
        public eZboziType? Typ { get; set; }
        public string Nazev_CZ { get; set; }
        public bool? Komise { get; set; }
        public Guid? xGUID { get; set; }
        public string EAN { get; set; }
        public string PLU { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string Popis_CZ { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public decimal? Mnoz { get; set; }
        public string Stitky { get; set; }
        public string StitkyPar { get; set; }
        public bool Zmena { get; set; }
    }

    public class cZboziHodn : cBase
    {
        public int? VlastnostiID { get; set; }
        public int? ZboziID { get; set; }
        public string Hodnota { get; set; }
        public int? HodnotyID { get; set; }
        public bool Zmena { get; set; }
    }

    public class cZboziObr : cBase
    {
        public int? ZboziID { get; set; }
        public string Soubor { get; set; }
        public string Popis { get; set; }
        public short? Poradi { get; set; }
        public bool? Storno { get; set; }
        public bool Zmena { get; set; }
        public byte[] Img { get; set; }
    }

    /// <summary>Watch-dog request for a product (import only).</summary>
    public class cZboziSledovani
    {
        public int ID { get; set; }
        public int? ZboziID { get; set; }
        public DateTime? Datum { get; set; }
        public string Email { get; set; }
    }

    public class cZpDorucNew : cBase
    {
        public int? DopravciID { get; set; }
        public int? DopravciSluzbyID { get; set; }
        public int? StatSkupID { get; set; }
        public string Nazev { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string Popis { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public decimal? dZaklad { get; set; }
        public decimal? dSazba { get; set; }
        public decimal? dDPH { get; set; }
        public decimal? dCelkem { get; set; }
        public int? Poradi { get; set; }
        public string URL_logo { get; set; }
        public bool? Aktivni { get; set; }
        public bool Rezervace { get; set; }
        public bool Zmena { get; set; }
    }

    public class cZpDorucNewPlatby : cBase
    {
        public int? ZpDorucNewID { get; set; }
        public int? ZpPlatbyID { get; set; }
        public string Nazev { get; set; }
        public string Nazev_DE { get; set; }
        public string Nazev_EN { get; set; }
        public string Nazev_SK { get; set; }
        public string Popis { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public decimal? pZaklad { get; set; }
        public decimal? pSazba { get; set; }
        public decimal? pDPH { get; set; }
        public decimal? pCelkem { get; set; }
        public int? Poradi { get; set; }
        public bool? Aktivni { get; set; }
        public short BranaKodSluzby { get; set; }
        public bool Zmena { get; set; }
    }

    public class cZpPlatby : cBase
    {
        public string Popis { get; set; }
        public string Popis_DE { get; set; }
        public string Popis_EN { get; set; }
        public string Popis_SK { get; set; }
        public bool? Hotovostni { get; set; }
        public bool? Bezhotovostni { get; set; }
        public bool? Zapocet { get; set; }
        public bool? EET { get; set; }
        public bool Zmena { get; set; }
    }
}
