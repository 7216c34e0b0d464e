using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowDopravci : _uowBase
	{
		/// <summary>
		/// Whole-entry match: a DopravciSluzby entry alone does not enable this export.
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "Dopravci".ToLower()))
				{
					using (csDopravci s = new csDopravci(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
