/*
 * Exports through csDopravciSluzby for each etPelneNor version 1.0 shop whose SupportedMethod
 * entries contain DopravciSluzby, with case ignored. Import does nothing.
 */
using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowDopravciSluzby : _uowBase
	{
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("DopravciSluzby".ToLower()))
				{
					using (csDopravciSluzby s = new csDopravciSluzby(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
