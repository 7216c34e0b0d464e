using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
    internal class uowVlastnostiSkup : _uowBase
    {
        /// <summary>
        /// Exports property groups to every Pelnenor on API 1.0 that lists the method. Each
        /// shop gets its own worker, disposed after use.
        /// </summary>
        public override void Export()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                // The method check is a case-insensitive substring match over the comma-joined
                // SupportedMethod list.
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (string.Join(",", tmpEshop.SupportedMethod.ToArray()).ToLower().Contains("VlastnostiSkup".ToLower()))
                    {
                        using (csVlastnostiSkup uow = new csVlastnostiSkup(tmpEshop))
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
