/*
 * Runs the built program end to end and checks three results: its console output, the rows it
 * leaves in the database, and the text the SMS gateway recorded in Bramka. Each test creates a
 * Przebieg, seeds parameters, correspondence headers, SMS rows or an inbox file, runs the program
 * once or more, and inspects the result. Expected IDs depend on the fixed contact order that
 * Przebieg seeds, so new contacts inserted here get IDs 8 onwards. Two tests run no process: one
 * drives TorveTorService against a local HttpListener, and one calls the phone-number helpers of
 * TorveTorApp directly.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace TorveTor.Tests;

/// <summary>
/// Zadania programu: zbudowany program uruchamiany jako proces na świeżej bazie, z
/// zastępczą bramką SMS; sprawdzane są baza, wyjście programu i to, co dostała bramka.
/// Kontakty z Przebieg: 1 Adam (FIRMA A, opiekun Jan = operator 2), 2 Beata (FIRMA B bez opiekuna),
/// 3 Cezary (bez numeru), 4 Dorota (zły numer), 5 Ewa (bez kontrahenta), 6 i 7 ten sam numer.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Builds today's date followed by the given time, so inbox lines always fall on the day of the
    /// run and are not skipped as old.
    /// </summary>
    static string Dzis(string godzina) => DateTime.Now.ToString("yyyy-MM-dd ") + godzina;

    /// <summary>
    /// The trailing ")" closes the parenthesis that the expected subject opens after "Nie pobrana
    /// wiadomość SMS (", so the concatenated subject is balanced.
    /// </summary>
    static string Temat(string nadawca, string godzina) => $"od {nadawca} z {DateTime.Now:dd.MM.yyyy} {godzina})";

    [Fact]
    public void Start_czyta_konfiguracje_a_przerwe_spoza_zakresu_odrzuca()
    {
        using var p = new Przebieg();
        var wyjscie = p.Program("-test");
        Assert.Contains("Połączono z bazą: SYSDBA@localhost:" + p.Baza, wyjscie);
        Assert.Contains("Adres API bramki SMS: https://127.0.0.1:", wyjscie);
        Assert.Contains("Numer do wysyłki z bramki SMS: 48500100200", wyjscie);
        Assert.Contains("Domyślny operator dla wiadomości SMS: Anna Nowak", wyjscie);
        Assert.Contains("Limit wysyłki SMS w jednym uruchomieniu: 100", wyjscie);

        // A break of 100 ms is below the accepted 500–5000 range, so the run stops during
        // configuration and never reaches the test login step.
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_PRZERWA", 100);
        wyjscie = p.Program("-test");
        Assert.Contains("Zakres parametru \"Przerwa między wysyłaniem kolejnych SMS [ms]\" wynosi 500-5000 [ms]", wyjscie);
        Assert.DoesNotContain("Testowe logowanie", wyjscie);
    }

    [Fact]
    public void Konfiguracja_wylicza_limit_i_odrzuca_braki_zly_numer_i_za_dluga_wysylke()
    {
        using var p = new Przebieg();
        // A limit of 0 lets the program compute the limit itself, and it reports 1200. Because
        // 1201 is rejected below, 1200 is the largest limit accepted.
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_LIMIT", 0);
        Assert.Contains("Limit wysyłki SMS w jednym uruchomieniu: 1200", p.Program("-test"));
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_LIMIT", 1201);
        Assert.Contains("Czas trwania wysyłki SMS nie może przekraczać 10 minut", p.Program("-test"));
        // Each parameter is restored before the next one is broken, so every run trips only the
        // check under test.
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_LIMIT", 100);
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_NUMER", "500 100 20");
        Assert.Contains("Numer do wysyłki z bramki SMS jest nieprawidłowy", p.Program("-test"));
        // The bad number from the previous step is still set here, so this only checks that the
        // missing-parameter message also appears.
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_LOGIN", "");
        Assert.Contains("Parametry dotyczące korespondencji SMS nie zostały uzupełnione", p.Program("-test"));

        // Runs the built assembly directly against a database file that does not exist. The second
        // assertion requires the error to be reported as a single message, with no stack-trace
        // lines.
        var brakBazy = Srodowisko.Uruchom("dotnet", [Srodowisko.Wynik("002_TorveTor", "TorveTor.dll"), "-baza=/tmp/nie-ma.fdb", "-haslo=" + Srodowisko.HasloSysdba]);
        Assert.Contains("Błąd łączenia z SYSDBA@localhost:/tmp/nie-ma.fdb: ", brakBazy.Wyjscie);
        Assert.DoesNotContain("   at ", brakBazy.Wyjscie);
    }

    [Fact]
    public void Test_loguje_sie_i_wylogowuje_a_zle_haslo_zglasza()
    {
        using var p = new Przebieg();
        var wyjscie = p.Program("-test");
        Assert.Contains("Zalogowano pomyślnie", wyjscie);
        Assert.Contains("Wylogowano z usługi SMS", wyjscie);
        // In -test mode the program only logs in and out; it never starts the first processing
        // step.
        Assert.DoesNotContain("1. Sprawdzenie raportów", wyjscie);

        p.Parametr("C_KNF_KORESPONDENCJA_SMS_HASLO", "zle");
        wyjscie = p.Program("-test");
        Assert.Contains("Nie udało się zalogować do usługi sms - błędne dane logowania", wyjscie);
        Assert.DoesNotContain("Zalogowano pomyślnie", wyjscie);
        // Without -test, a failed login ends the normal run before the report check begins.
        wyjscie = p.Program();
        Assert.Contains("Logowanie do usługi SMS nie powiodło się. Błędne dane logowania", wyjscie);
        Assert.DoesNotContain("1. Sprawdzenie raportów", wyjscie);
    }

    [Fact]
    public async Task Kazda_usluga_bramki_wysyla_ciasteczko_swojej_sesji()
    {
        int port = Srodowisko.WolnyPort();
        using var serwer = new HttpListener();
        serwer.Prefixes.Add($"http://127.0.0.1:{port}/");
        serwer.Start();
        var ciasteczka = new List<string>();
        // Answers every request with a login response that carries an increasing session number
        // (s1, s2, ...) and records the Cookie header, or null when none was sent.
        _ = Task.Run(async () =>
        {
            for (int sesja = 1; ; sesja++)
            {
                var ctx = await serwer.GetContextAsync();
                ciasteczka.Add(ctx.Request.Headers["Cookie"]);
                ctx.Response.Close(Encoding.UTF8.GetBytes($"<Envelope xmlns='http://www.w3.org/2003/05/soap-envelope'><Body><loginResponse>s{sesja}</loginResponse></Body></Envelope>"), false);
            }
        });

        var a = new TorveTorService($"http://127.0.0.1:{port}", "a", "1", "");
        var b = new TorveTorService($"http://127.0.0.1:{port}", "b", "2", "");
        Assert.Equal("s1", await a.LoginAsync());
        Assert.Equal("s2", await b.LoginAsync());
        await a.LogoutAsync("s1");
        // Neither login sends a cookie. The logout from a sends only its own session s1, so b's
        // session s2 never appears in a's requests.
        Assert.Equal([null, null, "sessionID=s1"], ciasteczka);
    }

    [Fact]
    public void Raporty_doreczenia_oznaczaja_wyslane_a_nieznane_ostrzegaja()
    {
        using var p = new Przebieg();
        // archiwizuj: 1 on the first header should later show up as Arc 1 on its SMS once delivery
        // is confirmed.
        int adam = p.Sms(p.Naglowek(DateTime.Now, archiwizuj: 1), 1, "Pierwsza");
        int beata = p.Sms(p.Naglowek(DateTime.Now), 2, "Druga");
        // This row is already marked as sent (4) without ever passing through the gateway, so the
        // gateway has no report for it.
        int obcy = p.Sms(p.Naglowek(DateTime.Now, status: 2), 2, "Wysłana inną drogą", przetworzony: 4);

        // The first run sends the queued SMS and leaves them at 4. Only the second run fetches
        // delivery reports and moves them to 2.
        p.Program();
        Assert.Equal(4, p.Wpis(adam).Przetworzony);
        var wyjscie = p.Program();

        Assert.Contains($"SMS do Adam - dostarczono pomyślnie milafen://27/{adam}", wyjscie);
        var wpis = p.Wpis(adam);
        Assert.Equal((2, 1), (wpis.Przetworzony, wpis.Arc));
        Assert.InRange(wpis.Datawyslania.Value, DateTime.Now.AddMinutes(-5), DateTime.Now);
        Assert.Equal((2, 0), (p.Wpis(beata).Przetworzony, p.Wpis(beata).Arc));

        // The unknown ID only raises a warning. The row stays at 4, and a message for addressee 1
        // points at object obcy in table 27.
        Assert.Contains($"brak odpowiedzi od serwera lub brak SMS o wskazanym ID w usłudze (milafen://27/{obcy})", wyjscie);
        Assert.Equal(4, p.Wpis(obcy).Przetworzony);
        Assert.Contains(p.Wiadomosci(), w => (w.Adresat, w.Obiekt, w.Tabela) == (1, obcy, 27) && w.Temat.StartsWith("Błąd podczas wysyłania wiadomości SMS"));
    }

    [Fact]
    public void Wysyla_oczekujace_SMS_a_pozostale_zamyka_z_wiadomoscia()
    {
        using var p = new Przebieg();
        int a = p.Naglowek(DateTime.Now);
        int adam = p.Sms(a, 1, "Zażółć gęślą jaźń");
        int beata = p.Sms(a, 2, "Druga wiadomość");
        int b = p.Naglowek(DateTime.Now.AddDays(-1));
        int przeterminowany = p.Sms(b, 2, "Przeterminowana");
        int c = p.Naglowek(DateTime.Now);
        int bezNumeru = p.Sms(c, 3, "Bez numeru");
        int pusty = p.Sms(c, 2, "");
        int zlyNumer = p.Sms(c, 4, "Zły numer");

        p.Program();

        Assert.Contains($"SMS {p.Wpis(adam).Exxid} do +48 601 234 567: Zażółć gęślą jaźń", p.Bramka);
        Assert.Contains($"SMS {p.Wpis(beata).Exxid} do 602000000: Druga wiadomość", p.Bramka);
        Assert.Equal(2, Regex.Matches(p.Bramka, "^SMS ", RegexOptions.Multiline).Count);
        // Both valid SMS on header a are sent and marked 4, and the header moves to status 2.
        Assert.Equal((4, 4, 2), (p.Wpis(adam).Przetworzony, p.Wpis(beata).Przetworzony, p.Status(a)));

        // A header dated yesterday is expired. Its SMS is closed as 3 and the header gets status 6
        // without anything being sent.
        Assert.Equal((3, 6), (p.Wpis(przeterminowany).Przetworzony, p.Status(b)));
        // A missing number, empty text and an invalid number each close the row as 3 and put the
        // header at 4. The empty text produces no message, which is why only three messages exist.
        Assert.Equal((3, 3, 3, 4), (p.Wpis(bezNumeru).Przetworzony, p.Wpis(pusty).Przetworzony, p.Wpis(zlyNumer).Przetworzony, p.Status(c)));

        var wiadomosci = p.Wiadomosci();
        Assert.Equal(3, wiadomosci.Count);
        Assert.Contains((1, "Nie udało się wysłać SMS K/2 - przeterminowana", przeterminowany, 27), wiadomosci);
        Assert.Contains((1, "Nie udało się wysłać SMS K/3 - brak GSM", bezNumeru, 27), wiadomosci);
        Assert.Contains(wiadomosci, w => (w.Adresat, w.Obiekt) == (1, zlyNumer) && w.Temat.StartsWith("Nie udało się wysłać wiadomości SMS z ") && w.Temat.EndsWith(" do Dorota"));
    }

    [Fact]
    public void Wysylka_konczy_sie_na_limicie_i_czeka_przerwe_po_kazdym_SMS()
    {
        using var p = new Przebieg();
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_LIMIT", 2);
        // Limit 2 with a 1500 ms break: two SMS go out, and the elapsed time of at least 3000 ms
        // (2 × 1500) shows the program waits after every sent SMS, including the last one.
        p.Parametr("C_KNF_KORESPONDENCJA_SMS_PRZERWA", 1500);
        int a = p.Naglowek(DateTime.Now);
        int[] sms = [p.Sms(a, 1, "1"), p.Sms(a, 2, "2"), p.Sms(a, 1, "3")];

        var czas = Stopwatch.StartNew();
        var wyjscie = p.Program();
        Assert.True(czas.ElapsedMilliseconds >= 3000, czas.ElapsedMilliseconds.ToString());

        Assert.Contains("Osiągnięto limit wysyłki (2)", wyjscie);
        // The third SMS is never sent and keeps status 1, so rows beyond the limit stay queued for
        // a later run.
        Assert.Equal([4, 4, 1], sms.Select(id => p.Wpis(id).Przetworzony));
        Assert.Equal(2, Regex.Matches(p.Bramka, "^SMS ", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void Odebrane_SMS_staja_sie_korespondencja_opiekuna_a_pozostale_powiadomieniem()
    {
        using var p = new Przebieg();
        // Inbox lines have the form number;timestamp;text and cover: a known contact with a
        // caretaker, no contractor, an unknown number, a shared number, a hidden sender, no
        // caretaker, and a message ten days old.
        File.WriteAllLines(p.Skrzynka, [
            $"+48601234567;{Dzis("09:15:00")};Dzień dobry, proszę o ofertę",
            $"603000000;{Dzis("09:20:00")};Bez kontrahenta",
            $"0048999888777;{Dzis("09:25:00")};Nieznany",
            $"604000000;{Dzis("09:30:00")};Dwuznaczny",
            $";{Dzis("09:35:00")};Ukryty",
            $"602000000;{Dzis("09:40:00")};Brak opiekuna",
            $"601234567;{DateTime.Now.AddDays(-10):yyyy-MM-dd} 10:00:00;Stara"]);

        var wyjscie = p.Program();
        Assert.Contains("wiadomość od nadawcy bez numeru telefonu", wyjscie);

        Assert.Equal(2, p.Db.GetDataTable(@"
SELECT K.ID, K.IDOPERATORA, KD.IDADRESATA, KD.IDKONTRAHENTA, KD.EXXID, KD.NR, KD.UWAGI, KD.DATAAKCJI
FROM KORESPONDENCJADZIENNIK KD JOIN KORESPONDENCJA K ON K.ID = KD.IDKORESPONDENCJI
WHERE KD.IDTYPU = 1 ORDER BY KD.EXXID", out DataTable odebrane));
        var adam = odebrane.Rows[0];
        // Operator 2 comes from the contractor's caretaker. EXXID 1 and 6 match the positions of
        // these lines in the inbox file.
        Assert.Equal((2, 1, 1, 1), ((int)adam["IDOPERATORA"], (int)adam["IDADRESATA"], (int)adam["IDKONTRAHENTA"], (int)adam["EXXID"]));
        // The stored text is read back through code page 1250 and the bytes are decoded as UTF-8.
        // The check therefore passes when UWAGI holds the message's UTF-8 bytes seen as 1250
        // characters.
        Assert.Equal("Dzień dobry, proszę o ofertę", Encoding.UTF8.GetString(Encoding.GetEncoding(1250).GetBytes((string)adam["UWAGI"])));
        Assert.Equal(DateTime.Parse(Dzis("09:15:00")), adam["DATAAKCJI"]);
        // NR ends with today's date as yyyyMMdd, preceded by a running number, and the two
        // imported messages get different numbers.
        Assert.Matches($"^MILAFEN/26/\\d+{DateTime.Now:yyyyMMdd}$", (string)adam["NR"]);
        var beata = odebrane.Rows[1];
        // With no caretaker, the message goes to operator 1 instead.
        Assert.Equal((1, 2, 2, 6), ((int)beata["IDOPERATORA"], (int)beata["IDADRESATA"], (int)beata["IDKONTRAHENTA"], (int)beata["EXXID"]));
        Assert.NotEqual(adam["NR"], beata["NR"]);

        var wiadomosci = p.Wiadomosci();
        // Two notifications plus three unimported reports make five. The hidden sender is only
        // logged, and the old message yields neither a row nor a message.
        Assert.Equal(5, wiadomosci.Count);
        Assert.Contains((2, $"Wiadomość SMS od +48601234567 wysłana {DateTime.Now:dd.MM.yyyy} 09:15:00", (int)adam["ID"], 26), wiadomosci);
        Assert.Contains((1, $"Wiadomość SMS od 602000000 wysłana {DateTime.Now:dd.MM.yyyy} 09:40:00", (int)beata["ID"], 26), wiadomosci);
        Assert.Contains((1, $"Nie pobrana wiadomość SMS ({Temat("603000000", "09:20:00")} - brak kontrahenta przy osobie kontaktowej", -1, -1), wiadomosci);
        Assert.Contains((1, $"Nie pobrana wiadomość SMS ({Temat("0048999888777", "09:25:00")} - nieznany numer", -1, -1), wiadomosci);
        Assert.Contains((1, $"Nie pobrana wiadomość SMS ({Temat("604000000", "09:30:00")} - niejednoznaczny numer", -1, -1), wiadomosci);

        // A second run over the same inbox adds no rows and no messages, so already imported or
        // reported entries are skipped.
        p.Program();
        Assert.Equal(2, p.Db.GetScalar<int>("SELECT COUNT(*) FROM KORESPONDENCJADZIENNIK WHERE IDTYPU = 1"));
        Assert.Equal(5, p.Wiadomosci().Count);
    }

    [Fact]
    public void Nadawca_jest_szukany_bez_prefiksu_z_00_i_z_plusem()
    {
        using var p = new Przebieg();
        // These numbers are stored with no prefix, with 00, and with +. The last two contacts
        // share a number on purpose.
        foreach (var (kontakt, numer) in new[] { ("Hanna", "605000000"), ("Igor", "00606000000"), ("Jola", "+607000000"), ("Karol", "00608000000"), ("Lena", "00608000000") })
            p.Db.ExecuteNonQuery("INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, PROSTYTELEFON1) VALUES (@K, 1, @N)", p.Db.P("K", kontakt), p.Db.P("N", numer));
        File.WriteAllLines(p.Skrzynka, [
            $"+48605000000;{Dzis("08:00:00")};Pierwszy",
            $"606000000;{Dzis("08:01:00")};Drugi",
            $"0048 607 000 000;{Dzis("08:02:00")};Trzeci",
            $"608000000;{Dzis("08:03:00")};Czwarty"]);

        p.Program();

        p.Db.GetHashSet("SELECT KD.IDADRESATA FROM KORESPONDENCJADZIENNIK KD WHERE KD.IDTYPU = 1", out HashSet<int> adresaci);
        // The first three senders resolve to the new contacts 8, 9 and 10 even though each inbox
        // number uses a different prefix form and spacing.
        Assert.Equal([8, 9, 10], adresaci.Order());
        Assert.Contains(p.Wiadomosci(), w => w.Temat.EndsWith($"{Temat("608000000", "08:03:00")} - niejednoznaczny numer"));
    }

    [Fact]
    public void Zamkniecie_aktualizuje_statusy_sumuje_i_powiadamia_rejestr()
    {
        using var p = new Przebieg();
        int dostarczony = p.Naglowek(DateTime.Now, status: 2);
        p.Sms(dostarczony, 1, "x", przetworzony: 2);
        int zBledem = p.Naglowek(DateTime.Now, status: 2);
        p.Sms(zBledem, 1, "x", przetworzony: 2);
        p.Sms(zBledem, 2, "y", przetworzony: 3);
        int wToku = p.Naglowek(DateTime.Now, status: 2);
        p.Sms(wToku, 1, "x", przetworzony: 4);
        p.Sms(p.Naglowek(DateTime.Now), 4, "Zły numer");

        // Subscribes to the database event before the run, so a post made while the program runs
        // is not missed.
        using var zdarzenie = new FbRemoteEvent(p.Db.GetConnectionString());
        var odebrane = new TaskCompletionSource<int>();
        zdarzenie.RemoteEventCounts += (_, e) => odebrane.TrySetResult(e.Counts);
        zdarzenie.Open();
        zdarzenie.QueueEvents(["KORESPONDENCJA"]);

        var wyjscie = p.Program();

        // All delivered gives 3. One delivered and one failed gives 4. An SMS still at 4 keeps its
        // header at 2.
        Assert.Equal((3, 4, 2), (p.Status(dostarczony), p.Status(zBledem), p.Status(wToku)));
        // Only the two closed headers count as updated. The SMS still in progress adds one report
        // warning, and the invalid number adds one sending error.
        Assert.Contains("Ilość zaktualizowanych nagłówków korespondencji: 2", wyjscie);
        Assert.Contains("- Ostrzeżenia podczas pobierania raportów: 1", wyjscie);
        Assert.Contains("- Błędy podczas wysyłania SMS: 1", wyjscie);
        Assert.DoesNotContain("Błędy podczas pobierania raportów", wyjscie);
        Assert.True(odebrane.Task.Wait(TimeSpan.FromSeconds(10)));
        // The run posts the KORESPONDENCJA event, and the subscriber sees a count of 1.
        Assert.Equal(1, odebrane.Task.Result);
    }

    [Fact]
    public void UproscNumerTelefonu_zostawia_ostatnie_9_znakow_bez_prefiksu_i_separatorow()
    {
        Assert.Equal("601234567", TorveTorApp.UproscNumerTelefonu("+48 601-234-567"));
        Assert.Equal("601234567", TorveTorApp.UproscNumerTelefonu("0048601234567"));
        Assert.Equal("601234567", TorveTorApp.UproscNumerTelefonu("601.234_567"));
        // Inputs too short to hold nine digits are returned unchanged. Null becomes an empty
        // string.
        Assert.Equal("12ab", TorveTorApp.UproscNumerTelefonu("12ab"));
        Assert.Equal("", TorveTorApp.UproscNumerTelefonu(null));
        Assert.Equal("601234567", TorveTorApp.UsunKierunkowy("+48601234567"));
        // UsunKierunkowy drops the +48 prefix, and it returns an empty string for text that is not
        // a number.
        Assert.Equal("", TorveTorApp.UsunKierunkowy("ukryty"));
    }
}
