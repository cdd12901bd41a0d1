/*
 * Maps rows of the KONTRAHENT table onto Kontrahent objects and links the related records.
 * SelectSQL reads every mapped column with two adjustments made in SQL: a TERMINPLATNOSCI of -1 is
 * replaced by a stored setting or 14, and STATUS is returned under the name IDSTATUS so that it
 * fills Idstatus. Reads by ID include deleted rows, while other reads keep only rows with USUNIETY
 * = 0. The Params region ties Id fields to dictionary, operator and contractor entities. Idout
 * then searches the loaded Impeksp records for the ids held for one external system and source
 * version.
 */
namespace ZalleVia.Entities
{
	using System;
	using System.Data.Common;
	using System.ComponentModel.DataAnnotations.Schema;
	using System.ComponentModel.DataAnnotations;
	using static ZalleVia.Consts;

	[Table("KONTRAHENT")]
	public class Kontrahent : DbEntity
	{
        #region Fields

        [Column("SKROTNAZWY"), MaxLength(30)]
		public string Skrotnazwy { get; set; }
		[Column("PELNANAZWA"), MaxLength(250)]
		public string Pelnanazwa { get; set; }
		[Column("ADRES"), MaxLength(250)]
		public string Adres { get; set; }
		[Column("ADRESDOM"), MaxLength(10)]
		public string Adresdom { get; set; }
		[Column("ADRESMIESZKANIE"), MaxLength(10)]
		public string Adresmieszkanie { get; set; }
		[Column("KODPOCZTOWY"), MaxLength(10)]
		public string Kodpocztowy { get; set; }
		[Column("ADRESKOR"), MaxLength(250)]
		public string Adreskor { get; set; }
		[Column("ADRESDOMKOR"), MaxLength(10)]
		public string Adresdomkor { get; set; }
		[Column("ADRESMIESZKANIEKOR"), MaxLength(10)]
		public string Adresmieszkaniekor { get; set; }
		[Column("KODPOCZTOWYKOR"), MaxLength(10)]
		public string Kodpocztowykor { get; set; }
		[Column("NIP"), MaxLength(20)]
		public string Nip { get; set; }
		[Column("PROSTYNIP"), MaxLength(20)]
		public string Prostynip { get; set; }
		[Column("REGON"), MaxLength(13)]
		public string Regon { get; set; }
		[Column("KRS"), MaxLength(10)]
		public string Krs { get; set; }
		[Column("KIERUNEK"), MaxLength(6)]
		public string Kierunek { get; set; }
		[Column("TELEFON1"), MaxLength(20)]
		public string Telefon1 { get; set; }
		[Column("FIRMA")]
		public int Firma { get; set; }
		[Column("TELEFON2"), MaxLength(20)]
		public string Telefon2 { get; set; }
		[Column("FAX"), MaxLength(20)]
		public string Fax { get; set; }
		[Column("TELEFONKOMORKOWY"), MaxLength(20)]
		public string Telefonkomorkowy { get; set; }
		[Column("WWW"), MaxLength(250)]
		public string Www { get; set; }
		[Column("EMAIL"), MaxLength(80)]
		public string Email { get; set; }
		[Column("UWAGI"), MaxLength(int.MaxValue)]
		public string Uwagi { get; set; }
		[Column("INFORMACJA"), MaxLength(250)]
		public string Informacja { get; set; }
		[Column("GRUPACENOWA")]
		public int Grupacenowa { get; set; }
		[Column("IDFORMYPLATNOSCI")]
		public int Idformyplatnosci { get; set; }
		[Column("LIMITWARTOSC")]
		public decimal Limitwartosc { get; set; }
		[Column("TERMINPLATNOSCI")]
		public int Terminplatnosci { get; set; }
		[Column("ODSETKIPROCENT")]
		public int Odsetkiprocent { get; set; }
		[Column("RABATPROC")]
		public decimal Rabatproc { get; set; }
		[Column("IDMIASTO")]
		public int Idmiasto { get; set; }
		[Column("IDWOJEWODZTWO")]
		public int Idwojewodztwo { get; set; }
		[Column("IDKRAJ")]
		public int Idkraj { get; set; }
		[Column("IDMIASTOKOR")]
		public int Idmiastokor { get; set; }
		[Column("IDWOJEWODZTWOKOR")]
		public int Idwojewodztwokor { get; set; }
		[Column("IDKRAJKOR")]
		public int Idkrajkor { get; set; }
		[Column("IDMANAGERA")]
		public int Idmanagera { get; set; }
		[Column("IDTYPKONTRAHENTA")]
		public int Idtypkontrahenta { get; set; }
		[Column("IDPODGRUPY")]
		public int Idpodgrupy { get; set; }
		[Column("IDSTATUS")]
		public int Idstatus { get; set; }
		[Column("IDCENTRALI")]
		public int Idcentrali { get; set; }
		[Column("ARC")]
		public int Arc { get; set; }
		[Column("USUNIETY")]
		public int Usuniety { get; set; }

        public override int TableId => (int)Tables.Id.KONTRAHENT;

        /// <summary>
        /// Unlike Kontakty, the deleted-row filter is replaced rather than extended: with an ID
        /// parameter the row comes back even when USUNIETY is set, and without one only undeleted
        /// rows come back, in ID order. The CASE turns -1 into a default term. The first PARAMETRY
        /// row named C_KNF_DOMYSLNY_TERMIN_PLATNOSCI supplies WARTFLOAT cast to INTEGER, and if
        /// there is no such row or its value is NULL, COALESCE yields 14. For example, a stored 30
        /// stays 30, while a stored -1 with no setting becomes 14.
        /// </summary>
        public override string SelectSQL( params (string parName, object value)[] p) => $@"
SELECT 
ID,
SKROTNAZWY,
PELNANAZWA,
ADRES,
ADRESDOM,
ADRESMIESZKANIE,
KODPOCZTOWY,
ADRESKOR,
ADRESDOMKOR,
ADRESMIESZKANIEKOR,
KODPOCZTOWYKOR,
NIP,
PROSTYNIP,
REGON,
KRS,
KIERUNEK,
TELEFON1,
FIRMA,
TELEFON2,
FAX,
TELEFONKOMORKOWY,
WWW,
EMAIL,
UWAGI,
INFORMACJA,
GRUPACENOWA,
IDFORMYPLATNOSCI,
LIMITWARTOSC,
CASE WHEN TERMINPLATNOSCI = -1 THEN
  COALESCE(CAST((SELECT FIRST 1 P.WARTFLOAT FROM PARAMETRY P WHERE P.NAME = 'C_KNF_DOMYSLNY_TERMIN_PLATNOSCI') AS INTEGER), 14)
ELSE
  TERMINPLATNOSCI
END TERMINPLATNOSCI,
ODSETKIPROCENT,
RABATPROC,
IDMIASTO,
IDWOJEWODZTWO,
IDKRAJ,
IDMIASTOKOR,
IDWOJEWODZTWOKOR,
IDKRAJKOR,
IDMANAGERA,
IDTYPKONTRAHENTA,
IDPODGRUPY,
STATUS IDSTATUS,
IDCENTRALI,
ARC,
USUNIETY
FROM KONTRAHENT
WHERE 1=1
{(p.HasParam("ID") ? "AND ID = @ID" : "AND USUNIETY = 0")}
ORDER BY ID
";

		#endregion

		#region Params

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
		[DynamicParam(nameof(Idmanagera), "ID")]
		public Operator Manager { get; set; }
		[DynamicParam(nameof(Idtypkontrahenta), "ID")]
		public Slownik Typkontrahenta { get; set; }
		[DynamicParam(nameof(Idpodgrupy), "ID")]
		public Slownik Podgrupa { get; set; }
		/// <summary>
		/// Idstatus is filled from the STATUS column through the alias in SelectSQL, and this
		/// Slownik is linked through it.
		/// </summary>
		[DynamicParam(nameof(Idstatus), "ID")]
		public Slownik Status { get; set; }
		[DynamicParam(nameof(Idcentrali), "ID")]
		public Kontrahent Centrala { get; set; }
		/// <summary>
		/// Joins the value named Id to IDLICZ and fixes IDTABELI to the KONTRAHENT table number, so
		/// the Impeksp records requested carry both this row's key and this table's key.
		/// </summary>
		[DynamicParam("Id", "IDLICZ")]
		[StaticParam("IDTABELI", (int)Tables.Id.KONTRAHENT)]
		public Impeksp[] Impeksp { get; set; }
		#endregion
		/// <summary>
		/// Returns the positive Idout values, parsed with ToIntDef(-1), of the Impeksp records
		/// whose Idsystemout and Wersjazrodla both equal the arguments. The values keep array
		/// order, and duplicates are kept. A null or empty Impeksp, or no match, gives an empty
		/// array. For example, three matches whose Idout values convert to 12, 0 and 7 yield [12,
		/// 7].
		/// </summary>
		public int[] Idout(int idsystemout, int wersjazrodla)
        {
			if (Impeksp == null || Impeksp.Length == 0)
				return Array.Empty<int>();

			var iis = Array.FindAll(Impeksp, i => (i.Idsystemout == idsystemout && i.Wersjazrodla == wersjazrodla));
			if (iis == null || iis.Length == 0)
				return Array.Empty<int>();

			var lst = new System.Collections.Generic.List<int>();
			for (int i = 0; i < iis.Length; i++)
			{
				// Anything ToIntDef maps to 0 or below, including -1, is skipped without notice to
				// the caller.
				var outid = iis[i].Idout.ToIntDef(-1);

				if (outid <= 0)
					continue;

				lst.Add(outid);
			};

			return lst.ToArray();
		}

    }
}
