using System.Data;
using System.Data.Common;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using ZalleVia.DB;

namespace ZalleVia
{
    /// <summary>
    /// Opcje wyszukiwania procedury SP_SZUKAJTELEFON.
    /// </summary>
    [Flags]
    public enum ESTP
    {
        SZUKAJ_ADRESATA = 1
    }

    /// <summary>
    /// Baza danych MilaFen na serwerze Firebird.
    /// </summary>
    public class MilaFenDb : Db
    {
        /// <summary>
        /// Strony kodowe (CP1250) dla połączenia WIN1250 i Encoding.GetEncoding.
        /// </summary>
        static MilaFenDb()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public override DbProviderFactory Factory()
        {
            return FirebirdClientFactory.Instance;
        }

        /// <summary>
        /// Połączenie w WIN1250: teksty zapisane przez CRM jako bajty UTF-8 w kolumnach bez zestawu
        /// znaków wracają bajt w bajt, a program zamienia je z CP1250 na UTF-8.
        /// </summary>
        public override string GetConnectionString()
        {
            return new FbConnectionStringBuilder
            {
                DataSource = Host,
                Database = Name,
                UserID = User,
                Password = Pass,
                Charset = "WIN1250"
            }.ToString();
        }

        public override string GetServerVersion()
        {
            CheckConnection();
            return connection.ServerVersion;
        }

        /// <summary>
        /// Dodaje wiadomość wewnętrzną dla adresata (operatora), powiązaną z obiektem aIdObiektu
        /// tabeli aIdTabeli.
        /// </summary>
        public void DodajWiadomosc(IDbTransaction t, int aTyp, int aIdNadawcy, int aIdAdresata, string aTemat, string aTresc, DateTime aData, int aPrzeczytana, int aIdWiadomosciNadrzednej, int aIdObiektu, int aIdTabeli)
        {
            ExecuteNonQuery(@"
INSERT INTO WIADOMOSCBODY (TYP, IDNADAWCY, TEMAT, TRESC, DATA, IDWIADOMOSCINADRZEDNEJ, IDOBIEKTU, IDTABELI)
VALUES (@TYP, @IDNADAWCY, @TEMAT, @TRESC, @DATA, @IDWIADOMOSCINADRZEDNEJ, @IDOBIEKTU, @IDTABELI)
RETURNING ID", t, out var output,
                P("TYP", aTyp),
                P("IDNADAWCY", aIdNadawcy),
                P("TEMAT", aTemat),
                P("TRESC", aTresc),
                P("DATA", aData),
                P("IDWIADOMOSCINADRZEDNEJ", aIdWiadomosciNadrzednej),
                P("IDOBIEKTU", aIdObiektu),
                P("IDTABELI", aIdTabeli),
                PO("ID"));

            ExecuteNonQuery(@"
INSERT INTO WIADOMOSCHEAD (IDWIADOMOSCBODY, IDADRESATA, PRZECZYTANA)
VALUES (@IDWIADOMOSCBODY, @IDADRESATA, @PRZECZYTANA)", t,
                P("IDWIADOMOSCBODY", output["ID"]),
                P("IDADRESATA", aIdAdresata),
                P("PRZECZYTANA", aPrzeczytana));
        }
    }
}
