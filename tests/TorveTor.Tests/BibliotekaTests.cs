/*
 * Checks library rules that need no database. These cover DataRow and object conversions,
 * case-insensitive matching of entity query parameters, the Utils string, path, log, XML and
 * process helpers, and entity rules computed from in-memory properties. Those rules include
 * IMPEKSP link selection, key=value settings and additional-field SQL. Each test builds its own
 * inputs, so the tests share no state.
 */
using System.Data;
using System.Text.RegularExpressions;
using ZalleVia;
using ZalleVia.DB;
using ZalleVia.Entities;

namespace TorveTor.Tests;

/// <summary>
/// Reguły biblioteki, które działają bez bazy: konwersje wartości, parametry encji, pomocnicze
/// funkcje Utils i reguły encji.
/// </summary>
public class BibliotekaTests
{
    #region Extensions

    [Fact]
    public void Get_zamienia_wartosc_z_bazy_na_typ_wlasciwosci_a_NULL_na_domyslna()
    {
        var t = new DataTable();
        t.Columns.Add("A", typeof(short));
        t.Columns.Add("B", typeof(object));
        var row = t.Rows.Add((short)7, DBNull.Value);

        // The stored short is converted to the requested type. DBNull gives the type's default: 0
        // for int, null for string and int?.
        Assert.Equal(7, row.Get<int>("A"));
        Assert.Equal("7", row.Get<string>("A"));
        Assert.Equal(7m, row.Get("A", typeof(decimal)));
        Assert.Equal(0, row.Get<int>("B"));
        Assert.Null(row.Get<string>("B"));
        Assert.Null(row.Get("B", typeof(int?)));
        // As converts a boxed long to int and null to 0.
        Assert.Equal(5, ((object)5L).As<int>());
        Assert.Equal(0, ((object)null).As<int>());
    }

    [Fact]
    public void Parametry_encji_sa_dopasowywane_bez_wzgledu_na_wielkosc_liter()
    {
        // Zamhead.Pozycje podaje "Idhead", Zamdetail pyta o "IDHEAD"; Towar pyta o "Id", GetDbEntity podaje "ID".
        Assert.Contains("AND IDHEAD = @IDHEAD", new Zamdetail().SelectSQL(("Idhead", 5)));
        // Passing ID drops the USUNIETY = 0 condition, so deleted products can be fetched by key,
        // while the unfiltered query keeps it.
        var towar = new Towar().SelectSQL(("ID", 1));
        Assert.Contains("AND ID = @ID", towar);
        Assert.DoesNotContain("USUNIETY = 0", towar);
        Assert.Contains("AND USUNIETY = 0", new Towar().SelectSQL());

        (string, object)[] p = [("Idhead", 5)];
        // GetParam looks names up ignoring case and returns null when the name is absent.
        Assert.Equal(5, p.GetParam("IDHEAD"));
        Assert.Null(p.GetParam("ID"));
    }

    #endregion

    #region Utils

    [Fact]
    public void StringList_czyta_wartosci_z_list_wierszy_i_przecinkow()
    {
        // ValueNL splits on line breaks (here a bare CR) and ValueCM on commas, and a missing key
        // returns the given default. InList trims items, doubles embedded quotes and wraps each
        // item in single quotes.
        Assert.Equal("2", Utils.StringList.ValueNL("A=1\rB=2\rC=3", "B"));
        Assert.Equal("x", Utils.StringList.ValueNL("A=1", "Z", "x"));
        Assert.Equal("3", Utils.StringList.ValueCM("A=1,B=2,C=3", "C"));
        Assert.Equal("'a','O''B'", Utils.StringList.InList("a, O'B"));

        // Each entry is split at the first '=', so B keeps 'x=y', and an entry without '=' maps to
        // an empty string. The comma form respects double quotes around entries that contain
        // commas.
        var nl = Utils.StringList.ToDictionaryNL("A=1\r\nB=x=y\r\nC\r\n");
        Assert.Equal(("1", "x=y", ""), (nl["A"], nl["B"], nl["C"]));
        var cm = Utils.StringList.ToDictionaryCM("A=1,\"B=x,y\",C");
        Assert.Equal(("1", "x,y", ""), (cm["A"], cm["B"], cm["C"]));
    }

    [Fact]
    public void String_formatuje_adres_i_odmienia_przez_liczby()
    {
        // The house and flat numbers are joined with '/' only when both are present.
        Assert.Equal("Polna 5/3", Utils.String.FormatAdres("Polna", "5", "3"));
        Assert.Equal("Polna 5", Utils.String.FormatAdres("Polna", "5", ""));
        Assert.Equal("Polna 3", Utils.String.FormatAdres("Polna", "", "3"));

        // Picks Polish plural forms. 1 takes the first form, 22 the second (it ends in 2 to 4 but
        // is not 12 to 14), and 12 the third. Passing false drops the number, and with two forms 5
        // uses the second.
        Assert.Equal("1 plik", Utils.String.Odmien(1, "plik", "pliki", "plików"));
        Assert.Equal("22 pliki", Utils.String.Odmien(22, "plik", "pliki", "plików"));
        Assert.Equal("12 plików", Utils.String.Odmien(12, "plik", "pliki", "plików"));
        Assert.Equal("plików", Utils.String.Odmien(21, "plik", "pliki", "plików", false));
        Assert.Equal("5 dni", Utils.String.Odmien(5, "dzień", "dni"));
    }

    [Fact]
    public void String_pobiera_fragmenty_i_cale_slowa()
    {
        string s = "first, second, third";
        // FetchStr cuts the text up to the delimiter out of s, dropping the delimiter too.
        // FetchStr2 returns the same piece but leaves s unchanged.
        Assert.Equal("first", Utils.String.FetchStr(ref s, ","));
        Assert.Equal(" second, third", s);
        Assert.Equal(" second", Utils.String.FetchStr2(s, ","));
        Assert.Equal(" second, third", s);

        string slowa = "ala ma kota i psa";
        // FetchWords breaks at the last delimiter within the limit. 'ala ma k' fills 8 characters,
        // so 'ala ma' is taken and the space dropped. With no delimiter, or a first word longer
        // than the limit, it cuts at exactly the limit.
        Assert.Equal("ala ma", Utils.String.FetchWords(ref slowa, 8, " "));
        Assert.Equal("kota i psa", slowa);
        string ciag = "abcdefghij";
        Assert.Equal("abcd", Utils.String.FetchWords(ref ciag, 4, ""));
        Assert.Equal("efghij", ciag);
        string dlugie = "abcdefghij klm";
        Assert.Equal("abcd", Utils.String.FetchWords(ref dlugie, 4, " "));
        Assert.Equal("efghij klm", dlugie);
    }

    [Fact]
    public void IO_Log_i_Xml()
    {
        // Extra trailing backslashes collapse to one, and with an empty path the trimmed file name
        // is returned.
        Assert.Equal(@"C:\a\b.txt", Utils.String.CombinePathFileAlias(@"C:\a\\", "b.txt"));
        Assert.Equal("b.txt", Utils.String.CombinePathFileAlias("", " b.txt"));
        Assert.Equal("a_b_c_.txt", Utils.IO.ReplaceInvalidCharsInFilename("a/b:c?.txt"));

        // The log line holds a bracketed number, a time with milliseconds, the text, and the
        // caller as method, file name and line, ending in CRLF.
        Assert.Matches(@"^\[\d+\] \d{1,2}:\d{2}:\d{2}\.\d{3} tekst \(Metoda\(\) in Plik\.cs:12\)\r\n$",
            Utils.Log.FormatLogMessage(this, "tekst", 1, 12, "/src/Plik.cs", "Metoda"));

        // An XML round trip keeps non-ASCII text.
        var wynik = Utils.Xml.Deserialize<Result>(Utils.Xml.Serialize(new Result { Id = 3, Kod = "Zażółć" }));
        Assert.Equal((3, "Zażółć"), (wynik.Id, wynik.Kod));
    }

    [Fact]
    public void Env_buduje_przelaczniki_i_uruchamia_program()
    {
        // Values containing spaces are quoted.
        Assert.Equal("-baza=\"/tmp/a b.fdb\" -test=1", Utils.Env.BuildArgs(("baza", "/tmp/a b.fdb"), ("test", "1")));

        Assert.Equal(0, Utils.Env.RunConsoleApp("/bin/cat", "", "Zażółć", out string wyjscie, out string blad));
        // cat echoes its input, and the output ends with a newline the input lacked.
        Assert.Equal(("Zażółć" + Environment.NewLine, ""), (wyjscie, blad));
        // Wejście większe niż bufor potoku, gdy program pisze w trakcie czytania
        string duze = string.Join("\n", Enumerable.Repeat(new string('x', 99), 10000)) + "\n";
        // Runs on a task so a deadlock fails the 30 s Wait instead of hanging the run. 10 000
        // lines of 100 characters (1 000 000 in all) must come back intact.
        var duzy = Task.Run(() => (Utils.Env.RunConsoleApp("/bin/cat", "", duze, out string w, out _, 10000), w));
        Assert.True(duzy.Wait(30000), "RunConsoleApp zawisł przy dużym wejściu");
        Assert.Equal((0, duze.Length), (duzy.Result.Item1, duzy.Result.w.Length));

        // A missing program returns -1 with a message in the error output. A 200 ms timeout on a 5
        // s sleep also returns -1.
        Assert.Equal(-1, Utils.Env.RunConsoleApp("/nie/ma/programu", "", "", out _, out blad));
        Assert.StartsWith("Nie można odnaleźć pliku", blad);

        Assert.Equal(-1, Utils.Env.RunConsoleApp("/bin/sleep", "5", "", out _, out blad, 200));
        Assert.StartsWith("Przekroczono zadany (200 ms)", blad);
    }

    #endregion

    #region Reguły encji

    static Impeksp Link(int system, int wersja, string idout) => new Impeksp { Idsystemout = system, Wersjazrodla = wersja, Idout = idout };

    [Fact]
    public void IdOut_i_Idout_wybieraja_powiazania_systemu_i_wersji()
    {
        // IdOut returns the first matching link's IDOUT (17, not 18). It returns -1 when nothing
        // matches, when there are no links, or when the value isn't a number.
        var fak = new Fakhead { Impeksp = [Link(2, 5, "17"), Link(2, 5, "18")] };
        Assert.Equal(17, fak.IdOut(2, 5));
        Assert.Equal(-1, fak.IdOut(2, 6));
        Assert.Equal(-1, new Fakhead().IdOut(2, 5));
        Assert.Equal(-1, new Fakhead { Impeksp = [Link(2, 5, "x")] }.IdOut(2, 5));

        // Idout returns every matching numeric IDOUT with duplicates kept, skipping 'abc' and 0; 9
        // is left out by its version.
        Impeksp[] linki = [Link(1, 1, "15"), Link(1, 1, "abc"), Link(1, 1, "0"), Link(1, 2, "9"), Link(1, 1, "15")];
        Assert.Equal([15, 15], new Kontrahent { Impeksp = linki }.Idout(1, 1));
        Assert.Equal([15, 15], new Towar { Impeksp = linki }.Idout(1, 1));
        Assert.Empty(new Towar().Idout(1, 1));
    }

    [Fact]
    public void Ekspkonf_i_Konfimport_czytaja_parametry_z_dodatkowych_danych()
    {
        // Dodatkowe is line-based, and AktualizujDodatkowe replaces the value of an existing key.
        var ek = new Ekspkonf { Dodatkowe = "KATALOG=/tmp\r\nTRYB=2" };
        Assert.Equal("2", ek.GetParam("TRYB"));
        Assert.Equal("brak", ek.GetParam("X", "brak"));
        ek.AktualizujDodatkowe("TRYB=3");
        Assert.Equal("3", ek.GetParam("TRYB"));

        // Infoblob is comma-separated with quoted entries allowed, and a missing or non-numeric
        // price list id gives 0. OpisTowaruDo returns 0 when set to 0, but 1 for a non-numeric
        // value.
        var ki = new Konfimport { Infoblob = "C_CENY_IMPORT_A=3,C_CENY_IMPORT_ZAKUP=x,\"OPIS=a,b\",C_OPIS_TOWARU_DO=0" };
        Assert.Equal((3, 0, 0, 0, 0, 0), (ki.IdCennikaA(), ki.IdCennikaB(), ki.IdCennikaC(), ki.IdCennikaD(), ki.IdCennikaDetal(), ki.IdCennikaZakup()));
        Assert.Equal("a,b", ki.GetParam("OPIS"));
        Assert.Equal(0, ki.OpisTowaruDo());
        Assert.Equal(1, new Konfimport { Infoblob = "C_OPIS_TOWARU_DO=x" }.OpisTowaruDo());
    }

    [Fact]
    public void ImportOd_liczy_miesiace_od_poczatku_miesiaca_albo_dni_wstecz()
    {
        // A positive Okresanalizy counts whole months back from the first of this month, so 2
        // gives the first day two months earlier. Zero gives the first of this month, and a
        // negative value counts days back from today.
        var pierwszy = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Assert.Equal(pierwszy.AddMonths(-2), new Konfimport { Okresanalizy = 2 }.ImportOd());
        Assert.Equal(pierwszy, new Konfimport { Okresanalizy = 0 }.ImportOd());
        Assert.Equal(DateTime.Today.AddDays(-10), new Konfimport { Okresanalizy = -10 }.ImportOd());
    }

    [Fact]
    public void Poledodatkowe_daje_SQL_typ_i_pole_dynamiczne()
    {
        // Type 3 returns the name as an SQL literal with quotes doubled; type 1 yields an empty
        // string.
        Assert.Equal("'O''Brien'", new Poledodatkowe { Typ = 3, Nazwa = "O'Brien" }.SQL());
        Assert.Equal("", new Poledodatkowe { Typ = 1 }.SQL());

        var wyliczane = new Poledodatkowe
        {
            Id = 8,
            Typ = 8,
            Lokalizacja = 24,
            Sql_name = "SELECT COUNT(*) FROM X WHERE X.ID = $tab$.ID AND X.OP = :idoperatora",
            Wlasciwosci = ">TYPPOLA=3;>IDTABELI=25;"
        };
        // Type 8 wraps Sql_name in parentheses, replaces $tab$ (ignoring case) with KONTAKTY for
        // location 24, and replaces :idoperatora with -1. TYPPOLA=3 makes the type int.
        Assert.Equal("(SELECT COUNT(*) FROM X WHERE X.ID = KONTAKTY.ID AND X.OP = -1)", wyliczane.SQL());
        Assert.Equal(typeof(int), wyliczane.Type());
        // Wlasciwosc reads '>NAME=value;' entries ignoring case, and an entry without the closing
        // ';' is not found.
        Assert.Equal("25", wyliczane.Wlasciwosc("idtabeli"));
        Assert.Equal("", wyliczane.Wlasciwosc("BRAK"));
        Assert.Equal("", new Poledodatkowe { Wlasciwosci = ">IDTABELI=25" }.Wlasciwosc("IDTABELI"));

        // Type 7 maps IDTABELI 25 to Kontrahent and falls back to string, while type 4 maps to
        // Slownik.
        Assert.Equal(typeof(Kontrahent), new Poledodatkowe { Typ = 7, Wlasciwosci = ">IDTABELI=25;" }.Type());
        Assert.Equal(typeof(string), new Poledodatkowe { Typ = 7, Wlasciwosci = ">IDTABELI=1;" }.Type());
        Assert.Equal(typeof(Slownik), new Poledodatkowe { Typ = 4 }.Type());

        // The conversion names the field USER plus the Id, here USER8.
        DynamicField pole = wyliczane;
        Assert.Equal(("USER8", wyliczane.SQL(), typeof(int)), (pole.Name, pole.SQL, pole.Type));
    }

    [Fact]
    public void Poledodatkowe_SelectSQL_wstawia_listy_identyfikatorow_i_nazw()
    {
        // IDS items are trimmed and empty items dropped. POLA items are quoted with embedded
        // quotes doubled, and a non-integer TYPY item throws FormatException.
        var sql = new Poledodatkowe().SelectSQL(("IDS", "3, 7,,9"), ("POLA", "USER1,'a'b'"));
        Assert.Contains("AND ID IN (3,7,9)", sql);
        Assert.Contains("IN ('USER1','a''b')", sql);
        Assert.Throws<FormatException>(() => new Poledodatkowe().SelectSQL(("TYPY", "1,x")));
    }

    #endregion
}
