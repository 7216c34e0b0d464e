/*
 * Runs the csZpDorucNewPlatby export for each shop of type etPelneNor on API version "1.0". The
 * method list is joined with commas and searched case-insensitively for "ZpDorucPlatby"; on a hit
 * a worker runs ExportData and is disposed. Import does nothing.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
    internal class uowZpDorucNewPlatby : _uowBase
    {
        public override void Export()
        {
            foreach (Eshop tmpEshop in App.Eshopy)
            {
                if (tmpEshop.Typ == TypEshop.etPelneNor && tmpEshop.API_verze == "1.0")
                    if (string.Join(",", tmpEshop.SupportedMethod.ToArray()).ToLower().Contains("ZpDorucPlatby".ToLower()))
                    {
                        using (csZpDorucNewPlatby uow = new csZpDorucNewPlatby(tmpEshop))
                        {
                            uow.ExportData();
                        }
                    }
            }
        }

        public override void Import()
        {
        }
    }
}
