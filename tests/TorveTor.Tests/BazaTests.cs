/*
 * Runs integration tests of the data layer against a real Firebird database. The Baza fixture
 * creates a new database, loads the Dane seed script through isql-fb and connects a TorveTorDb
 * whose logger is a ZapisLogu. xUnit builds one Baza for the BazaTests class through IClassFixture
 * and disposes it after the last test, so every test reads and writes the same rows. Tests that
 * must leave those rows untouched roll back their transaction or restore the column in a finally
 * block. ZapisLogu keeps only error and warning texts, so tests can assert on the exact messages
 * the data layer logs before it rethrows.
 */
using System.Data;
using System.Runtime.CompilerServices;
using ZalleVia;
using ZalleVia.DB;
using ZalleVia.Entities;
using ZalleVia.Interfaces;

namespace TorveTor.Tests;

/// <summary>
/// Baza ze schematu z danymi dla każdej encji i jej powiązań.
/// </summary>
public sealed class Baza : IDisposable
{
    /// <summary>
    /// Path from Srodowisko.NowaBaza. It is used for the isql-fb connection, for Dispose, and by
    /// tests that open a second connection to the same file.
    /// </summary>
    public readonly string Plik;
    /// <summary>
    /// Shared connection for all tests in BazaTests; it is disconnected only in Dispose.
    /// </summary>
    public readonly TorveTorDb Db;
    /// <summary>
    /// Attached to Db in the constructor, so errors from every test pile up here until a test
    /// clears Bledy.
    /// </summary>
    public readonly ZapisLogu Log = new();

    /// <summary>
    /// Seed rows chosen to hit each entity's filters. Rows with USUNIETY = 1 test list exclusion, a
    /// key of -1 or 0 tests empty relations, and IMPEKSP rows with the same IDLICZ but different
    /// IDTABELI test that links are narrowed per table. PARAMETRY holds a shared and an
    /// operator-specific row for one name, and the UWAGI text with Polish letters feeds the
    /// encoding check.
    /// </summary>
    const string Dane = """
        INSERT INTO SLOWNIK (ID, IDTYPU, NAZWA) VALUES (1, 1, 'Warszawa');
        INSERT INTO SLOWNIK (ID, IDTYPU, NAZWA) VALUES (2, 1, 'Krakow');
        INSERT INTO SLOWNIK (ID, IDTYPU, NAZWA) VALUES (3, 2, 'szt');
        INSERT INTO SLOWNIK (ID, IDTYPU, NAZWA, USUNIETY) VALUES (4, 3, 'Kierownik', 1);
        INSERT INTO OPERATOR (ID, IMIE, NAZWISKO, IDSTANOWISKO, STANOWISKO) VALUES (1, 'Anna', 'Nowak', 4, 'Kierownik');
        INSERT INTO OPERATOR (ID, IMIE, NAZWISKO) VALUES (2, 'Jan', 'Kowalski');
        INSERT INTO GRUPYUZYTKOWNIKOW (IDNAZWY, IDUZYTKOWNIKA) VALUES (7, 1);
        INSERT INTO GRUPYUZYTKOWNIKOW (IDNAZWY, IDUZYTKOWNIKA) VALUES (7, 2);
        INSERT INTO KONTRAHENT (ID, SKROTNAZWY, IDMIASTO, IDMANAGERA, TERMINPLATNOSCI, STATUS) VALUES (1, 'FIRMA A', 1, 1, -1, 0);
        INSERT INTO KONTRAHENT (ID, SKROTNAZWY, IDCENTRALI, TERMINPLATNOSCI, USUNIETY) VALUES (2, 'FIRMA B', 1, 30, 1);
        INSERT INTO KONTAKTY (ID, KONTAKT, IDKONTRAHENTA, IDMIASTO, PROSTYTELEFONKOMORKOWY) VALUES (1, 'Adam', 1, 2, '601234567');
        INSERT INTO KONTAKTY (ID, KONTAKT, IDKONTRAHENTA, IDOPERATORA) VALUES (2, 'Ewa', -1, 2);
        INSERT INTO KONTAKTY (ID, KONTAKT, IDKONTRAHENTA, USUNIETY) VALUES (3, 'Usuniety', 1, 1);
        INSERT INTO IMPEKSP (IDIMPEKSP, IDTABELI, IDLICZ, IDSYSTEMOUT, WERSJAZRODLA, IDOUT, NUMERDOK) VALUES (1, 25, 1, 2, 5, '17', 'K17');
        INSERT INTO IMPEKSP (IDIMPEKSP, IDTABELI, IDLICZ, IDSYSTEMOUT, WERSJAZRODLA, IDOUT) VALUES (2, 42, 1, 2, 5, '42');
        INSERT INTO IMPEKSP (IDIMPEKSP, IDTABELI, IDLICZ, IDSYSTEMOUT, WERSJAZRODLA, IDOUT) VALUES (3, 4, 1, 2, 6, '4');
        INSERT INTO WALUTY (KOD, NAZWA) VALUES ('PLN', 'zloty');
        INSERT INTO TOWARY (ID, SKROTNAZWY, IDJEDNOSTKI, IDWALUTY4, IDOPERATORA) VALUES (1, 'T1', 3, 1, 1);
        INSERT INTO TOWARY (ID, SKROTNAZWY) VALUES (2, 'T2');
        INSERT INTO TOWARY (ID, SKROTNAZWY, USUNIETY) VALUES (3, 'T3', 1);
        INSERT INTO TOWARYPOWIAZANE (ID, IDTOWARUROOT, IDTOWARU, ILOSC) VALUES (1, 1, 2, 2);
        INSERT INTO TOWARYPOWIAZANE (ID, IDTOWARUROOT, IDTOWARU, USUNIETY) VALUES (2, 1, 3, 1);
        INSERT INTO ZAMHEAD (ID, NUMERSTR, IDKONTRAHENTA, IDWALUTY, IDOPERATORA, STATUS, STAN, ILOSCPOZYCJI) VALUES (1, 'ZAM/1', 1, 1, 2, 1, 2, 2);
        INSERT INTO ZAMDETAIL (ID, IDHEAD, LP, IDTOWARU, IDJEDNOSTKI) VALUES (1, 1, 1, 1, 3);
        INSERT INTO ZAMDETAIL (ID, IDHEAD, LP, IDTOWARU, IDWARIANTU) VALUES (2, 1, 2, 2, 5);
        INSERT INTO FAKHEAD (ID, NUMER_STR, IDKONTRAHENTA) VALUES (1, 'FV/1', 1);
        INSERT INTO FAKHEAD (ID, NUMER_STR, USUNIETY) VALUES (2, 'FV/2', 1);
        INSERT INTO FAKHEAD (ID, NUMER_STR, USUNIETY) VALUES (0, 'FV/0', 1);
        INSERT INTO KORESPONDENCJA (ID, IDTYPAKCJI, STATUS, TEMAT) VALUES (1, 5, 2, 'SMS');
        INSERT INTO KORESPONDENCJA (ID, IDTYPAKCJI, STATUS, ARC) VALUES (2, 1, 1, 1);
        INSERT INTO KORESPONDENCJADZIENNIK (ID, IDKORESPONDENCJI, IDADRESATA, IDKONTRAHENTA, IDOPERATORA, IDTYPU, PRZETWORZONY, UWAGI) VALUES (1, 1, 1, 1, 1, 0, 4, 'Zażółć gęślą jaźń');
        INSERT INTO KORESPONDENCJADZIENNIK (ID, IDKORESPONDENCJI, IDADRESATA, IDTYPU, PRZETWORZONY, EXXID, DATAAKCJI) VALUES (2, 1, 2, 1, 0, 55, CURRENT_TIMESTAMP);
        INSERT INTO POLADODATKOWE (ID, NAZWA, TYP, LOKALIZACJA, WLASCIWOSCI, SQL_NAME) VALUES (1, 'Liczba SMS', 8, 24, '>TYPPOLA=3;', 'SELECT COUNT(*) FROM KORESPONDENCJADZIENNIK KD WHERE KD.IDADRESATA = $TAB$.ID');
        INSERT INTO POLADODATKOWE (ID, NAZWA, TYP, LOKALIZACJA) VALUES (2, 'Stala', 3, 25);
        INSERT INTO EKSPKONF (ID, NAZWA, WAZNOSC, DODATKOWE) VALUES (1, 'Eksport', 0, 'TRYB=1');
        INSERT INTO EKSPHEAD (ID, IDEKSPKONF, DATA, ILOSCPOZYCJI, IDOPERATORA) VALUES (1, 1, CURRENT_TIMESTAMP, 2, 1);
        INSERT INTO EKSPDETAIL (ID, IDEKSPHEAD, IDREKORDU, IDTABELI) VALUES (1, 1, 1, 25);
        INSERT INTO EKSPDETAIL (ID, IDEKSPHEAD, IDREKORDU, IDTABELI) VALUES (2, 1, 1, 52);
        INSERT INTO KONFIMPORT (IDKONFIMPORT, OKRESANALIZY, INFOBLOB) VALUES (1, 1, 'C_CENY_IMPORT_A=3');
        INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_GONETUPDATE_APLIKACJA', 1);
        INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_LIMIT', 50);
        INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_PRZERWA', 600);
        INSERT INTO PARAMETRY (NAME, IDOPERATORA, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_PRZERWA', 2, 700);
        INSERT INTO PARAMETRY (NAME, WARTSTRING) VALUES ('C_KNF_KORESPONDENCJA_SMS_ADRES', 'bramka.pl');
        INSERT INTO PARAMETRY (NAME, WARTSTRING) VALUES ('C_KNF_REPLIKACJA_SUFIKS_BAZY', '/B');
        COMMIT;
        """;

    public Baza()
    {
        Plik = Srodowisko.NowaBaza();
        // Runs isql-fb quietly against localhost:<path> and feeds the whole script on standard
        // input.
        var wynik = Srodowisko.Uruchom("isql-fb", ["-q", "localhost:" + Plik], Dane);
        // Requires both exit code 0 and empty output, so any message isql prints fails the fixture
        // and shows up as the assertion text.
        Assert.True(wynik.Kod == 0 && wynik.Wyjscie == "", wynik.Wyjscie);
        Db = Srodowisko.Polacz<TorveTorDb>(Plik);
        // From here on, query errors raised through Db land in Log.Bledy, which the logging test
        // reads.
        Db.L = Log;
    }

    /// <summary>
    /// Closes the connection before UsunBaze removes the database file.
    /// </summary>
    public void Dispose()
    {
        Db.Disconnect();
        Srodowisko.UsunBaze(Plik);
    }
}

/// <summary>
/// Log zapamiętujący komunikaty błędów.
/// </summary>
public class ZapisLogu : ILogger
{
    /// <summary>
    /// Collects the messages of Error and Warning in call order; every other logging member drops
    /// its input.
    /// </summary>
    public readonly List<string> Bledy = new();
    public int LogLevel { get; set; }
    public void Log(object sender, string message, int logLevel = 1, [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null) { }
    public void SetLogLevel(int logLevel) { }
    public void Error(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null) => Bledy.Add(message);
    public void Warning(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null) => Bledy.Add(message);
    public void Info(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null) { }
    public void Debug(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null) { }
    public void InfoOrError(string message = "", bool error = false, [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null) { }
    public void LogException(Exception e, string prefix = "") { }
}

/// <summary>
/// All tests share one Baza, so a seeded value is a reliable starting point only where no other
/// test changes or commits over it.
/// </summary>
public class BazaTests : IClassFixture<Baza>
{
    readonly Baza baza;
    readonly TorveTorDb db;

    public BazaTests(Baza baza)
    {
        this.baza = baza;
        db = baza.Db;
    }

    /// <summary>
    /// Loads T with the given (column, value) filters and returns the Ids in the order the entity
    /// query yields them; assertions without Order() therefore also check that order.
    /// </summary>
    int[] Id<T>(params (string, object)[] p) where T : DbEntity, new() => db.GetDbEntities<T>(p).Select(e => e.Id).ToArray();

    #region Encje

    [Fact]
    public void Kazda_encja_wczytuje_sie_z_parametrami_swojego_zapytania_i_bez_nich()
    {
        // The Slownik list keeps row 4 although it is flagged deleted. With IDTYPU 1 the result is
        // [2, 1], which matches sorting by NAZWA (Krakow before Warszawa).
        Assert.Equal([1, 2, 3, 4], Id<Slownik>().Order());
        Assert.Equal([2, 1], Id<Slownik>(("IDTYPU", 1)));
        Assert.Equal([1, 2], Id<Operator>());
        // Kontrahent 2 is flagged deleted, so only 1 is listed.
        Assert.Equal([1], Id<Kontrahent>());
        // Deleted contact 3 is excluded, while contact 2 with IDKONTRAHENTA -1 is still listed.
        Assert.Equal([1, 2], Id<Kontakty>());
        Assert.Equal([1], Id<Kontakty>(("IDKONTRAHENTA", 1)));
        Assert.Equal([1], Id<Korespondencja>(("IDTYPAKCJI", 5)));
        Assert.Equal([2], Id<Korespondencja>(("ARC", 1)));
        Assert.Equal([1, 2], Id<KorespondencjaDziennik>(("IDKORESPONDENCJI", 1)));
        Assert.Equal([1], Id<KorespondencjaDziennik>(("IDTYPU", 0), ("PRZETWORZONY", 4)));
        // These two names are query parameters, not columns. With yesterday's date only journal
        // row 2 qualifies (IDTYPU 1, PRZETWORZONY 0, EXXID 55, DATAAKCJI set at seeding).
        Assert.Equal([2], Id<KorespondencjaDziennik>(("SMS_PRZYCHODZACE_POBRANE", 1), ("DATA_WYSLANIA_ODEBRANEGO_SMS", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"))));
        Assert.Equal([1, 2], Id<Poledodatkowe>());
        // TYPY, IDS and LOKALIZACJE take comma-separated lists. Field names have the form
        // USER<Id>, so USER1 and USER2 pick fields 1 and 2.
        Assert.Equal([1], Id<Poledodatkowe>(("LOKALIZACJA", 24), ("TYPY", "8,9"), ("POLE", "USER1")));
        Assert.Equal([2], Id<Poledodatkowe>(("IDS", "2"), ("LOKALIZACJE", "25"), ("TYP", 3), ("POLA", "USER2")));
        Assert.Equal([1, 2], Id<Towar>().Order());
        Assert.Equal([2], Id<Towar>(("Skrotnazwy", "T2")));
        Assert.Equal([1], Id<Towarpowiazany>(("IDTOWARUROOT", 1)));
        Assert.Equal([1], Id<Waluta>());
        Assert.Equal([1], Id<Zamhead>());
        Assert.Equal([1], Id<Zamdetail>(("IDHEAD", 1)));
        Assert.Equal([1], Id<Fakhead>());
        // Without filters every IMPEKSP row comes back, whatever its IDTABELI.
        Assert.Equal([1, 2, 3], Id<Impeksp>());
        Assert.Equal([1], Id<Impeksp>(("IDTABELI", 25), ("IDLICZ", 1), ("IDSYSTEMOUT", 2), ("NUMERDOK", "K17"), ("WERSJAZRODLA", 5)));
        Assert.Equal([1], Id<Ekspkonf>());
        Assert.Equal([1], Id<Eksphead>(("IDEKSPKONF", 1)));
        // Both detail rows of header 1 are returned, although they point at different tables (25
        // and 52).
        Assert.Equal([1, 2], Id<Ekspdetail>(("IDEKSPHEAD", 1), ("IDSYSTEMOUT", 2), ("WERSJAZRODLA", 5)));
        Assert.Equal([1], Id<Konfimport>());

        // Po ID także rekordy usunięte, tam gdzie zapytanie tak mówi
        Assert.Equal("FIRMA B", db.GetDbEntity<Kontrahent>(2).Skrotnazwy);
        // Fetching by key skips the deleted-row filter for Towar and Fakhead as well, but Kontakty
        // keeps it, so deleted contact 3 is null. A key with no row also gives null instead of
        // throwing.
        Assert.Equal("T3", db.GetDbEntity<Towar>(3).Skrotnazwy);
        Assert.Equal("FV/2", db.GetDbEntity<Fakhead>(2).Numer_str);
        Assert.Null(db.GetDbEntity<Kontakty>(3));
        Assert.Null(db.GetDbEntity<Slownik>(99));
    }

    [Fact]
    public void Wartosci_kolumn_trafiaja_do_wlasciwosci_encji()
    {
        var kd = db.GetDbEntity<KorespondencjaDziennik>(1);
        // Exxid is 0 because row 1 left EXXID NULL, and NULL maps to the type's default.
        Assert.Equal((1, 4, 0), (kd.Idkorespondencji, kd.Przetworzony, kd.Exxid));
        // Tekst zapisany przez CRM jako bajty UTF-8 wraca przez połączenie WIN1250 i krok CP1250 -> UTF-8
        Assert.Equal("Zażółć gęślą jaźń", System.Text.Encoding.UTF8.GetString(System.Text.Encoding.GetEncoding(1250).GetBytes(kd.Uwagi)));

        // TERMINPLATNOSCI is stored as -1 yet reads back as 14, so loading replaces that stored
        // value with 14.
        Assert.Equal(14, db.GetDbEntity<Kontrahent>(1).Terminplatnosci);
        // Detail rows fill Rekord_* from the table named by IDTABELI. Row 1 (table 25, record 1)
        // gets the contractor's short name plus its IMPEKSP IDOUT and NUMERDOK. Row 2 (table 52,
        // record 1) gets order ZAM/1's number, STAN and ILOSCPOZYCJI, plus the header operator's
        // full name.
        var ekspdetail = db.GetDbEntities<Ekspdetail>(("IDEKSPHEAD", 1));
        Assert.Equal(("FIRMA A", "17", "K17"), (ekspdetail[0].Rekord_kod, ekspdetail[0].Rekord_exxid, ekspdetail[0].Rekord_exxkod));
        Assert.Equal(("ZAM/1", 2, 1, "Anna Nowak"), (ekspdetail[1].Rekord_kod, ekspdetail[1].Rekord_stan, ekspdetail[1].Rekord_iloscpozycji2, ekspdetail[1].Eksphead_operator));
        var eksphead = db.GetDbEntity<Eksphead>(1);
        // Wazny is 1 for a configuration stored with WAZNOSC 0. Both counts are 2: the header's
        // ILOSCPOZYCJI and the number of detail rows.
        Assert.Equal((1, 2, 2), (eksphead.Wazny, eksphead.Eksphead_cnt, eksphead.Ekspdetail_cnt));
        // GetParam reads key=value text from DODATKOWE, and IdCennikaA reads it from INFOBLOB.
        Assert.Equal("1", db.GetDbEntity<Ekspkonf>(1).GetParam("TRYB"));
        Assert.Equal(3, db.GetDbEntity<Konfimport>(1).IdCennikaA());
    }

    [Fact]
    public void Powiazane_rekordy_wczytuja_sie_do_podanej_glebokosci()
    {
        // Depth 2 loads the contact's relations and their relations, so Kontrahent.Manager and
        // Kontrahent.Miasto are filled.
        var kontakt = db.GetDbEntity<Kontakty>(1, 2);
        Assert.Equal("FIRMA A", kontakt.Kontrahent.Skrotnazwy);
        Assert.Equal("Krakow", kontakt.Miasto.Nazwa);
        Assert.Equal("Nowak", kontakt.Kontrahent.Manager.Nazwisko);
        Assert.Equal("Warszawa", kontakt.Kontrahent.Miasto.Nazwa);
        // The manager's Stanowisko would be a third level, so it stays null at depth 2.
        Assert.Null(kontakt.Kontrahent.Manager.Stanowisko);
        // StaticParam IDTABELI = 25: tylko powiązania kontrahenta, nie towaru o tym samym ID
        Assert.Equal([17], kontakt.Kontrahent.Impeksp.Select(i => i.Idout.ToIntDef(0)));
        // Idout(2, 5) keeps links with IDSYSTEMOUT 2 and WERSJAZRODLA 5 and parses IDOUT as an
        // int.
        Assert.Equal(17, kontakt.Kontrahent.Idout(2, 5).Single());
        // The seed row sets no country, so Kraj stays null.
        Assert.Null(kontakt.Kraj);

        // Klucz 0 lub ujemny nie wczytuje niczego; głębokość 0 nie wczytuje powiązań
        Assert.Null(db.GetDbEntity<Kontakty>(2, 2).Kontrahent);
        // Contact 2 has IDKONTRAHENTA -1, yet its operator key 2 still loads at depth 1. Without a
        // depth argument no relation is loaded.
        Assert.Equal("Kowalski", db.GetDbEntity<Kontakty>(2, 1).Operator.Nazwisko);
        Assert.Null(db.GetDbEntity<Kontakty>(1).Kontrahent);

        // Pozycje gives the same result as the IDHEAD query of Id<Zamdetail>, which leaves out
        // detail row 2 (the one with IDWARIANTU 5).
        var zam = db.GetDbEntity<Zamhead>(1, 2);
        Assert.Equal([1], zam.Pozycje.Select(p => p.Id));
        Assert.Equal("szt", zam.Pozycje[0].Jednostka.Nazwa);
        Assert.Equal(("PLN", "Jan", "FIRMA A"), (zam.Waluta.Kod, zam.Operator.Imie, zam.Kontrahent.Skrotnazwy));
        // Stanowisko resolves through IDSTANOWISKO to dictionary row 4 even though that row is
        // flagged deleted.
        Assert.Equal("Kierownik", db.GetDbEntity<Operator>(1, 1).Stanowisko.Nazwa);

        var towar = db.GetDbEntity<Towar>(1, 2);
        // Only the non-deleted link to T2 is loaded. Product 1's Idout is 42, from the IDTABELI 42
        // row, not the contractor's 17, so links are taken per table.
        Assert.Equal("T2", towar.TowaryPowiazane.Single().Towar.Skrotnazwy);
        Assert.Equal([42], towar.Idout(2, 5));
        // Invoice 1 picks the IDTABELI 4 row, whose version is 6.
        Assert.Equal(4, db.GetDbEntity<Fakhead>(1, 1).IdOut(2, 6));
        // Id 0: bez klucza nie ma powiązań, choć StaticParam IDTABELI = 4 by je zawęził
        Assert.Null(db.GetDbEntity<Fakhead>(0, 1).Impeksp);
        // Correspondence 1 has two journal rows, which depth 1 loads as an array.
        Assert.Equal(2, db.GetDbEntity<Korespondencja>(1, 1).KorespondencjaDziennik.Length);
        // Adresat of journal row 1 is contact 1, through IDADRESATA.
        Assert.Equal("Adam", db.GetDbEntity<KorespondencjaDziennik>(1, 1).Adresat.Kontakt);
    }

    [Fact]
    public void Pola_dynamiczne_dochodza_do_zapytania_i_encji()
    {
        // A separate MilaFenDb connection carries the DynamicFields, so entities read through the
        // shared Db stay unchanged.
        var db = Srodowisko.Polacz<MilaFenDb>(baza.Plik);
        try
        {
            var pole = db.GetDbEntity<Poledodatkowe>(1);
            // Field 1 becomes USER1, a subquery with $TAB$ replaced by the table, counting journal
            // rows addressed to the contact. OPIEKUN maps the raw IDOPERATORA column to an
            // Operator relation.
            db.DynamicFields["KONTAKTY"] = [pole, new DynamicField { Name = "OPIEKUN", SQL = "IDOPERATORA", Type = typeof(Operator) }];
            db.DynamicFields["KONTRAHENT"] = [db.GetDbEntity<Poledodatkowe>(2)];

            var kontakt = db.GetDbEntity<Kontakty>(1, 1);
            // Contact 1 is the addressee of one journal row, so USER1 is 1. OPIEKUN is null
            // because IDOPERATORA is NULL.
            Assert.Equal(1, kontakt["USER1"]);
            Assert.Null(kontakt["OPIEKUN"]);
            // Field 2 has type 3, so it yields the constant text of its name.
            Assert.Equal("Stala", kontakt.Kontrahent["USER2"]);
            // HasProperty matches dynamic field names ignoring case.
            Assert.True(kontakt.HasProperty("user1"));

            db.ExecuteNonQuery("UPDATE KONTAKTY SET IDOPERATORA = 2 WHERE ID = 1");
            // With IDOPERATORA set, depth 1 turns OPIEKUN into an Operator entity, while depth 0
            // leaves the raw key 2.
            Assert.Equal("Kowalski", ((Operator)db.GetDbEntity<Kontakty>(1, 1)["OPIEKUN"]).Nazwisko);
            Assert.Equal(2, db.GetDbEntity<Kontakty>(1)["OPIEKUN"]);
            // GetTypes ignores case in the table name, keeps registration order, and gives an
            // empty result for a table with no fields.
            Assert.Equal([("USER1", typeof(int)), ("OPIEKUN", typeof(Operator))], db.DynamicFields.GetTypes("kontakty").Select(t => (t.Key, t.Value)));
            Assert.Empty(db.DynamicFields.GetTypes("SLOWNIK"));
        }
        finally
        {
            // Restores the column even when an assertion fails, because the other tests use the
            // same database.
            db.ExecuteNonQuery("UPDATE KONTAKTY SET IDOPERATORA = NULL WHERE ID = 1");
            db.Disconnect();
        }
    }

    [Fact]
    public void Generate_pisze_klase_czesciowa_z_kolumn_zapytania()
    {
        string plik = @"D:\Projekty\Go.NET\ZalleVia\Entities\Slownik.Auto.cs";
        // Generate writes Slownik.Auto.cs to a fixed path, and the test reads it and then deletes
        // it. The expected text uses CRLF line breaks, has no ID column property and ends with two
        // closing braces.
        new Slownik().Generate(db);
        string kod = File.ReadAllText(plik);
        File.Delete(plik);

        Assert.Contains("[Table(\"SLOWNIK\")]\r\npublic partial class Slownik : DbEntity\r\n{", kod);
        Assert.Contains("[Column(\"NAZWA\")]\r\n[MaxLength(80)]\r\npublic string Nazwa {get; set;}", kod);
        Assert.Contains("public int Idtypu {get; set;}", kod);
        Assert.Contains("public DateTime Datawpisu {get; set;}", kod);
        Assert.DoesNotContain("\"ID\"", kod);
        Assert.EndsWith("}}", kod);
    }

    #endregion

    #region Parametry, numeracja, wiadomości

    [Fact]
    public void Parametry_czytaja_wartosc_wedlug_rodzaju_domyslna_i_z_pamieci()
    {
        var p = new Parametry(db);
        // Integer values of boolean settings read as bool. Names with no row fall back to built-in
        // defaults, such as false and 1000.
        Assert.Equal(true, p.GetValue(null, "C_KNF_GONETUPDATE_APLIKACJA"));
        Assert.Equal(false, p.GetValue(null, "C_KNF_GONETUPDATE_BAZA"));
        Assert.Equal(50, p.GetValue(null, "C_KNF_KORESPONDENCJA_SMS_LIMIT"));
        Assert.Equal("bramka.pl", p.GetValue(null, "C_KNF_KORESPONDENCJA_SMS_ADRES"));
        Assert.Equal(1000, p.GetValue(null, "C_KNF_ZDJECIA_WYMIAR_MAX"));
        // Wiersz operatora ma pierwszeństwo przed wspólnym, a pamięć rozróżnia operatorów
        Assert.Equal(600, p.GetValue(null, "C_KNF_KORESPONDENCJA_SMS_PRZERWA", 1));
        Assert.Equal(700, p.GetValue(null, "C_KNF_KORESPONDENCJA_SMS_PRZERWA", 2));
        // A name unknown to Parametry throws instead of returning a default.
        Assert.Throws<KeyNotFoundException>(() => p.GetValue(null, "C_NIE_MA"));

        // Values are cached per Parametry instance. After the UPDATE the same instance still
        // returns 50, while a new instance reading in a new transaction returns 60.
        db.ExecuteNonQuery("UPDATE PARAMETRY SET WARTINTEGER = 60 WHERE NAME = 'C_KNF_KORESPONDENCJA_SMS_LIMIT'");
        Assert.Equal(50, p.GetValue(null, "C_KNF_KORESPONDENCJA_SMS_LIMIT"));
        using var t = db.StartTransaction();
        Assert.Equal(60, new Parametry(db).GetValue(t, "C_KNF_KORESPONDENCJA_SMS_LIMIT"));
        t.Commit();
    }

    [Fact]
    public void Numeracja_daje_kolejne_rozne_numery()
    {
        var numeracja = new Numeracja(db, new Parametry(db));
        using var t = db.StartTransaction();
        // Both numbers for table 26 are drawn in one transaction and committed together.
        string pierwszy = numeracja.PobierzNumer(26, t);
        string drugi = numeracja.PobierzNumer(26, t);
        t.Commit();

        string dzis = DateTime.Today.ToString("yyyyMMdd");
        // Expected form is MILAFEN/26/<counter><yyyyMMdd>/B, where /B is the seeded
        // C_KNF_REPLIKACJA_SUFIKS_BAZY value.
        Assert.Matches($"^MILAFEN/26/\\d+{dzis}/B$", pierwszy);
        Assert.NotEqual(pierwszy, drugi);
        // The counter is the third slash-separated part with the 8 date digits cut off. For
        // example, '3' followed by the date gives '3', which must equal NUMERACJA.LP after the
        // second call.
        Assert.Equal(db.GetScalar<int>("SELECT LP FROM NUMERACJA WHERE IDTABELI = 26"), int.Parse(drugi.Split('/')[2][..^8]));
    }

    [Fact]
    public void Wiadomosc_wewnetrzna_jest_odnajdywana_po_adresacie_i_temacie()
    {
        using var t = db.StartTransaction();
        // The message is addressed to operator 2, with object 5 and table 27 as the last
        // arguments. The subject has non-ASCII characters, so the lookup also checks encoding.
        db.DodajWiadomosc(t, 1, -1, 2, "Wiadomość SMS – próba", "Treść ąę", DateTime.Now, 0, -1, 5, 27);
        // Returns 1 when that addressee has a message with this subject and -1 otherwise.
        Assert.Equal(1, db.SprawdzCzyJestWiadomosc(t, 2, "Wiadomość SMS – próba"));
        Assert.Equal(-1, db.SprawdzCzyJestWiadomosc(t, 1, "Wiadomość SMS – próba"));
        Assert.True(db.GetFirstRow("SELECT B.IDOBIEKTU, B.IDTABELI, B.TRESC FROM WIADOMOSCBODY B JOIN WIADOMOSCHEAD H ON H.IDWIADOMOSCBODY = B.ID WHERE H.IDADRESATA = 2", out var w, t));
        // Row keys match ignoring case (idobiektu vs IDTABELI).
        Assert.Equal((5, 27, "Treść ąę"), ((int)w["idobiektu"], (int)w["IDTABELI"], (string)w["TRESC"]));
        // The rollback keeps the message out of the shared database.
        t.Rollback();
    }

    [Fact]
    public void TorveTorDb_czyta_operatorow_i_szuka_telefonu()
    {
        Assert.Equal("Anna Nowak", db.OperatorGetNazwa(null, 1));
        // An unknown operator gives an empty string, not null.
        Assert.Equal("", db.OperatorGetNazwa(null, 99));
        // Group 7 contains both seeded operators.
        Assert.Equal([1, 2], db.OperatorzyZGrupyAdministratorow(7).Order());
        using var t = db.StartTransaction();
        // The stored digits find contact 1, while a leading + finds nothing.
        Assert.Equal([1], db.SP_SZUKAJTELEFON(t, "601234567"));
        Assert.Empty(db.SP_SZUKAJTELEFON(t, "+601234567"));
        Assert.Equal(2, db.KorespondencjaGetStatus(1, t));
        t.Commit();
    }

    #endregion

    #region Db

    [Fact]
    public void Db_zwraca_tabele_zbiory_slowniki_wiersze_obiekty_i_wartosci()
    {
        // Returns the row count and fills the table; ID arrives typed as int.
        Assert.Equal(2, db.GetDataTable("SELECT ID, NAZWA FROM SLOWNIK WHERE IDTYPU = @T ORDER BY ID", out DataTable tabela, db.P("T", 1)));
        Assert.Equal(("Warszawa", typeof(int)), (tabela.Rows[0]["NAZWA"], tabela.Columns["ID"].DataType));

        // Three rows have IDTYPU below 3, but the values 1, 1, 2 collapse to two entries, and the
        // returned count is the set's size.
        Assert.Equal(2, db.GetHashSet("SELECT IDTYPU FROM SLOWNIK WHERE IDTYPU < 3", out HashSet<int> zbior));
        Assert.Equal([1, 2], zbior.Order());

        // The first column is the key. Deleted contractor 2 is included because raw queries apply
        // no entity filters.
        Assert.Equal(2, db.GetDictionary("SELECT ID, SKROTNAZWY FROM KONTRAHENT", out Dictionary<int, string> slownik));
        Assert.Equal("FIRMA B", slownik[2]);

        Assert.True(db.GetFirstRow("SELECT ID, NAZWISKO FROM OPERATOR ORDER BY ID", out var wiersz));
        // Row keys are looked up ignoring case, and the result is false when no row matches.
        Assert.Equal("Nowak", wiersz["nazwisko"]);
        Assert.False(db.GetFirstRow("SELECT ID FROM OPERATOR WHERE ID < 0", out wiersz));

        // Columns are mapped to Result properties by name, so an alias such as KOD chooses the
        // target.
        Assert.True(db.GetObject("SELECT ID, SKROTNAZWY AS KOD FROM KONTRAHENT WHERE ID = 2", out Result obiekt));
        Assert.Equal((2, "FIRMA B"), (obiekt.Id, obiekt.Kod));
        // The query's own USUNIETY = 0 drops T3, leaving two objects.
        Assert.Equal(2, db.GetObjectList("SELECT ID, SKROTNAZWY KOD FROM TOWARY WHERE USUNIETY = 0", out List<Result> lista));
        Assert.Equal(["T1", "T2"], lista.Select(r => r.Kod).Order());

        Assert.Equal(3, db.GetScalar<int>("SELECT COUNT(*) FROM TOWARY"));
        // When the query yields no row, GetScalar returns the given default.
        Assert.Equal(-5, db.GetScalar("SELECT ID FROM TOWARY WHERE ID < 0", -5));
    }

    [Fact]
    public void Db_wykonuje_polecenia_w_transakcjach_z_parametrami_wyjsciowymi()
    {
        using (var t = db.StartTransaction())
        {
            Assert.Equal(1, db.ExecuteNonQuery("UPDATE WALUTY SET SYMBOL = @S WHERE ID = 1", t, db.P("S", "zł")));
            // PO declares an output parameter. The RETURNING value is read back from wyjscie by
            // name within the same transaction.
            db.ExecuteNonQuery("INSERT INTO WALUTY (KOD) VALUES (@KOD) RETURNING ID", t, out var wyjscie, db.P("KOD", "EUR"), db.PO("ID"));
            Assert.Equal("EUR", db.GetScalar<string>("SELECT KOD FROM WALUTY WHERE ID = @ID", t, null, db.P("ID", wyjscie["ID"])));
            t.Rollback();
        }
        // After the rollback only PLN remains, and its SYMBOL is still NULL.
        Assert.Equal(1, db.GetScalar<int>("SELECT COUNT(*) FROM WALUTY"));
        Assert.Null(db.GetScalar<string>("SELECT SYMBOL FROM WALUTY"));

        // StartTransaction(true) gives a transaction in which the UPDATE throws.
        using var odczyt = db.StartTransaction(true);
        Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("UPDATE WALUTY SET SYMBOL = 'x'", odczyt));
    }

    [Fact]
    public void Db_opisuje_kolumny_zapytania()
    {
        var schemat = db.GetSchema("SELECT ID, NAZWA FROM SLOWNIK");
        Assert.Equal(["ID", "NAZWA"], schemat.Rows.Cast<DataRow>().Select(r => (string)r["ColumnName"]));

        // ColumnName is the alias, and BaseColumnName is the source column. IsKey marks the key,
        // SKROTNAZWY has size 30 and LIMITWARTOSC is a decimal with scale 2.
        var kolumny = db.GetSQLSchema("SELECT K.ID, K.SKROTNAZWY NAZWA, K.LIMITWARTOSC FROM KONTRAHENT K");
        Assert.Equal(("ID", typeof(int), true, "KONTRAHENT"), (kolumny[0].ColumnName, kolumny[0].DataType, kolumny[0].IsKey, kolumny[0].BaseTableName));
        Assert.Equal(("NAZWA", 30, "SKROTNAZWY", true), (kolumny[1].ColumnName, kolumny[1].ColumnSize, kolumny[1].BaseColumnName, kolumny[1].AllowDBNull));
        Assert.Equal((typeof(decimal), 2), (kolumny[2].DataType, kolumny[2].NumericScale));
    }

    [Fact]
    public void Db_loguje_blad_zapytania_i_go_rzuca()
    {
        // Clears errors left by earlier tests, since Log is shared across the class.
        baza.Log.Bledy.Clear();
        // A failed query logs three entries in order: the SQL text, the parameters as NAME=value,
        // and the method name followed by the error.
        Assert.ThrowsAny<Exception>(() => db.GetDataTable("SELECT NIE_MA FROM SLOWNIK WHERE ID = @ID", out _, db.P("ID", 1)));
        Assert.Equal("SELECT NIE_MA FROM SLOWNIK WHERE ID = @ID", baza.Log.Bledy[0]);
        Assert.Equal("ID=1", baza.Log.Bledy[1]);
        Assert.StartsWith("GetDataTable: ", baza.Log.Bledy[2]);

        // The column count is checked before reading: GetHashSet needs exactly one column and
        // GetDictionary at least two. These errors are also logged with the method prefix.
        var e = Assert.ThrowsAny<Exception>(() => db.GetHashSet("SELECT ID, NAZWA FROM SLOWNIK", out HashSet<int> _));
        Assert.Equal("Zapytanie dla metody GetHashSet musi zwracać jedną kolumnę!", e.Message);
        e = Assert.ThrowsAny<Exception>(() => db.GetDictionary("SELECT ID FROM SLOWNIK", out Dictionary<int, int> _));
        Assert.Equal("Zapytanie dla metody GetDictionary musi zwracać minimum dwie kolumny!", e.Message);
        Assert.Contains("GetDictionary: Zapytanie dla metody GetDictionary musi zwracać minimum dwie kolumny!", baza.Log.Bledy);
    }

    [Fact]
    public void Db_bez_polaczenia_zglasza_blad()
    {
        var log = new ZapisLogu();
        // A hand-built connection to a path with no database. Connect reports failure by returning
        // false and logging exactly one error, not by throwing.
        var db = new MilaFenDb { Host = "localhost", Name = "/tmp/nie-ma-takiej-bazy.fdb", User = "SYSDBA", Pass = Srodowisko.HasloSysdba, L = log };
        Assert.False(db.Connect());
        Assert.StartsWith("Błąd łączenia z SYSDBA@localhost:/tmp/nie-ma-takiej-bazy.fdb: ", log.Bledy.Single());
        // Starting a transaction on a connection that never opened throws with this message.
        Assert.Equal("Brak połączenia z bazą danych!", Assert.Throws<Exception>(() => db.StartTransaction()).Message);
    }

    #endregion
}
