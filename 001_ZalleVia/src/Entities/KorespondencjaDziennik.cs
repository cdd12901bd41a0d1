/*
 * Maps KORESPONDENCJADZIENNIK rows, each tied to a KORESPONDENCJA row through IDKORESPONDENCJI,
 * and builds their SELECT. Rows with nonzero USUNIETY are always excluded, and the named
 * parameters only narrow the result further. The output is always ordered by ID. Four properties
 * at the end each pair a local id property with the ID key of a Slownik, Kontrahent, Kontakty or
 * Operator record.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using static ZalleVia.Consts;

namespace ZalleVia.Entities;

[Table("KORESPONDENCJADZIENNIK")]
public class KorespondencjaDziennik : DbEntity
{
    [Column("NUMER")]
    public int Numer { get; set; }//INTEGER
    [Column("IDKORESPONDENCJI")]
    public int Idkorespondencji { get; set; }//INTEGER
    [Column("IDKONTRAHENTA")]
    public int Idkontrahenta { get; set; }//INTEGER
    [Column("IDADRESATA")]
    public int Idadresata { get; set; }//INTEGER
    [Column("IDETAPU")]
    public int Idetapu { get; set; }//INTEGER
    [Column("IDTYPU")]
    public int Idtypu { get; set; }//INTEGER
    [Column("USUNIETY")]
    public int Usuniety { get; set; }//INTEGER
    [Column("PRZETWORZONY")]
    public int Przetworzony { get; set; }//INTEGER
    [Column("ARC")]
    public int Arc { get; set; }//INTEGER
    [Column("IDADRESATFIRMA")]
    public int Idadresatfirma { get; set; }//INTEGER
    [Column("IDGRUPAFIRMA")]
    public int Idgrupafirma { get; set; }//INTEGER
    [Column("SYNC")]
    public int Sync { get; set; }//INTEGER
    [Column("IDKORESPONDENCJADZIENNIKROOT")]
    public int Idkorespondencjadziennikroot { get; set; }//INTEGER
    [Column("IDZADANIEROOT")]
    public int Idzadanieroot { get; set; }//INTEGER
    [Column("EXXID")]
    public int Exxid { get; set; }//INTEGER
    [Column("IDOPERATORA")]
    public int Idoperatora { get; set; }//INTEGER
    [Column("FAKTTIMER")]
    public int Fakttimer { get; set; }//INTEGER
    [Column("DATAAKCJI")]
    public DateTime Dataakcji { get; set; }//TIMESTAMP
    [Column("UWAGIHTML")]
    [MaxLength(int.MaxValue)]
    public string Uwagihtml { get; set; }//BLOB
    [Column("NR")]
    [MaxLength(30)]
    public string Nr { get; set; }//VARCHAR
    [Column("JAKWYSLANO")]
    public int Jakwyslano { get; set; }//INTEGER
    [Column("DATAWYSLANIA")]
    public DateTime Datawyslania { get; set; }//TIMESTAMP
    [Column("UTF")]
    public int Utf { get; set; }//INTEGER
    [Column("ADRESGONET")]
    [MaxLength(100)]
    public string Adresgonet { get; set; }//VARCHAR
    [Column("ADRESOBCY")]
    [MaxLength(100)]
    public string Adresobcy { get; set; }//VARCHAR
    [Column("IDADRESUEMAIL")]
    public int Idadresuemail { get; set; }//INTEGER
    [Column("WYSYLKAINFO")]
    [MaxLength(250)]
    public string Wysylkainfo { get; set; }//VARCHAR
    [Column("EMAILTRYB")]
    public int Emailtryb { get; set; }//INTEGER    
    [Column("UWAGI")]
    [MaxLength(int.MaxValue)]
    public string Uwagi { get; set; }//BLOB
    [Column("ODCZYTANO")]
    public DateTime Odczytano { get; set; }//TIMESTAMP
    public override int TableId => (int)Tables.Id.KORESPONDENCJADZIENNIK;
    public override string SelectSQL(params (string parName, object value)[] p) =>
$@"
SELECT 
ID,
NUMER,
IDKORESPONDENCJI,
IDKONTRAHENTA,
IDADRESATA,
IDETAPU,
IDTYPU,
USUNIETY,
PRZETWORZONY,
ARC,
IDADRESATFIRMA,
IDGRUPAFIRMA,
SYNC,
IDKORESPONDENCJADZIENNIKROOT,
IDZADANIEROOT,
EXXID,
IDOPERATORA,
FAKTTIMER,
DATAAKCJI,
UWAGIHTML,
NR,
JAKWYSLANO,
DATAWYSLANIA,
UTF,
ADRESGONET,
ADRESOBCY,
IDADRESUEMAIL,
WYSYLKAINFO,
EMAILTRYB,
UWAGI,
ODCZYTANO
FROM KORESPONDENCJADZIENNIK KD
WHERE 1=1 
AND USUNIETY = 0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDKORESPONDENCJI") ? "AND IDKORESPONDENCJI = @IDKORESPONDENCJI" : "")}
{(p.HasParam("IDTYPU") ? "AND IDTYPU = @IDTYPU" : "")}
{(p.HasParam("PRZETWORZONY") ? "AND PRZETWORZONY = @PRZETWORZONY" : "")}
{(p.HasParam("SMS_PRZYCHODZACE_POBRANE") ?
"AND COALESCE(EXXID, -1) > 0 AND FN_DT_DATE(KD.DATAAKCJI) >= @DATA_WYSLANIA_ODEBRANEGO_SMS AND KD.IDTYPU = 1 AND EXISTS(SELECT 1 FROM KORESPONDENCJA KO WHERE KO.ID = KD.IDKORESPONDENCJi AND KO.IDTYPAKCJI = 5)" : "")}
ORDER BY ID
";
    /// <summary>
    /// Each attribute names a local id property and the ID key of the target entity; for example,
    /// an Idgrupafirma of 12 pairs with the Slownik row whose ID is 12.
    /// </summary>
    [DynamicParam(nameof(Idgrupafirma), "ID")]
    public Entities.Slownik? GrupaFirma { get; set; }
    [DynamicParam(nameof(Idkontrahenta), "ID")] 
    public Entities.Kontrahent? Kontrahent { get; set; }
    [DynamicParam(nameof(Idadresata), "ID")]
    public Entities.Kontakty? Adresat { get; set; }
    [DynamicParam(nameof(Idoperatora), "ID")]
    public Entities.Operator? Operator { get; set; }
}
