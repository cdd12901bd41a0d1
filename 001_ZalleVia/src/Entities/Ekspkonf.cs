/*
 * Maps one row of the EKSPKONF table onto properties through Column attributes and supplies the
 * SQL that loads such rows, narrowed to one row only when an ID parameter is given. The free-form
 * Dodatkowe text is parsed with ToDictionaryNL into a private cache that GetParam reads by key.
 * Only AktualizujDodatkowe refreshes that cache, so once it is filled, a direct assignment to the
 * Dodatkowe property is not seen by later GetParam calls.
 */
using System;
using System.ComponentModel.DataAnnotations; //MaxLength
using System.ComponentModel.DataAnnotations.Schema;  //Table
using System.Collections.Generic;
using static ZalleVia.Consts;


namespace ZalleVia.Entities
{
    /// <summary>
    /// EKSPKONF
    /// </summary>
    [Table("EKSPKONF")]
    public class Ekspkonf : DbEntity
    {
        /// <summary>
        /// Parsed form of Dodatkowe; it stays null until the first GetParam or AktualizujDodatkowe
        /// call fills it.
        /// </summary>
        private Dictionary<string, string> dodatkowe;

        [Column("NAZWA"), MaxLength(100)]
        public string Nazwa { get; set; }
        [Column("IDTABELI")]
        public int Idtabeli { get; set; }
        [Column("RODZAJ")]
        public int Rodzaj { get; set; }
        [Column("OPIS"), MaxLength(250)]
        public string Opis { get; set; }
        [Column("OPCJE")]
        public int Opcje { get; set; }
        [Column("LOGLEVEL")]
        public int Loglevel { get; set; }
        [Column("KATALOGLOG"), MaxLength(250)]
        public string Kataloglog { get; set; }
        [Column("KATALOG"), MaxLength(250)]
        public string Katalog { get; set; }
        [Column("ARC")]
        public int Arc { get; set; }
        [Column("USUNIETY")]
        public int Usuniety { get; set; }
        [Column("IDUPRAWNIENIA")]
        public int Iduprawnienia { get; set; }
        [Column("IDOPERATORADOD")]
        public int Idoperatoradod { get; set; }
        [Column("DATADOD")]
        public DateTime Datadod { get; set; }
        [Column("IDOPERATORAMOD")]
        public int Idoperatoramod { get; set; }
        [Column("DATAMOD")]
        public DateTime Datamod { get; set; }
        [Column("EVENT1"), MaxLength(127)]
        public string Event1 { get; set; }
        [Column("EVENT2"), MaxLength(127)]
        public string Event2 { get; set; }
        [Column("IDSYSTEMOUT")]
        public int Idsystemout { get; set; }
        [Column("IDTABELIOUT")]
        public int Idtabeliout { get; set; }
        [Column("WERSJAZRODLA")]
        public int Wersjazrodla { get; set; }
        [Column("APPNAME"), MaxLength(255)]
        public string Appname { get; set; }
        [Column("APPPARAMS"), MaxLength(255)]
        public string Appparams { get; set; }
        [Column("SERWER"), MaxLength(255)]
        public string Serwer { get; set; }
        [Column("SCIEZKA"), MaxLength(255)]
        public string Sciezka { get; set; }
        [Column("LOGIN"), MaxLength(255)]
        public string Login { get; set; }
        [Column("HASLO"), MaxLength(255)]
        public string Haslo { get; set; }
        /// <summary>
        /// Int32.MaxValue leaves the length of this text column effectively unbounded.
        /// </summary>
        [Column("DODATKOWE"), MaxLength(Int32.MaxValue)]
        public string Dodatkowe { get; set; }
        [Column("WAZNOSC")]
        public double Waznosc { get; set; }

        public override int TableId => (int)Tables.Id.EKSPKONF;

        public override string SelectSQL(params (string, object)[] p)
        {
            // The constant 0=0 condition lets the optional ID filter start with AND whether or not
            // it is present; without an ID parameter every row is returned, with no filter on
            // Usuniety.
            return $@"
SELECT 
* 
FROM EKSPKONF 
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
";
        }

        public string GetParam(string key, string def = "")
        {
            // Parsing happens lazily, so loading the entity does no parsing until a parameter is
            // first read.
            if (dodatkowe == null)
                dodatkowe = Dodatkowe.ToDictionaryNL();
            return dodatkowe.Get(key, def);
        }

        public void AktualizujDodatkowe(string NoweDodatkowe)
        {
            Dodatkowe = NoweDodatkowe;
            // This must follow the assignment above, because the parse reads the property that was
            // just set.
            dodatkowe = Dodatkowe.ToDictionaryNL();
        }

    }
}
