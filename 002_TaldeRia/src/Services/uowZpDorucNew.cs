using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
    internal class uowZpDorucNew : _uowBase
    {
        /// <summary>
        /// Exports delivery methods per eligible shop. The check on "ZpDoruc" matches a whole entry,
        /// so "ZpDorucPlatby" alone does not pass it.
        /// </summary>
        public override void Export()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (tmpEshop.SupportedMethod.Exists(m => m.ToLower() == "ZpDoruc".ToLower()))
                    {
                        using (csZpDorucNew uow = new csZpDorucNew(tmpEshop))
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
