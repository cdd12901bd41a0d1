/*
 * Holds the SQL for correspondence records and their journal rows (KORESPONDENCJADZIENNIK), along
 * with instance methods that bind parameters and run each statement through the inherited
 * GetScalar, ExecuteNonQuery and GetHashSet helpers. Two counting queries report how many journal
 * rows wait at each of two PRZETWORZONY stages. Update methods move journal rows or a
 * correspondence between PRZETWORZONY or STATUS values, set EXXID or a send time, or archive a
 * row. Most methods take the caller's IDbTransaction, so several steps can share one transaction.
 * Every UPDATE is guarded so that repeating it with the same value changes nothing.
 */
using ZalleVia;
using ZalleVia.Entities;
using System.Collections.Generic;
using System.Data;

namespace TorveTor
{
    public class TorveTorDb: MilaFenDb
    {
        #region SQL
        /// <summary>
        /// Statement text only. The @ names in each statement must match the names given to P(...)
        /// in the methods below.
        /// </summary>
        public static class SQL
        {
            /// <summary>
            /// Counts journal rows with no send time (NULL or not after the sentinel timestamp) and
            /// IDTYPU 0 and PRZETWORZONY 1. The parent correspondence must be not deleted or
            /// archived, have IDTYPAKCJI 5 and STATUS 1 or 2, and be due, meaning WYSYLKATERMIN is
            /// NULL or already past. The $ prefix has no placeholders, so the text is fixed.
            /// </summary>
            public static string IloscSmsDoWyslania {
                get {
                    return $@"
      SELECT 
        COUNT(*) 
      FROM KORESPONDENCJADZIENNIK KD 
      JOIN KORESPONDENCJA K ON K.ID = KD.IDKORESPONDENCJI 
      WHERE COALESCE(KD.DATAWYSLANIA, CAST('1899-12-31' AS TIMESTAMP)) <= CAST('1899-12-31' AS TIMESTAMP)
        AND K.USUNIETY = 0 
        AND K.ARC = 0 
        AND K.IDTYPAKCJI = 5 
        AND K.STATUS IN (1, 2)
        AND COALESCE(K.WYSYLKATERMIN, CAST('1899-12-31' AS TIMESTAMP)) <= CURRENT_TIMESTAMP 
        AND KD.USUNIETY = 0 
        AND KD.ARC = 0 
        AND KD.IDTYPU = 0
        AND KD.PRZETWORZONY = 1
        ";
                }
                
            }

            /// <summary>
            /// Same filter as IloscSmsDoWyslania except PRZETWORZONY 4, so the two counts never
            /// overlap. Keep the shared conditions in step when editing either one.
            /// </summary>
            public static string IloscSmsDoSprawdzeniaRaportow {
                get {
                    return $@"
       SELECT 
        COUNT(*) 
      FROM KORESPONDENCJADZIENNIK KD 
      JOIN KORESPONDENCJA K ON K.ID = KD.IDKORESPONDENCJI 
      WHERE COALESCE(KD.DATAWYSLANIA, CAST('1899-12-31' AS TIMESTAMP)) <= CAST('1899-12-31' AS TIMESTAMP)
        AND K.USUNIETY = 0 
        AND K.ARC = 0 
        AND K.IDTYPAKCJI = 5 
        AND K.STATUS IN (1, 2)
        AND COALESCE(K.WYSYLKATERMIN, CAST('1899-12-31' AS TIMESTAMP)) <= CURRENT_TIMESTAMP 
        AND KD.USUNIETY = 0 
        AND KD.ARC = 0 
        AND KD.IDTYPU = 0
        AND KD.PRZETWORZONY = 4";
                }

            }

            /// <summary>
            /// Targets one journal row by its own ID. The PRZETWORZONY guard makes a repeat call
            /// match nothing. It also means a row already in the target state keeps its old EXXID,
            /// and a row with NULL PRZETWORZONY is not updated, since the comparison is unknown.
            /// </summary>
            public static string KorespondencjaDziennikPrzetworzonyU = @"
UPDATE KORESPONDENCJADZIENNIK SET 
  PRZETWORZONY = @PRZETWORZONY,
  EXXID = @EXXID
WHERE ID = @ID
  AND PRZETWORZONY <> @PRZETWORZONY
";

            /// <summary>
            /// DATAWYSLANIA arrives as text and is cast in SQL, so the string must be in a format
            /// the database accepts as a timestamp. Because of the guard, the send time is not
            /// rewritten when the state is already the target value.
            /// </summary>
            public static string KorespondencjaDziennikWyslanoU = @"
UPDATE KORESPONDENCJADZIENNIK SET 
  PRZETWORZONY = @PRZETWORZONY,
  DATAWYSLANIA = CAST(@DATAWYSLANIA AS TIMESTAMP)
WHERE ID = @ID
  AND PRZETWORZONY <> @PRZETWORZONY
";

            public static Korespondencja korespondencja { get; set; }

            public static KorespondencjaDziennik korespondencjaDziennik { get; set; }

            /// <summary>
            /// The ARC guard makes archiving a row twice touch nothing the second time.
            /// </summary>
            public static string ArchiwizujKorepondencjaDziennik = @"
UPDATE KORESPONDENCJADZIENNIK SET
  ARC = 1
WHERE ID = @ID
  AND ARC <> 1
";

            public static string UaktualnijKorespondencjaDziennikPrzeterminowano = @"
UPDATE KORESPONDENCJADZIENNIK SET
  PRZETWORZONY = @PRZETWORZONY
WHERE IDKORESPONDENCJI = @IDKORESPONDENCJI
  AND PRZETWORZONY = @WYSYLANIE
  AND PRZETWORZONY <> @PRZETWORZONY
      ";

            /// <summary>
            /// The guard leaves the row untouched when the status already matches.
            /// </summary>
            public static string UaktualnijKorespondencjaStatusU = @"
UPDATE KORESPONDENCJA SET
  STATUS = @STATUS
WHERE ID = @ID
  AND STATUS <> @STATUS
     ";

            public static string KorespondencjaGetStatus {
                get {
                    return @"
      SELECT
        STATUS
      FROM KORESPONDENCJA
        WHERE ID = @ID
    ";
                }
            }

            /// <summary>
            /// Passes the number and an option flag to the stored procedure and returns each
            /// OIDKONTAKTU under the alias IDADRESATA, one per row.
            /// </summary>
            public static string SP_SZUKAJTELEFON = @"
SELECT 
  OIDKONTAKTU IDADRESATA 
FROM SP_SZUKAJTELEFON(@NUMER, @OPCJE)
    ";

            /// <summary>
            /// Only DATAAKCJI, IDOPERATORA, TEMAT, IDKONTRAHENTA, IDADRESATA, UWAGI and NUMERSTR
            /// are bound; the other arguments are positional literals. Any change to the
            /// procedure's parameter list means editing this list in the same order.
            /// </summary>
            public static string SP_DODAJKORESPONDENCJA {
                get {
                    return $@"
      SELECT 
        IDKORESPONDENCJA
      FROM SP_DODAJKORESPONDENCJA 
      (5, @DATAAKCJI, -1, @IDOPERATORA, @TEMAT, 0, 1, 0, 0, 1, @IDKONTRAHENTA, @IDADRESATA, -1, 1, @UWAGI, -1, -1, 0, @NUMERSTR, -1, null, '', '', -1);
";
                }
            }

            public static string UaktualnijKorespondencjaDziennikExxid {
                get {
                    return $@"
      UPDATE KORESPONDENCJADZIENNIK SET
        EXXID = @EXXID
      WHERE IDKORESPONDENCJI = @ID
        AND EXXID <> @EXXID
      ";
                }
            }

            /// <summary>
            /// Yields 1 when any message head for the addressee joins to a body with this subject.
            /// FIRST 1 stops at the first match.
            /// </summary>
            public static string SprawdzCzyJestWiadomosc {
                get {
                    return $@"
      SELECT FIRST 1
        1 
      FROM WIADOMOSCHEAD WH
      JOIN WIADOMOSCBODY WB ON WB.ID = WH.IDWIADOMOSCBODY
      WHERE WH.IDADRESATA = @IDADRESATA
      AND WB.TEMAT = @TEMAT
    ";
                }
            }

            /// <summary>
            /// Looks at journal rows of IDTYPU 1, not the IDTYPU 0 rows the counts use. The parent
            /// correspondence must be non-deleted, of IDTYPAKCJI 5, with the same operator and
            /// subject.
            /// </summary>
            public static string SprawdzCzyJestKorespondencja {
                get {
                    return $@"
      SELECT FIRST 1
        1
      FROM KORESPONDENCJADZIENNIK KD
      JOIN KORESPONDENCJA K ON K.ID = KD.IDKORESPONDENCJI
      WHERE K.USUNIETY = 0 
      AND K.IDTYPAKCJI = 5
      AND K.IDOPERATORA = @IDOPERATORA
      AND K.TEMAT = @TEMAT
      AND KD.IDADRESATA = @IDADRESATA
      AND KD.USUNIETY = 0
      AND KD.IDTYPU = 1
      ";
                }
            }

            /// <summary>
            /// In SQL, || with a NULL operand gives NULL, so a missing first or last name yields
            /// NULL for the whole name.
            /// </summary>
            public static string OperatorGetNazwa {
                get {
                    return $@"
      SELECT
        IMIE || ' ' || NAZWISKO
      FROM OPERATOR
      WHERE ID = @ID
      ";
                }
            }

            /// <summary>
            /// Yields 1 if any journal row of the correspondence has the given PRZETWORZONY value.
            /// </summary>
            public static string CzyJestRaportDlaKazdejKorespondencjiDziennik {
                get {
                    return $@"
      SELECT FIRST 1
        1
      FROM KORESPONDENCJADZIENNIK
      WHERE IDKORESPONDENCJI = @IDKORESPONDENCJI
      AND PRZETWORZONY = @PRZETWORZONY
      ";
                }
            }

            /// <summary>
            /// Returns the user IDs in one IDNAZWY group.
            /// </summary>
            public static string OperatorzyZGrupyAdministratorow {
                get {
                    return $@"
      SELECT
        IDUZYTKOWNIKA
      FROM GRUPYUZYTKOWNIKOW
      WHERE IDNAZWY = @IDNAZWY
      ";
                }
            }

            /// <summary>
            /// Runs the EVENT procedure with a fixed argument; nothing is bound.
            /// </summary>
            public static string OdswiezRejestrKorespondnecji {
                get {
                    return $@"
        EXECUTE PROCEDURE EVENT('KORESPONDENCJA')
      ";
                }
            }
        }
        #endregion

        /// <summary>
        /// Takes no transaction argument; 0 is the fallback value passed to GetScalar.
        /// </summary>
        public int IloscSmsDoWyslania ()
        {
            return GetScalar<int>(SQL.IloscSmsDoWyslania, 0);
        }
        public int IloscSmsDoSprawdzeniaRaportow()
        {
            return GetScalar<int>(SQL.IloscSmsDoSprawdzeniaRaportow, 0);
        }

        /// <summary>
        /// Binds aExxId to EXXID even though the guard may skip the row; see the statement for when
        /// that happens.
        /// </summary>
        public void UaktualnijKorespondencjaDziennikPrzetworzono(IDbTransaction t, int aId, int aPrzetworzony, int aExxId)
        {
            ExecuteNonQuery(
                SQL.KorespondencjaDziennikPrzetworzonyU,
                t,
                P("ID", aId),
                P("PRZETWORZONY", aPrzetworzony),
                P("EXXID", aExxId));
        }

        public void UaktualnijKorespondencjaDziennikWyslano(IDbTransaction t, int aId, int aPrzetworzony,string aDataWyslania)
        {
            ExecuteNonQuery(
                SQL.KorespondencjaDziennikWyslanoU,
                t,
                P("ID", aId),
                P("PRZETWORZONY", aPrzetworzony),
                P("DATAWYSLANIA", aDataWyslania));
        }

        public void ArchiwizujKorepondencjaDziennik(IDbTransaction t, int aId)
        {
            ExecuteNonQuery(
                SQL.ArchiwizujKorepondencjaDziennik,
                t,
                P("ID", aId));
        }

        /// <summary>
        /// The state values are fixed here. For example, with aId 7 every journal row of
        /// correspondence 7 at PRZETWORZONY 1 moves to 3, and rows in any other state are left
        /// alone.
        /// </summary>
        public void UaktualnijKorespondencjaDziennikPrzeterminowano( IDbTransaction t, int aId)
        {
            ExecuteNonQuery(
                SQL.UaktualnijKorespondencjaDziennikPrzeterminowano,
                t,
                P("IDKORESPONDENCJI", aId),
                P("PRZETWORZONY", 3),
                P("WYSYLANIE", 1));
        }


        public void UaktualnijKorespondencjaStatus(IDbTransaction t, int aId, int aStatus)
        {
            ExecuteNonQuery(
                SQL.UaktualnijKorespondencjaStatusU,
                t,
                P("ID", aId),
                P("STATUS", aStatus));
        }

        /// <summary>
        /// Takes the id before the transaction, the reverse of the other methods' argument order.
        /// </summary>
        public int KorespondencjaGetStatus(int aId, IDbTransaction t)
        {
            return GetScalar<int>(SQL.KorespondencjaGetStatus, t, 0, P("ID", aId));
        }

        /// <summary>
        /// The ?? turns a null set left by GetHashSet into an empty one, so callers can enumerate
        /// the result without a null check.
        /// </summary>
        public HashSet<int> SP_SZUKAJTELEFON(IDbTransaction t, string aNumer)
        {
            HashSet<int> ids;

            GetHashSet(
                SQL.SP_SZUKAJTELEFON,
                out ids,
                t,
                P("NUMER", aNumer),
                P("OPCJE", (int)ESTP.SZUKAJ_ADRESATA));

            return ids ?? new HashSet<int>();
        }

        /// <summary>
        /// Runs without a transaction argument; duplicate user IDs collapse in the HashSet.
        /// </summary>
        public HashSet<int> OperatorzyZGrupyAdministratorow(int aIdGrupy)
        {
            HashSet<int> idoperatorzy;

            GetHashSet(
                SQL.OperatorzyZGrupyAdministratorow,
                out idoperatorzy,
                P("IDNAZWY", aIdGrupy));

            return idoperatorzy ?? new HashSet<int>();
        }

        /// <summary>
        /// Returns the new IDKORESPONDENCJA, with -1 as the fallback passed to GetScalar. Subject
        /// and remarks go in as byte arrays, not strings.
        /// </summary>
        public int SP_DODAJKORESPONDENCJA(IDbTransaction t, string aDatakAkcji, int aIdKontrahenta, int aIdAdresata, byte[] aTresc, string aNumerStr, int aIdOperatora,byte[] aTemat)
        {
            return GetScalar<int>(SQL.SP_DODAJKORESPONDENCJA, t, -1,
                P("DATAAKCJI", aDatakAkcji),
                P("IDOPERATORA", aIdOperatora),
                P("IDKONTRAHENTA", aIdKontrahenta),
                P("IDADRESATA", aIdAdresata),
                P("UWAGI", aTresc),
                P("NUMERSTR", aNumerStr),
                P("TEMAT", aTemat));
        }

        public void UaktualnijKorespondencjaDziennikExxid(IDbTransaction t, int aId, int aExxId)
        {
            ExecuteNonQuery(
                SQL.UaktualnijKorespondencjaDziennikExxid,
                t,
                P("ID", aId),
                P("EXXID", aExxId));
        }

        /// <summary>
        /// A match yields 1 and the fallback is -1, so callers should test for 1 rather than for
        /// non-zero.
        /// </summary>
        public int SprawdzCzyJestWiadomosc(IDbTransaction t, int aIdAdresata, string aTemat)
        {
            return GetScalar<int>(SQL.SprawdzCzyJestWiadomosc, t, -1, P("IDADRESATA", aIdAdresata), P("TEMAT", aTemat));
        }

        /// <summary>
        /// Subject is compared as a byte array here, matching the byte[] subject
        /// SP_DODAJKORESPONDENCJA stores.
        /// </summary>
        public int SprawdzCzyJestKorespondencja(IDbTransaction t, int aIdAdresata, byte[] aTemat, int aIdOperatora)
        {
            return GetScalar<int>(SQL.SprawdzCzyJestKorespondencja, t, -1, P("IDOPERATORA", aIdOperatora), P("IDADRESATA", aIdAdresata), P("TEMAT", aTemat));
        }

        public string OperatorGetNazwa(IDbTransaction t, int aIdOperatora)
        {
            // Falls back to an empty string rather than null.
            return GetScalar<string>(SQL.OperatorGetNazwa, t, "", P("ID", aIdOperatora));
        }

        /// <summary>
        /// The fallback here is 0, unlike the -1 used by the two existence checks above.
        /// </summary>
        public int CzyJestRaportDlaKazdejKorespondencjiDziennik(IDbTransaction t, int aIdKorespondencji, int aPrzetworzony)
        {
            return GetScalar<int>(SQL.CzyJestRaportDlaKazdejKorespondencjiDziennik, t, 0, P("IDKORESPONDENCJI", aIdKorespondencji), P("PRZETWORZONY", aPrzetworzony));
        }

        /// <summary>
        /// Runs inside the caller's transaction t.
        /// </summary>
        public void OdswiezRejestrKorespondnecji(IDbTransaction t)
        {
            ExecuteNonQuery(SQL.OdswiezRejestrKorespondnecji, t);
        }
    }
}
