/*
 * Builds a full test environment for one run. It creates a new database seeded with operators,
 * contractors, contacts and SMS parameters, starts the SMS gateway process on a free port, and
 * waits until the gateway reports that it is listening. Program runs the built TorveTor.dll
 * against that database, and the helper methods insert correspondence headers and log entries and
 * read back their results. Dispose stops the gateway and removes the database and the temporary
 * folder.
 */
using System.Data;
using System.Diagnostics;
using System.Text;

namespace TorveTor.Tests;

/// <summary>
/// Jedno środowisko programu: świeża baza ze schematu z operatorami, kontrahentami, kontaktami i
/// parametrami SMS, uruchomiona zastępcza bramka SMS z własnym portem, certyfikatem i skrzynką
/// odbiorczą, oraz uruchamianie zbudowanego programu tak, jak robi to użytkownik.
/// </summary>
public sealed class Przebieg : IDisposable
{
    public readonly string Baza;
    public readonly TorveTorDb Db;
    /// <summary>
    /// Each instance gets its own temporary folder, which holds the gateway's certificate and its
    /// inbox file.
    /// </summary>
    readonly string katalog = Directory.CreateTempSubdirectory("torvetor-").FullName;
    readonly Process bramka;
    /// <summary>
    /// Both output handlers append here from background threads, so every access to it is locked.
    /// </summary>
    readonly StringBuilder wyjscieBramki = new();

    public string Skrzynka => Path.Combine(katalog, "odebrane.txt");

    public string Bramka
    {
        get { lock (wyjscieBramki) return wyjscieBramki.ToString(); }
    }

    public Przebieg()
    {
        Baza = Srodowisko.NowaBaza();
        Db = Srodowisko.Polacz<TorveTorDb>(Baza);
        int port = Srodowisko.WolnyPort();
        // The contacts cover a formatted number, a plain number, an empty number, an invalid one
        // ('12ab'), a contact with no contractor (-1), and two contacts in different firms that
        // share one number. The login and password match the switches passed to the gateway below.
        Db.ExecuteNonQuery("""
            EXECUTE BLOCK AS
            BEGIN
              INSERT INTO OPERATOR (IMIE, NAZWISKO) VALUES ('Anna', 'Nowak');
              INSERT INTO OPERATOR (IMIE, NAZWISKO) VALUES ('Jan', 'Kowalski');
              INSERT INTO KONTRAHENT (SKROTNAZWY, IDMANAGERA) VALUES ('FIRMA A', 2);
              INSERT INTO KONTRAHENT (SKROTNAZWY, IDMANAGERA) VALUES ('FIRMA B', -1);
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Adam', 1, '+48 601 234 567', '601234567');
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Beata', 2, '602000000', '602000000');
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Cezary', 1, '', '');
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Dorota', 1, '12ab', '12ab');
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Ewa', -1, '603000000', '603000000');
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Filip', 1, '604000000', '604000000');
              INSERT INTO KONTAKTY (KONTAKT, IDKONTRAHENTA, TELEFONKOMORKOWY, PROSTYTELEFONKOMORKOWY) VALUES ('Gosia', 2, '604000000', '604000000');
              INSERT INTO PARAMETRY (NAME, WARTSTRING) VALUES ('C_KNF_KORESPONDENCJA_SMS_LOGIN', 'crm');
              INSERT INTO PARAMETRY (NAME, WARTSTRING) VALUES ('C_KNF_KORESPONDENCJA_SMS_HASLO', 'tajne');
              INSERT INTO PARAMETRY (NAME, WARTSTRING) VALUES ('C_KNF_KORESPONDENCJA_SMS_NUMER', '+48 500 100 200');
              INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_IDOPERATORA', 1);
              INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_WAZNOSC', 240);
              INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_LIMIT', 100);
              INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_PRZERWA', 500);
              INSERT INTO PARAMETRY (NAME, WARTINTEGER) VALUES ('C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ', 7);
            END
            """);
        // The address parameter is inserted separately because it needs the port chosen at
        // runtime.
        Db.ExecuteNonQuery("INSERT INTO PARAMETRY (NAME, WARTSTRING) VALUES ('C_KNF_KORESPONDENCJA_SMS_ADRES', @A)", Db.P("A", "127.0.0.1:" + port));

        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // "48500100200" is the international form of the SMS_NUMER parameter '+48 500 100 200'
        // seeded above.
        foreach (var a in new[] { Srodowisko.Wynik("stubs/SmsGateway", "SmsGateway.dll"), "--port", port.ToString(), "--username", "crm", "--password", "tajne",
                     "--cert", Path.Combine(katalog, "brama.pem"), "--inbox", Skrzynka, "--number", "48500100200" })
            psi.ArgumentList.Add(a);
        bramka = Process.Start(psi);
        var gotowa = new TaskCompletionSource();
        bramka.OutputDataReceived += (_, e) =>
        {
            lock (wyjscieBramki) wyjscieBramki.AppendLine(e.Data);
            // The gateway prints a line containing "nasłuchuje" once it has started. e.Data is
            // null when the stream ends, which the ?. handles.
            if (e.Data?.Contains("nasłuchuje") == true) gotowa.TrySetResult();
        };
        bramka.ErrorDataReceived += (_, e) => { lock (wyjscieBramki) wyjscieBramki.AppendLine(e.Data); };
        bramka.BeginOutputReadLine();
        bramka.BeginErrorReadLine();
        // If the gateway is not ready within 30 seconds, the assertion fails and shows everything
        // the gateway has printed so far.
        Assert.True(gotowa.Task.Wait(TimeSpan.FromSeconds(30)), Bramka);
    }

    /// <summary>
    /// Program z przełącznikami bazy i adresem -ping=127.0.0.1, ufający certyfikatowi bramki.
    /// </summary>
    public string Program(params string[] przelaczniki)
    {
        // SSL_CERT_FILE points at the PEM file the gateway wrote, which is the certificate used on
        // its HTTPS endpoint.
        var wynik = Srodowisko.Uruchom("dotnet",
            [Srodowisko.Wynik("002_TorveTor", "TorveTor.dll"), "-host=localhost", "-baza=" + Baza, "-login=SYSDBA", "-haslo=" + Srodowisko.HasloSysdba, "-ping=127.0.0.1", .. przelaczniki],
            env: new() { ["SSL_CERT_FILE"] = Path.Combine(katalog, "brama.pem") });
        Assert.True(wynik.Kod == 0, wynik.Wyjscie);
        // A .NET stack trace has lines starting with "   at ", so this fails any run that printed
        // an unhandled exception, even when the exit code was 0.
        Assert.DoesNotContain("   at ", wynik.Wyjscie);
        return wynik.Wyjscie;
    }

    public void Parametr(string nazwa, object wartosc)
    {
        // The column is chosen by the runtime type: an int goes to WARTINTEGER and anything else
        // to WARTSTRING. Because this is an UPDATE, only a parameter that is already seeded
        // changes.
        Db.ExecuteNonQuery($"UPDATE PARAMETRY SET {(wartosc is int ? "WARTINTEGER" : "WARTSTRING")} = @W WHERE NAME = @N", Db.P("W", wartosc), Db.P("N", nazwa));
    }

    /// <summary>
    /// Nagłówek SMS (IDTYPAKCJI 5) do wysłania, zlecony podanego czasu.
    /// </summary>
    public int Naglowek(DateTime datawpisu, int archiwizuj = 0, int status = 1)
    {
        Db.ExecuteNonQuery("INSERT INTO KORESPONDENCJA (IDTYPAKCJI, STATUS, DATAWPISU, IDOPERATORA, ARCHIWIZUJ) VALUES (5, @S, @D, 1, @A) RETURNING ID",
            out var wynik, Db.P("S", status), Db.P("D", datawpisu), Db.P("A", archiwizuj), Db.PO("ID"));
        return (int)wynik["ID"];
    }

    /// <summary>
    /// Wpis dziennika: SMS do kontaktu, z tekstem zapisanym jak przez CRM (bajty UTF-8).
    /// </summary>
    public int Sms(int naglowek, int adresat, string tekst, int przetworzony = 1)
    {
        // The text is stored as UTF-8 bytes, as CRM stores it, so the program's conversion over
        // the WIN1250 connection is exercised. NR is "K/" followed by the contact id.
        Db.ExecuteNonQuery("INSERT INTO KORESPONDENCJADZIENNIK (IDKORESPONDENCJI, IDADRESATA, IDOPERATORA, IDTYPU, PRZETWORZONY, NR, UWAGI) VALUES (@K, @A, 1, 0, @P, @NR, @U) RETURNING ID",
            out var wynik, Db.P("K", naglowek), Db.P("A", adresat), Db.P("P", przetworzony), Db.P("NR", "K/" + adresat), Db.P("U", Encoding.UTF8.GetBytes(tekst)), Db.PO("ID"));
        return (int)wynik["ID"];
    }

    public (int Przetworzony, int Exxid, int Arc, DateTime? Datawyslania) Wpis(int id)
    {
        Assert.True(Db.GetFirstRow("SELECT PRZETWORZONY, EXXID, ARC, DATAWYSLANIA FROM KORESPONDENCJADZIENNIK WHERE ID = @ID", out var w, Db.P("ID", id)));
        // DATAWYSLANIA becomes null when the column is NULL, while the three int columns are
        // unboxed directly.
        return ((int)w["PRZETWORZONY"], (int)w["EXXID"], (int)w["ARC"], w["DATAWYSLANIA"] as DateTime?);
    }

    public int Status(int naglowek) => Db.GetScalar<int>("SELECT STATUS FROM KORESPONDENCJA WHERE ID = @ID", -1, Db.P("ID", naglowek));

    /// <summary>
    /// Wiadomości wewnętrzne: adresat, temat, obiekt i tabela.
    /// </summary>
    public List<(int Adresat, string Temat, int Obiekt, int Tabela)> Wiadomosci()
    {
        Db.GetDataTable("SELECT H.IDADRESATA, B.TEMAT, B.IDOBIEKTU, B.IDTABELI FROM WIADOMOSCHEAD H JOIN WIADOMOSCBODY B ON B.ID = H.IDWIADOMOSCBODY ORDER BY B.ID", out DataTable t);
        // Rows are ordered by message body ID.
        return t.Rows.Cast<DataRow>().Select(r => ((int)r[0], (string)r[1], (int)r[2], (int)r[3])).ToList();
    }

    public void Dispose()
    {
        // The gateway is stopped and the database is disconnected before the database and the
        // folder holding the certificate and inbox are deleted.
        bramka.Kill();
        bramka.WaitForExit();
        Db.Disconnect();
        Srodowisko.UsunBaze(Baza);
        Directory.Delete(katalog, true);
    }
}
