/*
 * Maps four Firebird tables onto DbEntity subclasses: products, product-to-product links,
 * currencies and order lines. Each class pairs Column-attributed properties with a TableId taken
 * from Tables.Id and a SelectSQL whose WHERE clauses depend on which parameter names the caller
 * passes. The query text holds only named placeholders such as @ID, so the values travel
 * separately in the p array. DynamicParam attributes link a property of the entity to a parameter
 * name of a related entity's query, for example Idvat to ID for VAT. Towar.Idout filters the
 * loaded Impeksp rows down to external ids.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data;
using static ZalleVia.Consts;

namespace ZalleVia.Entities
{

    //  --** TOWARY
    //  --** WALUTY
    //  --** ZAMDETAIL (pozycje zamówienia) 

	//
	// Source: TOWARY
	//
	[Table("TOWARY")]
	public class Towar : DbEntity
	{
		[Column("SKROTNAZWY"), MaxLength(30)]
		public string Skrotnazwy { get; set; }
		[Column("NAZWA"), MaxLength(250)]
		public string Nazwa { get; set; }
		[Column("NAZWAORYGINALNA"), MaxLength(250)]
		public string Nazwaoryginalna { get; set; }
		[Column("KOD"), MaxLength(50)]
		public string Kod { get; set; }
		[Column("KODTOWARU"), MaxLength(50)]
		public string Kodtowaru { get; set; }
		[Column("SWW"), MaxLength(50)]
		public string Sww { get; set; }
		[Column("WWW"), MaxLength(250)]
		public string Www { get; set; }
		[Column("EXXID")]
		public int Exxid { get; set; }
		[Column("MODYFIKATOR"), MaxLength(int.MaxValue)]
		public string Modyfikator { get; set; }
		[Column("IDRODZAJ")]
		public int Idrodzaj { get; set; }
		[Column("CENA0")]
		public decimal Cena0 { get; set; }
		[Column("CENA1")]
		public decimal Cena1 { get; set; }
		[Column("CENA2")]
		public decimal Cena2 { get; set; }
		[Column("CENA3")]
		public decimal Cena3 { get; set; }
		[Column("CENA4")]
		public decimal Cena4 { get; set; }
		[Column("CENAZAKUPU")]
		public decimal Cenazakupu { get; set; }
		[Column("ILOSC")]
		public decimal Ilosc { get; set; }
		[Column("ILOSCZAMAWIANA")]
		public decimal Ilosczamawiana { get; set; }
		[Column("STANMIN")]
		public decimal Stanmin { get; set; }
		[Column("MAXRABATPROC")]
		public decimal Maxrabatproc { get; set; }
		[Column("MASA")]
		public decimal Masa { get; set; }
		[Column("DLUGOSC")]
		public decimal Dlugosc { get; set; }
		[Column("SZEROKOSC")]
		public decimal Szerokosc { get; set; }
		[Column("WYSOKOSC")]
		public decimal Wysokosc { get; set; }
		[Column("HANDLOWY")]
		public int Handlowy { get; set; }
		[Column("PROMOCYJNY")]
		public int Promocyjny { get; set; }
		[Column("SERWISOWY")]
		public int Serwisowy { get; set; }
		[Column("PRODUKCYJNY")]
		public int Produkcyjny { get; set; }
		[Column("PRODUKT")]
		public int Produkt { get; set; }
		[Column("ARC")]
		public int Arc { get; set; }
		[Column("USUNIETY")]
		public int Usuniety { get; set; }
		[Column("DATAWPISU")]
		public DateTime Datawpisu { get; set; }
		[Column("ILOSCDNI")]
		public int Iloscdni { get; set; }
		[Column("OKRESPRZEGLADU")]
		public int Okresprzegladu { get; set; }
		[Column("OPCJE")]
		public int Opcje { get; set; }
		[Column("IDGRUPYTOWAROWEJ")]
		public int Idgrupytowarowej { get; set; }
		[Column("IDPODGRUPYTOWAROWEJ")]
		public int Idpodgrupytowarowej { get; set; }
		[Column("IDTYPUSERWIS")]
		public int Idtypuserwis { get; set; }
		[Column("IDJEDNOSTKI")]
		public int Idjednostki { get; set; }
		[Column("IDVAT")]
		public int Idvat { get; set; }
		[Column("IDPRODUCENTA")]
		public int Idproducenta { get; set; }
		[Column("IDWALUTY4")]
		public int Idwaluty4 { get; set; }
		[Column("IDOPERATORA")]
		public int Idoperatora { get; set; }
		[Column("EDIT")]
		public int Edit { get; set; }
		[Column("SYNC")]
		public int Sync { get; set; }
		[Column("IDODDZIALU")]
		public int Idoddzialu { get; set; }
		[Column("IDFORMULY")]
		public int Idformuly { get; set; }
		[Column("WSPOLCZYNNIK")]
		public decimal Wspolczynnik { get; set; }
		[Column("IDFORMULYGWAR")]
		public int Idformulygwar { get; set; }
		[Column("IDGWARANCJI")]
		public int Idgwarancji { get; set; }
		[Column("FAKTKLUCZ")]
		public int Faktklucz { get; set; }

        public override int TableId => (int)Tables.Id.TOWARY;

        public override string SelectSQL(params (string parName, object value)[] p)
        {
            return $@"
SELECT 
ID, 
SKROTNAZWY, 
NAZWA,
NAZWAORYGINALNA, 
KOD, 
KODTOWARU, 
SWW, 
WWW, 
EXXID, 
MODYFIKATOR,
IDRODZAJ,
-- ceny  / ilości / gabaryty
CENA0,
CENA1, 
CENA2, 
CENA3, 
CENA4,
CENAZAKUPU,
ILOSC,
ILOSCZAMAWIANA,
STANMIN, 
MAXRABATPROC,
MASA, 
DLUGOSC, 
SZEROKOSC,
WYSOKOSC, 
-- flagi
HANDLOWY,
PROMOCYJNY,
SERWISOWY, 
PRODUKCYJNY, 
PRODUKT, 
ARC,
USUNIETY,
-- inne
DATAWPISU,
ILOSCDNI,
OKRESPRZEGLADU,
OPCJE,
-- FK
IDGRUPYTOWAROWEJ, 
IDPODGRUPYTOWAROWEJ,
IDTYPUSERWIS, 
IDJEDNOSTKI, 
IDVAT,
IDPRODUCENTA, 
IDWALUTY4,
IDOPERATORA,
-- unused
EDIT, 
SYNC, 
IDODDZIALU,
IDFORMULY, 
WSPOLCZYNNIK,
IDFORMULYGWAR,
IDGWARANCJI,
FAKTKLUCZ
FROM TOWARY
WHERE 0 = 0
{(p.HasParam("Id") ? "AND ID = @ID" : "AND USUNIETY = 0")}
{(p.HasParam("Skrotnazwy") ? "AND SKROTNAZWY = @SKROTNAZWY" : "")}
";
        }

		/// <summary>
		/// Idgrupytowarowej is paired with the ID parameter of the Slownik query; the next six
		/// links follow the same pattern with their own foreign-key columns.
		/// </summary>
		[DynamicParam(nameof(Idgrupytowarowej), "ID")]
		public Slownik Grupa { get; set; }

		[DynamicParam(nameof(Idpodgrupytowarowej), "ID")]
		public Slownik Podgrupa { get; set; }

		[DynamicParam(nameof(Idtypuserwis), "ID")]
		public Slownik Typ { get; set; }

		[DynamicParam(nameof(Idjednostki), "ID")]
		public Slownik Jednostka { get; set; }

		[DynamicParam(nameof(Idvat), "ID")]
		public Slownik VAT { get; set; }

		[DynamicParam(nameof(Idproducenta), "ID")]
		public Kontrahent Producent{ get; set; }

		[DynamicParam(nameof(Idwaluty4), "ID")]
		public Waluta Waluta4 { get; set; }

		[DynamicParam(nameof(Idoperatora), "ID")]
		public Operator Operator { get; set; }

		/// <summary>
		/// The product's own Id is paired with IDTOWARUROOT, which is the filter
		/// Towarpowiazany.SelectSQL recognises, so this lists the links where this product is the
		/// root.
		/// </summary>
		[DynamicParam("Id","IDTOWARUROOT")]
		public Towarpowiazany[] TowaryPowiazane { get; set; }

		/// <summary>
		/// Along with Id as IDLICZ, a fixed IDTABELI equal to the TOWARY table id is sent, which
		/// limits the rows to those tied to this table.
		/// </summary>
		[DynamicParam("Id","IDLICZ"), StaticParam("IDTABELI", (int)Tables.Id.TOWARY)]
		public Impeksp[] Impeksp { get; set; }
		/// <summary>
		/// Returns the positive external ids from Impeksp rows that match both idsystemout and
		/// wersjazrodla. An empty array comes back when Impeksp is null or empty, or when no row
		/// matches. For example, matches with Idout values 12, 0 and text that does not convert
		/// give [12].
		/// </summary>
		public int[] Idout(int idsystemout, int wersjazrodla) 
        {
            if (Impeksp == null || Impeksp.Length == 0)
                return Array.Empty<int>();

            var res = Array.FindAll(Impeksp, i => i.Idsystemout == idsystemout && i.Wersjazrodla == wersjazrodla);

            if (res == null || res.Length == 0)
                return Array.Empty<int>();

            var outp = new List<int>();    

            for(int i = 0;i < res.Length;i++)
            {
                // The -1 passed to ToIntDef, like any value of 0 or less, fails the test below, so
                // such ids never reach the result.
                var outid = res[i].Idout.ToIntDef(-1);
                if(outid > 0)
                {
                    outp.Add(outid);
                }
            }

            return outp.ToArray();
        }
	}
	/// <summary>
	/// Links a root product (IDTOWARUROOT) to another product (IDTOWARU), with a kind, a
	/// description, a quantity and add/modify audit columns.
	/// </summary>
	[Table("TOWARYPOWIAZANE")]
	public class Towarpowiazany : DbEntity
	{
		[Column("IDTOWARUROOT")]
		public int Idtowaruroot { get; set; }
		[Column("IDTOWARU")]
		public int Idtowaru { get; set; }
		[Column("USUNIETY")]
		public int Usuniety { get; set; }
		[Column("IDRODZAJ")]
		public int Idrodzaj { get; set; }
		[Column("OPIS"), MaxLength(250)]
		public string Opis { get; set; }
		[Column("IDOPERATORADOD")]
		public int Idoperatoradod { get; set; }
		[Column("DATADOD")]
		public DateTime Datadod { get; set; }
		[Column("IDOPERATORAMOD")]
		public int Idoperatoramod { get; set; }
		[Column("DATAMOD")]
		public DateTime Datamod { get; set; }
		[Column("ILOSC")]
		public decimal Ilosc { get; set; }
        public override int TableId => (int)Tables.Id.TOWARYPOWIAZANE;
        /// <summary>
        /// Unlike Towar, USUNIETY = 0 is applied even when ID is given, so a deleted link cannot be
        /// loaded by its id. Without any parameter, all non-deleted links are returned, ordered by
        /// ID.
        /// </summary>
        public override string SelectSQL(params (string parName, object value)[] p)
        {
            return $@"
SELECT 
ID, 
IDTOWARUROOT, 
IDTOWARU,
USUNIETY, 
IDRODZAJ, 
OPIS,
IDOPERATORADOD, 
DATADOD, 
IDOPERATORAMOD,
DATAMOD, 
ILOSC
FROM TOWARYPOWIAZANE
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
{(p.HasParam("IDTOWARUROOT") ? "AND IDTOWARUROOT = @IDTOWARUROOT" : "")}
AND USUNIETY = 0
ORDER BY ID
";
        }

		/// <summary>
		/// Idtowaru is paired with the Towar query's ID, so the linked product comes from
		/// Towar.SelectSQL. That query checks for "Id" and, when it is absent, adds only AND
		/// USUNIETY = 0.
		/// </summary>
		[DynamicParam("Idtowaru", "ID")]
		public Towar Towar { get; set; }

    }
	/// <summary>
	/// Currency rows with a 3-character code and symbol, a name, a country id and add/modify audit
	/// columns.
	/// </summary>
	[Table("WALUTY")]
	public class Waluta : DbEntity
	{
		[Column("KOD"), MaxLength(3)]
		public string Kod { get; set; }
		[Column("SYMBOL"), MaxLength(3)]
		public string Symbol { get; set; }
		[Column("NAZWA"), MaxLength(50)]
		public string Nazwa { get; set; }
		[Column("IDKRAJU")]
		public int Idkraju { get; set; }
		[Column("ARC")]
		public int Arc { get; set; }
		[Column("DATADOD")]
		public DateTime Datadod { get; set; }
		[Column("IDOPERATORADOD")]
		public int Idoperatoradod { get; set; }
		[Column("DATAMOD")]
		public DateTime Datamod { get; set; }
		[Column("IDOPERATORAMOD")]
		public int Idoperatoramod { get; set; }
        public override int TableId => (int)Tables.Id.WALUTY;
        /// <summary>
        /// No filter on ARC or deletion is applied, so without ID every currency row is returned.
        /// </summary>
        public override string SelectSQL(params (string parName, object value)[] p)
        {
            return $@"

SELECT 
ID, 
KOD, 
SYMBOL, 
NAZWA, 
IDKRAJU,
ARC,
DATADOD,
IDOPERATORADOD,
DATAMOD,
IDOPERATORAMOD
FROM WALUTY
WHERE 0=0
{(p.HasParam("ID") ? "AND ID = @ID" : "")}
";
        }

    }
	/// <summary>
	/// One line of an order. It holds the product, quantity, unit, VAT, discount, the exchange-rate
	/// data and prices in the three currencies noted in the query.
	/// </summary>
	[Table("ZAMDETAIL")]
	public class Zamdetail : DbEntity
	{
		[Column("LP")]
		public int Lp { get; set; }

		[Column("IDTOWARU")]
		public int Idtowaru { get; set; }
		
        [DynamicParam("Idtowaru", "ID")]
		public Towar Towar { get; set; }

        [Column("NAZWA"), MaxLength(250)]
		public string Nazwa { get; set; }
		[Column("ILOSC")]
		public decimal Ilosc { get; set; }
		[Column("MODYFIKATOR"), MaxLength(int.MaxValue)]
		public string Modyfikator { get; set; }
		[Column("IDJEDNOSTKI")]
		public int Idjednostki { get; set; }

        [DynamicParam("Idjednostki", "ID")]
        public Slownik Jednostka { get; set; }

		[Column("IDVAT")]
		public int Idvat { get; set; }

        [DynamicParam("Idvat", "ID")]
        public Slownik VAT { get; set; }

        [Column("IDWARIANTU")]
		public int Idwariantu { get; set; }
        /// <summary>
        /// SelectSQL drops rows whose IDWARIANTU is positive, so lines loaded through it carry no
        /// positive variant id for this link.
        /// </summary>
        [DynamicParam("Idwariantu", "ID")]
        public Slownik Wariant { get; set; }

        [Column("RABATPROC")]
		public decimal Rabatproc { get; set; }

		[Column("IDWALUTY")]
		public int Idwaluty { get; set; }
        [DynamicParam("Idwaluty", "ID")]
        public Waluta Waluta { get; set; }

        [Column("KURSDATA")]
		public DateTime Kursdata { get; set; }

		[Column("KURSL")]
		public decimal Kursl { get; set; }

		[Column("KURSM")]
		public int Kursm { get; set; }

		[Column("ZAKUPNETTO")]
		public decimal Zakupnetto { get; set; }

		[Column("CENANETTO")]
		public decimal Cenanetto { get; set; }
		[Column("CENAWAL")]
		public decimal Cenawal { get; set; }
		[Column("CENAWALDOK")]
		public decimal Cenawaldok { get; set; }
        public override int TableId => (int)Tables.Id.ZAMDETAIL;
        /// <summary>
        /// IDHEAD selects the lines of one order header, although no property maps that column.
        /// Lines that are deleted, cancelled or archived (ARC other than 0) are always excluded.
        /// COALESCE turns a NULL IDWARIANTU into -1, so lines with no variant or a variant id of 0
        /// or less are kept and those with a positive id are dropped. Results are ordered by LP.
        /// </summary>
        public override string SelectSQL(params (string parName, object value)[] p)
        {
            return $@"
SELECT 
ID,
LP, 
IDTOWARU,
NAZWA,
ILOSC, 
MODYFIKATOR,
IDJEDNOSTKI,
IDVAT, 
IDWARIANTU,
RABATPROC,
-- waluta pozycji, kurs 
IDWALUTY,
KURSDATA,
KURSL,
KURSM,
-- koszt
ZAKUPNETTO,
-- waluta systemowa (PLN)
CENANETTO,
-- waluta pozycji dokumentu
CENAWAL,
-- waluta dokumentu
CENAWALDOK
FROM ZAMDETAIL
WHERE 0 = 0
{(p.HasParam("Id") ? "AND ID = @ID" : "")}
{(p.HasParam("IDHEAD") ? "AND IDHEAD = @IDHEAD" : "")}
  AND USUNIETY = 0
  AND ANULOWANY = 0
  AND (COALESCE(IDWARIANTU, -1) <= 0)
  AND ARC = 0
ORDER BY LP
";
        }

    }

}
