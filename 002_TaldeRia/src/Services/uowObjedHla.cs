/*
 * Exports through csObjedHla for etPelneNor version 1.0 shops that have an entry equal to
 * ObjedHla. Imports through csObjedHla for shops with an entry that contains ObjedHlaImport.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowObjedHla : _uowBase
	{
		/// <summary>
		/// Whole-entry match: an ObjedHlaImport entry alone does not enable this export.
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "ObjedHla".ToLower()))
				{
					using (csObjedHla s = new csObjedHla(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
			foreach (Eshop e in App.Eshopy)
			{
				// The test matches text inside the joined, lowercased entries, so an entry that
				// only contains ObjedHlaImport still qualifies.
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("ObjedHlaImport".ToLower()))
				{
					using (csObjedHla s = new csObjedHla(e)) { s.ImportData(); }
				}
			}
		}
	}
}
