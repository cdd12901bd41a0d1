/*
 * Maps OPERATOR rows and builds their SELECT, filtered only by an optional ID and ordered by ID.
 * The query renames the STANOWISKO and ODDZIAL columns so that they fill the ...STR properties.
 * The IDSTANOWISKO, IDODDZIAL and IDMAGAZYNU ids link to Slownik entries through the three
 * properties at the end.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using static ZalleVia.Consts;

namespace ZalleVia.Entities;

[Table("OPERATOR")]
public class Operator : DbEntity
{  
    [Column("USUNIETY")]
    public int Usuniety { get; set; }//INTEGER
    [Column("EXXLOGIN")]
    [MaxLength(30)]
    public string Exxlogin { get; set; }//VARCHAR
    [Column("EXXID")]
    public int Exxid { get; set; }//INTEGER
    [Column("PRAWADOSTEPU")]
    [MaxLength(4000)]
    public string Prawadostepu { get; set; }//VARCHAR
    [Column("KOMUNIKATORID")]
    [MaxLength(250)]
    public string Komunikatorid { get; set; }//VARCHAR
    [Column("IMIE")]
    [MaxLength(60)]
    public string Imie { get; set; }//VARCHAR
    [Column("NAZWISKO")]
    [MaxLength(60)]
    public string Nazwisko { get; set; }//VARCHAR
    [Column("IDGRUPY")]
    public int Idgrupy { get; set; }//INTEGER
    [Column("IDGRUPYUPRAWNIEN")]
    public int Idgrupyuprawnien { get; set; }//INTEGER
    [Column("ARC")]
    public int Arc { get; set; }//INTEGER
    [Column("IDKOLORU")]
    public int Idkoloru { get; set; }//INTEGER
    [Column("IDSTANOWISKO")]
    public int Idstanowisko { get; set; }//INTEGER
    [Column("STANOWISKOSTR")]
    [MaxLength(100)]
    public string Stanowiskostr { get; set; }
    [Column("IDODDZIAL")]
    public int Idoddzial { get; set; }//INTEGER
    [Column("ODDZIALSTR")]
    [MaxLength(100)]
    public string Oddzialstr { get; set; }
    [Column("IDMAGAZYNU")]
    public int Idmagazynu { get; set; }//INTEGER
    public override int TableId => (int)Tables.Id.OPERATOR;
    /// <summary>
    /// The aliases STANOWISKOSTR and ODDZIALSTR match the Column names of Stanowiskostr and
    /// Oddzialstr; without them, those result columns would be named STANOWISKO and ODDZIAL. There
    /// is no USUNIETY or ARC filter, so rows with any value in those columns are returned. WHERE
    /// 0=0 only lets the ID fragment begin with AND.
    /// </summary>
    public override string SelectSQL(params (string parName, object value)[] p) =>
$@"
SELECT 
ID, 
USUNIETY, 
EXXLOGIN, 
EXXID, 
PRAWADOSTEPU, 
KOMUNIKATORID, 
IMIE, 
NAZWISKO,
IDGRUPY,
IDGRUPYUPRAWNIEN, 
ARC, 
IDKOLORU,
IDSTANOWISKO, 
STANOWISKO STANOWISKOSTR, 
IDODDZIAL,
ODDZIAL ODDZIALSTR, 
IDMAGAZYNU
FROM OPERATOR
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
ORDER BY ID  
";
    [DynamicParam(nameof(Idstanowisko), "ID")]
    public Entities.Slownik? Stanowisko { get; set; }
    [DynamicParam(nameof(Idoddzial), "ID")]
    public Entities.Slownik? Oddzial { get; set; }
    [DynamicParam(nameof(Idmagazynu), "ID")]
    public Entities.Slownik? Magazyn { get; set; }
}
