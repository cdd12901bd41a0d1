/*
 * Runs one pass of SMS correspondence handling against an external SMS gateway. OnStart loads and
 * validates the gateway settings into instance fields. OnExecute then logs in and, in this order,
 * polls delivery reports for entries already sent, sends pending entries, imports incoming
 * messages, logs out, recomputes header statuses, prints the counter summaries and refreshes the
 * correspondence register. Database changes are made in short transactions, one per header, entry
 * or incoming message, so a failing item is rolled back and logged while the rest go on. The
 * warning and error counters are shared fields: the three gateway steps add to them and the
 * summary methods read them at the end.
 */
using System.Data;
using MilaFenConsole;
using ZalleVia.Interfaces;
using ZalleVia;
using static ZalleVia.Consts;
using ZalleVia.Entities;
using System.Text;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using PhoneNumbers;
using Microsoft.IdentityModel.Tokens;

namespace TorveTor
{
    /// <summary>
    /// Gateway settings and counters are instance fields shared by all steps of one run, so GetKonf
    /// must have filled them before RunAsync or TestAsync reads them.
    /// </summary>
    public class TorveTorApp : MilaFenConsoleApp
    {
        // Stałe używane w kodzie
        private const int C_NR_LENGTH = 9;
        
        // Zmienne związane z bramką SMS (BRAMKASMS)
        private string BRAMKASMS_ENDPOINT;
        /// <summary>
        /// Gateway connection settings, assigned only in GetKonf. The sender number is reduced to
        /// digits there and is also passed to SendSmsAsync as the sender.
        /// </summary>
        private string BRAMKASMS_LOGIN;
        private string BRAMKASMS_HASLO;
        private string BRAMKASMS_NUMER;

        // Nastawy bramki SMS pobierane z parametrów
        private int CZAS_WAZNOSCI_SMS_MINUTY = 0;
        /// <summary>
        /// LIMIT_WYSYLKI caps gateway send attempts per run; when it is configured as 0, GetKonf
        /// computes it from the pause. DOMYSLNY_OPERATOR_SMS receives incoming messages that cannot
        /// be routed to a manager and must be positive. The pause is in milliseconds and is
        /// validated to 500–5000.
        /// </summary>
        private int LIMIT_WYSYLKI = 0;
        private int DOMYSLNY_OPERATOR_SMS = 0;
        private int PRZERWA_MIEDZY_WIADOMOSCIAMI = 0;
        /// <summary>
        /// Number of days back from today for which the inbox is fetched and compared with the
        /// messages already imported.
        /// </summary>
        private int KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ;

        // Zmienne pomocnicze dla korespondncji
        public int CNT_ERROR_RAPORT_CHECK = 0;
        /// <summary>
        /// The counters grow over the whole run and are read only by WypiszOstrzezenia and
        /// WypiszBledy; each gateway step adds to its own warning/error pair.
        /// </summary>
        public int CNT_WARNING_RAPORT_CHECK = 0;
        public int CNT_ERROR_SEND_SMS = 0;
        public int CNT_WARNING_SEND_SMS = 0;
        public int CNT_ERROR_RECIVE_SMS = 0;
        public int CNT_WARNING_RECIVE_SMS = 0;

        /// <summary>
        /// Typed view of the base GDB; the cast holds because OnCreateDb creates a TorveTorDb.
        /// </summary>
        public TorveTorDb DB => (TorveTorDb)GDB;

        public override MilaFenDb OnCreateDb()
        {
            return new TorveTorDb();
        }

        /// <summary>
        /// Startup succeeds only when both the base startup and GetKonf succeed; a false result
        /// from either ends the run before any gateway call is made.
        /// </summary>
        public override bool OnStart()
        {
            if (base.OnStart())
            {
                if (!GetKonf())
                    return false;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Blocks on the async pipeline because this override is synchronous; an exception escaping
        /// RunAsync is only logged, not rethrown.
        /// </summary>
        public override void OnExecute()
        {
            try
            {
                // Najpierw wywołujemy RunAsync
                RunAsync().GetAwaiter().GetResult();  // Używamy GetAwaiter().GetResult(), jeśli OnExecute jest synchroniczne
            }
            catch (Exception ex)
            {
                L?.Error("Błąd podczas wykonywania OnExecute: " + ex.Message);
            }
        }

        private async Task RunAsync()
        {
            // A failed connectivity check ends the run before login, so nothing in the database is
            // touched.
            if (!JestPolaczenieInternetowe())
            {
                L?.Error("Brak połączenia internetowego!");
                return;
            }

            var smsService = new TorveTorService(BRAMKASMS_ENDPOINT, BRAMKASMS_LOGIN, BRAMKASMS_HASLO, BRAMKASMS_NUMER);

            // Starts empty so that a login which throws falls through to the empty-result check
            // below and ends the run there.
            string sessionId = "";
            try
            {
                sessionId = await smsService.LoginAsync();
            }
            catch (Exception ex)
            {
                L?.Error("Wystapił błąd podczas logowania się do bramki SMS: " + ex.Message);
            }

            // The login call may return this exact text instead of a session id. It is checked
            // before the emptiness test so that the log can point to wrong credentials.
            if (sessionId == "Invalid credentials")
            {
                L?.Error($"Logowanie do usługi SMS nie powiodło się. Błędne dane logowania " +
                         $"\nPopraw parametr: milafen://parametry?szukaj=sms" + "\n");
                return;
            }
            if (string.IsNullOrEmpty(sessionId))
            {
                L?.Error("Logowanie do usługi SMS nie powiodło się. Brak odpowiedzi.");
                return;
            }

            try
            {


                L?.Info("");
                L?.Info("Zalogowano do usługi SMS");
                L?.Info("");


                // Reports are polled before sending, so entries sent in this run are polled only
                // on a later run.
                await PobierzSmsReportsAsync(smsService);

                await WyslijSmsAsync(smsService);

                await PobierzSmsPrzychodzaceAsync(smsService);

                // Logout follows the three gateway steps; everything after it works on the
                // database only.
                await smsService.LogoutAsync(sessionId);

                // Header statuses are recomputed from the entry states the three steps above have
                // just written.
                AktualizujStatusyKorespondencji();

                WypiszOstrzezenia();

                WypiszBledy();

                OdswiezRejestrKorespondnecji();
            }
            catch (Exception ex)
            {
                L?.Error("Wystąpił błąd podczas wykonywania operacji na usłudze bramki SMS: " + ex.Message);
            }
            L?.Info("");
            L?.Info("");
            L?.Info("Wylogowano z usługi SMS");

        }

        /// <summary>
        /// Asks the gateway for the latest delivery report of each entry in state 4, the state
        /// WyslijSmsAsync writes once the gateway accepts a message. Depending on the report, the
        /// entry stays in 4, moves to 2 with the report date, or moves to 3 with an internal
        /// message to its operator. Each entry is handled in its own transaction.
        /// </summary>
        private async Task PobierzSmsReportsAsync(TorveTorService smsService)
        {
            L?.Info("");
            L?.Info("1. Sprawdzenie raportów wysłanych SMS");
            L?.Info("");

            // Pobieranie nagłówka korespondencji
            var korespondencja = DB.GetDbEntities<Korespondencja>(null, 2, ("SMS_DOWYSYLKI_PRZETWORZONY", 4));
            // A null or empty result ends the step; the header query filters on entry state 4, and
            // the loop below still re-checks every entry.
            if (korespondencja == null || korespondencja.Length == 0)
            {
                L?.Info("Brak wiadomości SMS oczekujących na raport wysłania. ");
                return;
            }

            int lp_SMS = 0;
            // This separate count is used only for the "[n/total]" progress text. When it is zero,
            // only a message is logged and the loop still runs over the fetched headers.
            var iloscRaportow = DB.IloscSmsDoSprawdzeniaRaportow();

            if (iloscRaportow > 0)
            {

                L?.Info($"Liczba wiadomości SMS oczekujących na raport wysłania: {iloscRaportow}");
                L?.Info("");
            }
            else
            {
                L?.Info("Brak wiadomości SMS oczekujących na raport wysłania (2).");
            }

            // Iterowanie przez nagłówki korespondencji
            foreach (var cor in korespondencja)
            {
                // Iterowanie przez dziennik korespondencji czyli wiadomości SMS
                foreach (var corDZ in cor.KorespondencjaDziennik)
                {
                    // Headers can hold entries in other states; only entries still awaiting a
                    // report are polled and numbered.
                    if (corDZ.Przetworzony != 4) continue;

                    lp_SMS++;

                    // Wysyłanie zapytania o stan wysłanych wiadomości do bramki SMS
                    var raport = await smsService.GetLatestDeliveryReportAsync(corDZ.Id);

                    // The using declaration disposes the transaction at the end of each inner
                    // iteration, so every entry is committed or rolled back on its own.
                    using var t = DB.StartTransaction(false);

                    // Obsługa błędów podczas odpytania o raport wysyłania SMSa
                    if (raport.DeliveryReportId == -1 && raport.SmsId == -1)
                    {
                        // Both ids equal to -1 are what the code treats as "no report". The entry
                        // keeps state 4 and is polled again on the next run.
                        L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - brak odpowiedzi od serwera lub brak SMS o wskazanym ID w usłudze (milafen://27/{corDZ.Id})");
                        CNT_WARNING_RAPORT_CHECK++;
                        // Wiadomość wewnętrzna

                        if (raport.DeliveryReportType != 500)
                        {

                            // This call sits under the report-type 500 test. For type 500 only the
                            // warning counter and the log line record the problem, and no internal
                            // message is added.
                            DB.DodajWiadomosc(t, 1, -1, corDZ.Idoperatora, $"Błąd podczas wysyłania wiadomości SMS z {cor.Datawpisu:yyyy.MM.dd HH:mm:ss} do {corDZ.Adresat.Kontakt}",
                            $"Brak odpowiedzi od serwera lub brak SMS o wskazanym ID zewnętrznym {corDZ.Id} w usłudze\n Błąd HTTP: {raport.DeliveryReportType}",
                            DateTime.Now, 0, -1, corDZ.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);
                        }


                        // Zatwierdzanie transakcji
                        t.Commit();
                        // Commits the internal message, if any, and skips the switch, leaving the
                        // entry state unchanged.
                        continue;
                    }

                    try
                    {
                        // The switch is on the report type. Types 4, 8, 32, 64, 100 and 102
                        // leave the entry in state 4 so it is polled again later. Types 1 and 103
                        // with a creation date mark it sent (2), with that date as its send date.
                        // Type 1 or 103 without a date falls into default and is treated as an
                        // error (3).
                        switch (raport.DeliveryReportType)
                        {
                            // Wiadomość dostarczona
                            case 1 when !string.IsNullOrEmpty(raport.CreatedAt):
                                // The creation date from the report is stored as the entry's send
                                // date.
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - dostarczono pomyślnie milafen://27/{corDZ.Id} ");

                                // Oznaczanie jako przetworzonej
                                DB.UaktualnijKorespondencjaDziennikWyslano(t, corDZ.Id, 2, raport.CreatedAt);


                                // Archiwizacja
                                if (cor.Archiwizuj == 1)
                                {
                                    // Archiving depends on the header's Archiwizuj flag and
                                    // happens only in this delivered case, not in case 103.
                                    DB.ArchiwizujKorepondencjaDziennik(t, corDZ.Id);
                                }
                                break;

                            // Wystąpił błąd podczas dostarczenia wiadomości przez bramkę.
                            case 2:
                                // A failed delivery, like cases 16, 101 and default, moves the
                                // entry to state 3 with its current Exxid kept. It also adds an
                                // internal message for the entry's operator and counts an error,
                                // after which the entry is no longer polled.
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - błąd podczas dostarczania milafen://27/{corDZ.Id}");

                                CNT_ERROR_RAPORT_CHECK++;
                                // Oznaczanie jako przetworzonej
                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDZ.Id, 3, corDZ.Exxid);

                                // Wiadomość wewnętrzna
                                DB.DodajWiadomosc(t, 1, -1, corDZ.Idoperatora, $"Błąd podczas wysyłania wiadomości SMS z {cor.Datawpisu:yyyy.MM.dd HH:mm:ss} do {corDZ.Adresat.Kontakt}",
                                $"Nie udało się dostarczyć wiadomości SMS - sprawdź czy numer GSM jest poprawny",
                                DateTime.Now, 0, -1, corDZ.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);
                                break;

                            // Wiadomość oczekuje na wysłanie przez bramkę
                            case 4:
                                // Non-final report types, here and in 8, 32, 64, 100 and 102, are
                                // only logged, so the entry stays in state 4 for the next run.
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość oczekuje na wysłanie przez bramkę SMS milafen://27/{corDZ.Id} ");
                                break;

                            // Wiadomość przyjęta przez bramkę
                            case 8:
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość przyjęta przez bramkę SMS milafen://27/{corDZ.Id} ");
                                break;

                            // Wiadomość odrzucona przez bramkę
                            case 16:
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość odrzucona przez bramkę SMS milafen://27/{corDZ.Id}");

                                CNT_ERROR_RAPORT_CHECK++;
                                // Oznaczanie jako przetworzonej
                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDZ.Id, 3, corDZ.Exxid);

                                // Wiadomość wewnętrzna
                                DB.DodajWiadomosc(t, 1, -1, corDZ.Idoperatora, $"Błąd podczas wysyłania wiadomości SMS z {cor.Datawpisu:yyyy.MM.dd HH:mm:ss} do {corDZ.Adresat.Kontakt}",
                                $"Bramka SMS odrzuciła wiadomości SMS - sprawdź czy numer GSM jest poprawny",
                                DateTime.Now, 0, -1, corDZ.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);
                                break;

                            // Wiadomość w toku wysyłania / dostarczania przez bramkę
                            case 32:
                            case 64:
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość jest przetwarzana przez bramkę SMS milafen://27/{corDZ.Id} ");
                                break;

                            // Wiadomość wysłana do bramki - oczekiwanie na raport
                            case 100:
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość wysłana do bramki SMS - oczekiwanie na raport milafen://27/{corDZ.Id}");
                                break;

                            // Wiadomość odrzucona przez bramkę SMS
                            case 101:
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość odrzucona przez bramkę sms {raport.DeliveryReportType} milafen://27/{corDZ.Id}");

                                CNT_ERROR_RAPORT_CHECK++;
                                // Oznaczanie jako przetworzonej
                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDZ.Id, 3, corDZ.Exxid);

                                // Wiadomość wewnętrzna
                                DB.DodajWiadomosc(t, 1, -1, corDZ.Idoperatora, $"Błąd podczas wysyłania wiadomości SMS z {cor.Datawpisu:yyyy.MM.dd HH:mm:ss} do {corDZ.Adresat.Kontakt}",
                                $"Bramka SMS odrzuciła wiadomość SMS - sprawdź czy numer GSM jest poprawny",
                                DateTime.Now, 0, -1, corDZ.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);
                                break;

                            // Wiadomość oczekująca na wysłanie przez bramkę
                            case 102:
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość oczekuje na wysłanie do bramki SMS {raport.DeliveryReportType} milafen://27/{corDZ.Id}");
                                break;

                            // Wiadomość przyjęta do kampanii (info: zostanie wysłana)
                            case 103 when !string.IsNullOrEmpty(raport.CreatedAt):
                                // Like case 1, a campaign acceptance that carries a date marks the
                                // entry as sent with that date, but without the archiving step.
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - wiadomość dodana do kampanii SMS {raport.DeliveryReportType} milafen://27/{corDZ.Id}");


                                DB.UaktualnijKorespondencjaDziennikWyslano(t, corDZ.Id, 2, raport.CreatedAt);
                                break;
                            default:
                                // Any other type ends here as an error with a generic internal
                                // message. This includes 1 or 103 without a creation date, and any
                                // code not listed.
                                L?.Info($" [{lp_SMS}/{iloscRaportow}] SMS do {corDZ.Adresat.Kontakt} - nieznany błąd milafen://27/{corDZ.Id}");

                                CNT_ERROR_RAPORT_CHECK++;
                                // Oznaczanie jako przetworzonej
                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDZ.Id, 3, corDZ.Exxid);

                                // Wiadomość wewnętrzna
                                DB.DodajWiadomosc(t, 1, -1, corDZ.Idoperatora, $"Błąd podczas wysyłania wiadomości SMS z {cor.Datawpisu:yyyy.MM.dd HH:mm:ss} do {corDZ.Adresat.Kontakt}",
                                $"Nieznany błąd podczas wysyłania korespondencji - skontaktuj się z administratorem",
                                DateTime.Now, 0, -1, corDZ.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);
                                break;
                        }

                        // Zatwierdzanie transakcji
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        // An exception rolls back only this entry's changes, so the entry stays in
                        // state 4. The loop then continues with the next entry.
                        L?.Error("Błąd podczas pobierania raportów wysłanych wiadomości SMS: " + ex.Message);
                        t.Rollback();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the entries in state 1 of the pending headers unless the header has expired. An
        /// empty body or a missing mobile number closes the entry in state 3 without a gateway
        /// call. Otherwise the text is sent, and the entry moves to 4 with the gateway id on
        /// success, or to 3 with an internal message on failure. The step stops after LIMIT_WYSYLKI
        /// gateway calls and waits PRZERWA_MIEDZY_WIADOMOSCIAMI ms after each call.
        /// </summary>
        private async Task WyslijSmsAsync(TorveTorService smsService)
        {
            L?.Info("");
            L?.Info("");
            L?.Info("2. Wysyłanie wiadomości SMS");
            L?.Info("");

            // Pobieranie nagłówków korespondencji
            var korespondencja = DB.GetDbEntities<Korespondencja>(null, 2, ("SMS_DOWYSYLKI_PRZETWORZONY", 1));
            if (korespondencja == null || korespondencja.Length == 0)
            {
                L?.Info("Brak wiadomości SMS do wysłania.");
                return;
            }

            // Unlike the report step, a zero count here ends the step even if headers were
            // fetched.
            var iloscSmsDoWyslania = DB.IloscSmsDoWyslania();
            if (iloscSmsDoWyslania > 0)
            {
                L?.Info($"Ilość wiadomości SMS do wysłania: {iloscSmsDoWyslania}");
                L?.Info("");
            }
            else
            {
                L?.Info("Brak wiadomości SMS do wysłania. (2)");
                return;
            }

            // lpSMS numbers every handled entry for the progress text. ileSMSWysylano counts only
            // real gateway calls and is the value compared with the limit.
            int lpSMS = 0;
            int ileSMSWysylano = 0;

            foreach (var cor in korespondencja)
            {
                // A scheduled date at or before 1900-01-01 means no schedule, so validity runs
                // from the entry date; otherwise it runs from the scheduled date. && binds tighter
                // than ||, which gives exactly these two alternatives. Example: validity 60 min,
                // no schedule, entered at 10:00, now 11:01, so the header is expired.
                if (cor.Wysylkatermin <= new DateTime(1900, 1, 1) && DateTime.Now > cor.Datawpisu.AddMinutes(CZAS_WAZNOSCI_SMS_MINUTY) ||
                    cor.Wysylkatermin > new DateTime(1900, 1, 1) && DateTime.Now > cor.Wysylkatermin.AddMinutes(CZAS_WAZNOSCI_SMS_MINUTY))
                {
                    using var t = DB.StartTransaction(false);
                    try
                    {
                        // An expired header gets status 6, and each of its entries still in state
                        // 1 gets an internal message to the header's operator, all in one
                        // transaction.
                        DB.UaktualnijKorespondencjaStatus(t, cor.Id, 6);

                        foreach (var corDz in cor.KorespondencjaDziennik)
                        {
                            if (corDz.Przetworzony == 1)
                            {
                                // Uses the same date choice as the expiry test and shows it in the
                                // message as the order date.
                                var dt = cor.Wysylkatermin > new DateTime(1900, 1, 1) ? cor.Wysylkatermin : cor.Datawpisu;

                                string message = $"W czasie wysyłki wiadomości SMS milafen://27/{corDz.Id} wystąpił problem - wiadomość jest przeterminowana:\n";
                                message += $" - data zlecenia do wysyłki: {dt}\n";
                                message += $" - data próby wysyłki: {DateTime.Now}\n";
                                message += $" - czas ważności wiadomości: {CZAS_WAZNOSCI_SMS_MINUTY} min\n\n";
                                message += $"Jeśli chcesz wydłużyć czas ważności wiadomości - wprowadź zmiany w konfiguracji SMS: milafen://parametry?szukaj=sms\n\n";
                                message += $"Kliknij \"Pokaż element\" aby wyświetlić wiadomość SMS";

                                DB.DodajWiadomosc(t, 1, -1, cor.Idoperatora, $"Nie udało się wysłać SMS {corDz.Nr} - przeterminowana",
                                    message, DateTime.Now, 0, -1, corDz.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);

                                CNT_WARNING_SEND_SMS++;
                                // Komunikat na konsoli
                                L?.Info($" [{++lpSMS}/{iloscSmsDoWyslania}] - Wiadomość jest przeterminowana milafen://27/{corDz.Id}");
                            }
                        }

                        // Oznaczenie korespondncji jako przeterminowanej
                        DB.UaktualnijKorespondencjaDziennikPrzeterminowano(t, cor.Id);
                        // After the commit the header is skipped entirely, and none of its entries
                        // is sent.
                        t.Commit();
                        continue;
                    }
                    catch (Exception ex)
                    {
                        L?.Error("Błąd podczas sprawdzania przeterminowanej korespondencji: " + ex.Message);
                        t.Rollback();
                    }
                }

                foreach (var corDz in cor.KorespondencjaDziennik)
                {
                    // This check comes before every other entry test, so reaching the limit
                    // returns from the whole method. Remaining entries keep state 1 and are sent
                    // on a later run. Only real gateway calls raise the counter.
                    if (ileSMSWysylano == LIMIT_WYSYLKI)
                    {
                        L?.Warning($"Osiągnięto limit wysyłki ({LIMIT_WYSYLKI})");
                        L?.Info($"Osiągnięto limit wysyłki ({LIMIT_WYSYLKI})");
                        return;
                    }
                    

                    // Only an exactly empty body is caught here, and this happens before the state
                    // check. The header gets status 4 and the entry state 3 with Exxid -1, with no
                    // gateway call and no effect on the limit.
                    if (corDz.Uwagi == "")
                    {
                        L?.Info($" [{++lpSMS}/{iloscSmsDoWyslania}] - Wiadomość bez treści milafen://27/{corDz.Id}");
                        CNT_WARNING_SEND_SMS++;

                        
                        using var t = DB.StartTransaction(false);
                        try
                        {
                            // SMS bez tekstu - zamykamy jako przetworzony
                            DB.UaktualnijKorespondencjaStatus(t, cor.Id, 4);
                            DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDz.Id, 3, -1);

                            t.Commit();


                        }
                        catch (Exception ex)
                        {
                            L?.Error("Wystąpił błąd podczas aktualizacji postępu przetwarzania korespondnecji bez treści: " + ex.Message);
                            t.Rollback();
                        }

                        continue;
                    }

                    // Entries not in state 1 are passed over without numbering or logging.
                    if (corDz.Przetworzony == 1)
                    {
                        // An empty mobile number closes the entry in state 3 with an internal
                        // message to its operator. It makes no gateway call, so it does not count
                        // towards the limit.
                        if (corDz.Adresat.Telefonkomorkowy == "")
                        {
                            string message = $"W czasie wysyłki wiadomości SMS milafen://27/{corDz.Id} wystąpił problem - kontakt nie posiada numeru telefonu:\n";
                            message += $" - Uzupełnij dane osoby kontaktowej: milafen://24/{corDz.Adresat.Id}?action=edit\n\n";
                            message += $"Kliknij \"Pokaż element\" aby wyświetlić wiadomość SMS";

                            L?.Info($" [{++lpSMS}/{iloscSmsDoWyslania}] - Adresat nie posiada numeru GSM milafen://27/{corDz.Id}");

                            CNT_WARNING_SEND_SMS++;
                            
                            using var tGsm = DB.StartTransaction(false);
                            try
                            {
                                // Wiadomość wewnętrzna na temat braku numeru GSM
                                DB.DodajWiadomosc(tGsm, 1, -1, corDz.Idoperatora, $"Nie udało się wysłać SMS {corDz.Nr} - brak GSM", message,
                                    DateTime.Now, 0, -1, corDz.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);

                                // Oznaczanie jako przetworzonej
                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(tGsm, corDz.Id, 3, -1);

                                tGsm.Commit();


                            }
                            catch (Exception ex)
                            {
                                L?.Error("Wystąpił błąd podczas wysyłania wiadomości wewnętrznej o osobie bez numeru GSM: " + ex.Message);
                                tGsm.Rollback();
                            }
                            continue;
                        }

                        // Kodowanie na CP1250 i dekodowanie na UTF-8
                        var encodedBytes = Encoding.GetEncoding(1250).GetBytes(corDz.Uwagi);
                        // The body is encoded to code page 1250 bytes, and those bytes are read
                        // back as UTF-8 before sending. Plain ASCII text comes out unchanged;
                        // other bytes follow the UTF-8 decoding rules. Encoding.GetEncoding(1250)
                        // throws if that code page is not available at runtime.
                        var text = Encoding.UTF8.GetString(encodedBytes);

                        // Wywołanie metody do wysyłania SMS w klasie TorveTorService
                        var smsResult = await smsService.SendSmsAsync(BRAMKASMS_NUMER, corDz.Adresat.Telefonkomorkowy, text, corDz.Id);

                        // Rozpocznij transakcję
                        using var t = DB.StartTransaction(false);
                        // Zwiększ ilość wysłanych smsów w tej sesji
                        ileSMSWysylano++;
                        // The counter is raised right after the call and before the result is
                        // checked, so failed attempts also use up the limit.
                        try
                        {


                            // Sprawdzenie rezultatu wysyłki SMS
                            if (smsResult.status == 100 && smsResult.smsId > 0)
                            {
                                // Aktualizowanie statusu w bazie danych, jeśli wysyłka się powiodła

                                DB.UaktualnijKorespondencjaStatus(t, cor.Id, 2);
                                // Success requires status 100 and a positive gateway id. The
                                // header goes to status 2 and the entry to state 4 with that id,
                                // which hands the entry to the report step of a later run.
                                L?.Info($" [{++lpSMS}/{iloscSmsDoWyslania}] SMS - wysyłanie milafen://27/{corDz.Id} do {corDz.Adresat.Kontakt}");

                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDz.Id, 4, smsResult.smsId.Value);

                            }
                            else
                            {
                                // Any other result closes the entry in state 3 with Exxid -1, adds
                                // an internal message to the entry's operator and counts a send
                                // error.
                                L?.Info($" [{++lpSMS}/{iloscSmsDoWyslania}] SMS - błąd wysyłki milafen://27/{corDz.Id} do {corDz.Adresat.Kontakt} tresc: {corDz.Uwagi}");

                                CNT_ERROR_SEND_SMS++;
                                // Error - oznaczanie jako przetworzonej

                                
                                DB.UaktualnijKorespondencjaDziennikPrzetworzono(t, corDz.Id, 3, -1);

                                // Zdarzenie wewnętrzne
                                DB.DodajWiadomosc(t, 1, -1, corDz.Idoperatora, $"Nie udało się wysłać wiadomości SMS z {cor.Datawpisu:yyyy.MM.dd HH:mm:ss} do {corDz.Adresat.Kontakt}", $"Odpowiedź z bramki SMS inna niż oczekiwana",
                                    DateTime.Now, 0, -1, corDz.Id, (int)Tables.Id.KORESPONDENCJADZIENNIK);
                            }

                            // Zatwierdzanie transakcji
                            t.Commit();

                        }
                        catch (Exception ex)
                        {
                            // The gateway call has already happened and been counted; only the
                            // database update is undone, so the entry stays in state 1.
                            L?.Error("Błąd podczas wysyłania wiadomości: " + ex.Message);
                            t.Rollback();

                        }

                        // Przerwa między wysłaniem kolejnej wiadomości
                        if (PRZERWA_MIEDZY_WIADOMOSCIAMI > 0)
                        {
                            // The pause follows every gateway call, successful or not, but not the
                            // entries skipped without a call. Task.Delay takes the value in
                            // milliseconds.
                            await Task.Delay(PRZERWA_MIEDZY_WIADOMOSCIAMI);
                        }
                    }
                }
            }
        }




        /// <summary>
        /// Imports incoming messages from the gateway inbox for the configured number of days back.
        /// Messages whose gateway id is already stored on an imported entry are skipped. The rest
        /// are matched to a contact by phone number, and only a contact linked to a contractor
        /// produces a new correspondence, owned by that contractor's manager or, if there is none,
        /// by DOMYSLNY_OPERATOR_SMS. Unknown, ambiguous or contractor-less senders only get an
        /// internal notice to the default operator and are met again on each run inside the window.
        /// </summary>
        private async Task PobierzSmsPrzychodzaceAsync(TorveTorService smsService)
        {
            L?.Info("");
            L?.Info("");
            L?.Info("3. Pobieranie odebranych sms");
            L?.Info("");

            // Counts every inbox message handled, skipped ones included. The inbox is read from
            // today minus the configured days up to tomorrow, both as yyyy-MM-dd; with 3 days on
            // the 10th, that is the 7th to the 11th.
            int iloscPobranychSMS = 0;

            HashSet<int> administratorzy = new();

            // Zmienna korespondencjaSMS przechowuje listę wiadomości otrzymanych z bramki SMS,
            // każdą w formie słownika (m.in. id, message, sender_phone_number, created_at)
            var korespondencjaSMS = await smsService.GetSmsInBoxAsync(DateTime.Now.AddDays(-KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ).ToString("yyyy-MM-dd"), DateTime.Now.AddDays(1).ToString("yyyy-MM-dd")); // wyszukiwanie od x-dni Do jutra
            // Zmienna wiadomosciMilaFen przechowuje listę identyfikatorów zewnętrznych wiadomości SMS zaimportowanych w ciągu X-dni wstecz - zgodnie z parametrem KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ
            List<int> wiadomosciMilaFen = new();
            // Pobranie wiadomości sms z bazy MilaFen za X-dni
            var wiadomosciDb = DB.GetDbEntities<KorespondencjaDziennik>(("SMS_PRZYCHODZACE_POBRANE", 1), ("DATA_WYSLANIA_ODEBRANEGO_SMS", DateTime.Now.AddDays(-KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ).ToString("yyyy-MM-dd")));

            // Przygotowanie do porównania wiadomości w bazie MilaFen z wiadomościami w tabeli bramki SMS za X-dni
            foreach (var wiadomoscBrama in wiadomosciDb)
            {
                // Pobranie identyfikatora zewnętrznego wiadomości bramki SMS za X-dni
                wiadomosciMilaFen.Add(wiadomoscBrama.Exxid);
            }

            // Porównywanie wiadomości bramki z wiadomościami MilaFen
            foreach (var sms in korespondencjaSMS)
            {
                // Pobranie id
                string id = sms["id"];

                // Pomijamy wiadomości pobrane wcześniej - Zdjęcie z listy w trakcie porównania 
                if (wiadomosciMilaFen.Contains(Extensions.ToIntDef(id, 0)))
                {
                    // Removing the matched id means each stored id excuses exactly one inbox
                    // entry.
                    wiadomosciMilaFen.Remove(Extensions.ToIntDef(id, 0));
                    continue;
                }

                // Pobranie wiadomości
                string message = sms["message"];
                // Przygotowanie do zapisanie wiadomości w bazie MilaFen - Proces dekodowania i kodowania wiadomości SMS, w ten mechanizm jest wkodowany menager bazy danych 
                var msgCP1250 = Encoding.UTF8.GetBytes(message);

                // Pobranie numeru telefonu wysyłającego wiadomość SMS
                string numer = sms["sender_phone_number"];
                // Pobranie daty wysłania wiadomości SMS
                string dataWyslania = sms["created_at"];


                // Czasem wiadomości przychodzą od numeru ukrytego, czasem od mylnego operatora - takie wiadomości przepuszczamy
                if (UproscNumerTelefonu(numer) == "")
                {
                    // UproscNumerTelefonu returns empty for a null or empty sender, or for one
                    // made only of separators. Such messages are counted and skipped without
                    // opening a transaction.
                    L?.Info($" [{++iloscPobranychSMS}] - wiadomość od nadawcy bez numeru telefonu");
                    continue;

                }
                else
                {
                    // Rozpocznij transakcję
                    using var t = DB.StartTransaction(false);

                    try
                    {


                        string tempMsg = "";
                        // Pobranie operatora bazy danych MilaFen na podstawie numeru telefonu nadawcy wiadomości
                        var idWysylajacego = PobierzIdWysylajacego(t, numer, ref tempMsg);

                        // The contact is read even for the ids -1 and -2; only the default branch
                        // uses it.
                        var kontakt = DB.GetDbEntity<Kontakty>(t, 2, ("ID", idWysylajacego));

                        // Created for each message but used only when a new correspondence needs a
                        // number.
                        var numeracja = new Numeracja(GDB, P);

                        // Parsowanie daty wysłania wiadomości
                        if (!DateTimeOffset.TryParse(dataWyslania, out var nadejscieWiadomosci))
                        {
                            // An unparsable creation date counts a warning and skips the message.
                            // The commit closes the transaction, which so far holds only the phone
                            // lookups.
                            L?.Info($" [{++iloscPobranychSMS}] Nieprawidłowa data wysłania: {dataWyslania}. Pomijam wiadomość od {numer}.");
                            // Zdjęcie transakcji
                            CNT_WARNING_RECIVE_SMS++;
                            t.Commit();
                            continue;
                        }

                        // Określenie daty wiadomości - bez uwzględnienia czasu letniego i zimowego
                        // Data wiadomości
                        string dataWiadomosci = nadejscieWiadomosci.ToString("dd.MM.yyyy");
                        // The date and time come from the offset's own clock as sent by the
                        // gateway, with no conversion to local time. TimeOfDay prints as hh:mm:ss,
                        // plus a fraction when there is one.
                        string czasWiadomosci = nadejscieWiadomosci.TimeOfDay.ToString();

                        // Wiadomość jako temat wiadomości wewnętrznej
                        string tematWiadomosciWewn = $"Wiadomość SMS od {numer} wysłana {dataWiadomosci} {czasWiadomosci}";
                        // Wiadomość jako temat wiadomości wewnętrznej - wersja UTF8
                        var tematWiadomosciWewnUTF8 = $"Od {numer} wysłana {dataWiadomosci} {czasWiadomosci}";
                        // These UTF-8 bytes serve both as the stored subject of a new
                        // correspondence and as the duplicate key for
                        // SprawdzCzyJestKorespondencja.
                        var tematWiadomosciWewnUTF8Encode = Encoding.UTF8.GetBytes(tematWiadomosciWewnUTF8);

                        // The -2 case must stay before <= 0, because that pattern would also match
                        // -2.
                        switch (idWysylajacego)
                        {
                            case -2: // Numer niejednoznaczny - więcej niż 1 egzemplarz numeru
                                DB.L?.Info($" [{++iloscPobranychSMS}] Wiadomość z niejednoznacznego numeru " + numer + " milafen://24?telefon=" + UsunKierunkowy(numer) + "&szukaj=1");

                                CNT_WARNING_RECIVE_SMS++;

                                tematWiadomosciWewn = $"Nie pobrana wiadomość SMS (od " + numer + $" z {dataWiadomosci} {czasWiadomosci}) - niejednoznaczny numer";
                                string trescWiadomosciWewn = "";

                                trescWiadomosciWewn += $"Nie udało się pobrać wiadomości SMS od {numer} z dnia {dataWiadomosci} {czasWiadomosci} gdyż numer nadawcy jest niejednoznaczny.\n";
                                trescWiadomosciWewn += $"Usuń powtórzenia numeru telefonu z bazy: milafen://24?telefon=" + UsunKierunkowy(numer) + "&szukaj=1 \n\n";
                                trescWiadomosciWewn += $"Treść wiadomości: \n{message}\n\n";
                                trescWiadomosciWewn += $"Wiadomość NIE została pobrana";

                                // Both outcomes commit and move on to the next message. A false
                                // result only means the same subject already exists for that
                                // operator, so repeated runs over the window do not duplicate the
                                // notice.
                                if (wysylanieWiadomosciWewn(t, tematWiadomosciWewn, trescWiadomosciWewn, DOMYSLNY_OPERATOR_SMS, administratorzy, -1, -1))
                                {
                                    t.Commit();
                                    continue;
                                }

                                t.Commit();
                                continue;

                            case <= 0: // Numer nieznany - brak żadnego egzemplarza numeru
                                // Covers -1 from the lookup and any other non-positive id. The
                                // message is not imported, so it comes back on each run while it
                                // stays inside the window.
                                DB.L?.Info($" [{++iloscPobranychSMS}] Wiadomość z nieznanego numeru " + numer + " milafen://24?action=add&telefonkomorkowy=" + UsunKierunkowy(numer));

                                CNT_WARNING_RECIVE_SMS++;
                                tematWiadomosciWewn = $"Nie pobrana wiadomość SMS (od " + numer + $" z {dataWiadomosci} {czasWiadomosci}) - nieznany numer";
                                trescWiadomosciWewn = "";

                                trescWiadomosciWewn += $"Nie udało się pobrać wiadomości SMS od {numer} z dnia {dataWiadomosci} {czasWiadomosci} gdyż numer nadawcy nie istnieje w bazie MilaFen\n";
                                trescWiadomosciWewn += $"Dodaj osobę kontaktową: milafen://24?action=add&telefonkomorkowy=" + UsunKierunkowy(numer) + "\n\n";
                                trescWiadomosciWewn += $"Treść wiadomości:\n{message}\n\n";
                                trescWiadomosciWewn += $"Wiadomość NIE została pobrana";

                                if (wysylanieWiadomosciWewn(t, tematWiadomosciWewn, trescWiadomosciWewn, DOMYSLNY_OPERATOR_SMS, administratorzy, -1, -1))
                                {
                                    t.Commit();
                                    continue;
                                }

                                t.Commit();
                                continue;



                            default:
                                // Numer jest poprawny - wiemy do jakiej osoby kontaktowej należy numer
                                if (kontakt.Idkontrahenta < 0)
                                {
                                    // A contact without a contractor is reported like an unknown
                                    // number and is not imported.
                                    L?.Info($" [{++iloscPobranychSMS}] Wiadomość od " + kontakt.Kontakt + " (brak kontrahenta) z numeru " + numer + " milafen://24/" + kontakt.Id);
                                    CNT_WARNING_RECIVE_SMS++;


                                    tematWiadomosciWewn = $"Nie pobrana wiadomość SMS (od " + numer + $" z {dataWiadomosci} {czasWiadomosci}) - brak kontrahenta przy osobie kontaktowej";
                                    trescWiadomosciWewn = "";

                                    trescWiadomosciWewn += $"Nie udało się pobrać wiadomości SMS od {kontakt.Kontakt} gdyż osoba kontaktowa nie jest przypisana do żadnego kontrahenta!\n";
                                    trescWiadomosciWewn += $"Przypisz osobę kontaktową do kontrahenta: milafen://24/" + kontakt.Id + "\n\n";
                                    trescWiadomosciWewn += $"Treść wiadomości:\n{message}\n\n";
                                    trescWiadomosciWewn += $"Wiadomość NIE została pobrana";

                                    if (wysylanieWiadomosciWewn(t, tematWiadomosciWewn, trescWiadomosciWewn, DOMYSLNY_OPERATOR_SMS, administratorzy, -1, -1))
                                    {
                                        t.Commit();
                                        continue;
                                    }

                                    t.Commit();
                                    continue;
                                }

                                // The manager of the contact's contractor becomes the owner of the
                                // new correspondence; a negative id means no manager is assigned.
                                var idOperator = kontakt.Kontrahent.Idmanagera;
                                var idKontrahent = kontakt.Idkontrahenta;

                                // Jeżeli kontrachent nie posiada operatora, to przypisujemy wiadomość do kierownika - nikt za niego nie przejmie odpowiedzialności
                                if (idOperator < 0)
                                {
                                    // Without a manager, both the correspondence and the internal
                                    // notice go to the default operator.
                                    string tresc = $"Wiadomość od {kontakt.Kontakt} ({kontakt.Kontrahent.Skrotnazwy}) milafen://25/" +
                                        kontakt.Idkontrahenta + "?action=card (brak prowadzącego)\n\n" +
                                            $"Treść wiadomości:\n{message}";

                                    // Sprawdzanie czy została już dodana wiadomość do korespondencji
                                    if (DB.SprawdzCzyJestKorespondencja(t, idWysylajacego, tematWiadomosciWewnUTF8Encode, DOMYSLNY_OPERATOR_SMS) == 1)
                                    {
                                        // Zdjęcie transakcji
                                        t.Commit();
                                        continue;
                                    }

                                    // The number is requested only after the duplicate check, so a
                                    // skipped duplicate never asks for one.
                                    string nrKor = numeracja.PobierzNumer((int)Tables.Id.KORESPONDENCJA, t);

                                    // Dodanie wiadomości SMS do korespondencji na podstawie numeru telefonu, który odnaleźliśmy powyżej
                                    int korespondencjaId = DB.SP_DODAJKORESPONDENCJA(t, dataWyslania, idKontrahent, idWysylajacego,
                                        msgCP1250, nrKor, DOMYSLNY_OPERATOR_SMS, tematWiadomosciWewnUTF8Encode);

                                    // Aktualizujemy informację o tym jaki został _id wiadomości SMS odebranej z bramki po jej pobraniu
                                    DB.UaktualnijKorespondencjaDziennikExxid(t, korespondencjaId, Extensions.ToIntDef(id, 0));

                                    // The return value is not used here. The notice links to the
                                    // new correspondence by table id and record id.
                                    wysylanieWiadomosciWewn(t, tematWiadomosciWewn, tresc, DOMYSLNY_OPERATOR_SMS, administratorzy, (int)Tables.Id.KORESPONDENCJA, korespondencjaId);

                                    DB.L?.Info($" [{++iloscPobranychSMS}] milafen://26/" + korespondencjaId + $" - Wiadomość od {kontakt.Kontakt} ({kontakt.Kontrahent.Skrotnazwy})");

                                    break;

                                }

                                // Utworzenie treści wiadomości wewnętrznej
                                string trescA = $"Wiadomość od {kontakt.Kontakt} ({kontakt.Kontrahent.Skrotnazwy}) milafen://25/" +
                                        kontakt.Idkontrahenta + "?action=card\n\n" +
                                            $"Treść wiadomości:\n{message}";

                                // Same duplicate guard as the branch above, but keyed on the
                                // manager as the operator.
                                if (DB.SprawdzCzyJestKorespondencja(t, idWysylajacego, tematWiadomosciWewnUTF8Encode, idOperator) == 1)
                                {
                                    // Zdjęcie transakcji
                                    t.Commit();
                                    continue;
                                }

                                // After the insert, the gateway id is stored on the new entry.
                                // This is what lets the id comparison at the start of the method
                                // skip the message on later runs.
                                string nrKor2 = numeracja.PobierzNumer((int)Tables.Id.KORESPONDENCJA, t);

                                // Dodanie wiadomości SMS do korespondencji na podstawie numeru telefonu, który odnaleźliśmy powyżej
                                int korespondencjaId2 = DB.SP_DODAJKORESPONDENCJA(t, dataWyslania, idKontrahent, idWysylajacego,
                                    msgCP1250, nrKor2, idOperator, tematWiadomosciWewnUTF8Encode);

                                // Aktualizujemy informację o tym jaki został _id wiadomości SMS odebranej z bramki po jej pobraniu
                                DB.UaktualnijKorespondencjaDziennikExxid(t, korespondencjaId2, Extensions.ToIntDef(id, 0));

                                // Wysłanie wiadomości do osoby odpowiedzialnej za kontrahenta - menadżera
                                wysylanieWiadomosciWewn(t, tematWiadomosciWewn, trescA, idOperator, administratorzy, (int)Tables.Id.KORESPONDENCJA, korespondencjaId2);

                                DB.L?.Info($" [{++iloscPobranychSMS}] milafen://26/" + korespondencjaId2 + $" - Wiadomość od {kontakt.Kontakt} ({kontakt.Kontrahent.Skrotnazwy})");
                                break;


                        }


                        // Reached only after the break from the default branch; every other path
                        // has already committed and continued.
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failure rolls back only this message. Its gateway id was not stored,
                        // so it is tried again on the next run within the window.
                        L?.Error("Podczas pobierania wiadomości przychodzących wystapił błąd: " + ex.Message);
                        t.Rollback();
                    }
                }
            }

            if (iloscPobranychSMS == 0)
            {
                DB.L?.Info("Brak nowych wiadomości SMS do pobrania z bramki SMS. ");
            }
        }



        // Aktualizacja statusów nagłówków korespondencji
        private void AktualizujStatusyKorespondencji()
        {
            // Recomputes the status of the headers selected by the SMS_AKTUALIZACJA_STATUSOW
            // filter. A header gets status 4 when CzyJestRaportDlaKazdejKorespondencjiDziennik
            // returns 1 for state 3, and 3 otherwise. Each header has its own transaction, so one
            // failure leaves the others updated.
            L?.Info("");
            L?.Info("");
            L?.Info("4. Aktualizacja statusów korespondencji");
            L?.Info("");

            // Pobieranie nagłówków korespondencji
            var korespondencja = DB.GetDbEntities<Korespondencja>(null, 2, ("SMS_AKTUALIZACJA_STATUSOW", 0));
            if (korespondencja == null || korespondencja.Length == 0)
            {
                L?.Info("Brak nagłówków korespondencji do aktualizacji. ");
                return;
            }
            int iloscKorespondencji = 0;

            // Iterowanie przez nagłówki korespondencji
            foreach (var cor in korespondencja)
            {
                // Transakcja - Nie ma potrzeby przerywać transakcji jeżeli jeden dokument się nie powiedzie
                using var t = DB.StartTransaction(false);

                try
                {
                    // Sprawdzenie - czy istnieie chociaż jeden raport w dzienniku
                    var c = DB.CzyJestRaportDlaKazdejKorespondencjiDziennik(t, cor.Id, 3);

                    // Any result other than 1 gives status 3.
                    if (c == 1)
                    {
                        // Dodanie jako zakończonej
                        DB.UaktualnijKorespondencjaStatus(t, cor.Id, 4);
                    }
                    else
                    {
                        // Dodanie jako do poprawy
                        DB.UaktualnijKorespondencjaStatus(t, cor.Id, 3);
                    }

                    // Counts only headers whose transaction reaches the commit.
                    iloscKorespondencji++;

                    t.Commit();
                }
                catch (Exception ex)
                {
                    L?.Error("Błąd podczas sprawdzaniu stanu i aktualizacji statusu korespondencji: " + ex.Message);
                    t.Rollback();
                }
            }

            L?.Info($"Ilość zaktualizowanych nagłówków korespondencji: {iloscKorespondencji} ");
        }

        /// <summary>
        /// Adds one internal message for theOperator unless one with the same subject already
        /// exists for that operator, and returns whether it added it. The -1 defaults mean no
        /// linked object. DodajWiadomosc takes the object id before the table id, the reverse of
        /// this method's parameter order.
        /// </summary>
        private bool wysylanieWiadomosciWewn(IDbTransaction t, string tematWiadomosciWewn, string trescWiadomoscWewn, int theOperator, HashSet<int> grupaAdministratorow, int idTabeli = -1, int IdObiektu = -1)
        {
            // Sprawdzanie czy została już dodana wiadomość do korespondencji
            if (DB.SprawdzCzyJestWiadomosc(t, theOperator, tematWiadomosciWewn) == 1)
            {
                return false;
            }

            DB.DodajWiadomosc(t, 1, -1, theOperator, tematWiadomosciWewn, trescWiadomoscWewn, DateTime.Now, 0, -1, IdObiektu, idTabeli);
            return true;
        }

        /// <summary>
        /// Reduces a phone number to a comparable form. It removes every "+48", strips spaces,
        /// tabs, '-', '.', '+' and '_', then keeps the last 9 characters. Example: "+48
        /// 600-100-200" gives "600100200", and "0048600100200" has no "+48" and is cut to
        /// "600100200". Shorter results are returned as they are, and other characters such as
        /// brackets stay.
        /// </summary>
        public static string UproscNumerTelefonu(string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return "";
            }

            // Usuwam prefix +48 jeżeli występuje
            number = number.Replace("+48", "");

            foreach (char c in new char[] { ' ', '\t', '-', '.', '+', '_' })
            {
                number = number.Replace(c.ToString(), "");
            }

            // Pozostawiamy ostatnie 9 cyfr numeru
            if (number.Length >= C_NR_LENGTH)
            {
                number = number.Substring(number.Length - C_NR_LENGTH, C_NR_LENGTH);
            }
            return number;
        }

        /// <summary>
        /// Parses with libphonenumber, using Poland as the default region, and returns the national
        /// number as digits; "+48 600 100 200" gives "600100200". If parsing throws, all non-digits
        /// are dropped instead, so a country code stays in the result. The result is used only to
        /// build search and add links.
        /// </summary>
        public static string UsunKierunkowy(string numer)
        {
            // Utwórz instancję PhoneNumberUtil
            PhoneNumberUtil phoneUtil = PhoneNumberUtil.GetInstance();

            try
            {
                // Parsowanie numeru do obiektu PhoneNumber
                PhoneNumber parsedNumber = phoneUtil.Parse(numer, "PL");

                // Zwraca numer narodowy bez kierunkowego
                ulong nationalNumber = parsedNumber.NationalNumber;
                return nationalNumber.ToString();
            }
            catch
            {
                // W przypadku błędu - zwróć same cyfry numeru
                return new string(numer.Where(c => char.IsDigit(c)).ToArray());
            }
        }

        /// <summary>
        /// Looks the sender up in three forms of the reduced number: as it is, with "00" in front,
        /// and with "+" in front, stopping at the first form that finds anything. One hit returns
        /// that contact id, several hits return -2 and set message, and no hit in all three forms
        /// returns -1. Example: "+48600100200" is reduced to "600100200" and searched in that form
        /// first.
        /// </summary>
        private int PobierzIdWysylajacego(IDbTransaction t, string numer, ref string message)
        {
            message = "";
            var s = UproscNumerTelefonu(numer);

            var ilSprawdzen = DB.SP_SZUKAJTELEFON(t, s);
            if (ilSprawdzen.Count == 0)
            {
                // jeżeli bez prefiksu nie wyszło spróbuj z 00
                ilSprawdzen = DB.SP_SZUKAJTELEFON(t, "00" + s);
                if (ilSprawdzen.Count == 0)
                {
                    // jeżeli z 00 nie wyszło spróbuj z +
                    ilSprawdzen = DB.SP_SZUKAJTELEFON(t, "+" + s);
                    if (ilSprawdzen.Count == 0)
                    {
                        return -1;
                    }
                    else if (ilSprawdzen.Count > 1)
                    {
                        message = "Numer telefonu jest niejednoznaczny: +" + s;
                        return -2;
                    }
                    else
                    {
                        return ilSprawdzen.First();
                    }
                }
                else if (ilSprawdzen.Count > 1)
                {
                    message = "Numer telefonu jest niejednoznaczny: 00" + s;
                    return -2;
                }
                else
                {
                    return ilSprawdzen.First();
                }
            }
            else if (ilSprawdzen.Count > 1)
            {
                message = "Numer telefonu jest niejednoznaczny: " + s;
                return -2;
            }
            else
            {
                return ilSprawdzen.First();
            }
        }



        /// <summary>
        /// Prints one warning line per non-zero counter and nothing when all counters are zero.
        /// </summary>
        public void WypiszOstrzezenia()
        {
            if (CNT_WARNING_RAPORT_CHECK > 0 || CNT_WARNING_SEND_SMS > 0 || CNT_WARNING_RECIVE_SMS > 0)
            {
                if (CNT_WARNING_RAPORT_CHECK > 0)
                    L?.Warning($"- Ostrzeżenia podczas pobierania raportów: {CNT_WARNING_RAPORT_CHECK}");
                if (CNT_WARNING_SEND_SMS > 0)
                    L?.Warning($"- Ostrzeżenia podczas wysyłania SMS: {CNT_WARNING_SEND_SMS}");
                if (CNT_WARNING_RECIVE_SMS > 0)
                    L?.Warning($"- Ostrzeżenia podczas odbierania SMS: {CNT_WARNING_RECIVE_SMS}");
                
            }
        }

        /// <summary>
        /// Same pattern as WypiszOstrzezenia, at error level.
        /// </summary>
        public void WypiszBledy()
        {
            if (CNT_ERROR_RAPORT_CHECK > 0 || CNT_ERROR_SEND_SMS > 0 || CNT_ERROR_RECIVE_SMS > 0)
            {
                if (CNT_ERROR_RAPORT_CHECK > 0)
                    L?.Error($"- Błędy podczas pobierania raportów: {CNT_ERROR_RAPORT_CHECK}");

                if (CNT_ERROR_SEND_SMS > 0)
                    L?.Error($"- Błędy podczas wysyłania SMS: {CNT_ERROR_SEND_SMS}");

                if (CNT_ERROR_RECIVE_SMS > 0)
                    L?.Error($"- Błędy podczas odbierania SMS: {CNT_ERROR_RECIVE_SMS}");
            }
        }


        /// <summary>
        /// The commit is in finally, so it runs even when the refresh throws; the exception then
        /// reaches the handler in RunAsync.
        /// </summary>
        public void OdswiezRejestrKorespondnecji()
        {
            using var t = DB.StartTransaction(false);
            try
            {
                DB.OdswiezRejestrKorespondnecji(t);

            }
            finally
            {
                t.Commit();
            }
        }
        /// <summary>
        /// Runs a two-stage check. The OS must first report an available network interface, and
        /// then a ping with a 2-second timeout must succeed. The target comes from the "ping"
        /// switch read by Utils.Env.WartoscPrzelacznika, with the default given in the call. Any
        /// exception, such as a host that cannot be resolved, gives false.
        /// </summary>
        public bool JestPolaczenieInternetowe()
        {
            // Sprawdzenie AKTYWNYCH połączeń sieciowych
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            try
            {
                // Szybki test dostępu do internetu
                 using (var ping = new Ping())
                 {
                     var reply = ping.Send(Utils.Env.WartoscPrzelacznika("ping", "8.8.8.8"), 2000); // adres z przełącznika -ping, domyślnie Google DNS, 2s timeout
                     return reply.Status == IPStatus.Success;
                 }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the gateway parameters inside one transaction, then validates and normalises them.
        /// Any failure is logged and returns false, which makes OnStart fail. The five numeric
        /// parameters are parsed in a fixed chain and all must parse; the four text ones need only
        /// be non-empty.
        /// </summary>
        private bool GetKonf()
        {
            // Wczytuje konfigurację do obslługi połączenia z bramką SMS
            using var t = DB.StartTransaction(false);

            try
            {
                // ?.ToString() turns a missing parameter into null, which the emptiness check
                // after the try rejects.
                BRAMKASMS_ENDPOINT = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_ADRES")?.ToString();
                BRAMKASMS_LOGIN = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_LOGIN")?.ToString();
                BRAMKASMS_HASLO = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_HASLO")?.ToString();
                BRAMKASMS_NUMER = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_NUMER")?.ToString();

                bool parametryPoprawne = false;

                var waznoscSMS = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_WAZNOSC")?.ToString();
                // TryParse writes straight into the fields. A null or non-numeric value stops the
                // chain, leaving that field at 0 and the later ones unparsed.
                if (int.TryParse(waznoscSMS, out CZAS_WAZNOSCI_SMS_MINUTY))
                {
                    var limitWysylki = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_LIMIT")?.ToString();
                    if (int.TryParse(limitWysylki, out LIMIT_WYSYLKI))
                    {
                        var idSmsOperator = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_IDOPERATORA")?.ToString();
                        if (int.TryParse(idSmsOperator, out DOMYSLNY_OPERATOR_SMS))
                        {
                            var przerwa = P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_PRZERWA")?.ToString();
                            if (int.TryParse(przerwa, out PRZERWA_MIEDZY_WIADOMOSCIAMI))
                            {
                                if (int.TryParse(P.GetValue(t, "C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ")?.ToString(), out KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ))
                                {
                                    // Powodzenie!!!
                                    parametryPoprawne = true;
                                }
                            }

                        }
                    }
                }

                // Returning here leaves the transaction uncommitted; the using declaration
                // disposes it.
                if (!parametryPoprawne)
                {
                    L?.Error("Jeden lub więcej parametrów związany z bramką SMS jest nieprawidłowo skonfigurowany -> milafen://parametry?szukaj=sms\n");
                    return false;
                }

                t.Commit();

            }
            catch (Exception ex)
            {
                L?.Error("Podczas pobierania parametrów związanych z bramką SMS wystapił błąd: " + ex.Message);
                t.Rollback();
                return false;
            }

            // DOMYSLNY_OPERATOR_SMS must be positive because incoming messages without a manager
            // are assigned to it.
            if (BRAMKASMS_ENDPOINT.IsNullOrEmpty() ||
                BRAMKASMS_LOGIN.IsNullOrEmpty() ||
                BRAMKASMS_HASLO.IsNullOrEmpty() ||
                BRAMKASMS_NUMER.IsNullOrEmpty() ||
                DOMYSLNY_OPERATOR_SMS <= 0)
            {
                L?.Error($"Parametry dotyczące korespondencji SMS nie zostały uzupełnione!!!\n" +
                          "Wymagane parametry: \n" +
                          " - Adres API bramki SMS\n" +
                          " - Login do bramki SMS\n" +
                          " - Hasło do bramki SMS\n" +
                          " - Numer do wysyłki z bramki SMS\n" +
                          " - Domyślny operator dla wiadomości SMS\n" +
                          $"Skonfiguruj parametry -> milafen://parametry?szukaj=sms\n");
                return false;
            }

            // Upewnij się, że adres API bramki SMS (endpoint) zaczyna się od https://
            if (!BRAMKASMS_ENDPOINT.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                BRAMKASMS_ENDPOINT = "https://" + BRAMKASMS_ENDPOINT.TrimStart('/');
            }

            // Pozostawienie samych cyfr w numerze do wysyłki
            BRAMKASMS_NUMER = Regex.Replace(BRAMKASMS_NUMER, "[^\\d]", "");
            // After only digits are kept, either 9 digits or 11 digits starting with 48 are
            // accepted. "+48 123 456 789" becomes "48123456789" and passes, while "123 45" fails.
            if (BRAMKASMS_NUMER.Length != C_NR_LENGTH && (BRAMKASMS_NUMER.Length != 11 || !BRAMKASMS_NUMER.StartsWith("48")))
            {
                L?.Error($"Numer do wysyłki z bramki SMS jest nieprawidłowy !!!\n" +
                          "Przykładowe dane: 123456789 lub 48123456789\n" +
                          $"Popraw parametr: milafen://parametry?szukaj=sms\n");
                return false;
            }

            // The pause is in milliseconds and must lie between 500 and 5000 inclusive.
            if (PRZERWA_MIEDZY_WIADOMOSCIAMI < 500 || PRZERWA_MIEDZY_WIADOMOSCIAMI > 5000)
            {
                L?.Error($"Zakres parametru \"Przerwa między wysyłaniem kolejnych SMS [ms]\" wynosi 500-5000 [ms] !!!\n" +
                          "Popraw parametr: milafen://parametry?szukaj=sms");
                return false;
            }

            // Obliczanie limtu SMS w jednym uruchomieniu skryptu - jeżeli limit nie został skonfigurowany samodzielnie
            if (LIMIT_WYSYLKI == 0)
            {
                // The default limit fills ten minutes: 600000 divided by the pause, rounded down.
                // A 700 ms pause gives 857 messages, and 1000 ms gives 600.
                LIMIT_WYSYLKI = (int)Math.Floor(600000 / (decimal)PRZERWA_MIEDZY_WIADOMOSCIAMI);
            }
            // The pause times the limit must not exceed ten minutes. With a 1000 ms pause, a
            // configured limit of 700 gives 700000 ms and is rejected, and the message shows 600
            // as the maximum.
            if ((PRZERWA_MIEDZY_WIADOMOSCIAMI * LIMIT_WYSYLKI) > (600 * 1000))
            {
                L?.Error($"Czas trwania wysyłki SMS nie może przekraczać 10 minut !!!\n Przy aktualnej przerwie między wysyłaniem kolejnych SMS [ms] limit wysyłki w jednym uruchomieniu można ustawić maksymlanie na " + Math.Floor((600 * 1000) / (decimal)PRZERWA_MIEDZY_WIADOMOSCIAMI) +
                          "\nPopraw parametry: milafen://parametry?szukaj=sms");
                return false;
            }

            // A value above 7 days only produces a warning; the value is still used.
            if (KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ > 7)
            {
                L?.Warning($"Zalecamy ustawić parametr \"Pobieranie wiadomości - dni wstecz\" na wartość nie większą niż 7 dni\n" +
                          "Popraw parametr: milafen://parametry?szukaj=sms");
            }

            L?.Debug($"");
            L?.Debug($"");
            L?.Debug($"Konfiguracja bramki SMS - milafen://parametry?szukaj=sms");
            L?.Debug($"Adres API bramki SMS: {BRAMKASMS_ENDPOINT}");
            L?.Debug($"Login do bramki SMS: {BRAMKASMS_LOGIN}");
            // The password is never written to the log, while the other settings are printed at
            // debug level.
            L?.Debug($"Hasło do bramki SMS: ********");
            L?.Debug($"Numer do wysyłki z bramki SMS: {BRAMKASMS_NUMER}");
            if (DOMYSLNY_OPERATOR_SMS <= 0)
            {
                L?.Debug($"Domyślny operator dla wiadomości SMS: **BRAK**");
            }
            else
            {
                L?.Debug($"Domyślny operator dla wiadomości SMS: " + DB.OperatorGetNazwa(null, DOMYSLNY_OPERATOR_SMS));
            }
            L?.Debug($"Czas ważności wiadomości SMS [minuty]: {CZAS_WAZNOSCI_SMS_MINUTY}");
            L?.Debug($"Limit wysyłki SMS w jednym uruchomieniu: {LIMIT_WYSYLKI}");
            L?.Debug($"Przerwa między wysyłaniem kolejnych SMS [ms]: {PRZERWA_MIEDZY_WIADOMOSCIAMI}");
            L?.Debug($"Pobieranie wiadomości SMS - dni wstecz: {KORESPONDENCJA_PRZYCHODZACA_SMS_DNI_WSTECZ}");

            return true;
        }




        /// <summary>
        /// Test entry point: blocks on TestAsync the same way OnExecute does, and logs its
        /// exceptions rather than rethrowing them.
        /// </summary>
        public override void OnTest()
        {

            try
            {

                // Wywołujemy TestAsync
                TestAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                L?.Error("Błąd podczas wykonywania OnTest: " + ex.Message);
            }
        }



        /// <summary>
        /// Only checks that the configured credentials allow a login and a logout; no message is
        /// read or sent. It relies on the fields filled by GetKonf.
        /// </summary>
        private async Task TestAsync()
        {
            L?.Info("");
            L?.Info("Testowe logowanie do usługi SMS");

            try
            {
                var smsService = new TorveTorService(BRAMKASMS_ENDPOINT, BRAMKASMS_LOGIN, BRAMKASMS_HASLO, BRAMKASMS_NUMER);
                string sessionId = await smsService.LoginAsync();
                // Same credentials check as in RunAsync.
                if (sessionId == "Invalid credentials")
                {
                    L?.Error("Nie udało się zalogować do usługi sms - błędne dane logowania !!!\nPopraw parametry: milafen://parametry?szukaj=sms");
                    return;
                }
                L?.Info("Zalogowano pomyślnie");

                await smsService.LogoutAsync(sessionId);

                L?.Info("Wylogowano z usługi SMS");
            }
            catch (Exception ex)
            {
                L?.Error("Wystapił błąd podczas wykonywania testowego logowania do bramki SMS: " + ex.Message);

            }

            L?.Info("");


        }


    }
}
