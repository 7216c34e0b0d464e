using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowCenik : _uowBase
	{
		/// <summary>
		/// Runs for version 1.0 shops whose SupportedMethod lists Cenik (TypCenik alone does not).
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "Cenik".ToLower()))
				{
					using (csCenik s = new csCenik(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
