/*
 * Exports e-mail/communication templates (dbo.Sablony) that are referenced by the e-shop
 * parameters to the e-shop web API and reports which ones were removed. The constructor builds a
 * change-detection query in _param.SQLExp, and ExportOwn then reads _data, which the base class
 * fills, one row at a time. Each row becomes a cSablony object, and the objects are posted as JSON
 * in batches of _param.Davka to {API_URL}/synchronizace/sablony. A 200 reply is passed to the base
 * ExportResultProcess. Errors are logged per row with the suffix "(2)" and per batch with "(3)",
 * and the run then continues with the next row or batch.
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
    internal class csSablony : _RenrenorBase
    {
        public csSablony(Eshop pEshop) : base(pEshop)
        {
            // Every log and status line of this exporter starts with this prefix, so messages from
            // several e-shops can be told apart.
            _param.CaptionExp = "Šablony komunikace - export (eshop č. " + _eshop.ID + "): ";
            _param.BinCheckTyp = enBinCheckTyp.Sablony;
            // These columns feed BINARY_CHECKSUM in the query below. The long template and subject
            // columns are cast to varchar(max) before they are checksummed, and the list is merged
            // with the e-shop's SupportedBinCheckFields entry for this type through GetJoinString.
            _param.BinCheckFields = "ID_Sablony, Nazev_sabl, Agenda, CAST(Sablona as varchar(max)), CAST(Sablona_EN as varchar(max)), " +
                "CAST(Sablona_SK as varchar(max)), CAST(Sablona_DE as varchar(max)), Subjekt, Subjekt_EN, Subjekt_DE, Subjekt_SK, Prilohy, Typ";
            // A full outer join of the current templates against this e-shop's eMustek rows of
            // type Sablony returns three kinds of row: a template with no eMustek row (new), an
            // eMustek row whose template is gone (Vymaz = 1, with the ID taken from Doklad), and a
            // template whose checksum differs from the stored one. A missing stored checksum
            // counts as 0. Only templates named in the six ID_Sabl* columns of eParametry are
            // considered: UNPIVOT skips NULL columns. The comma-separated CustomSablonyID of this
            // e-shop is added, and the UNION removes duplicates.
            _param.SQLExp = $@"SELECT ISNULL(dataSablony.ID_Sablony, dataMustek.Doklad) AS ID_Sablony, dataSablony.BinCheck, dataSablony.Nazev_sabl, dataSablony.Typ, dataSablony.Agenda,
                            dataSablony.Sablona, dataSablony.Sablona_DE, dataSablony.Sablona_EN, dataSablony.Sablona_SK, dataSablony.Subjekt, dataSablony.Subjekt_DE, dataSablony.Prilohy,
			                dataSablony.Subjekt_EN, dataSablony.Subjekt_SK, CAST(CASE WHEN dataSablony.ID_Sablony IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                        FROM(SELECT  ID_Sablony, Sablona, Sablona_EN, Sablona_SK, Sablona_DE, Subjekt, Subjekt_EN, Subjekt_DE, Subjekt_SK, Prilohy, ISNULL(Typ, 0) Typ, Nazev_sabl, Agenda,
                                    BINARY_CHECKSUM({StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(int)_param.BinCheckTyp])}) AS BinCheck
                            FROM            dbo.Sablony
                                WHERE ID_Sablony in (
                                    SELECT ID_Sablony FROM
                                    (SELECT ID_SablHeslo, ID_SablKontForm, ID_SablObjed, ID_SablRegistrace, ID_SablRezervace, ID_SablWishlist FROM dbo.eParametry) AS p
                                    UNPIVOT
                                    (ID_Sablony FOR Sablona IN(ID_SablHeslo, ID_SablKontForm, ID_SablObjed, ID_SablRegistrace, ID_SablRezervace, ID_SablWishlist)
                                    ) as dataPom
									union
									SELECT FieldName as ID_Sablony FROM dbo.fcSplitStringsToTable((Select CustomSablonyID from eParametry where ID_eParametry = {pEshop.ID}), ',')
                                    )) AS dataSablony FULL OUTER JOIN
                                                     (SELECT        ID_eMustek, Doklad, BinCheck
                                                       FROM            dbo.eMustek
                                                       WHERE(Typ = {(int)_param.BinCheckTyp}) and (ID_eParametry = {pEshop.ID})) AS dataMustek ON dataSablony.ID_Sablony = dataMustek.Doklad
                        WHERE (dataSablony.ID_Sablony IS NULL) OR
                              (dataMustek.ID_eMustek IS NULL) OR
                              (dataSablony.BinCheck <> ISNULL(dataMustek.BinCheck, 0))";
        }


        /// <summary>
        /// Rows are turned into DTOs one by one. The send decision is made in the finally block, so
        /// a batch is flushed even when the row that completes it fails to convert.
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + $"ke zpracování {_data.Rows.Count} záznam(ů)", false);

            cSablony _sablona;
            List<cSablony> _sablony = new List<cSablony>();

            int _ind = 0;
            foreach (DataRow row in _data.Rows)
            {
                try
                {
                    // This is a 1-based position, compared with Rows.Count below to detect the
                    // last row.
                    _ind = _data.Rows.IndexOf(row) + 1;

                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + _ind + "/" + _data.Rows.Count + ")");

                    // A deleted template is sent with only its ID and the _Vymaz flag. Its other
                    // columns are NULL in the query result.
                    _sablona = new cSablony
                    {
                        ID = row.Field<int>("ID_Sablony"),
                        _Vymaz = row.Field<bool>("Vymaz"),
                    };

                    if (!_sablona._Vymaz)
                    {
                        _sablona._BinaryCheck = row.Field<int?>("BinCheck");
                        _sablona.Nazev_sabl = row.Field<string>("Nazev_sabl")?.Trim();
                        _sablona.Agenda = row.Field<string>("Agenda")?.Trim();
                        _sablona.Sablona = row.Field<string>("Sablona")?.Trim();
                        _sablona.Sablona_DE = row.Field<string>("Sablona_DE")?.Trim();
                        _sablona.Sablona_EN = row.Field<string>("Sablona_EN")?.Trim();
                        _sablona.Sablona_SK = row.Field<string>("Sablona_SK")?.Trim();
                        _sablona.Subjekt = row.Field<string>("Subjekt")?.Trim();
                        _sablona.Subjekt_DE = row.Field<string>("Subjekt_DE")?.Trim();
                        _sablona.Subjekt_EN = row.Field<string>("Subjekt_EN")?.Trim();
                        _sablona.Subjekt_SK = row.Field<string>("Subjekt_SK")?.Trim();
                        _sablona.Prilohy = row.Field<string>("Prilohy");
                        // .Value is not reached with NULL here, because the query maps a NULL Typ
                        // to 0 with ISNULL for existing templates, and deleted rows skip this
                        // block.
                        _sablona.Typ = (eSablonaType)row.Field<byte?>("Typ").Value;
                    }

                    _sablony.Add(_sablona);
                }
                catch (Exception ex)
                {
                    App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (2); ID: " + row.Field<int>("ID_Sablony"), true);
                }
                finally
                {
                    // Sends when the list is full or the last row has been handled. Example: 250
                    // rows with Davka 100 send 100, 100 and then 50 at row 250. A row that failed
                    // conversion is not in the list, so the final partial batch can be smaller.
                    if (_sablony.Count > 0 && (_sablony.Count == _param.Davka || _ind == _data.Rows.Count))
                    {
                        // The list is cleared in the finally block whatever the outcome, so a
                        // batch that failed to send is not sent again with the next one during
                        // this run.
                        try
                        {
                            App.Log.ShowInfo($"{_param.CaptionExp} odeslání dat ke zpracování");
                            using (var httpClient = new HttpClient())
                            {
                                StringContent _content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(_sablony), Encoding.UTF8, "application/json");
                                // The API token travels as a header on the content, not on the
                                // client.
                                _content.Headers.Add("token", _eshop.API_token);

                                // The call blocks on .Result, so batches go out one after another
                                // in row order.
                                HttpResponseMessage _serviceResponse = httpClient.PostAsync($"{_eshop.API_URL}/synchronizace/sablony", _content).Result;

                                if (_serviceResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    // Only a 200 reply is parsed. Its _soResult is handed to the
                                    // base class for processing.
                                    _soResult _result = Newtonsoft.Json.JsonConvert.DeserializeObject<_soResult>(_serviceResponse.Content.ReadAsStringAsync().Result);

                                    ExportResultProcess(_result);

                                }
                                else
                                {

                                    // Any status other than 200 is only logged, with its numeric
                                    // code and reason phrase.
                                    App.Log.AddLog($"Eshop (č. {_eshop.ID}) - status: {(int)_serviceResponse.StatusCode}, chyba (Sablony): {_serviceResponse.ReasonPhrase}", true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.Log.AddLog(_param.CaptionExp + ex.GetFullMessage() + " (3)", true);
                        }
                        finally { _sablony.Clear(); }
                    }
                }
            }
        }
    }
}
