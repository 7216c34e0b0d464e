using TaldeRia.Core.PelneNor.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowAkce : _uowBase
	{
		/// <summary>
		/// Substring match: an entry such as AkceKlient, AkceZbozi or ObjedAkce also enables this
		/// export.
		/// </summary>
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("Akce".ToLower()))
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
