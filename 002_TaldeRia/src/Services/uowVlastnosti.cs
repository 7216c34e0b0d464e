using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
    internal class uowVlastnosti : _uowBase
    {
        /// <summary>
        /// Exports properties to every Pelnenor on API 1.0 that lists the method. Each shop
        /// gets its own worker, disposed after use.
        /// </summary>
        public override void Export()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                // The method check matches a whole entry, case-insensitive, so a listed method
                // that only contains "vlastnosti" (VlastnostiSkup) does not pass it.
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (tmpEshop.SupportedMethod.Exists(m => m.ToLower() == "Vlastnosti".ToLower()))
                    {
                        using (csVlastnosti uow = new csVlastnosti(tmpEshop))
                        {
                            uow.ExportData();
                        }
                    }
            }
        }

        /// <summary>
        /// This unit only exports, so import does nothing.
        /// </summary>
        public override void Import()
        {
        }
    }
}
