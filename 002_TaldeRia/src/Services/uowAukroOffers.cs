using TaldeRia.Core.Aukro.v1;
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowAukroOffers : _uowBase
	{
		public override void Export()
		{
			// Selected only by shop type etRenrenorCloud; version and SupportedMethod are not
			// checked.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etRenrenorCloud)
				{
					using (auOffers s = new auOffers(e)) { s.ExportData(); }
				}
			}
		}

		public override void Import()
		{
			// Same selection as Export, so every cloud shop both exports and imports listings.
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etRenrenorCloud)
				{
					using (auOffers s = new auOffers(e)) { s.ImportData(); }
				}
			}
		}
	}
}
