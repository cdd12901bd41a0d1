using System.Data;

namespace ZalleVia
{
    /// <summary>
    /// Numeracja dokumentów według wzorca z parametru C_KNF_NUMERACJA_KORESPONDENCJI.
    /// </summary>
    public class Numeracja
    {
        private readonly MilaFenDb _db;
        private readonly Parametry _p;

        public Numeracja(MilaFenDb db, Parametry p)
        {
            _db = db;
            _p = p;
        }

        /// <summary>
        /// Kolejny numer serii aIdTabeli: $NR$ to seria, $LP$ jej następna liczba porządkowa
        /// (trzymana w tabeli NUMERACJA), $YYYY$, $MM$, $DD$ dzisiejsza data, $SUFIX_BAZY$ parametr
        /// C_KNF_REPLIKACJA_SUFIKS_BAZY.
        /// </summary>
        public string PobierzNumer(int aIdTabeli, IDbTransaction t)
        {
            _db.ExecuteNonQuery(@"
UPDATE OR INSERT INTO NUMERACJA (IDTABELI, LP)
VALUES (@IDTABELI, COALESCE((SELECT N.LP FROM NUMERACJA N WHERE N.IDTABELI = @IDTABELI), 0) + 1)
MATCHING (IDTABELI)
RETURNING LP", t, out var wynik, _db.P("IDTABELI", aIdTabeli), _db.PO("LP"));

            int lp = (int)wynik["LP"];
            DateTime dzis = DateTime.Today;

            return _p.GetValue(t, Parametry.DefinicjeParametrow.C_KNF_NUMERACJA_KORESPONDENCJI).ToString()
                .Replace("$NR$", aIdTabeli.ToString())
                .Replace("$LP$", lp.ToString())
                .Replace("$YYYY$", dzis.ToString("yyyy"))
                .Replace("$MM$", dzis.ToString("MM"))
                .Replace("$DD$", dzis.ToString("dd"))
                .Replace("$SUFIX_BAZY$", _p.GetValue(t, Parametry.DefinicjeParametrow.C_KNF_REPLIKACJA_SUFIKS_BAZY).ToString());
        }
    }
}
