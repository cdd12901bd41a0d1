/*
 * Resolves configuration settings from the PARAMETRY table. On construction, reflection collects
 * the public static Parametr fields of the nested definitions class into P, keyed by name, so
 * GetValue answers only for names registered there. GetValue checks the cache, then the
 * definition, then queries the value column chosen by the definition's kind. It falls back to the
 * default on a NULL result or a query error and caches whatever it returns. The cache is only ever
 * added to here, so values changed in the database are seen only through a new instance.
 */
using System.Data;
using System.Reflection;

namespace ZalleVia {

    /// <summary>
    /// Holds the known configuration settings and reads their values from the PARAMETRY table,
    /// caching each value by setting name, operator and replica copy for the life of the instance.
    /// </summary>
    public class Parametry {
        // ----------------------------------------------------------
        // DEFINICJE PARAMETRÓW
        // ----------------------------------------------------------
        public class DefinicjeParametrow {
            /// <summary>
            /// Each constant is the stored name of a setting and is reused as the nazwa of the
            /// matching P_ definition below.
            /// </summary>
            public const string C_KNF_NUMERACJA_KORESPONDENCJI = "C_KNF_NUMERACJA_KORESPONDENCJI";
            public const string C_KNF_REPLIKACJA_SUFIKS_BAZY = "C_KNF_REPLIKACJA_SUFIKS_BAZY";
            public const string C_KNF_WYDRUKI_DANE_OPERATORA = "C_KNF_WYDRUKI_DANE_OPERATORA";
            public const string C_KNF_KORESPONDENCJA_SMS_ADRES = "C_KNF_KORESPONDENCJA_SMS_ADRES";
            public const string C_KNF_KORESPONDENCJA_SMS_LOGIN = "C_KNF_KORESPONDENCJA_SMS_LOGIN";
            public const string C_KNF_KORESPONDENCJA_SMS_HASLO = "C_KNF_KORESPONDENCJA_SMS_HASLO";
            public const string C_KNF_KORESPONDENCJA_SMS_NUMER = "C_KNF_KORESPONDENCJA_SMS_NUMER";
            public const string C_KNF_KORESPONDENCJA_SMS_IDOPERATORA = "C_KNF_KORESPONDENCJA_SMS_IDOPERATORA";
            public const string C_KNF_KORESPONDENCJA_SMS_WAZNOSC = "C_KNF_KORESPONDENCJA_SMS_WAZNOSC";
            public const string C_KNF_KORESPONDENCJA_SMS_LIMIT = "C_KNF_KORESPONDENCJA_SMS_LIMIT";
            public const string C_KNF_KORESPONDENCJA_SMS_PRZERWA = "C_KNF_KORESPONDENCJA_SMS_PRZERWA";
            public const string C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ = "C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ";
            public const string C_KNF_GRUPA_ADMIN = "C_KNF_GRUPA_ADMIN";
            public const string C_KNF_GONETUPDATE_APLIKACJA = "C_KNF_GONETUPDATE_APLIKACJA";
            public const string C_KNF_GONETUPDATE_BAZA = "C_KNF_GONETUPDATE_BAZA";
            public const string C_KNF_KORESPONDENCJA_ARC_PO_WYS = "C_KNF_KORESPONDENCJA_ARC_PO_WYS";
            public const string C_KNF_ZDJECIA_WYMIAR_MAX = "C_KNF_ZDJECIA_WYMIAR_MAX";
            public const string C_KNF_ZDJECIA_JAKOSC_JPG = "C_KNF_ZDJECIA_JAKOSC_JPG";
            public const string C_KNF_ZDJECIA_POLE_LINK = "C_KNF_ZDJECIA_POLE_LINK";
            public const string C_KNF_ZDJECIA_POLE_AKTUALIZUJ = "C_KNF_ZDJECIA_POLE_AKTUALIZUJ";

            // Numeracja korespondencji
            public static readonly Parametr P_KNF_NUMERACJA_KORESPONDENCJI = new Parametr {
                nazwa = C_KNF_NUMERACJA_KORESPONDENCJI,
                rodzaj = 3,
                def = "MILAFEN/$NR$/$LP$$YYYY$$MM$$DD$$SUFIX_BAZY$"
            };

            // Replikacja
            public static readonly Parametr P_KNF_REPLIKACJA_SUFIKS_BAZY = new Parametr {
                nazwa = C_KNF_REPLIKACJA_SUFIKS_BAZY,
                rodzaj = 3,
                def = ""
            };

            // Dane operatora na wydruku
            public static readonly Parametr P_KNF_WYDRUKI_DANE_OPERATORA = new Parametr {
                nazwa = C_KNF_WYDRUKI_DANE_OPERATORA,
                rodzaj = 3,
                def = ""
            };

            // Parametry SMS
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_ADRES = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_ADRES,
                rodzaj = 3,
                def = ""
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_LOGIN = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_LOGIN,
                rodzaj = 3,
                def = ""
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_HASLO = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_HASLO,
                rodzaj = 3,
                def = ""
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_NUMER = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_NUMER,
                rodzaj = 3,
                def = ""
            };

            /// <summary>
            /// rodzaj picks the column and type GetValue reads: 0 reads WARTINTEGER as a bool, 1
            /// WARTINTEGER as an int, 2 WARTFLOAT as a string, 3 WARTSTRING and 4 WARTBLOBSTRING;
            /// each def below has the type of its kind.
            /// </summary>
            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_IDOPERATORA = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_IDOPERATORA,
                rodzaj = 1,
                def = -1
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_WAZNOSC = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_WAZNOSC,
                rodzaj = 1,
                def = 240
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_LIMIT = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_LIMIT,
                rodzaj = 1,
                def = 100
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_PRZERWA = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_PRZERWA,
                rodzaj = 1,
                def = 500
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_SMS_DNI_WSTECZ,
                rodzaj = 1,
                def = 7
            };

            // Inne parametry
            public static readonly Parametr P_KNF_GRUPA_ADMIN = new Parametr {
                nazwa = C_KNF_GRUPA_ADMIN,
                rodzaj = 1,
                def = -1
            };

            /// <summary>
            /// Kind 0 settings come back from GetValue as bool, true only when the stored integer
            /// is 1.
            /// </summary>
            public static readonly Parametr P_KNF_GONETUPDATE_APLIKACJA = new Parametr {
                nazwa = C_KNF_GONETUPDATE_APLIKACJA,
                rodzaj = 0,
                def = false
            };

            public static readonly Parametr P_KNF_GONETUPDATE_BAZA = new Parametr {
                nazwa = C_KNF_GONETUPDATE_BAZA,
                rodzaj = 0,
                def = false
            };

            public static readonly Parametr P_KNF_KORESPONDENCJA_ARC_PO_WYS = new Parametr {
                nazwa = C_KNF_KORESPONDENCJA_ARC_PO_WYS,
                rodzaj = 0,
                def = false
            };

            public static readonly Parametr P_KNF_ZDJECIA_WYMIAR_MAX = new Parametr {
                nazwa = C_KNF_ZDJECIA_WYMIAR_MAX,
                rodzaj = 1,
                def = 1000
            };

            public static readonly Parametr P_KNF_ZDJECIA_JAKOSC_JPG = new Parametr {
                nazwa = C_KNF_ZDJECIA_JAKOSC_JPG,
                rodzaj = 1,
                def = 85
            };

            public static readonly Parametr P_KNF_ZDJECIA_POLE_LINK = new Parametr {
                nazwa = C_KNF_ZDJECIA_POLE_LINK,
                rodzaj = 3,
                def = ""
            };

            public static readonly Parametr P_KNF_ZDJECIA_POLE_AKTUALIZUJ = new Parametr {
                nazwa = C_KNF_ZDJECIA_POLE_AKTUALIZUJ,
                rodzaj = 3,
                def = ""
            };

            public DefinicjeParametrow() { }
        }

        /// <summary>
        /// Filled once by PrzypisanieParametrow; GetValue throws KeyNotFoundException for any name
        /// missing here.
        /// </summary>
        public Dictionary<string, Parametr> P { get; } = new();

        /// <summary>
        /// Runs the lookups and supplies the optional logger used when a lookup fails.
        /// </summary>
        private readonly MilaFenDb _db;
        /// <summary>
        /// Keyed by name, operator and replica copy, so each caller gets the value of its own
        /// setting.
        /// </summary>
        private readonly Dictionary<(string, int?, int?), object> _cache = new();

        /// <summary>
        /// Rejects a null database and registers the definitions before any GetValue call can run.
        /// </summary>
        public Parametry(MilaFenDb db) {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            PrzypisanieParametrow();
        }

        /// <summary>
        /// A given transaction is used as is and left to the caller; a null operator or replica id
        /// is sent as -1, which matches only the shared rows. Null and -1 form different cache
        /// keys, so each form is cached on its own.
        /// </summary>
        public object GetValue(
            IDbTransaction? t,
            string aNazwa,
            int? aIdOperatora = null,
            int? aIdRepKopie = null)
        {
            // Checked before the cache, so an empty name is never cached; a name with no
            // definition throws before the try block and is not turned into a default.
            if (string.IsNullOrEmpty(aNazwa))
                throw new ArgumentException("Nazwa parametru nie może być pusta", nameof(aNazwa));

            // Sprawdź cache
            if (_cache.TryGetValue((aNazwa, aIdOperatora, aIdRepKopie), out object? cached))
                return cached;

            // Definicja parametru
            if (!P.TryGetValue(aNazwa, out Parametr? definicja))
                throw new KeyNotFoundException($"Brak definicji parametru: {aNazwa}");

            // Pobierz wartość z bazy
            object? result = null;
            // Everything inside, including starting the transaction and an unknown kind, is caught
            // below and replaced by the definition's default.
            try {
                // Without a caller's transaction a read-only one is opened just for this lookup.
                var trans = t ?? _db.StartTransaction(readOnly: true);
                try {
                    // Every branch runs the same query on a different column. NAME LIKE '%' plus
                    // the name accepts any stored name ending with it, and rows for the given ids
                    // or -1 qualify. The ORDER BY picks the lowest NAME, then the higher operator
                    // and replica ids, so a row for operator 5 beats the shared -1 row. Kind 0
                    // compares the scalar read as a string with "1", so NULL gives false rather
                    // than the default.
                    if (definicja.rodzaj == 0)
                        result = _db.GetScalar<string>("SELECT FIRST 1 WARTINTEGER FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY NAME, IDOPERATORA DESC, IDREPKOPIE DESC", trans, null,
                            _db.P("NAZWA", '%' + definicja.nazwa),
                            _db.P("IDOPERATORA", aIdOperatora ?? -1),
                            _db.P("IDREPKOPIE", aIdRepKopie ?? -1)) == "1";
                    else if (definicja.rodzaj == 0 || definicja.rodzaj == 1)
                        result = _db.GetScalar<int?>("SELECT FIRST 1 WARTINTEGER FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY NAME, IDOPERATORA DESC, IDREPKOPIE DESC", trans, null,
                            _db.P("NAZWA", '%' + definicja.nazwa),
                            _db.P("IDOPERATORA", aIdOperatora ?? -1),
                            _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else if (definicja.rodzaj == 2)
                        result = _db.GetScalar<string>("SELECT FIRST 1 WARTFLOAT FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY NAME, IDOPERATORA DESC, IDREPKOPIE DESC", trans, null,
                            _db.P("NAZWA", '%' + definicja.nazwa),
                            _db.P("IDOPERATORA", aIdOperatora ?? -1),
                            _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else if (definicja.rodzaj == 3)
                        result = _db.GetScalar<string>("SELECT FIRST 1 WARTSTRING FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY NAME, IDOPERATORA DESC, IDREPKOPIE DESC", trans, null,
                            _db.P("NAZWA", '%' + definicja.nazwa),
                            _db.P("IDOPERATORA", aIdOperatora ?? -1),
                            _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else if (definicja.rodzaj == 4)
                        result = _db.GetScalar<string>("SELECT FIRST 1 WARTBLOBSTRING FROM PARAMETRY WHERE NAME LIKE @NAZWA AND (IDOPERATORA = @IDOPERATORA OR IDOPERATORA = -1) AND (IDREPKOPIE = @IDREPKOPIE OR IDREPKOPIE = -1) ORDER BY NAME, IDOPERATORA DESC, IDREPKOPIE DESC", trans, null,
                            _db.P("NAZWA", '%' + definicja.nazwa),
                            _db.P("IDOPERATORA", aIdOperatora ?? -1),
                            _db.P("IDREPKOPIE", aIdRepKopie ?? -1));
                    else
                        throw new Exception("Brak obługi pobierania parametrów o rodzaju " + definicja.rodzaj + " z bazy dla zdefiniowanego parametru = " + definicja.nazwa);
                } finally {
                    // Runs in finally, so the transaction this method opened is committed and
                    // disposed even when the query throws; a caller's transaction is never
                    // committed here.
                    if (t == null) // jeśli to my wystartowaliśmy transakcję
                    {
                        trans.Commit();
                        trans.Dispose();
                    }
                }

                // Kinds 1 to 4 fall back to def when the query yields no value; for kind 0 result
                // already holds a bool.
                if (result == null || result == DBNull.Value)
                    result = definicja.def;
            } catch (Exception ex) {
                // L may be null, and then the failure goes unlogged; the default is still cached
                // below, so this instance does not retry a failed read for the same key.
                _db.L?.Warning($"Błąd przy pobieraniu parametru '{aNazwa}' z bazy: {ex.Message}");
                result = definicja.def;
            }

            // Zapisz w cache
            _cache[(aNazwa, aIdOperatora, aIdRepKopie)] = result!;

            // Callers cast the object to the kind's type: bool, int or string, or to the type of
            // def when the default was used.
            return result!;
        }

        // ----------------------------------------------------------
        // Refleksja – przypisanie parametrów automatycznie
        // ----------------------------------------------------------
        private void PrzypisanieParametrow() {
            // Only public static fields of type Parametr are read; adding a setting needs only a
            // new field in the definitions class.
            var fields = typeof(DefinicjeParametrow).GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(Parametr));
            foreach (var field in fields) {
                // A definition with an empty nazwa is skipped, and two fields sharing a name leave
                // only one of them in P.
                if (field.GetValue(null) is Parametr parametr && !string.IsNullOrEmpty(parametr.nazwa)) {
                    P[parametr.nazwa] = parametr;
                }
            }
        }
    }
}
