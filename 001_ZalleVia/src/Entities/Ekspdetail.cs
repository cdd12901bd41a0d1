/*
 * Maps an export detail row together with its header, the header's operator and a summary of the
 * exported record. Each row's IDREKORDU is left-joined against four record tables at once, and
 * IDTABELI picks through CASE which of them feeds every REKORD_ column: 25 reads KONTRAHENT, 52
 * ZAMHEAD, 42 TOWARY and 4 FAKHEAD. For any other IDTABELI value all REKORD_ columns come back
 * NULL.
 */
namespace ZalleVia.Entities {

    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using static ZalleVia.Consts;

    [Table("EKSPDETAIL")]
    public class Ekspdetail : DbEntity {
        // Kolumny z tabeli bazowej
        [Column("IDREKORDU")]
        public int Idrekordu { get; set; }
        [Column("IDTABELI")]
        public int Idtabeli { get; set; }

        // Kolumny z tabeli powiązanej
        [Column("EKSPHEAD_DATA")]
        public DateTime Eksphead_data { get; set; }
        [Column("EKSPHEAD_IDOPERATORA")]
        public int Eksphead_idoperatora { get; set; }
        [Column("EKSPHEAD_OPERATOR")]
        [MaxLength(121)]
        public string Eksphead_operator { get; set; }
        /// <summary>
        /// REKORD_KOD and REKORD_USUNIETY take the code and deleted flag of whichever of the four
        /// tables IDTABELI selects.
        /// </summary>
        [Column("REKORD_KOD")]
        [MaxLength(30)]
        public string Rekord_kod { get; set; }
        [Column("REKORD_USUNIETY")]
        public int Rekord_usuniety { get; set; }
        /// <summary>
        /// Blokada is 1 only for IDTABELI 52; for 25, 42 and 4 the item count is fixed at 1 and
        /// status and state at 0.
        /// </summary>
        [Column("REKORD_BLOKADA")]
        public int Rekord_blokada { get; set; }
        [Column("REKORD_ILOSCPOZYCJI")]
        public int Rekord_iloscpozycji { get; set; }
        /// <summary>
        /// For IDTABELI 52 this counts the order's ZAMDETAIL lines that are not deleted, archived
        /// or cancelled and whose IDWARIANTU is NULL or at most 0; lines with IDWARIANTU NULL, 0
        /// and 7 give 2.
        /// </summary>
        [Column("REKORD_ILOSCPOZYCJI2")]
        public int Rekord_iloscpozycji2 { get; set; }
        [Column("REKORD_STATUS")]
        public int Rekord_status { get; set; }
        [Column("REKORD_STAN")]
        public int Rekord_stan { get; set; }
        /// <summary>
        /// Login and password come from the operator joined through IDMANAGERA for KONTRAHENT and
        /// through IDOPERATORA for the other three tables.
        /// </summary>
        [Column("REKORD_EXXLOGIN")]
        [MaxLength(30)]
        public string Rekord_exxlogin { get; set; }
        [Column("REKORD_HASLO")]
        [MaxLength(50)]
        public string Rekord_haslo { get; set; }
        /// <summary>
        /// For 25 and 42 the external id and code come from the IMPEKSP row with the lowest
        /// IDIMPEKSP for this record and table; for 52 they come from ZAMHEAD, and for 4 they are
        /// empty strings.
        /// </summary>
        [Column("REKORD_EXXID")]
        [MaxLength(100)]
        public string Rekord_exxid { get; set; }
        [Column("REKORD_EXXKOD")]
        [MaxLength(250)]
        public string Rekord_exxkod { get; set; }
        /// <summary>
        /// 1 exactly for the two tables, 25 and 42, whose external values are read from IMPEKSP.
        /// </summary>
        [Column("REKORD_IMPEKSP")]
        public int Rekord_impeksp { get; set; }

        //
        // Właściwe
        //

        public override int TableId => (int)Tables.Id.EKSPDETAIL;

        /// <summary>
        /// IDSYSTEMOUT and WERSJAZRODLA, when passed, add the same extra conditions to all four
        /// IMPEKSP subqueries. Only parameter names decide which fragments appear; values are bound
        /// through @ names. IDEKSPHEAD limits rows to one header and also to STATUS 0. WHERE 0=0
        /// lets each optional filter start with AND.
        /// </summary>
        public override string SelectSQL(params (string parName, object value)[] p) {
            return $@"
SELECT 
-- EKSPDETAIL
ED.ID, 
ED.IDREKORDU,
ED.IDTABELI,
-- EKSPHEAD
EH.DATA EKSPHEAD_DATA,
EH.IDOPERATORA EKSPHEAD_IDOPERATORA,
OE.IMIE || ' ' || OE.NAZWISKO EKSPHEAD_OPERATOR,  
-- EKSPORTOWANA TABELA
CASE ED.IDTABELI
  WHEN 25 THEN KH.SKROTNAZWY
  WHEN 52 THEN ZH.NUMERSTR
  WHEN 42 THEN TW.SKROTNAZWY
  WHEN 4  THEN FH.NUMER_STR
END REKORD_KOD,
CASE ED.IDTABELI
  WHEN 25 THEN KH.USUNIETY
  WHEN 52 THEN ZH.USUNIETY
  WHEN 42 THEN TW.USUNIETY
  WHEN 4  THEN FH.USUNIETY
END REKORD_USUNIETY,
CASE ED.IDTABELI
  WHEN 25 THEN 0
  WHEN 52 THEN 1
  WHEN 42 THEN 0
  WHEN 4  THEN 0
END REKORD_BLOKADA,
CASE ED.IDTABELI
  WHEN 25 THEN 1
  WHEN 52 THEN ZH.ILOSCPOZYCJI
  WHEN 42 THEN 1
  WHEN 4  THEN 1
END REKORD_ILOSCPOZYCJI,
CASE ED.IDTABELI
  WHEN 25 THEN 1
  WHEN 52 THEN (SELECT COUNT(ZD.ID) FROM ZAMDETAIL ZD WHERE ZD.IDHEAD = ZH.ID AND ZD.USUNIETY = 0 AND ZD.ARC = 0 AND ZD.ANULOWANY = 0 AND (COALESCE(ZD.IDWARIANTU, -1) <= 0))
  WHEN 42 THEN 1
  WHEN 4  THEN 1
END REKORD_ILOSCPOZYCJI2,
CASE ED.IDTABELI
  WHEN 25 THEN 0
  WHEN 52 THEN ZH.STATUS
  WHEN 42 THEN 0
  WHEN 4  THEN 0
END REKORD_STATUS,
CASE ED.IDTABELI
  WHEN 25 THEN 0
  WHEN 52 THEN ZH.STAN
  WHEN 42 THEN 0
  WHEN 4  THEN 0
END REKORD_STAN,
CASE ED.IDTABELI
  WHEN 25 THEN OKH.EXXLOGIN
  WHEN 52 THEN OZH.EXXLOGIN
  WHEN 42 THEN OTW.EXXLOGIN
  WHEN 4  THEN OFH.EXXLOGIN
END REKORD_EXXLOGIN,
CASE ED.IDTABELI
  WHEN 25 THEN OKH.HASLO
  WHEN 52 THEN OZH.HASLO
  WHEN 42 THEN OTW.HASLO
  WHEN 4  THEN OFH.HASLO
END REKORD_HASLO,
CASE ED.IDTABELI
  WHEN 25 THEN (SELECT FIRST 1 I.IDOUT FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 52 THEN '' || ZH.EXXID
  WHEN 42 THEN (SELECT FIRST 1 I.IDOUT FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 4  THEN ''
END REKORD_EXXID,
CASE ED.IDTABELI
  WHEN 25 THEN (SELECT FIRST 1 I.NUMERDOK FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 52 THEN ZH.NUMEREXX
  WHEN 42 THEN (SELECT FIRST 1 I.NUMERDOK FROM IMPEKSP I WHERE I.IDLICZ = ED.IDREKORDU AND I.IDTABELI = ED.IDTABELI {(p.HasParam("IDSYSTEMOUT") ? "AND I.IDSYSTEMOUT = @IDSYSTEMOUT" : "")} {(p.HasParam("WERSJAZRODLA") ? "AND I.WERSJAZRODLA = @WERSJAZRODLA" : "")} ORDER BY I.IDIMPEKSP)
  WHEN 4  THEN ''
END REKORD_EXXKOD,
CASE ED.IDTABELI
  WHEN 25 THEN 1
  WHEN 52 THEN 0
  WHEN 42 THEN 1
  WHEN 4  THEN 0
END REKORD_IMPEKSP
FROM EKSPDETAIL ED
JOIN EKSPHEAD EH ON EH.ID = ED.IDEKSPHEAD
JOIN EKSPKONF EK ON EK.ID = EH.IDEKSPKONF
LEFT JOIN OPERATOR OE ON OE.ID = EH.IDOPERATORA
LEFT JOIN KONTRAHENT KH ON KH.ID = ED.IDREKORDU
LEFT JOIN ZAMHEAD ZH ON ZH.ID = ED.IDREKORDU
LEFT JOIN TOWARY TW ON TW.ID = ED.IDREKORDU
LEFT JOIN FAKHEAD FH ON FH.ID = ED.IDREKORDU
LEFT JOIN OPERATOR OKH ON OKH.ID = KH.IDMANAGERA
LEFT JOIN OPERATOR OZH ON OZH.ID = ZH.IDOPERATORA
LEFT JOIN OPERATOR OTW ON OTW.ID = TW.IDOPERATORA
LEFT JOIN OPERATOR OFH ON OFH.ID = FH.IDOPERATORA
WHERE 0=0
{(p.HasParam("IDEKSPHEAD") ? "AND ED.IDEKSPHEAD = @IDEKSPHEAD AND ED.STATUS = 0" : "")}
ORDER BY ED.ID
";
        }
    }
}
