using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowAkce : _uowBase
	{
		/// <summary>
		/// Whole-entry match: an entry such as AkceKlient, AkceZbozi or ObjedAkce alone does not
		/// enable this export.
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && e.SupportedMethod.Exists(m => m.ToLower() == "Akce".ToLower()))
				{
					using (csAkce s = new csAkce(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
		}
	}
}
