/*
 * Supports integration tests against a local Firebird server. It finds the repository and build
 * outputs from assembly metadata, reads the SYSDBA password, and runs external tools such as
 * isql-fb with SYSDBA credentials set in their environment. NowaBaza creates a uniquely named
 * temporary database and applies the schema through Uruchom. Tests then open that database with
 * Polacz and drop it with UsunBaze. WolnyPort supplies a loopback port that the OS picked.
 */
global using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using ZalleVia;

namespace TorveTor.Tests;

/// <summary>
/// Ścieżki repozytorium, hasło SYSDBA serwera Firebird i uruchamianie procesów (isql-fb, program,
/// bramka zastępcza).
/// </summary>
public static class Srodowisko
{
    /// <summary>
    /// First throws if the assembly carries no metadata entry with this key.
    /// </summary>
    static string Metadana(string klucz) =>
        typeof(Srodowisko).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == klucz).Value;

    public static string Repo => Metadana("Repo");

    /// <summary>
    /// For example, with Konfiguracja set to Debug this gives Repo/projekt/bin/Debug/net10.0/dll.
    /// </summary>
    public static string Wynik(string projekt, string dll) =>
        Path.Combine(Repo, projekt, "bin", Metadana("Konfiguracja"), "net10.0", dll);

    /// <summary>
    /// ISC_PASSWORD ze środowiska, a bez niego z pliku, w który Debian zapisuje hasło SYSDBA.
    /// </summary>
    public static string HasloSysdba =>
        Environment.GetEnvironmentVariable("ISC_PASSWORD")
        ?? Regex.Match(File.ReadAllText("/etc/firebird/3.0/SYSDBA.password"), "ISC_PASSWORD=\"?([^\"\\n]*)").Groups[1].Value;

    /// <summary>
    /// Uruchamia proces i czeka na jego koniec; zwraca kod wyjścia i całe wyjście.
    /// </summary>
    public static (int Kod, string Wyjscie) Uruchom(string plik, IEnumerable<string> argumenty, string wejscie = null, Dictionary<string, string> env = null)
    {
        var psi = new ProcessStartInfo(plik) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = wejscie != null };
        foreach (var a in argumenty)
            psi.ArgumentList.Add(a);
        psi.Environment["ISC_USER"] = "SYSDBA";
        psi.Environment["ISC_PASSWORD"] = HasloSysdba;
        // Caller entries are applied after the SYSDBA variables, so they can override them.
        foreach (var e in env ?? new())
            psi.Environment[e.Key] = e.Value;

        using var p = Process.Start(psi);
        if (wejscie != null)
        {
            p.StandardInput.Write(wejscie);
            p.StandardInput.Close();
        }
        // Stderr is drained asynchronously while stdout is read, so a full pipe cannot stall the
        // child. The result is all of stdout followed by all of stderr, not interleaved.
        var err = p.StandardError.ReadToEndAsync();
        string wyjscie = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, wyjscie + err.Result);
    }

    /// <summary>
    /// Nowa baza z 001_ZalleVia/db/schema.sql, tak jak w README.
    /// </summary>
    public static string NowaBaza()
    {
        // The GUID in N format is 32 hex digits, so every call gets a new file name.
        string plik = Path.Combine(Path.GetTempPath(), $"torvetor-test-{Guid.NewGuid():N}.fdb");
        var utworz = Uruchom("isql-fb", ["-q"], $"CREATE DATABASE 'localhost:{plik}';\n");
        Assert.True(utworz.Kod == 0, utworz.Wyjscie);
        var schemat = Uruchom("isql-fb", ["-q", "-i", Path.Combine(Repo, "001_ZalleVia", "db", "schema.sql"), "localhost:" + plik]);
        // The script must run silently: any printed message fails the test, even when the exit
        // code is 0.
        Assert.True(schemat.Kod == 0 && schemat.Wyjscie == "", schemat.Wyjscie);
        return plik;
    }

    public static void UsunBaze(string plik)
    {
        // Pooled connections would keep the database attached, and the drop would fail.
        FbConnection.ClearAllPools();
        FbConnection.DropDatabase(new FbConnectionStringBuilder { DataSource = "localhost", Database = plik, UserID = "SYSDBA", Password = HasloSysdba }.ToString());
    }

    public static T Polacz<T>(string plik) where T : MilaFenDb, new()
    {
        var db = new T { Host = "localhost", Name = plik, User = "SYSDBA", Pass = HasloSysdba };
        Assert.True(db.Connect());
        return db;
    }

    public static int WolnyPort()
    {
        // Port 0 makes the OS pick a free loopback port; the listener is stopped to release that
        // port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
