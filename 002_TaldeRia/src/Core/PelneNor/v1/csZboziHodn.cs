/*
 * Sends the property values of goods (ZboziHodn) to the e-shop API in batches of up to 2000,
 * following the same pattern as the goods export. The constructor builds a query that considers
 * only goods already recorded in eMustek as exported to this shop, and only properties marked
 * Export_web. It compares their values with this shop's eMustek rows of type ZboziHodn and returns
 * values that are new, removed or changed. ExportOwn maps each row to cZboziHodn, posts each batch
 * to /synchronizace/zbozihodn and passes the reply to ExportResultProcess.
 */
using TaldeRia.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using RenreNor.Data.Models.DB;
using Dapper;
using System.Data.SqlClient;
using Newtonsoft.Json;
using ElreTec.Core.Extensions;
using RenreNor.Data.Models.Types;

namespace TaldeRia.Core.PelneNor.v1
{
    class csZboziHodn : _RenrenorBase
    {

        public csZboziHodn(TaldeRia.Models.Eshop pEshop) : base(pEshop)
        {

            _param.CaptionExp = "Zboží vlastnosti - export (eshop č. " + _eshop.ID.ToString() + "): ";

            _param.BinCheckTyp = TaldeRia.Core.enBinCheckTyp.ZboziHodn;
            // The checksum includes the matched ID_Hodnoty, so a change in Hodnoty that alters the
            // match also resends the value.
            _param.BinCheckFields = "zbh.ID_ZboziHodn, zbh.ID_Vlastnosti, zbh.Hodnota, zbh.xGUID, Hodnoty.ID_Hodnoty";
            _param.Davka = 2000;

            // Keeps one Hodnoty row per property and name, so the join below cannot duplicate a
            // ZboziHodn row when Hodnoty holds the same name twice. Which duplicate survives is
            // not fixed, because the ORDER BY uses only the partition columns.
            var vSQLHodnoty = @"Select * from (
                    select ID_Hodnoty, ID_Vlastnosti, Nazev, ROW_NUMBER() OVER(partition by id_vlastnosti, nazev ORDER BY id_vlastnosti, nazev) AS radek from hodnoty where ID_Vlastnosti is not null
                ) as dp where radek = 1";

            // Values are tied to goods by xGUID, not by ID. The match to Hodnoty ignores case and
            // trailing spaces, so 'Red ' matches 'red', and ID_Hodnoty is NULL when nothing
            // matches. Only the checksum is compared, with no quantity. {2} is the goods type and
            // {4} the value type. When goods leave eMustek, their values stop qualifying and come
            // back with Vymaz = 1, with the ID taken from Doklad.
            _param.SQLExp = string.Format(@"SELECT ISNULL(dataZboziHodn.ID_ZboziHodn, dataMustek.Doklad) AS ID_ZboziHodn, dataZboziHodn.ID_Zbozi, dataZboziHodn.ID_Vlastnosti, dataZboziHodn.Hodnota, dataZboziHodn.Bincheck, dataMustek.ID_eMustek, 
                                dataZboziHodn.ID_Hodnoty, CAST(CASE WHEN dataZboziHodn.ID_ZboziHodn IS NULL THEN 1 ELSE 0 END AS Bit) AS Vymaz
                                FROM (SELECT  zbh.ID_ZboziHodn, zbh.ID_Vlastnosti, zbh.Hodnota, dbo.Zbozi.ID_Zbozi, Hodnoty.ID_Hodnoty, BINARY_CHECKSUM({0}) AS Bincheck
                                    FROM dbo.ZboziHodn zbh LEFT OUTER JOIN dbo.Zbozi ON zbh.xGUID = dbo.Zbozi.xGUID LEFT OUTER JOIN ({1}) as Hodnoty ON zbh.ID_Vlastnosti = Hodnoty.ID_Vlastnosti and LOWER(RTRIM(zbh.Hodnota)) = LOWER(RTRIM(Hodnoty.Nazev)) 
                                    WHERE (zbh.xGUID IN (SELECT xGUID FROM dbo.Zbozi AS Zbozi_1
                                            WHERE ID_Zbozi in (SELECT Doklad as ID_Zbozi FROM eMustek Where (Typ = {2}) and (ID_eParametry = {3})))) AND (zbh.ID_Vlastnosti IN
                                                (SELECT ID_Vlastnosti FROM dbo.Vlastnosti
                                                    WHERE (Export_web = 1)))) AS dataZboziHodn FULL OUTER JOIN
                                        (SELECT ID_eMustek, Doklad, BinCheck
                                            FROM  dbo.eMustek
                                            WHERE (Typ = {4}) and (ID_eParametry = {5})) AS dataMustek ON dataZboziHodn.ID_ZboziHodn = dataMustek.Doklad
                        WHERE (dataZboziHodn.ID_ZboziHodn IS NULL) OR
                              (dataMustek.ID_eMustek IS NULL) OR
                              (dataZboziHodn.Bincheck <> ISNULL(dataMustek.BinCheck, 0))", StringExtension.GetJoinString(_param.BinCheckFields, pEshop.SupportedBinCheckFields[(byte)_param.BinCheckTyp]), vSQLHodnoty, (int)enBinCheckTyp.Zbozi, pEshop.ID, (int)_param.BinCheckTyp, pEshop.ID);
        }


        /// <summary>
        /// Export dat + následné vyhodnocení v mustku
        /// </summary>
        protected override void ExportOwn()
        {
            App.Log.AddLog(_param.CaptionExp + string.Format("ke zpracování {0} záznam(ů)", _data.Rows.Count));
            cZboziHodn item;
            var davka = new List<cZboziHodn>();
            int vRadek = 0;

            // Sets the shared generujKatalog flag, the same way the goods export does.
            if (_data.Rows.Count > 0)
                App.generujKatalog = true;

            foreach (DataRow r in _data.Rows)
            {
                try
                {
                    vRadek = _data.Rows.IndexOf(r) + 1;
                    App.Log.ShowInfo(_param.CaptionExp + " příprava dávky  (" + vRadek.ToString() + "/" + _data.Rows.Count.ToString() + ")");

                    //data převeden do třídy, kterou žere webové rozhraní
                    item = new cZboziHodn()
                    {
                        ID = r.Field<int>("ID_ZboziHodn"),
                        _Vymaz = r.Field<bool>("Vymaz")
                    };


                    //pokud se NEMAŽE z eshopu, pak doplnit další data
                    if (!item._Vymaz)
                    {
                        // The query names this column Bincheck; DataRow lookup by column name
                        // ignores case, so "BinCheck" still finds it.
                        item._BinaryCheck = r.Field<int?>("BinCheck");
                        item.VlastnostiID = r.Field<int?>("ID_Vlastnosti");
                        item.ZboziID = r.Field<int?>("ID_Zbozi");
                        // Only Hodnota is trimmed. HodnotyID is null when no catalogue value
                        // matched.
                        item.Hodnota = r.Field<string>("Hodnota")?.Trim();
                        item.HodnotyID = r.Field<int?>("ID_Hodnoty");


                        item.Zmena = true;
                    }

                    //vše dám do temp Listu
                    davka.Add(item);
                }
                catch (Exception e1)
                {
                    // A row that fails conversion is logged with its ID and left out of the batch.
                    App.Log.AddLog(_param.CaptionExp + e1.GetFullMessage() + " (2); ID: " + r.Field<int>("ID_ZboziHodn").ToString(), true);
                }
                finally
                {
                    // Pokud je v Listu Davka položek anebo se jedná o poslední dávku, pak provést Export přes API
                    if (davka.Count > 0 && ((davka.Count == _param.Davka) || (vRadek == _data.Rows.Count)))
                    {
                        // The flush rule matches the goods export: post at exactly Davka items or
                        // after the last row, then clear the batch whatever the result, so a
                        // failed batch shows up again on the next run.
                        try
                        {
                            App.Log.ShowInfo(_param.CaptionExp + " odeslání dat ke zpracování");
                            using (var httpClient = new HttpClient())
                            {

                                var vValueString = new StringContent(JsonConvert.SerializeObject(davka), Encoding.UTF8, "application/json");
                                vValueString.Headers.Add("token", _eshop.API_token);

                                HttpResponseMessage response = httpClient.PostAsync(_eshop.API_URL + "/synchronizace/zbozihodn", vValueString).Result;
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    //načtení výsledku
                                    var myResult = JsonConvert.DeserializeObject<RenreNor.Data.Models.Synchronizace._soResult>(response.Content.ReadAsStringAsync().Result);
                                    ExportResultProcess(myResult);
                                }
                                else
                                    App.Log.AddLog("Eshop (č. " + _eshop.ID.ToString() + ") - status: " + ((int)response.StatusCode).ToString() + ", chyba (ZboziHodn): " + response.ReasonPhrase, true);

                            }
                        }
                        catch (Exception eHttp)
                        {
                            App.Log.AddLog(_param.CaptionExp + eHttp.GetFullMessage() + " (3)", true);
                        }
                        finally
                        {

                            davka.Clear();
                        }

                    }
                }
            }
        }
    }
}
