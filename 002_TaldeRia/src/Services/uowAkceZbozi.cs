using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowAkceZbozi : _uowBase
	{
		/// <summary>
		/// Whole-entry match: an AkceZboziVlast entry alone does not enable this export.
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "AkceZbozi".ToLower()))
				{
					using (csAkceZbozi s = new csAkceZbozi(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
