/*
 * Maps a row of the ZAMHEAD table to this entity through Table and Column attributes, and builds
 * the SQL that reads those columns back. SelectSQL picks its filter from the named parameters it
 * is given: an ID parameter narrows the query to that row, and otherwise every row with USUNIETY
 * equal to 0 is returned. Each property marked DynamicParam pairs a property of this entity with a
 * property of the related type, such as Idkontrahenta with ID for Kontrahent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using static ZalleVia.Consts;



namespace ZalleVia.Entities
{
    [Table("ZAMHEAD")]
    public class Zamhead : DbEntity
    {
        [Column("IDTYPU")]
        public int Idtypu { get; set; }

        [Column("EXXID")]
        public int Exxid { get; set; }

        [Column("NUMER")]
        public int Numer { get; set; }

        [Column("NUMERSTR")]
        [MaxLength(30)]
        public string Numerstr { get; set; }

        [Column("NUMEREXX")]
        [MaxLength(250)]
        public string Numerexx { get; set; }

        [Column("NUMEROBCY")]
        [MaxLength(30)]
        public string Numerobcy { get; set; }

        [Column("STATUS")]
        public int Status { get; set; }

        [Column("STAN")]
        public int Stan { get; set; }

        [Column("UWAGI")]
        [MaxLength(250)]
        public string Uwagi { get; set; }

        /// <summary>
        /// MaxLength(int.MaxValue) leaves Opis without a practical length limit, unlike the 30, 250
        /// or 10 character limits on the other text columns.
        /// </summary>
        [Column("OPIS")]
        [MaxLength(int.MaxValue)]
        public string Opis { get; set; }

        [Column("PRIORYTET")]
        public int Priorytet { get; set; }

        [Column("IDMAGAZYNU")]
        public int Idmagazynu { get; set; }

        [Column("IDKATEGORII")]
        public int Idkategorii { get; set; }

        /// <summary>
        /// The date properties are non-nullable DateTime, so any date that is never assigned keeps
        /// DateTime.MinValue.
        /// </summary>
        [Column("DATAWPISU")]
        public DateTime Datawpisu { get; set; }

        [Column("DATAPRZYJECIA")]
        public DateTime Dataprzyjecia { get; set; }

        [Column("DATAWAZNOSCI")]
        public DateTime Datawaznosci { get; set; }

        [Column("TERMINREALIZACJI")]
        public DateTime Terminrealizacji { get; set; }

        [Column("DATAAKCEPTACJI")]
        public DateTime Dataakceptacji { get; set; }

        [Column("DATAREALIZACJI")]
        public DateTime Datarealizacji { get; set; }

        [Column("DATAANULACJI")]
        public DateTime Dataanulacji { get; set; }

        [Column("IDKONTRAHENTA")]
        public int Idkontrahenta { get; set; }

        [Column("IDODBIORCYFPP")]
        public int Idodbiorcyfpp { get; set; }

        [Column("IDOPERATORA")]
        public int Idoperatora { get; set; }

        [Column("IDETAPU")]
        public int Idetapu { get; set; }

        [Column("IDTRANSPORTU")]
        public int Idtransportu { get; set; }

        [Column("SPEDYCJAADRES")]
        [MaxLength(250)]
        public string Spedycjaadres { get; set; }

        [Column("SPEDYCJAKODPOCZTOWY")]
        [MaxLength(10)]
        public string Spedycjakodpocztowy { get; set; }

        [Column("IDSPEDYCJAMIASTO")]
        public int Idspedycjamiasto { get; set; }

        [Column("SPEDYCJAUWAGI")]
        [MaxLength(250)]
        public string Spedycjauwagi { get; set; }

        [Column("IDSPEDYCJAPANSTWO")]
        public int Idspedycjapanstwo { get; set; }

        [Column("IDSPEDYCJAWOJEWODZTWO")]
        public int Idspedycjawojewodztwo { get; set; }

        [Column("ZALICZKA")]
        public decimal Zaliczka { get; set; }

        [Column("IDFORMYPLATNOSCI")]
        public int Idformyplatnosci { get; set; }

        [Column("TERMINPLATNOSCI")]
        public int Terminplatnosci { get; set; }

        [Column("CENARODZAJ")]
        public int Cenarodzaj { get; set; }

        [Column("NETTO")]
        public decimal Netto { get; set; }

        [Column("VAT")]
        public decimal Vat { get; set; }

        [Column("RABAT")]
        public decimal Rabat { get; set; }

        [Column("ZAKUPNETTO")]
        public decimal Zakupnetto { get; set; }

        [Column("IDWALUTY")]
        public int Idwaluty { get; set; }

        /// <summary>
        /// The date and rate fields sit in the document-currency block of the query, next to
        /// IDWALUTY and the amounts ending in WAL.
        /// </summary>
        [Column("KURSDATA")]
        public DateTime Kursdata { get; set; }

        [Column("KURSL")]
        public decimal Kursl { get; set; }

        [Column("KURSM")]
        public int Kursm { get; set; }

        [Column("NETTOWAL")]
        public decimal Nettowal { get; set; }

        [Column("VATWAL")]
        public decimal Vatwal { get; set; }

        [Column("RABATWAL")]
        public decimal Rabatwal { get; set; }

        /// <summary>
        /// Returns the ZAMHEAD member of Tables.Id cast to int, matching the table named in the
        /// Table attribute.
        /// </summary>
        public override int TableId => (int)Tables.Id.ZAMHEAD;

        public override string SelectSQL(params (string parName, object value)[] p)
        {
            // WHERE 0 = 0 is always true, so the chosen filter can always begin with AND. With no
            // parameters the query ends with AND USUNIETY = 0. With ("ID", 5) it ends with AND ID
            // = @ID instead, and the USUNIETY filter is not applied. USUNIETY itself is neither
            // selected nor mapped to a property.
            return $@"
SELECT 
ID,
IDTYPU,
EXXID,
NUMER, 
NUMERSTR, 
NUMEREXX, 
NUMEROBCY, 
STATUS, 
STAN, 
UWAGI, 
OPIS, 
PRIORYTET, 
IDMAGAZYNU, 
IDKATEGORII, 
DATAWPISU, 
DATAPRZYJECIA, 
DATAWAZNOSCI, 
TERMINREALIZACJI, 
DATAAKCEPTACJI, 
DATAREALIZACJI, 
DATAANULACJI, 
IDKONTRAHENTA, 
IDODBIORCYFPP, 
IDOPERATORA,
IDETAPU,
-- Spedycja
IDTRANSPORTU, 
SPEDYCJAADRES, 
SPEDYCJAKODPOCZTOWY, 
IDSPEDYCJAMIASTO, 
SPEDYCJAUWAGI, 
IDSPEDYCJAPANSTWO, 
IDSPEDYCJAWOJEWODZTWO, 
-- Płatności  
ZALICZKA, 
IDFORMYPLATNOSCI, 
TERMINPLATNOSCI, 
-- WALUTA SYSTEMOWA PLN
CENARODZAJ CENARODZAJ,
NETTO, 
VAT, 
RABAT,
ZAKUPNETTO,
-- WALUTA DOKUMENTU
IDWALUTY,
KURSDATA, 
KURSL, 
KURSM, 
NETTOWAL, 
VATWAL, 
RABATWAL
FROM ZAMHEAD
WHERE 0 = 0
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
";
        }

        /// <summary>
        /// Kontrahent and Odbiorca share the Kontrahent type and differ only in the property they
        /// pair with ID: Idkontrahenta or Idodbiorcyfpp.
        /// </summary>
        [DynamicParam("Idkontrahenta", "ID")]
        public Kontrahent Kontrahent { get; set; }

        [DynamicParam("Idodbiorcyfpp", "ID")]
        public Kontrahent Odbiorca { get; set; }

        /// <summary>
        /// The pairing runs the other way here: this entity's Id is matched to Idhead on Zamdetail.
        /// The array type lets one header hold many rows.
        /// </summary>
        [DynamicParam("Id", "Idhead")]
        public Zamdetail[] Pozycje { get; set; }

        /// <summary>
        /// Magazyn, Kategoria and SpedycjaMiasto are all Slownik and are told apart only by the id
        /// property each one names.
        /// </summary>
        [DynamicParam("Idmagazynu", "ID")]
        public Slownik Magazyn { get; set; }

        [DynamicParam("Idkategorii", "ID")]
        public Slownik Kategoria { get; set; }

        [DynamicParam("Idspedycjamiasto", "ID")]
        public Slownik SpedycjaMiasto { get; set; }

        [DynamicParam("Idwaluty", "ID")]
        public Waluta Waluta { get; set; }

        [DynamicParam("Idoperatora", "ID")]
        public Operator Operator { get; set; }



    }
}
