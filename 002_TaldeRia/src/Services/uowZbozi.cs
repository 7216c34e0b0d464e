using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
    internal class uowZbozi : _uowBase
    {
        /// <summary>
        /// Exports products to every Pelnenor on API 1.0 that lists the method. Each shop gets
        /// its own worker, disposed after use.
        /// </summary>
        public override void Export()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                // The entry must match as a whole (case-insensitive), so entries such as
                // "ZboziHodn" or "ZboziObr" in the list do not pass this check.
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (tmpEshop.SupportedMethod.Exists(m => m.ToLower() == "Zbozi".ToLower()))
                {
                        using (csZbozi uow = new csZbozi(tmpEshop))
                        {
                            uow.ExportData();
                        }
                    }
            }
        }

        /// <summary>
        /// Products use the separate ImportSledovani entry point, so the general import does
        /// nothing.
        /// </summary>
        public override void Import()
        {
        }

        /// <summary>
        /// Pulls watch data from each eligible shop through the product worker. It is gated by its
        /// own "ZboziSledovani" method entry.
        /// </summary>
        public void ImportSledovani()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (string.Join(",", tmpEshop.SupportedMethod.ToArray()).ToLower().Contains("ZboziSledovani".ToLower()))
                    {
                        using (csZbozi uow = new csZbozi(tmpEshop))
                        {
                            uow.ImportSledovani();
                        }
                    }
            }
        }
    }
}
