/*
 * Parses MARC 21 field text written with pipe-prefixed subfield codes, and translates three-letter
 * relator codes into Czech role names. ParseMARCValue splits a whole field on markers such as "|a
 * " and returns a list of pieces. FindMARCValue returns the value of the first subfield whose
 * one-character code matches. Both pass their output through RemoveTrailingCharacters with ",;:- "
 * to drop separator punctuation left at the end of a subfield. Roles is a fixed table that
 * GetRoleByCode scans from the start, returning null for an unknown code.
 */
using RenreNor.Utils.Classes.Extensions;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RenreNor.Utils.Classes
{
    public static class Marc21Functions
    {
        /// <summary>
        /// Returns one entry per non-blank subfield, in field order. An empty value gives an empty
        /// list, because its only split part is blank. The value must not be null, since
        /// Regex.Split throws on null input.
        /// </summary>
        public static List<string> ParseMARCValue(string value)
        {
            List<string> values = new List<string>();
            // Matches a pipe, one letter or digit, and exactly one space. With IgnoreCase, "|A "
            // is a marker too, but "|a" without the space is not and stays inside the text. Split
            // drops the markers, so "|a Praha : |b Academia" gives "", "Praha : " and "Academia".
            string pattern = @"\|[a-z0-9] ";
            string[] parts = Regex.Split(value, pattern, RegexOptions.IgnoreCase);
            // The value in val carries over from one part to the next, so each entry is built on
            // the text accumulated before it.
            string val = string.Empty;
            foreach (string item in parts)
            {
                // Skips the empty part that Regex.Split yields before a leading marker, and any
                // subfield that is only whitespace.
                if (!string.IsNullOrWhiteSpace(item))
                {
                    // A part ending in '/' starts fresh: val becomes that part without the slash,
                    // keeping the space before it, so "Title /" becomes "Title ". Any other part
                    // is appended to val with no separator. In the example above, "Praha : " then
                    // "Academia" give val "Praha :" and then "Praha :Academia".
                    if (item.Trim().EndsWith("/"))
                    {
                        val = item.Trim().TrimEnd('/');
                    }
                    else
                    {
                        val += item.Trim().TrimEnd('/');
                    }
                    // Trailing punctuation is removed only from the copy added to the list. The
                    // value in val keeps it, which is why the colon survives inside the later
                    // entry "Praha :Academia", while the first entry is plain "Praha".
                    values.Add(val.RemoveTrailingCharacters(",;:- "));
                }
            }

            return values;
        }

        /// <summary>
        /// Looks up one subfield by its code character. The key is compared with a one-character
        /// string, so a longer findKey never matches. MARCRecord must not be null.
        /// </summary>
        public static string FindMARCValue(string findKey, string MARCRecord)
        {
            // Splits on every '|' and drops empty pieces, so "|a Novák, Jan, |d 1900-" yields "a
            // Novák, Jan, " and "d 1900-". The code must directly follow the pipe.
            foreach (var item in MARCRecord.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    // A piece of one character is a code with no value and is skipped.
                    if (item.Length > 1)
                    {
                        // The key is the first character. If that character is whitespace, Trim
                        // turns it into an empty string.
                        var key = item.Substring(0, 1).Trim();
                        // The value is everything after the code, trimmed and stripped of trailing
                        // ",;:- ". In the example above, key "a" gives "Novák, Jan". This value is
                        // also computed for pieces whose key does not match.
                        var value = item.Substring(1).Trim().RemoveTrailingCharacters(",;:- ");
                        // The first matching piece wins. The comparison is ordinal and
                        // case-sensitive, so "A" does not find "a".
                        if (key == findKey)
                            return value;
                    }
                }
            }
            // No match gives an empty string rather than null, unlike GetRoleByCode.
            return string.Empty;
        }

        /// <summary>
        /// Pairs a relator code with its Czech display name; both properties can still be set after
        /// construction.
        /// </summary>
        public class TRole
        {
            public TRole(string code, string name)
            {
                this.Code = code;
                this.Name = name;
            }

            public string Code { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// The readonly modifier fixes only the array reference. The elements, and their Code and
        /// Name, can still be reassigned, and any such change is seen by every later GetRoleByCode
        /// call. Lookup relies on exact matches, and if a code were listed twice only its first
        /// entry would ever be returned. Different codes can share a name, as rse and rst do, so a
        /// name does not identify a single code.
        /// </summary>
        public readonly static TRole[] Roles = {
            new TRole("acp","Autor uměleckých replik"),
	        new TRole("act","Herec"),
	        new TRole("adp","Autor adaptace, upravovatel"),
	        new TRole("aft","Autor doslovu, tiráže atd."),
	        new TRole("anl","Analytik"),
	        new TRole("anm","Animátor"),
	        new TRole("ann","Anotátor, autor rukopisných poznámek"),
	        new TRole("ant","Bibliografický předchůdce"),
	        new TRole("app","Žadatel, uchazeč"),
	        new TRole("aqt","Autor citací nebo úryvků textu"),
	        new TRole("arc","Architekt"),
	        new TRole("ard","Umělecký vedoucí"),
	        new TRole("arr","Autor aranžmá"),
	        new TRole("art","Umělec"),
	        new TRole("asg","Nabyvatel autorského práva"),
	        new TRole("asn","Přidružené jméno"),
	        new TRole("att","Připisované jméno"),
	        new TRole("auc","Licitátor, vyvolávač"),
	        new TRole("aud","Autor dialogů"),
	        new TRole("aui","Autor úvodu atd."),
	        new TRole("aus","Autor filmového scénáře atd."),
	        new TRole("aut","Autor"),
	        new TRole("bdd","Výtvarník vazby"),
	        new TRole("bjd","Autor obálky"),
	        new TRole("bkd","Knižní grafik"),
	        new TRole("bkp","Výrobce knihy"),
	        new TRole("blw","Autor textu na přebalu"),
	        new TRole("bnd","Vazač"),
	        new TRole("bpd","Autor exlibris"),
	        new TRole("bsl","Knihkupec"),
	        new TRole("ccp","Autor koncepce"),
	        new TRole("chr","Choreograf"),
	        new TRole("clb","Spolupracovník"),
	        new TRole("cli","Klient"),
	        new TRole("cll","Kaligraf"),
	        new TRole("clr","Kolorista"),
	        new TRole("clt","Kolotypér"),
	        new TRole("cmm","Autor komentáře"),
	        new TRole("cmp","Skladatel"),
	        new TRole("cmt","Sazeč"),
	        new TRole("cnd","Dirigent"),
	        new TRole("cng","Kamera filmu"),
	        new TRole("cns","Cenzor"),
	        new TRole("coe","Odpůrce odvolatele"),
	        new TRole("col","Sběratel"),
	        new TRole("com","Sestavovatel, kompilátor"),
	        new TRole("con","Konzervátor"),
	        new TRole("cos","Odpůrce"),
	        new TRole("cot","Odpůrce v odvolacím řízení, odvolatel"),
	        new TRole("cov","Výtvarník desky knihy nebo ochranného pouzdra pro dokument"),
	        new TRole("cpc","Žadatel o udělení autorského práva"),
	        new TRole("cpe","Žalobce jako odpůrce odvolatele v odvolacím řízení"),
	        new TRole("cph","Nositel autorského práva"),
	        new TRole("cpl","Žalobce"),
	        new TRole("cpt","Žalobce jako odvolávající se strana v odvolacím řízení"),
	        new TRole("cre","Tvůrce"),
	        new TRole("crp","Korespondent"),
	        new TRole("crr","Korektor"),
	        new TRole("csl","Konzultant"),
	        new TRole("csp","Konzultant projektu"),
	        new TRole("cst","Návrhář kostýmů"),
	        new TRole("ctb","Přispěvatel"),
	        new TRole("cte","Obhájce jako odpůrce odvolatele v odvolacím řízení"),
	        new TRole("ctg","Kartograf"),
	        new TRole("ctr","Kontrahent, smluvní partner"),
	        new TRole("cts","Obhájce"),
	        new TRole("ctt","Obhájce jako odvolávající se strana v odvolacím řízení"),
	        new TRole("cur","Kurátor výstavy"),
	        new TRole("cwt","Autor komentáře textu"),
	        new TRole("dbp","Místo distribuce"),
	        new TRole("dfd","Obžalovaný"),
	        new TRole("dfe","Obžalovaný jako odpůrce odvolatele v odvolacím řízení"),
	        new TRole("dft","Obžalovaný jako odvolávající se strana v odvolacím řízení"),
	        new TRole("dgg","Udělovatel akademické hodnosti"),
	        new TRole("dis","Autor diplomové práce nebo disertace"),
	        new TRole("dln","Kreslič"),
	        new TRole("dnc","Tanečník"),
	        new TRole("dnr","Dárce"),
	        new TRole("dpc","Zobrazovaný"),
	        new TRole("dpt","Skladník"),
	        new TRole("drm","Návrhář"),
	        new TRole("drt","Režisér"),
	        new TRole("dsr","Výtvarník"),
	        new TRole("dst","Distributor"),
	        new TRole("dtc","Poskytovatel dat"),
	        new TRole("dte","Dedikant"),
	        new TRole("dtm","Správce dat"),
	        new TRole("dto","Dedikátor"),
	        new TRole("dub","Domnělý (pochybný) autor"),
	        new TRole("edt","Editor"),
	        new TRole("egr","Rytec"),
	        new TRole("elg","Osvětlovač"),
	        new TRole("elt","Galvanotypér"),
	        new TRole("eng","Technik"),
	        new TRole("etr","Leptař"),
	        new TRole("evp","Místo vydání události"),
	        new TRole("exp","Expert"),
	        new TRole("fac","Zhotovitel faksimile"),
	        new TRole("fld","Vedoucí práce v terénu"),
	        new TRole("flm","Střihač"),
	        new TRole("fmo","Dřívější majitel"),
	        new TRole("fnd","Investor"),
	        new TRole("fpy","První strana"),
	        new TRole("frg","Falzifikátor, padělatel"),
	        new TRole("gis","Specialista na geografické informace"),
	        new TRole("grt","Grafický technik"),
	        new TRole("hnr","Poctěná osoba"),
	        new TRole("hst","Konferenciér"),
	        new TRole("ill","Ilustrátor"),
	        new TRole("ilu","Iluminátor"),
	        new TRole("ins","Autor věnování"),
	        new TRole("inv","Vynálezce"),
	        new TRole("itr","Instrumentalista, hráč na hudební nástroje"),
	        new TRole("ive","Dotazovaný, interviewovaný"),
	        new TRole("ivr","Dotazovatel, interviewující"),
	        new TRole("lbr","Laboratoř"),
	        new TRole("lbt","Libretista"),
	        new TRole("led","Vedoucí"),
	        new TRole("lee","Obžalovaný v odvolacím řízení (v církevním nebo námořním právu) jako odpůrce odvolatele"),
	        new TRole("lel","Obžalovaný (v církevním nebo námořním právu)"),
	        new TRole("len","Půjčovatel"),
	        new TRole("let","Obžalovaný v odvolacím řízení (v církevním nebo námořním právu) jako odvolávající se strana"),
	        new TRole("lgd","Osvětlení"),
	        new TRole("lie","Žalobce v odvolacím řízení (v církevním nebo námořním právu) jako odpůrce odvolatele"),
	        new TRole("lil","Žalobce (v církevním nebo námořním právu)"),
	        new TRole("lit","Žalobce v odvolacím řízení (v církevním nebo námořním právu) jako odvolávající se strana"),
	        new TRole("lsa","Zahradní a krajinný architekt"),
	        new TRole("lse","Původní nositel práv, licence"),
	        new TRole("lso","Udělovatel povolení"),
	        new TRole("ltg","Litograf"),
	        new TRole("lyr","Textař"),
	        new TRole("mcp","Opisování not"),
	        new TRole("mdc","Technik v oblasti metadat"),
	        new TRole("mfp","Místo výroby"),
	        new TRole("mfr","Výrobce"),
	        new TRole("mod","Moderátor"),
	        new TRole("mon","Dozorčí, kontrolor"),
	        new TRole("mrb","Mramorování"),
	        new TRole("mrk","Editor programovacích jazyků"),
	        new TRole("msd","Hudební režie"),
	        new TRole("mte","Kovorytec"),
	        new TRole("mus","Hudebník"),
	        new TRole("nrt","Vypravěč-komentátor"),
	        new TRole("opn","Oponent"),
	        new TRole("org","Původce"),
	        new TRole("orm","Organizátor akce"),
	        new TRole("oth","Jiná role"),
	        new TRole("own","Vlastník"),
	        new TRole("pat","Mecenáš"),
	        new TRole("pbd","Šéfredaktor, odpovědný redaktor"),
	        new TRole("pbl","Nakladatel, vydavatel"),
	        new TRole("pdr","Vedoucí projektu"),
	        new TRole("pfr","Korektor tištěných materiálů"),
	        new TRole("pht","Fotograf"),
	        new TRole("plt","Výrobce tiskových forem"),
	        new TRole("pma","Schvalovatel"),
	        new TRole("pmn","Manažer produkce"),
	        new TRole("pop","Tiskař obrazu"),
	        new TRole("ppm","Výrobce papíru"),
	        new TRole("ppt","Loutkoherec"),
	        new TRole("prc","Provozní technik"),
	        new TRole("prd","Člen produkčního týmu"),
	        new TRole("prf","Účinkující"),
	        new TRole("prg","Programátor"),
	        new TRole("prm","Tiskař grafik"),
	        new TRole("pro","Producent, výrobce"),
	        new TRole("prp","Místo produkce"),
	        new TRole("prt","Tiskař"),
	        new TRole("pta","Žadatel o udělení patentu"),
	        new TRole("pte","Žalobce (v civilních věcech) jako odpůrce odvolatele"),
	        new TRole("ptf","Žalobce (v civilních věcech)"),
	        new TRole("pth","Majitel patentu"),
	        new TRole("ptt","Žalobce (v civilních věcech) jako odvolávající se strana"),
	        new TRole("pup","Místo vydání"),
	        new TRole("rbr","Rubrikátor"),
	        new TRole("rce","Technik záznamu"),
	        new TRole("rcp","Adresát, příjemce"),
	        new TRole("red","Redaktor, výkonný redaktor"),
	        new TRole("ren","Projektant architektonických ztvárnění"),
	        new TRole("res","Výzkumník"),
	        new TRole("rev","Recenzent"),
	        new TRole("rps","Repozitář"),
	        new TRole("rpt","Reportér, zpravodaj"),
	        new TRole("rpy","Odpovědná strana"),
	        new TRole("rse","Zúčastněná osoba v odvolacím řízení"),
	        new TRole("rsg","Jevištní úprava"),
	        new TRole("rsp","Zúčastněná osoba"),
	        new TRole("rst","Zúčastněná osoba v odvolacím řízení"),
	        new TRole("rth","Vedoucí výzkumného týmu"),
	        new TRole("rtm","Člen výzkumného týmu"),
	        new TRole("sad","Vědecký poradce"),
	        new TRole("sce","Scénárista"),
	        new TRole("scr","Písař, opisovač"),
	        new TRole("scl","Sochař"),
	        new TRole("sds","Zvuk"),
	        new TRole("sec","Sekretář, tajemník, jednatel"),
	        new TRole("sgn","Signatář"),
	        new TRole("sht","Hostitelská podpora"),
	        new TRole("sng","Zpěvák"),
	        new TRole("spk","Spíkr"),
	        new TRole("spm","Inspicient"),
	        new TRole("spn","Sponzor"),
	        new TRole("spy","Druhá strana"),
	        new TRole("srv","Geodet, zeměměřič"),
	        new TRole("std","Scénograf"),
	        new TRole("stn","Vývojový pracovník v oblasti standardizace"),
	        new TRole("stl","Vypravěč pohádek, anekdot"),
	        new TRole("str","Stereotypér"),
	        new TRole("tcd","Vedoucí produkčního týmu"),
	        new TRole("tch","Učitel"),
	        new TRole("ths","Vedoucí diplomové práce nebo disertace"),
	        new TRole("trc","Přepisovač"),
	        new TRole("trl","Překladatel"),
	        new TRole("tyd","Návrhář písma"),
	        new TRole("tyg","Typograf"),
	        new TRole("uvp","Místo univerzity"),
	        new TRole("vdg","Video kameraman"),
	        new TRole("voc","Pěvec"),
	        new TRole("wam","Autor textu doprovodného materiálu"),
	        new TRole("wdc","Dřevořezbář"),
	        new TRole("wde","Dřevorytec"),
	        new TRole("wit","Svědek"),
};

        /// <summary>
        /// Maps a relator code to its name by a linear search through Roles in array order. The
        /// match must be exact, so "aut" gives "Autor" while "AUT" or " aut" gives null.
        /// </summary>
        public static string GetRoleByCode(string code)
        {
            foreach (TRole item in Roles)
            {
                // A null code is accepted and simply matches nothing, since every Code in the
                // table is set.
                if (item.Code == code) return item.Name;
            }

            // Null signals an unknown code, so callers must check for it before using the name.
            return null;
        }
    }
}
