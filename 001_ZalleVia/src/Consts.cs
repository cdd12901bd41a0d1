using FirebirdSql.Data.FirebirdClient;

namespace ZalleVia
{
    /// <summary>
    /// Stałe wspólne dla programów MilaFen: opcje transakcji Firebird, numery tabel i klucze pól
    /// dodatkowych.
    /// </summary>
    public static class Consts
    {
        public static class FbDB
        {
            /// <summary>
            /// Transakcja do zapisu: read committed, czekająca na zwolnienie blokady.
            /// </summary>
            public static readonly FbTransactionOptions transactionOptions = new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait
            };

            /// <summary>
            /// Transakcja tylko do odczytu: read committed.
            /// </summary>
            public static readonly FbTransactionOptions readTransactionOptions = new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait
            };
        }

        public static class Tables
        {
            /// <summary>
            /// Numery tabel (TableId encji); nazwa elementu jest nazwą tabeli w bazie.
            /// </summary>
            public enum Id
            {
                FAKHEAD = 4,
                KONTAKTY = 24,
                KONTRAHENT = 25,
                KORESPONDENCJA = 26,
                KORESPONDENCJADZIENNIK = 27,
                OPERATOR = 33,
                POLADODATKOWE = 35,
                SLOWNIK = 41,
                TOWARY = 42,
                ZAMDETAIL = 51,
                ZAMHEAD = 52,
                EKSPKONF = 81,
                WALUTY = 86,
                TOWARYPOWIAZANE = 98,
                IMPEKSP = 1000,
                EKSPDETAIL,
                EKSPHEAD
            }

            public static string GetTableName(int id) => ((Id)id).ToString();
        }

        public static class FieldValues
        {
            public static class POLADODATKOWE
            {
                public static class LOKALIZACJA
                {
                    /// <summary>
                    /// LOKALIZACJA pola dodatkowego to numer tabeli, w której pole występuje.
                    /// </summary>
                    public static int TableId(int lokalizacja) => lokalizacja;
                }

                public static class WLASCIWOSCI
                {
                    public static class KEYS
                    {
                        public const string IDTABELI = "IDTABELI";
                        public const string TYPPOLA = "TYPPOLA";
                    }
                }
            }
        }
    }
}
