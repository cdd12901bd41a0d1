/*
 * Maps the KORESPONDENCJA table onto an entity and builds the SELECT that loads it. SelectSQL
 * returns one query text whose WHERE fragments depend only on which parameter names are present.
 * The values themselves are referenced through @-placeholders rather than written into the text.
 * Two named queue filters pick rows by their own state and by their KORESPONDENCJADZIENNIK rows,
 * and the KorespondencjaDziennik property ties those rows to this row's Id.
 */
using static ZalleVia.Consts;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

namespace ZalleVia.Entities;

[Table("KORESPONDENCJA")]
public class Korespondencja : DbEntity
{
    [Column("IDTYPAKCJI")]
    public int Idtypakcji { get; set; }//INTEGER
    [Column("DATAAKCJI")]
    public DateTime Dataakcji { get; set; }//TIMESTAMP
    [Column("STATUS")]
    public int Status { get; set; }//INTEGER
    [Column("EDIT")]
    public int Edit { get; set; }//INTEGER
    [Column("IDRODZAJAKCJI")]
    public int Idrodzajakcji { get; set; }//INTEGER
    [Column("DATAWPISU")]
    public DateTime Datawpisu { get; set; }//TIMESTAMP
    [Column("IDOPERATORA")]
    public int Idoperatora { get; set; }//INTEGER
    [Column("USUNIETY")]
    public int Usuniety { set; get; }
    [Column("TEMAT")]
    [MaxLength(250)]
    public string Temat { get; set; }//VARCHAR
    [Column("MSGID")]
    [MaxLength(250)]
    public string Msgid { get; set; }//VARCHAR
    [Column("IDROOT")]
    public int Idroot { get; set; }//INTEGER
    [Column("SYNC")]
    public int Sync { get; set; }//INTEGER
    [Column("ZALACZNIKI")]

    public int Zalaczniki { get; set; }//INTEGER
    [Column("ARC")]
    public int Arc { get; set; }//INTEGER
    [Column("IDODDZIALU")]
    public int Idoddzialu { get; set; }//INTEGER
    [Column("PRZECZYTANE")]
    public short Przeczytane { get; set; }//SMALLINT
    [Column("UTF")]
    public int Utf { get; set; }//INTEGER
    [Column("TEMAT_ANSI")]
    [MaxLength(250)]
    public string Temat_ansi { get; set; }//VARCHAR
    [Column("IDKONTRAHENTAPOWIAZANEGO")]
    public int Idkontrahentapowiazanego { get; set; }//INTEGER
    [Column("PRIORYTET")]
    public int Priorytet { get; set; }//INTEGER
    [Column("POTWIERDZ")]
    public int Potwierdz { get; set; }//INTEGER
    [Column("WYSYLKATERMIN")]
    public DateTime Wysylkatermin { get; set; }//TIMESTAMP       
    [Column("WYSYLKAINFO")]
    [MaxLength(250)]
    public string Wysylkainfo { get; set; }//VARCHAR
    [Column("ARCHIWIZUJ")]
    public int Archiwizuj { get; set; }//INTEGER
    [Column("LAT")]
    public decimal Lat { get; set; }//DECIMAL
    [Column("LNG")]
    public decimal Lng { get; set; }//DECIMAL
    [Column("ADRESACI_DO")]
    [MaxLength(int.MaxValue)]
    public string Adresaci_do { get; set; }//BLOB
    [Column("ADRESACI_DW")]
    [MaxLength(int.MaxValue)]
    public string Adresaci_dw { get; set; }//BLOB
    [Column("ADRESACI_UDW")]
    [MaxLength(int.MaxValue)]
    public string Adresaci_udw { get; set; }//BLOB
    [Column("ODPOWIEDZ_DO")]
    [MaxLength(250)]
    public string Odpowiedz_do { get; set; }//VARCHAR
    public override int TableId => (int)Tables.Id.KORESPONDENCJA;
    /// <summary>
    /// WHERE 1=1 lets each optional fragment begin with AND. Passing ID replaces the USUNIETY = 0
    /// filter, so a lookup by ID also returns rows whose USUNIETY is nonzero.
    /// SMS_DOWYSYLKI_PRZETWORZONY keeps rows that have USUNIETY and ARC both 0, IDTYPAKCJI 5,
    /// STATUS 1 or 2, and a WYSYLKATERMIN that is null or not in the future. Each such row also
    /// needs a KORESPONDENCJADZIENNIK row with IDTYPU 0, the given PRZETWORZONY, and a DATAWYSLANIA
    /// that is null or equal to the fixed default timestamp. SMS_AKTUALIZACJA_STATUSOW keeps STATUS
    /// 2 rows that have no child row with PRZETWORZONY 0, 1 or 4. Only these two branches add ORDER
    /// BY DATAAKCJI.
    /// </summary>
    public override string SelectSQL(params (string parName, object value)[] p) =>
            $@"
SELECT 
ID,
IDTYPAKCJI,
DATAAKCJI,
STATUS,
EDIT,	
IDRODZAJAKCJI,
DATAWPISU,
IDOPERATORA,
USUNIETY,
TEMAT,
MSGID,	
IDROOT,	
SYNC,	
ZALACZNIKI,	
ARC,	
IDODDZIALU,
PRZECZYTANE,
UTF,
TEMAT_ANSI,
IDKONTRAHENTAPOWIAZANEGO,
PRIORYTET,
POTWIERDZ,
WYSYLKATERMIN,
WYSYLKAINFO,
ARCHIWIZUJ,
LAT,
LNG,
ADRESACI_DO,
ADRESACI_DW,
ADRESACI_UDW,
ODPOWIEDZ_DO
FROM KORESPONDENCJA KO
WHERE 1=1
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
{(p.HasParam("ARC") ? "AND ARC = @ARC" : "")}
{(p.HasParam("IDTYPAKCJI") ? "AND IDTYPAKCJI = @IDTYPAKCJI" : "")}
{(p.HasParam("SMS_DOWYSYLKI_PRZETWORZONY") ?
"AND USUNIETY = 0 AND ARC = 0 AND IDTYPAKCJI = 5 AND " +
    " STATUS IN (1,2) AND " +
    "COALESCE(WYSYLKATERMIN, CAST('1899-12-31' AS TIMESTAMP)) <= CURRENT_TIMESTAMP AND " +
    "EXISTS( SELECT 0 FROM KORESPONDENCJADZIENNIK KD WHERE KD.IDKORESPONDENCJI = KO.ID AND KD.USUNIETY = 0 AND KD.ARC = 0 AND KD.IDTYPU = 0 AND KD.PRZETWORZONY = @SMS_DOWYSYLKI_PRZETWORZONY AND COALESCE(KD.DATAWYSLANIA, CAST('1899-12-31' AS TIMESTAMP)) = CAST('1899-12-31' AS TIMESTAMP))" +
    " ORDER BY DATAAKCJI" : "")}
{(p.HasParam("SMS_AKTUALIZACJA_STATUSOW") ?
"AND USUNIETY = 0 AND ARC = 0 AND IDTYPAKCJI = 5 AND " +
    " STATUS = 2 AND " +
    "NOT EXISTS( SELECT 0 FROM KORESPONDENCJADZIENNIK KD WHERE KD.IDKORESPONDENCJI = KO.ID AND KD.USUNIETY = 0 AND KD.ARC = 0 AND KD.IDTYPU = 0 " +
    "AND (KD.PRZETWORZONY = 0 OR KD.PRZETWORZONY = 1 OR KD.PRZETWORZONY = 4))" +
           " ORDER BY DATAAKCJI" : "")}
";
    /// <summary>
    /// The attribute pairs this row's Id with the name IDKORESPONDENCJI, which is the filter
    /// parameter that KorespondencjaDziennik.SelectSQL accepts.
    /// </summary>
    [DynamicParam(nameof(Id), "IDKORESPONDENCJI")]
    public KorespondencjaDziennik[] KorespondencjaDziennik { get; set; }
}
