/*
 * Runs a console program through a fixed sequence of steps. Execute creates the logger, gets the
 * database from OnCreateDb, fills in its settings from command-line switches, and then calls
 * OnStart, followed by OnTest or OnExecute. Subclasses override these hooks. Any exception is
 * logged instead of thrown, and the database is disconnected in every case.
 */
using ZalleVia;
using ZalleVia.Interfaces;

namespace MilaFenConsole
{
    /// <summary>
    /// Podstawa programów konsolowych MilaFen. Ustawienia bazy podaje się przełącznikami:
    /// -host=serwer -baza=plik.fdb -login=użytkownik -haslo=hasło, a -test uruchamia OnTest
    /// zamiast OnExecute.
    /// </summary>
    public class MilaFenConsoleApp
    {
        public MilaFenDb GDB { get; private set; }
        public Parametry P { get; private set; }
        public ILogger L { get; private set; }

        public virtual MilaFenDb OnCreateDb()
        {
            return new MilaFenDb();
        }

        /// <summary>
        /// Łączy z bazą i tworzy parametry; false kończy program.
        /// </summary>
        public virtual bool OnStart()
        {
            // OnStart must connect before creating Parametry, because Parametry is built from the
            // connected GDB. An override that skips this leaves P null.
            if (!GDB.Connect())
                return false;

            P = new Parametry(GDB);
            return true;
        }

        public virtual void OnExecute() { }

        public virtual void OnTest() { }

        public void Execute()
        {
            L = new ConsoleLogger();
            // OnCreateDb runs before the logger and the switches are assigned, so a subclass can
            // return a derived database that still receives L, Host, Name, User and Pass.
            GDB = OnCreateDb();
            GDB.L = L;
            // The host defaults to localhost and the login to SYSDBA. The database and the
            // password are given with no default here.
            GDB.Host = Utils.Env.WartoscPrzelacznika("host", "localhost");
            GDB.Name = Utils.Env.WartoscPrzelacznika("baza");
            GDB.User = Utils.Env.WartoscPrzelacznika("login", "SYSDBA");
            GDB.Pass = Utils.Env.WartoscPrzelacznika("haslo");

            try
            {
                if (OnStart())
                {
                    if (Utils.Env.JestPrzelacznik("test"))
                        OnTest();
                    else
                        OnExecute();
                }
            }
            catch (Exception e)
            {
                L.LogException(e);
            }
            finally
            {
                // Disconnect runs even when OnStart returns false or any step throws.
                GDB.Disconnect();
            }
        }
    }
}
