using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowParametry : _uowBase
	{
		public override void Export()
		{
			// Whole-entry match: a ParametryVazby entry alone does not enable this export.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "Parametry".ToLower()))
				{
					using (csParametry s = new csParametry(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
