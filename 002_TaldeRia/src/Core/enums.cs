namespace TaldeRia.Core
{
    /// <summary>
    /// As a struct, an unset entry has BinCheckTyp None, null strings and Davka zero.
    /// </summary>
    struct EntitySet // pro nejčastěji řešené entity - při importu či exportu do browsu
    {
        public enBinCheckTyp BinCheckTyp;
        public string BinCheckFields; // fieldy zadané v manager filtrech, podle kterých se to testuje
        public string CaptionExp;
        public string CaptionImp;
        public string SQLExp;
        public int Davka;
    }
    /// <summary>
    /// Byte-backed with gaps at 8, 9, 28 and 42. Members carry explicit numbers, so reordering
    /// changes nothing, but renumbering changes what an existing number means.
    /// </summary>
    public enum enBinCheckTyp : byte
    {
        /// <summary>
        /// Zero is the default for an unset field, including in EntitySet.
        /// </summary>
        None = 0,
        Zbozi = 1,
        Cenik = 2,
        ZboziHodn = 3,
        ZboziObr = 4,
        Klienti = 5,
        TypCeniku = 6,
        ParametryVazby = 7,
        Parametry = 10,
        ClankyPol = 11, //(BazarClanek) do importu pomocí bin balíku
        ClankyHla = 12, // z eshopu web informace k Option, VIP, Přidat na úvod
        StatSkup = 13,
        Stat = 14,
        StatSkupMustek = 15, // Sada
        Meny = 16, //kat Měny => Kurzy + zobrazuje i připojené kurzy
        Kurzy = 17, // jen kurzy
        StavObj = 18, // řeší se i stejnojmenný atribut při importu do objednávek
        Jednotky = 19,
        Vlastnosti = 20,
        ZpPlatby = 21,
        ZpDoruc = 22,
        ZpDorucPlatby = 23,
        Hodnoty = 24,
        Sablony = 25,
        Nomen = 26,
        VlastnostiSkup = 27,
        Komise = 29,
        ObjedHla = 30, //(BazarObjednavkaInv) z eshopu web
        ObjedPol = 31, //(BazarObjednavkaDet) z ewshopu web informace o detailu příjemce faktury a detail příjemce v obj.
        Dopravci = 32,
        DopravciSluzby = 33,
        DopravciPobocky = 34,
        NomenObr = 35,
        Akce = 36,
        AkceZbozi = 37,
        AkceKlient = 38,
        AkceZboziVlast = 39,
        ObjedAkce = 40,
        RoutyHla = 41, //(BazarBazar) z eshopu web
        BlackList = 43,
        BaneryHla = 44, //(BazarBazarToplist)
        BaneryPol = 45, // (BazarClanekReferencePolicies)
        NomenVlast = 46,
        KomisePol = 47,
        Stitky = 48,
        /// <summary>
        /// A new member needs a number unused above, within 0 to 255.
        /// </summary>
        AukroOffers = 49
    }
}
