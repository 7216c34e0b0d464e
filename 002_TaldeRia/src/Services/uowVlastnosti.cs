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
                // The method check is a case-insensitive substring match, so any listed method
                // whose name contains "vlastnosti" passes it.
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (string.Join(",", tmpEshop.SupportedMethod.ToArray()).ToLower().Contains("Vlastnosti".ToLower()))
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
