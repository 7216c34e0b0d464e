/*
 * For each etPelneNor version 1.0 shop that lists GenerujKatalog, asks the shop to generate its
 * catalogue with a blocking GET that carries the API token in a header, then logs the start and
 * the outcome.
 */
using TaldeRia.Models;

namespace TaldeRia.Services
{
	internal class uowGenerujKatalog : _uowBase
	{
		public override void Export()
		{
			foreach (Eshop e in App.Eshopy)
			{
				if (e.Typ == TypEshop.etPelneNor && e.API_verze == "1.0" && string.Join(",", e.SupportedMethod.ToArray()).ToLower().Contains("GenerujKatalog".ToLower()))
				{
					App.Log.AddLog("Generování katalogu - začátek");

					using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
					{
						httpClient.DefaultRequestHeaders.Add("token", e.API_token);

						// The URL is API_URL followed by /service/generujkatalog. Calling .Result
						// blocks this thread until the response arrives.
						System.Net.Http.HttpResponseMessage response = httpClient.GetAsync(e.API_URL + "/service/generujkatalog").Result;

						if (response.StatusCode == System.Net.HttpStatusCode.OK)
						{
							RenreNor.Data.Models.Synchronizace._soResult result = Newtonsoft.Json.JsonConvert.DeserializeObject<RenreNor.Data.Models.Synchronizace._soResult>(response.Content.ReadAsStringAsync().Result);
							// ResultCode 0 logs completion together with the message. Any other
							// code logs only the message.
							if (result.ResultCode == 0) { App.Log.AddLog("Generování katalogu - dokončeno. " + result.ResultMsg); }
							else { App.Log.AddLog("Generování katalogu - " + result.ResultMsg); }

						}
						else
						{
							// A non-200 status is logged with the shop ID, the numeric status and
							// the reason phrase, and no body is read.
							App.Log.AddLog("Eshop (č. " + e.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (GenerujKatalog): " + response.ReasonPhrase, bLastRec: true);
						}
					}
				}
			}
		}

		public override void Import()
		{
		}
	}
}
