/*
 * Maps one row of the IMPEKSP table onto properties and builds the SQL that loads such rows.
 * Fakhead.IdOut reads Idsystemout, Wersjazrodla and Idout from these records.
 */
using System.ComponentModel.DataAnnotations; //MaxLength
using System.ComponentModel.DataAnnotations.Schema;  //Table
using static ZalleVia.Consts;

namespace ZalleVia.Entities
{
    /// <summary>
    /// IMPEKSP
    /// </summary>
    [Table("IMPEKSP")]
    public class Impeksp : DbEntity
    {
        [Column("IDTABELI")]
        public int Idtabeli { get; set; }
        [Column("IDLICZ")]
        public int Idlicz { get; set; }
        [Column("IDSYSTEMOUT")]
        public int Idsystemout { get; set; }
        [Column("IDOUT"), MaxLength(100)]
        public string Idout { get; set; }
        [Column("IDTABELIOUT")]
        public int Idtabeliout { get; set; }
        [Column("NUMERDOK"), MaxLength(50)]
        public string Numerdok { get; set; }
        [Column("WERSJAZRODLA")]
        public int Wersjazrodla { get; set; }
        [Column("ARC")]
        public int Arc { get; set; }

        public override int TableId => (int)Tables.Id.IMPEKSP;

        public override string SelectSQL(params (string, object)[] p)
        {
            // IDIMPEKSP is aliased to ID so it fills the inherited key, and COALESCE turns a NULL
            // ARC into 0 for the int property. Each parameter that is present adds one AND
            // condition, so any combination narrows the result. ORDER BY 1 sorts by IDIMPEKSP.
            return $@"
SELECT 
IDIMPEKSP ID, 
IDTABELI, 
IDLICZ,
IDSYSTEMOUT, 
IDOUT,
IDTABELIOUT, 
NUMERDOK, 
WERSJAZRODLA, 
COALESCE(ARC, 0) ARC
FROM IMPEKSP
WHERE 0=0
{(p.HasParam("ID") ? "AND IDIMPEKSP = @ID" : "")}
{(p.HasParam("IDTABELI") ? "AND IDTABELI = @IDTABELI" : "")}
{(p.HasParam("IDLICZ") ? "AND IDLICZ = @IDLICZ" : "")}
{(p.HasParam("IDSYSTEMOUT") ? "AND IDSYSTEMOUT = @IDSYSTEMOUT" : "")}
{(p.HasParam("NUMERDOK") ? "AND NUMERDOK = @NUMERDOK" : "")}
{(p.HasParam("WERSJAZRODLA") ? "AND WERSJAZRODLA = @WERSJAZRODLA" : "")}
ORDER BY 1
";
        }
    }
}
