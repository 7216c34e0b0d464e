/*
 * Runs only an import: csObjedPlatby.ImportData for each etPelneNor version 1.0 shop whose
 * SupportedMethod entries contain ObjedPlatbyImport, with case ignored. Export does nothing.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowObjedPlatby : _uowBase
	{
		public override void Export()
		{
		}

		public override void Import()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("ObjedPlatbyImport".ToLower()))
				{
					using (csObjedPlatby s = new csObjedPlatby(e)) { s.ImportData(); }
				}
			}
		}
	}
}
