using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
    internal class uowTypCenik : _uowBase
    {
        /// <summary>
        /// Runs the price-type export once for each configured shop that is a Pelnenor on API
        /// version 1.0. Each shop gets its own disposable worker.
        /// </summary>
        public override void Export()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                // The method check is a case-insensitive substring match over the comma-joined
                // SupportedMethod list.
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (string.Join(",", tmpEshop.SupportedMethod.ToArray()).ToLower().Contains("TypCenik".ToLower()))
                    {
                        using (csTypCenik uow = new csTypCenik(tmpEshop))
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
