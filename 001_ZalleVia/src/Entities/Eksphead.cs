/*
 * Maps an export header row with its validity flag, item counts and operator name; SelectSQL can
 * narrow the list to one EKSPKONF configuration.
 */
namespace ZalleVia.Entities {

    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using static ZalleVia.Consts;

    [Table("EKSPHEAD")]
    public class Eksphead : DbEntity {
        // Kolumny z tabeli bazowej
        [Column("DATA")]
        public DateTime Data { get; set; }
        /// <summary>
        /// WAZNY is 1 when WAZNOSC is 0 or the time elapsed since DATA is below WAZNOSC, otherwise
        /// 0.
        /// </summary>
        [Column("WAZNY")]
        public int Wazny { get; set; }
        [Column("EKSPHEAD_CNT")]
        public int Eksphead_cnt { get; set; }
        [Column("IDOPERATORA")]
        public int Idoperatora { get; set; }
        /// <summary>
        /// Counts only details with STATUS 0, the same rows Ekspdetail returns when filtered by
        /// IDEKSPHEAD.
        /// </summary>
        [Column("EKSPDETAIL_CNT")]
        public int Ekspdetail_cnt { get; set; }
        [Column("OPERATOR")]
        [MaxLength(121)]
        public string Operator { get; set; }
        /// <summary>
        /// COALESCE in the query turns a NULL DODATKOWE into an empty string.
        /// </summary>
        [Column("EKSPHEAD_DODATKOWE")]
        [MaxLength(2147483647)]
        public string Eksphead_dodatkowe { get; set; }

        //
        // Właściwe
        //

        public override int TableId => (int)Tables.Id.EKSPHEAD;

        /// <summary>
        /// Passing IDEKSPKONF keeps only headers of that configuration with STATUS 0; rows come
        /// ordered by date.
        /// </summary>
        public override string SelectSQL(params (string parName, object value)[] p) {
            return @$"
SELECT
    EH.ID, 
    EH.DATA,
    CASE WHEN
    (WAZNOSC = 0) OR
    CURRENT_TIMESTAMP - EH.DATA < WAZNOSC
    THEN 1 ELSE 0 END WAZNY,
    EH.ILOSCPOZYCJI EKSPHEAD_CNT,
    EH.IDOPERATORA,
    (SELECT COUNT(ED.ID) FROM EKSPDETAIL ED WHERE ED.IDEKSPHEAD = EH.ID AND ED.STATUS = 0) EKSPDETAIL_CNT,
    O.IMIE || ' ' || O.NAZWISKO OPERATOR,
    COALESCE(EH.DODATKOWE, '') EKSPHEAD_DODATKOWE
FROM EKSPHEAD EH
JOIN EKSPKONF EK ON EK.ID = EH.IDEKSPKONF
LEFT JOIN OPERATOR O ON O.ID = EH.IDOPERATORA
WHERE 0=0
" + (p.HasParam("IDEKSPKONF") ? " AND EH.IDEKSPKONF = @IDEKSPKONF AND EH.STATUS = 0" : "") + @"
ORDER BY EH.DATA
";
        }
    }
}
