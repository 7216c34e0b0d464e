using RenreNor.Data.Models.Types;

namespace RenreNor.Data.Models
{
    /// <summary>Payment gateway certificate sent to /service/generatecertificate.</summary>
    public class Certifikat
    {
        public ePlatebniBranaType Typ { get; set; }
        public string Password { get; set; }
        public byte[] Soubor { get; set; }
    }

    /// <summary>Colour scheme file sent to /service/changetheme.</summary>
    public class Theme
    {
        public string Nazev { get; set; }
        public byte[] Soubor { get; set; }
    }
}

