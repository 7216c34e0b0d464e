using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowStat : _uowBase
	{
		public override void Export()
		{
			// Substring match: StatySkup or StatySkupMustek entries also enable this.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("Staty".ToLower()))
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
