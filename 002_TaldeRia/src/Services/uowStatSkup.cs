using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowStatSkup : _uowBase
	{
		public override void Export()
		{
			// Whole-entry match: a StatySkupMustek entry alone does not enable this export.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "StatySkup".ToLower()))
				{
					using (csStatSkup s = new csStatSkup(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
