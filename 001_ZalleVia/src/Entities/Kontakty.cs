/*
 * Maps rows of the KONTAKTY table onto Kontakty objects: each data property names its column
 * through a Column attribute, and string columns carry a MaxLength. SelectSQL returns the query
 * text that reads those columns. It always leaves out rows whose USUNIETY is not 0, and adds a
 * filter on ID or IDKONTRAHENTA only when a parameter of that name is passed. The Params region
 * links a contact's Id fields to other entities: each DynamicParam names an Id property of this
 * class together with the parameter name "ID".
 */
namespace ZalleVia.Entities
{
	using System;
	using System.Data.Common;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.ComponentModel.DataAnnotations;
	using static ZalleVia.Consts;

	[Table("KONTAKTY")]
	public class Kontakty : DbEntity
	{
        #region Fields

        [Column("STANOWISKO"), MaxLength(250)]
		public string Stanowisko { get; set; }
		[Column("TELEFON1"), MaxLength(20)]
		public string Telefon1 { get; set; }
		[Column("TELEFON2"), MaxLength(20)]
		public string Telefon2 { get; set; }
		[Column("FAX"), MaxLength(20)]
		public string Fax { get; set; }
		[Column("TELEFONKOMORKOWY"), MaxLength(20)]
		public string Telefonkomorkowy { get; set; }
		[Column("STATUS")]
		public int Status { get; set; }
		[Column("EDIT")]
		public int Edit { get; set; }
		[Column("USUNIETY")]
		public int Usuniety { get; set; }
		[Column("DATAWPISU")]
		public DateTime Datawpisu { get; set; }
		[Column("IDOPERATORA")]
		public int Idoperatora { get; set; }
		[Column("IDKONTRAHENTA")]
		public int Idkontrahenta { get; set; }
		[Column("GLOWNY")]
		public int Glowny { get; set; }
		[Column("DECYZYJNOSC"), MaxLength(250)]
		public string Decyzyjnosc { get; set; }
		[Column("ARC")]
		public int Arc { get; set; }
		[Column("KONTAKT"), MaxLength(80)]
		public string Kontakt { get; set; }
		[Column("EMAIL"), MaxLength(80)]
		public string Email { get; set; }
		[Column("SYNC")]
		public int Sync { get; set; }
		[Column("LOGIN"), MaxLength(80)]
		public string Login { get; set; }
		[Column("HASLO"), MaxLength(50)]
		public string Haslo { get; set; }
		[Column("ADRES"), MaxLength(250)]
		public string Adres { get; set; }
		[Column("KODPOCZTOWY"), MaxLength(10)]
		public string Kodpocztowy { get; set; }
		[Column("KIERUNEK"), MaxLength(6)]
		public string Kierunek { get; set; }
		[Column("IDMIASTO")]
		public int Idmiasto { get; set; }
		[Column("IDKRAJ")]
		public int Idkraj { get; set; }
		[Column("DATAURODZIN")]
		public DateTime Dataurodzin { get; set; }
		[Column("TERMINIMIENIN")]
		public DateTime Terminimienin { get; set; }
		[Column("EXXID")]
		public int Exxid { get; set; }
		[Column("PLEC")]
		public int Plec { get; set; }
		[Column("ROCZNICA")]
		public DateTime Rocznica { get; set; }
		[Column("ADRESKOR"), MaxLength(250)]
		public string Adreskor { get; set; }
		[Column("KODPOCZTOWYKOR"), MaxLength(10)]
		public string Kodpocztowykor { get; set; }
		[Column("IDMIASTOKOR")]
		public int Idmiastokor { get; set; }
		[Column("IDKRAJKOR")]
		public int Idkrajkor { get; set; }
		[Column("IDWOJEWODZTWO")]
		public int Idwojewodztwo { get; set; }
		[Column("IDWOJEWODZTWOKOR")]
		public int Idwojewodztwokor { get; set; }
		[Column("ADRESDOM"), MaxLength(10)]
		public string Adresdom { get; set; }
		[Column("ADRESDOMKOR"), MaxLength(10)]
		public string Adresdomkor { get; set; }
		[Column("ADRESMIESZKANIE"), MaxLength(10)]
		public string Adresmieszkanie { get; set; }
		[Column("ADRESMIESZKANIEKOR"), MaxLength(10)]
		public string Adresmieszkaniekor { get; set; }
		[Column("ADRESPOKOJ"), MaxLength(10)]
		public string Adrespokoj { get; set; }
		[Column("ADRESPOKOJKOR"), MaxLength(10)]
		public string Adrespokojkor { get; set; }
		[Column("PESEL"), MaxLength(15)]
		public string Pesel { get; set; }
		[Column("WWW"), MaxLength(250)]
		public string Www { get; set; }
		[Column("KOMUNIKATORID"), MaxLength(250)]
		public string Komunikatorid { get; set; }
		[Column("NIP"), MaxLength(20)]
		public string Nip { get; set; }
		[Column("SKYPE"), MaxLength(32)]
		public string Skype { get; set; }
		[Column("IDDZIALU")]
		public int Iddzialu { get; set; }
		/// <summary>
		/// MaxLength(int.MaxValue) puts no practical cap on the note text, unlike the fixed limits
		/// on the other strings.
		/// </summary>
		[Column("UWAGI"), MaxLength(int.MaxValue)]
		public string Uwagi { get; set; }
		[Column("IDADRESUEMAIL")]
		public int Idadresuemail { get; set; }
		[Column("ZGODANAINFORMACJE")]
		public int Zgodanainformacje { get; set; }
		[Column("PROSTYTELEFON1"), MaxLength(20)]
		public string Prostytelefon1 { get; set; }
		[Column("PROSTYTELEFON2"), MaxLength(20)]
		public string Prostytelefon2 { get; set; }
		[Column("PROSTYTELEFONKOMORKOWY"), MaxLength(20)]
		public string Prostytelefonkomorkowy { get; set; }
		/// <summary>
		/// The photo is kept as raw bytes and, unlike the strings, carries no MaxLength.
		/// </summary>
		[Column("ZDJECIE")]
		public byte[] Zdjecie { get; set; }

        /// <summary>
        /// Converts the KONTAKTY member of Tables.Id to int, so this class reports the table number
        /// declared in Consts rather than a number of its own.
        /// </summary>
        public override int TableId => (int)Tables.Id.KONTAKTY;

        public override string SelectSQL( params (string parName, object value)[] p) => $@"
SELECT 
ID,
STANOWISKO,
TELEFON1,
TELEFON2,
FAX,
TELEFONKOMORKOWY,
STATUS,
EDIT,
USUNIETY,
DATAWPISU,
IDOPERATORA,	
IDKONTRAHENTA,	
GLOWNY,	
DECYZYJNOSC,	
ARC,	
KONTAKT,	
EMAIL,	
SYNC,	
LOGIN,	
HASLO,	
ADRES,	
KODPOCZTOWY,
KIERUNEK,	
IDMIASTO,	
IDKRAJ,	
DATAURODZIN,	
TERMINIMIENIN,	
EXXID,	
PLEC,
ROCZNICA,	
ADRESKOR,	
KODPOCZTOWYKOR,	
IDMIASTOKOR,	
IDKRAJKOR,	
-- IDODDZIALU,
-- TYPPOWIADOMIENIA,
-- KLUCZ,
-- EXPIR,	
IDWOJEWODZTWO,	
IDWOJEWODZTWOKOR,	
ADRESDOM,
ADRESDOMKOR,	
ADRESMIESZKANIE,
ADRESMIESZKANIEKOR,	
ADRESPOKOJ,	
ADRESPOKOJKOR,
PESEL,
WWW,
KOMUNIKATORID,
NIP,
SKYPE,	
IDDZIALU,
UWAGI,	
IDADRESUEMAIL,
ZGODANAINFORMACJE,	
PROSTYTELEFON1,
PROSTYTELEFON2,
PROSTYTELEFONKOMORKOWY,	
ZDJECIE
FROM KONTAKTY
WHERE 1=1
AND USUNIETY = 0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDKONTRAHENTA") ? "AND IDKONTRAHENTA = @IDKONTRAHENTA" : "")}
ORDER BY ID
";

		#endregion

        #region Params

        [DynamicParam(nameof(Idkontrahenta), "ID")]
		public Kontrahent Kontrahent { get; set; }
		[DynamicParam(nameof(Idoperatora), "ID")]
		public Operator Operator { get; set; }
		/// <summary>
		/// Address lookups come in two sets: Miasto, Wojewodztwo and Kraj use the main address Ids,
		/// while the -kor properties use their own Id fields, so the two addresses can point to
		/// different Slownik entries.
		/// </summary>
		[DynamicParam(nameof(Idmiasto), "ID")]
		public Slownik Miasto { get; set; }
		[DynamicParam(nameof(Idwojewodztwo), "ID")]
		public Slownik Wojewodztwo { get; set; }
		[DynamicParam(nameof(Idkraj), "ID")]
		public Slownik Kraj { get; set; }
		[DynamicParam(nameof(Idmiastokor), "ID")]
		public Slownik Miastokor { get; set; }
		[DynamicParam(nameof(Idwojewodztwokor), "ID")]
		public Slownik Wojewodztwokor { get; set; }
		[DynamicParam(nameof(Idkrajkor), "ID")]
		public Slownik Krajkor { get; set; }

		#endregion
	}
}
