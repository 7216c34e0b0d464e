using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowStat : _uowBase
	{
		public override void Export()
		{
			// Whole-entry match: StatySkup or StatySkupMustek entries alone do not enable this.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "Staty".ToLower()))
				{
					using (csStat s = new csStat(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
