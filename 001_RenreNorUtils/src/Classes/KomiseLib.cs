/*
 * Moves the open remainder of each goods line of contract KomiseID onto a newly created contract,
 * inside one SQL transaction. It reads the qualifying lines and the source header first. It then
 * inserts the new Smlouvy row, appends its number to the source note and creates SmlouvyPol lines,
 * either one per item or one summary line when OnlyOneItem is set. Items with nothing issued are
 * moved whole by repointing their ZboziPol row. Partly issued items are duplicated, and the
 * remainder is split into a new ZboziPol row. The Result carries the new number in Data, or
 * Success 1, -1 or -2 with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Dapper;
using RenreNor.Utils.Models.Renrenor;
using RenreNor.Utils.Models;

namespace RenreNor.Utils.Classes
{
    public static class KomiseLib
    {
        /// <summary>
        /// Reports problems through the returned Result instead of throwing. OnlyOneItem chooses
        /// between one new contract line per source item and a single summary line that collects
        /// all quantities.
        /// </summary>
        public static Result KomiseToVykup(string connectionString, int KomiseID, bool OnlyOneItem)
        {
            Result results = new Result();
            try
            {
                // The item and header reads below run on this connection before BeginTransaction,
                // so they are not part of the transaction.
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();

                    //načtu položky Komise k převodu
                    
                    List<KomisePol> komise = con.Query<KomisePol>($"Select k.id_zbozipol, k.id_zbozi, k.id_parodmeny, k.id_smlouvy, k.cislo, k.nazev_cz, ks, k.vracenoKs, k.vyplacenoKS, k.VyplatitKS, k.Vyrizeno, k.ID_Nomenklatura, z.ID_Jednotky, z.id_cenik, z.xGuid\r\n\t                                    FROM dbo.vKomiseNewPol k inner join vZbozi z on k.ID_Zbozi = z.ID_Zbozi where (k.id_smlouvy = {KomiseID}) and (k.storno = 0) and  ((k.ks - (k.vracenoks + k.vyplacenoks + k.vyplatitks)) > 0)").ToList();

                    // The query already keeps only lines with a positive remainder, e.g. ks 5 with
                    // 1 returned, 1 paid and 0 to pay leaves 3 and qualifies. With none, the
                    // method returns before any write, with Success 1, a message and Data unset.
                    if (komise.Count == 0)
                    {
                        results.Success = 1;
                        results.ErrorMessage = "Smlouva neobsahuje žádné zboží, které je možné převést na výkupní smlouvu.";
                        return results;
                    }

                    // FirstOrDefault yields null when no row matches. Its fields are first read
                    // inside the transaction's try, so a null would end up in that catch, rolled
                    // back with Success -1.
                    Smlouvy komiseSml = con.Query<Smlouvy>($"Select id_klient, cislosml from smlouvy where ID_Smlouvy = {KomiseID}").FirstOrDefault();

                    // Every write below passes this transaction, so a failure on any item undoes
                    // the new contract, the note change and all earlier moves together.
                    using (SqlTransaction transaction = con.BeginTransaction())
                    {
                        try
                        {
                            // The number is drawn with the same connection and transaction, so a
                            // rollback also covers it. DoklZdroj and ID_Klient are copied from the
                            // source header, linking the new contract back to it.
                            Smlouvy vykup = new Smlouvy
                            {
                                CisloSml = CisRady.GetNewCislo("VS", con, transaction),
                                DruhSml = 1,
                                Dat_smlouvy = DateTime.Now,
                                ID_ZpVyplaceni = 5,
                                Koncept = false,
                                Storno = false,
                                DoklZdroj = komiseSml.CisloSml,
                                ID_Klient = komiseSml.ID_Klient,
                                Poznamka = "Odkup zboží z komisní smlouvy č. " + komiseSml.CisloSml
                            };
                            // Data is set before the insert, so after a rollback the returned
                            // Result still holds a number that was never committed.
                            results.Data = vykup.CisloSml;

                            //Založím výkupní smlouvu a uložím ID
                            string param = @"Insert into Smlouvy (CisloSml, DruhSml, Dat_Smlouvy, ID_ZpVyplaceni, Koncept, Storno, DoklZdroj, ID_Klient, Poznamka)
                                            Values(@CisloSml, @DruhSml, @Dat_Smlouvy, @ID_ZpVyplaceni, @Koncept, @Storno, @DoklZdroj, @ID_Klient, @Poznamka);
                                            SELECT CAST(SCOPE_IDENTITY() AS INT)";
                            // SCOPE_IDENTITY returns the new ID_Smlouvy, which becomes the parent
                            // key of every line and stock movement created below.
                            int vykupID = con.QuerySingle<int>(param, vykup, transaction);

                            //Komisní smlouvu modifikuju - doplním do povznámky číslo nové Smlouvy
                            string commandText = $"Update Smlouvy set poznamka = isnull(cast(poznamka as varchar(max)), '') + case when len(cast(poznamka as varchar(max))) > 0 then char(13)+char(10) else '' end + 'Zboží převedeno na výkupní smlouvu č. ' + @CisloSml where id_smlouvy = {KomiseID}";
                            // The SQL adds CR LF only when the existing note has text, so a null
                            // or empty note becomes just the new sentence with no leading line
                            // break.
                            con.Execute(commandText, new { CisloSml = vykup.CisloSml }, transaction);

                            // The value -1 is only a starting value. In OnlyOneItem mode it is set
                            // once below; otherwise each loop pass overwrites it with the line it
                            // just inserted, before that line is referenced.
                            int vykupSmlPol = -1;
                            //pokud je požadavek na jedinou položku výkupní smlouvy, založím jednu metapoložku
                            if (OnlyOneItem)
                            {
                                // Summary line for OnlyOneItem mode. Its Ks starts at 0 and is
                                // raised later by each item taken.
                                SmlouvyPol pol = new SmlouvyPol
                                {
                                    ID_Smlouvy = vykupID,
                                    xGUID = Guid.NewGuid(),
                                    Storno = false,
                                    Nazev = "Odkup zboží z komisní smlouvy č. " + komiseSml.CisloSml,
                                    ID_Jednotky = 1,
                                    ID_Nomenklatura = 1,
                                    Ks = 0
                                };

                                // With exactly one item, the summary line takes that item's
                                // trimmed name, nomenclature and unit instead of the generic name
                                // and the ID values 1.
                                if(komise.Count == 1)
                                {
                                    pol.Nazev = komise.First().nazev_cz.Trim();
                                    pol.ID_Nomenklatura = komise.First().id_nomenklatura;
                                    pol.ID_Jednotky = komise.First().id_jednotky;
                                }

                                param = @"Insert into SmlouvyPol(ID_Smlouvy,Nazev,Ks,ID_Nomenklatura,ID_Jednotky,Storno,xGUID) values(@ID_Smlouvy,@Nazev,@Ks,@ID_Nomenklatura,@ID_Jednotky,@Storno,@xGUID);
                                            SELECT CAST(SCOPE_IDENTITY() AS INT)";
                                // The summary line's ID is kept in vykupSmlPol and used for every
                                // item's stock movement and Ks update.
                                vykupSmlPol = con.QuerySingle<int>(param, pol, transaction);
                            }

                            //Pro každou komisní položku založím novou položku výkupní smlouvy, a tuto novou výkupní položku připojím k existujícímu zboží
                            //pokud má (ks - vydáno z komise) > 0

                            foreach (var pol in komise)
                            {
                                // This is the same remainder the query filtered on, e.g. ks 10,
                                // returned 2, paid 3, to pay 1 gives 4.
                                double ks = pol.ks - (pol.vracenoks + pol.vyplacenoks + pol.vyplatitks);

                                if(!OnlyOneItem)
                                {
                                    SmlouvyPol newSmlPol = new SmlouvyPol
                                    {
                                        ID_Smlouvy = vykupID,
                                        xGUID = Guid.NewGuid(),
                                        Storno = false,
                                        Nazev = pol.nazev_cz.Trim(),
                                        ID_Jednotky = pol.id_jednotky,
                                        ID_Nomenklatura = pol.id_nomenklatura,
                                        Ks = ks
                                    };

                                    param = @"Insert into SmlouvyPol(ID_Smlouvy,Nazev,Ks,ID_Nomenklatura,ID_Jednotky,Storno,xGUID) values(@ID_Smlouvy,@Nazev,@Ks,@ID_Nomenklatura,@ID_Jednotky,@Storno,@xGUID);
                                            SELECT CAST(SCOPE_IDENTITY() AS INT)";
                                    // Each item gets its own line with the remainder as Ks, and
                                    // vykupSmlPol now points at that line for the stock steps
                                    // below.
                                    vykupSmlPol = con.QuerySingle<int>(param, newSmlPol, transaction);
                                }
                                
                                //pokud na pol.nemám žádný výdej -> komisní zboží převedu jako celek
                                if (pol.vracenoks + pol.vyplacenoks + pol.vyplatitks == 0)
                                {
                                    // With nothing issued, the whole movement equals the
                                    // remainder, so the existing ZboziPol row is reassigned to the
                                    // new contract and line. Its pairing key is cleared before the
                                    // ParOdmeny row is deleted.
                                    commandText = $"Update ZboziPol set ID_Smlouvy = {vykupID}, id_smlouvypol = {vykupSmlPol}, id_parodmeny = null where id_zbozipol = {pol.id_zbozipol}";
                                    //Přesunu celé zboží pod novou výkupní smlouvu a uvolním vazbu na párovací doklad
                                    con.Execute(commandText, null, transaction);
                                    // pol.id_parodmeny still holds the value read at the start, so
                                    // the deleted pairing row is the one the movement referenced.
                                    commandText = $"Delete from ParOdmeny where id_parodmeny = {pol.id_parodmeny}";
                                    //Odstraním párovací doklad komisního zboží
                                    con.Execute(commandText, null, transaction);
                                    // The goods record itself moves with the row, so only its
                                    // komise flag changes.
                                    commandText = $"Update Zbozi set komise = 0 where id_zbozi = {pol.id_zbozi}";
                                    //Zboží přestane být komisní
                                    con.Execute(commandText, null, transaction);
                                }
                                else
                                {
                                    //pokud s komisním zbožím proběhl nějaký výdej
                                    Guid xGuid = Guid.NewGuid();
                                    // The row of a partly issued item cannot be moved, because the
                                    // issued part must stay on the source contract. A copy of the
                                    // goods gets its own new number from the same transaction.
                                    string cislozbozi = CisRady.GetNewCislo("ZB", con, transaction);

                                    //zduplikuju komisní zboží/cenu/obrázek/hodnoty vlastností
                                    commandText = $@"Declare @ZboziID int;
                                        Insert into Zbozi(id_nomenklatura,id_jednotky,cislo,poznamka,typ,komise,ean,nazev_cz,nazev_en,nazev_de,nazev_sk,popis_cz,popis_en,popis_de,popis_sk,storno,xguid,plu,prodcenaok,
                                            id_katalog,stitkypar,stitky,computedtext,id_nomenklatura2,id_nomenklatura3,id_nomenklatura4,export_web_id) 
                                        Select id_nomenklatura,id_jednotky,@CisloZbozi,poznamka,typ,0,ean,nazev_cz,nazev_en,nazev_de,nazev_sk,popis_cz,popis_en,popis_de,popis_sk,storno,@NewGuid,plu,prodcenaok,id_katalog,stitkypar,stitky,computedtext,
                                            id_nomenklatura2,id_nomenklatura3,id_nomenklatura4,export_web_id from Zbozi Where ID_zbozi = {pol.id_zbozi};
                                        set @ZboziID = CAST(SCOPE_IDENTITY() AS INT);
                                        Insert into Cenik(id_zbozi, platnost_od, smluvni, cenaprodzaklad, cenaprodsazba, cenaproddph, cenaprodcelkem, cenaprodmin, zvlastnirez, storno)
                                                Select @ZboziID, platnost_od,0,cenaprodzaklad,cenaprodsazba,cenaproddph,cenaprodcelkem,cenaprodmin,zvlastnirez,0 From Cenik where(storno = 0) and(ID_Zbozi = {pol.id_zbozi}) and(ID_Cenik >= {pol.id_cenik});
                                        Insert into ZboziObr(id_zbozi, popis, soubor, vychozi, storno, export_web, crc, druhy, interni, poradi, souborzdroj)
                                                Select @ZboziID, popis, soubor, vychozi,0,export_web,crc,druhy,interni,poradi,souborzdroj from ZboziObr where(storno = 0) and(id_zbozi = {pol.id_zbozi});
                                        Insert into ZboziHodn(id_vlastnosti, hodnota, xguid, hodnotaasdate)
                                                Select id_vlastnosti, hodnota,@NewGuid,hodnotaasdate from ZboziHodn where xGuid = @SourceGuid
                                        SELECT @ZboziID";
                                    // The batch copies the Zbozi row with komise 0, the
                                    // non-cancelled price rows from pol.id_cenik onward, and the
                                    // non-cancelled pictures. It also copies the property values
                                    // found by the source xGuid under the new Guid. The final
                                    // SELECT returns the new ID_Zbozi.
                                    int vykupZboziID = con.QuerySingle<int>(commandText, new { CisloZbozi = cislozbozi, NewGuid = xGuid, SourceGuid = pol.xGuid }, transaction);

                                    //k výkupnímu zboží připojím pol výkupní smlouvy
                                    ZboziPol vykupZboziPol = new ZboziPol
                                    {
                                        ID_Smlouvy = vykupID,
                                        ID_SmlouvyPol = vykupSmlPol,
                                        ID_Zbozi = vykupZboziID,
                                        Ks = ks,
                                        Storno = false,
                                        Datum = DateTime.Now
                                    };

                                    //Ks komisního skladového pohybu snížím na (vracenoks + vyplacenoks + vyplatitks)
                                    commandText = $"Update ZboziPol set Ks = @Ks Where ID_ZboziPol = {pol.id_zbozipol}";
                                    // Example: ks 10 with 6 issued. The original row drops to 6
                                    // and the new row below gets 4, so the total stays 10.
                                    con.Execute(commandText, new { Ks = pol.vracenoks + pol.vyplacenoks + pol.vyplatitks }, transaction);

                                    //k novému zboží připojím nový pol
                                    commandText = $"Insert into ZboziPol(id_zbozi,id_smlouvypol,id_smlouvy,ks,storno,datum) values(@id_zbozi,@id_smlouvypol,@id_smlouvy,@ks,@storno,@datum)";
                                    // The new movement ties the copied goods to the new contract
                                    // and the current line with the remainder quantity.
                                    con.Execute(commandText, vykupZboziPol, transaction);
                                }

                                if(OnlyOneItem)
                                {
                                    // The summary line starts at Ks = 0 and adds the quantity of
                                    // every item taken, whole-moved or split.
                                    commandText = $"Update SmlouvyPol set Ks = Ks + @Ks where id_smlouvypol = {vykupSmlPol}";
                                    // Example: remainders of 3 and 4 leave the summary line at Ks
                                    // 7, whichever branch handled each item.
                                    con.Execute(commandText, new { Ks = ks }, transaction);
                                }
                            }

                            // Commit runs only after every item has been processed. The Result
                            // returns with Data set, and Success is left at whatever value Result
                            // starts with.
                            transaction.Commit();
                            return results;
                        }
                        catch(Exception ex)
                        {
                            // The rollback discards all inserts, updates and the delete. Success
                            // -1 then marks a failure inside the transaction, while Data still
                            // holds the uncommitted number.
                            transaction.Rollback();
                            results.Success = -1;
                            results.ErrorMessage = ex.Message;
                            return results;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the inner try, such as opening the
                // connection, the initial reads, BeginTransaction or the rollback itself.
                results.Success = -2;
                results.ErrorMessage = ex.Message;
                return results;
            }
        }
    }
}
