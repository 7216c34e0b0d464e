/*
 * Holds application parameters. The constructor starts ID_ParAplikace at -1, turns the price check
 * off and sets the image path to an empty string rather than null.
 */
using TaldeRia.Services;
using Dapper;

namespace TaldeRia.Models
{
    class RenrenorPar
    {
        public int ID_ParAplikace { get; set; }
        public bool UseKontrolaProdCena { get; set; }
        public string ObrazkyCesta { get; set; }
        public bool PlatceDph { get; set; }
        public decimal Sazba { get; set; }
        public RenrenorPar()
        {
            ID_ParAplikace = -1;
            UseKontrolaProdCena = false;
            ObrazkyCesta = "";
        }
    }
}
