using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowKomise : _uowBase
	{
		public override void Export()
		{
			// Substring match: a SmlouvyPol entry also enables this export.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("Smlouvy".ToLower()))
				{
					using (csKomise s = new csKomise(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
