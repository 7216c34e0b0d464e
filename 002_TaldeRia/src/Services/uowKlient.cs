/*
 * Runs the csKlient export, import and login import for etPelneNor version 1.0 shops, each gated
 * by its own SupportedMethod entry. A new csKlient is created and disposed for each shop and each
 * call.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowKlient : _uowBase
	{
		/// <summary>
		/// Whole-entry match: KlientiImport, KlientiLoginImport or KlientiMustek entries alone do
		/// not enable this export.
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "Klienti".ToLower()))
				{
					using (csKlient s = new csKlient(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
			foreach (Eshop e in App.Eshopy)
			{
				// This is a substring match, so an entry that contains KlientiImport enables it.
				// KlientiLoginImport does not, because it lacks that exact text.
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("KlientiImport".ToLower()))
				{
					using (csKlient s = new csKlient(e)) { s.ImportData(); }
				}
			}
		}

		public void ImportLogin()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("KlientiLoginImport".ToLower()))
				{
					using (csKlient s = new csKlient(e)) { s.ImportLogin(); }
				}
			}
		}
	}
}
