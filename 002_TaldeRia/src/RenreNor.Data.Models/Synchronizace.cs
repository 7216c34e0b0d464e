/*
 * Data shapes for the replies and confirmations of the shop's synchronisation and service calls.
 * _soResult carries the result code, message and per-item records, and each _soResult* subclass
 * adds one list: cObjedHla, cKlient, Login, cObjedPlatby or cZboziSledovani. _soObjedConfirm and
 * _soKlientConfirm pair the shop's IDs with local IDs.
 */
using RenreNor.Data.Models.DB;
using System;
using System.Collections.Generic;

namespace RenreNor.Data.Models.Synchronizace
{
    /// <summary>
    /// Reply of the shop's /synchronizace/* and /service/* calls: 0 = OK, with one record per
    /// sent item.
    /// </summary>
    public class _soResult
    {
        public int ResultCode { get; set; }
        /// <summary>
        /// Starts as an empty string and an empty list, so a newly built reply has no null message
        /// or record list.
        /// </summary>
        public string ResultMsg { get; set; } = "";
        public List<Zaznam> Records { get; set; } = new List<Zaznam>();

        public class Zaznam
        {
            public int ID { get; set; }
            public int? BinCheck { get; set; }
            public bool Vymaz { get; set; }
            public int ErrCode { get; set; }
            public string ErrMsg { get; set; }
        }
    }

    public class _soResultObjed : _soResult
    {
        public List<cObjedHla> Objed { get; set; } = new List<cObjedHla>();
    }

    public class _soResultKlienti : _soResult
    {
        public List<cKlient> Klienti { get; set; } = new List<cKlient>();
    }

    public class _soResultKlientiLogin : _soResult
    {
        public List<Login> Loginy { get; set; } = new List<Login>();

        public class Login
        {
            public int ID_Klient { get; set; }
            public DateTime? DateCreated { get; set; }
            public DateTime? DateLastLogin { get; set; }
        }
    }

    public class _soResultObjedPlatby : _soResult
    {
        public List<cObjedPlatby> ObjedPlatby { get; set; } = new List<cObjedPlatby>();
    }

    public class _soResultZboziSledovani : _soResult
    {
        public List<cZboziSledovani> Sledovani { get; set; } = new List<cZboziSledovani>();
    }

    /// <summary>
    /// Confirms an imported order: the shop's IDs (ID_w*) against the local ones.
    /// </summary>
    public class _soObjedConfirm
    {
        public int ID_wObjedHla { get; set; }
        public int ID_ObjedHla { get; set; }
        /// <summary>
        /// Item and action IDs are paired in the same way as the order IDs above, in lists that
        /// start empty.
        /// </summary>
        public List<_ObjedPol> Polozky { get; set; } = new List<_ObjedPol>();
        public List<_ObjedAkce> Akce { get; set; } = new List<_ObjedAkce>();

        public class _ObjedPol
        {
            public int ID_ObjedPol { get; set; }
            public int ID_wObjedPol { get; set; }
        }

        public class _ObjedAkce
        {
            public int ID_ObjedHlaAkce { get; set; }
            public int ID_wObjedHlaAkce { get; set; }
        }
    }

    /// <summary>
    /// Holds the shop's ID and the local ID for one client, together with its Cislo.
    /// </summary>
    public class _soKlientConfirm
    {
        public string Cislo { get; set; }
        public int ID_Klient { get; set; }
        public int ID_wKlient { get; set; }
    }
}
