using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowStatSkup : _uowBase
	{
		public override void Export()
		{
			// Substring match: a StatySkupMustek entry also enables this export.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("StatySkup".ToLower()))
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
