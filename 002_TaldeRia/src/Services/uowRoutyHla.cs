/*
 * Exports through csRoutyHla for each etPelneNor version 1.0 shop whose SupportedMethod entries
 * contain Routy, with case ignored, so a plain Routy entry is enough. Import does nothing.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowRoutyHla : _uowBase
	{
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("Routy".ToLower()))
				{
					using (csRoutyHla s = new csRoutyHla(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
