/*
 * Exports product labels (dbo.Stitky) to the e-shop API at {API_URL}/synchronizace/stitky. As with
 * the other exporters, the constructor sets a checksum difference query, and ExportOwn maps each
 * returned row to a cStitky. The objects are sent as JSON in batches of _param.Davka, and a 200
 * reply is passed to ExportResultProcess. Label texts are trimmed, and the description columns
 * additionally go through ExtractHtmlContentFromBodyTag. Enum-typed columns are cast from their
 * byte values, and a missing filter flag defaults to false.
 */
using TaldeRia.Models;
using RenreNor.Data.Models.DB;
using RenreNor.Data.Models.Synchronizace;
using RenreNor.Data.Models.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using ElreTec.Core.Extensions;
using static TaldeRia.Models.Eshop;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class csStitky : _RenrenorBase
    {
        public csStitky(Eshop pEshop) : base(pEshop)
        {
            _param.CaptionExp = "Štítky - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Stitky;
            // Every label column that is exported is listed here, so a change in any of them,
            // colours, discount, filter names and so on included, changes the checksum and causes
            // the label to be sent again.
            _param.BinCheckFields = "ID_Stitky, Typ, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Popis_CZ, Popis_DE, Popis_EN, Popis_SK, BackColor, FontColor, Umisteni, Poradi, ProcentoSlevy, ID_Vlastnosti, PocetDnu, eFiltrovat, eFiltrNazev_CZ, eFiltrNazev_DE, eFiltrNazev_EN, eFiltrNazev_SK";
            // A row is returned when the label is new for this e-shop, when it has changed
            // (checksum differs from the stored eMustek value, NULL read as 0), or when it has
            // been deleted. A deleted label has Vymaz = 1, and its ID is taken from the eMustek
            // Doklad column.
            _param.SQLExp = $@"SELECT ISNULL(dataStitky.ID_Stitky, dataMustek.Doklad) AS ID_Stitky, dataStitky.Typ, dataStitky.Nazev_CZ, dataStitky.Nazev_EN, dataStitky.Nazev_DE, dataStitky.Nazev_SK, dataStitky.Popis_CZ, dataStitky.Popis_DE, 
                                       dataStitky.Popis_EN, dataStitky.Popis_SK, dataStitky.BackColor, dataStitky.FontColor, dataStitky.Umisteni, dataStitky.Poradi, dataStitky.ProcentoSlevy, dataStitky.ID_Vlastnosti, dataStitky.PocetDnu,
						                                   dataStitky.eFiltrovat, dataStitky.eFiltrNazev_CZ, dataStitky.eFiltrNazev_DE, dataStitky.eFiltrNazev_EN, dataStitky.eFiltrNazev_SK,
					                                   dataStitky.Bincheck, CAST(CASE WHEN dataStitky.ID_Stitky IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                                FROM (SELECT ID_Stitky, Typ, Nazev_CZ, Nazev_DE, Nazev_EN, Nazev_SK, Popis_CZ, Popis_DE, Popis_EN, Popis_SK, BackColor, FontColor, Umisteni, Poradi, ProcentoSlevy, ID_Vlastnosti, PocetDnu, eFiltrovat, eFiltrNazev_CZ, eFiltrNazev_DE, eFiltrNazev_EN, eFiltrNazev_SK,
			                                BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS Bincheck
		                                FROM dbo.Stitky) AS dataStitky FULL OUTER JOIN
			                                (SELECT ID_eMustek, Doklad, BinCheck FROM dbo.eMustek 
				                                WHERE (Typ = {(int)_param.BinCheckTyp}) AND (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataStitky.ID_Stitky = dataMustek.Doklad
                                WHERE	(dataStitky.ID_Stitky IS NULL) OR
                                        (dataMustek.ID_eMustek IS NULL) OR
                                        (dataStitky.Bincheck <> ISNULL(dataMustek.BinCheck, 0))";
        }

        /// <summary>
        /// Rows are converted one at a time, and a failure is logged with the label ID. Sending is
        /// checked in finally after each row.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cStitky _stitek;
            List<cStitky> _stitky = new List<cStitky>();

            int _ind = 0;
            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    _ind = _data.Rows.IndexOf(row) + 1;

                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _ind + "/" + _data.Rows.Count + ")");

                    // A deleted label carries only its ID and _Vymaz. All other fields are filled
                    // only for existing labels.
                    _stitek = new cStitky
                    {
                        ID = row.Field<int>("ID_Stitky"),
                        _Vymaz = row.Field<bool>("Vymaz"),
                    };

                    if (!_stitek._Vymaz)
                    {
                        _stitek._BinaryCheck = row.Field<int?>("BinCheck");
                        // Typ and Umisteni are read as non-nullable bytes and cast straight to
                        // their enums. A NULL in either column throws and is logged as a row
                        // error, and the label is left out.
                        _stitek.Typ = (eStitkyType)row.Field<byte>("Typ");
                        _stitek.Umisteni = (eStitkyUmisteniType)row.Field<byte>("Umisteni");
                        _stitek.Nazev_CZ = row.Field<string>("Nazev_CZ")?.Trim();
                        _stitek.Nazev_DE = row.Field<string>("Nazev_DE")?.Trim();
                        _stitek.Nazev_EN = row.Field<string>("Nazev_EN")?.Trim();
                        _stitek.Nazev_SK = row.Field<string>("Nazev_SK")?.Trim();
						// Descriptions are trimmed first, and the result is then passed through
						// ExtractHtmlContentFromBodyTag. A NULL description stays null.
						_stitek.Popis_CZ = row.Field<string>("Popis_CZ")?.Trim().ExtractHtmlContentFromBodyTag();
						_stitek.Popis_DE = row.Field<string>("Popis_DE")?.Trim().ExtractHtmlContentFromBodyTag();
						_stitek.Popis_EN = row.Field<string>("Popis_EN")?.Trim().ExtractHtmlContentFromBodyTag();
						_stitek.Popis_SK = row.Field<string>("Popis_SK")?.Trim().ExtractHtmlContentFromBodyTag();
						_stitek.BackColor = row.Field<string>("BackColor")?.Trim();
                        _stitek.FontColor = row.Field<string>("FontColor")?.Trim();
                        _stitek.ID_Vlastnosti = row.Field<int?>("ID_Vlastnosti");
                        _stitek.PocetDnu = row.Field<short?>("PocetDnu");
                        _stitek.ProcentoSlevy = row.Field<byte?>("ProcentoSlevy");
                        _stitek.Poradi = row.Field<short?>("Poradi");
                        // A NULL eFiltrovat is sent as false, because Filtrovat is not nullable
                        // here.
                        _stitek.Filtrovat = row.Field<bool?>("eFiltrovat") ?? false;
                        _stitek.FiltrNazev_CZ = row.Field<string>("eFiltrNazev_CZ")?.Trim();
                        _stitek.FiltrNazev_EN = row.Field<string>("eFiltrNazev_EN")?.Trim();
                        _stitek.FiltrNazev_DE = row.Field<string>("eFiltrNazev_DE")?.Trim();
                        _stitek.FiltrNazev_SK = row.Field<string>("eFiltrNazev_SK")?.Trim();
                    }

                    _stitky.Add(_stitek);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_Stitky"), true);
                }
                finally
                {
                    // Flushes at Davka items or at the last row. For example, 7 labels with Davka
                    // 3 send 3, 3 and then 1.
                    if (_stitky.Count > 0 && (_stitky.Count == _param.Davka || _ind == _data.Rows.Count))
                    {
                        try
                        {
                            App.Log.ShowInfo($"{_param.CaptionExp} odeslání dat ke zpracování");
                            using (var httpClient = new HttpClient())
                            {
                                // The whole pending list is serialised with Newtonsoft.Json as one
                                // JSON array.
                                StringContent _content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(_stitky), Encoding.UTF8, "application/json");
                                _content.Headers.Add("token", _eshop.API_token);

                                // Blocking POST. The list is cleared in finally whatever the
                                // outcome.
                                HttpResponseMessage _serviceResponse = httpClient.PostAsync($"{_eshop.API_URL}/synchronizace/stitky", _content).Result;

                                if (_serviceResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    _soResult _result = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(_serviceResponse.Content.ReadAsStringAsync().Result);

                                    ExportResultProcess(_result);

                                }
                                else
                                {

                                    // A non-200 reply is only logged, with its numeric code and
                                    // reason phrase, and no result is processed.
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)_serviceResponse.StatusCode}, chyba (Štítky): {_serviceResponse.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally { _stitky.Clear(); }
                    }
                }
            }
        }
    }
}
