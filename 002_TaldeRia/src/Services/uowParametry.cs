using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowParametry : _uowBase
	{
		public override void Export()
		{
			// Substring match: a ParametryVazby entry also enables this export.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("Parametry".ToLower()))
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
