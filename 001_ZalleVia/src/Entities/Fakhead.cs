/*
 * Maps one row of the FAKHEAD table onto properties and supplies the SQL that loads it. The select
 * names its columns explicitly, starting with ID and then in the order the properties are
 * declared. Next to the row, an Impeksp array holds related IMPEKSP records. IdOut searches that
 * array for the identifier stored for a given output system and source version, and falls back to
 * -1.
 */
using System;
using System.ComponentModel.DataAnnotations; //MaxLength
using System.ComponentModel.DataAnnotations.Schema;  //Table
using static ZalleVia.Consts;

namespace ZalleVia.Entities
{
    /// <summary>
    /// FAKHEAD
    /// </summary>
    [Table("FAKHEAD")]
    public class Fakhead : DbEntity
    {
        [Column("NUMER")]
        public int Numer { get; set; }
        [Column("NUMER_STR"), MaxLength(30)]
        public string Numer_str { get; set; }
        [Column("SUFIX"), MaxLength(10)]
        public string Sufix { get; set; }
        [Column("IDTYPU")]
        public int Idtypu { get; set; }
        [Column("IDRODZAJ")]
        public int Idrodzaj { get; set; }
        [Column("DOKUMENT"), MaxLength(80)]
        public string Dokument { get; set; }
        [Column("DATAWPISU")]
        public DateTime Datawpisu { get; set; }
        [Column("DATADOKUMENTU")]
        public DateTime Datadokumentu { get; set; }
        [Column("DATASPRZEDAZY")]
        public DateTime Datasprzedazy { get; set; }
        [Column("TERMINZAPLATY")]
        public DateTime Terminzaplaty { get; set; }
        [Column("IDPLATNOSCI")]
        public int Idplatnosci { get; set; }
        [Column("PLATNOSC"), MaxLength(80)]
        public string Platnosc { get; set; }
        /// <summary>
        /// The amounts are decimal, so arithmetic on them avoids binary floating-point rounding.
        /// </summary>
        [Column("NETTO")]
        public decimal Netto { get; set; }
        [Column("VAT")]
        public decimal Vat { get; set; }
        [Column("WPLATA")]
        public decimal Wplata { get; set; }
        [Column("ZAOKRAGL")]
        public decimal Zaokragl { get; set; }
        [Column("RABATNETTO")]
        public decimal Rabatnetto { get; set; }
        [Column("RABATVAT")]
        public decimal Rabatvat { get; set; }
        [Column("WARTOPAKWYD")]
        public decimal Wartopakwyd { get; set; }
        [Column("WARTOPAKZWR")]
        public decimal Wartopakzwr { get; set; }
        [Column("IDETAPU")]
        public int Idetapu { get; set; }
        [Column("IDKONTRAHENTA")]
        public int Idkontrahenta { get; set; }
        [Column("NAZWA"), MaxLength(250)]
        public string Nazwa { get; set; }
        [Column("NIP"), MaxLength(20)]
        public string Nip { get; set; }
        [Column("KOD"), MaxLength(10)]
        public string Kod { get; set; }
        [Column("ADRES"), MaxLength(250)]
        public string Adres { get; set; }
        [Column("MIASTO"), MaxLength(80)]
        public string Miasto { get; set; }
        [Column("PANSTWO"), MaxLength(80)]
        public string Panstwo { get; set; }
        [Column("IDODBIORCY")]
        public int Idodbiorcy { get; set; }
        [Column("ODBIORCANAZWA"), MaxLength(250)]
        public string Odbiorcanazwa { get; set; }
        [Column("ODBIORCAADRES"), MaxLength(250)]
        public string Odbiorcaadres { get; set; }
        [Column("ODBIORCAKOD"), MaxLength(10)]
        public string Odbiorcakod { get; set; }
        [Column("ODBIORCAIDMIASTO")]
        public int Odbiorcaidmiasto { get; set; }
        [Column("IDOPERATORA")]
        public int Idoperatora { get; set; }
        [Column("OPERATOR"), MaxLength(160)]
        public string Operator { get; set; }
        [Column("IDMANAGERA")]
        public int Idmanagera { get; set; }
        [Column("ODBIORCA"), MaxLength(80)]
        public string Odbiorca { get; set; }
        [Column("ANULOWANY")]
        public int Anulowany { get; set; }
        [Column("RABATOPIS"), MaxLength(250)]
        public string Rabatopis { get; set; }
        [Column("FAKTURAOPIS"), MaxLength(250)]
        public string Fakturaopis { get; set; }
        [Column("IDMAGAZYNU")]
        public int Idmagazynu { get; set; }
        [Column("IDKONFIMPORT")]
        public int Idkonfimport { get; set; }
        [Column("ROZLICZONO")]
        public int Rozliczono { get; set; }
        [Column("IDKORYGOWANEJ")]
        public int Idkorygowanej { get; set; }

        /// <summary>
        /// Identifies this entity by the FAKHEAD member of Tables.Id rather than by a literal
        /// number.
        /// </summary>
        public override int TableId => (int)Tables.Id.FAKHEAD;

        public override string SelectSQL(params (string, object)[] p)
        {
            // Only fixed SQL fragments are joined here, and the ID value travels as the @ID
            // parameter. With an ID the row is fetched by key alone, whatever its USUNIETY value.
            // Without one, only rows with USUNIETY = 0 are returned, ordered by ID.
            return @"
SELECT
ID,
NUMER,
NUMER_STR,
SUFIX,
IDTYPU,
IDRODZAJ,
DOKUMENT,
DATAWPISU,
DATADOKUMENTU,
DATASPRZEDAZY,
TERMINZAPLATY,
IDPLATNOSCI,
PLATNOSC,
NETTO,
VAT,
WPLATA,
ZAOKRAGL,
RABATNETTO,
RABATVAT,
WARTOPAKWYD,
WARTOPAKZWR,
IDETAPU,
IDKONTRAHENTA,
NAZWA,
NIP,
KOD,
ADRES,
MIASTO,
PANSTWO,
IDODBIORCY,
ODBIORCANAZWA,
ODBIORCAADRES,
ODBIORCAKOD,
ODBIORCAIDMIASTO,
IDOPERATORA,
OPERATOR,
IDMANAGERA,
ODBIORCA,
ANULOWANY,
RABATOPIS,
FAKTURAOPIS,
IDMAGAZYNU,
IDKONFIMPORT,
ROZLICZONO,
IDKORYGOWANEJ
FROM FAKHEAD
WHERE 0 = 0
" + (p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0") + @"
ORDER BY ID  
";
        }

        /// <summary>
        /// Pozwala na znalezienie integracji dla pozycji, gdy FAKHEAD jest jedna tabelą w programie źródłowym odwzorowana w pozostałych programach jako WYDANIA, PRZYJECIA, PARAGONY, ZAMOWIENIA itp.
        /// </summary>
        [DynamicParam("Id", "IDLICZ")]
        [StaticParam("IDTABELI", (int)Tables.Id.FAKHEAD)]
        public Impeksp[] Impeksp { get; set; }

        /// <summary>
        /// Pozwala na odczytanie IDOUT dla podanego systemu i wersji, gdy jest tylko jedna tabela odwzorownana w drugim programie, np z FAKHEAD na EX2018 DOKUMMAG = -4
        /// </summary>
        /// <param name="aWersjazrodla"></param>
        public int IdOut(int aIdSystemout, int aWersjazrodla)
        {
            // Returns -1 when Impeksp is null or empty, or when no record matches. Array.Find
            // takes the first record, in array order, whose Idsystemout and Wersjazrodla both
            // match. Its Idout text is then converted by ToIntDef with -1 as the default. For
            // example, given records (system 2, version 1, Idout "15") and (system 3, version 1,
            // Idout "40"), IdOut(3, 1) gives 40 and IdOut(3, 2) gives -1.
            return Impeksp != null && Impeksp.Length > 0 ?
                Array.Find(Impeksp, i => i.Idsystemout == aIdSystemout && i.Wersjazrodla == aWersjazrodla)?.Idout.ToIntDef(-1) ?? -1 :
                -1;
        }
    }
}
