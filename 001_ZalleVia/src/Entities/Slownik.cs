/*
 * Maps SLOWNIK rows and builds their SELECT, optionally filtered by ID and IDTYPU and sorted by
 * NAZWA. Other entities here point at these rows through their id columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using static ZalleVia.Consts;

namespace ZalleVia.Entities;

[Table("SLOWNIK")]
public class Slownik : DbEntity
{
    [Column("IDTYPU")]
    public int Idtypu { get; set; }//INTEGER
    [Column("DATAWPISU")]
    public DateTime Datawpisu { get; set; }//TIMESTAMP
    [Column("IDOPERATORA")]
    public int Idoperatora { get; set; }//INTEGER
    [Column("USUNIETY")]
    public int Usuniety { set; get; }//SMALLINT
    [Column("NAZWA")]
    [MaxLength(80)]
    public string Nazwa { get; set; }//VARCHAR
    [Column("INFOINTEGER")]
    public int Infointeger { get; set; }//INTEGER
    [Column("INFOSTRING")]
    [MaxLength(80)]
    public string Infostring { get; set; }//VARCHAR
    [Column("INFOMEMO")]
    [MaxLength(int.MaxValue)]
    public string Infomemo { get; set; }//BLOB
    [Column("EXXID")]
    public int Exxid { get; set; }//INTEGER
    [Column("IDKOLORU")]    
    public int Idkoloru { get; set; }//INTEGER
    public override int TableId => (int)Tables.Id.SLOWNIK;
    /// <summary>
    /// No USUNIETY filter is applied, so rows with any USUNIETY value are returned. WHERE 0=0 lets
    /// both optional fragments start with AND, and passing ID and IDTYPU together requires both to
    /// match.
    /// </summary>
    public override string SelectSQL(params (string parName, object value)[] p) =>
$@"
SELECT 
ID, 
IDTYPU, 
DATAWPISU, 
IDOPERATORA,
USUNIETY, 
NAZWA, 
INFOINTEGER,
INFOSTRING, 
INFOMEMO, 
EXXID,
IDKOLORU
FROM SLOWNIK
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDTYPU") ? "AND IDTYPU = @IDTYPU" : "")}
ORDER BY NAZWA
";
}
