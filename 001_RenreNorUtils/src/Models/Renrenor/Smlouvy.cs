using System;

namespace RenreNor.Utils.Models.Renrenor
{
    /// <summary>
    /// Unsettled item of a consignment contract (view vKomiseNewPol joined with vZbozi).
    /// </summary>
    public class KomisePol
    {
        public int id_zbozipol { get; set; }
        public int id_zbozi { get; set; }
        public int id_parodmeny { get; set; }   // NULL reads as 0, so the Delete from ParOdmeny stays valid SQL
        public string nazev_cz { get; set; }
        public double ks { get; set; }
        public double vracenoks { get; set; }
        public double vyplacenoks { get; set; }
        public double vyplatitks { get; set; }
        public int id_nomenklatura { get; set; }
        public int id_jednotky { get; set; }
        public int id_cenik { get; set; }
        public Guid xGuid { get; set; }
    }

    public class Smlouvy
    {
        public string CisloSml { get; set; }
        public int DruhSml { get; set; }
        public DateTime Dat_smlouvy { get; set; }
        public int ID_ZpVyplaceni { get; set; }
        public bool Koncept { get; set; }
        public bool Storno { get; set; }
        public string DoklZdroj { get; set; }
        public int ID_Klient { get; set; }
        public string Poznamka { get; set; }
    }

    public class SmlouvyPol
    {
        public int ID_Smlouvy { get; set; }
        public string Nazev { get; set; }
        public double Ks { get; set; }
        public int ID_Nomenklatura { get; set; }
        public int ID_Jednotky { get; set; }
        public bool Storno { get; set; }
        public Guid xGUID { get; set; }
    }

    public class ZboziPol
    {
        public int ID_Smlouvy { get; set; }
        public int ID_SmlouvyPol { get; set; }
        public int ID_Zbozi { get; set; }
        public double Ks { get; set; }
        public bool Storno { get; set; }
        public DateTime Datum { get; set; }
    }
}
