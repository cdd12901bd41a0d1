using System;
using System.ComponentModel.DataAnnotations; //MaxLength
using System.ComponentModel.DataAnnotations.Schema;  //Table
using System.Collections.Generic;

namespace ZalleVia.Entities
{
    /// <summary>
    /// KONFIMPORT
    /// </summary>
    [Table("KONFIMPORT")]
    public class Konfimport : DbEntity
    {
        /// <summary>
        /// Parsed form of Infoblob, filled on the first GetParam call and not refreshed if Infoblob
        /// is changed afterwards.
        /// </summary>
        private Dictionary<string, string> infoblob;

        [Column("TYPPROGRAMU")]
        public int Typprogramu { get; set; }
        [Column("SERWER"), MaxLength(255)]
        public string Serwer { get; set; }
        [Column("SCIEZKA"), MaxLength(255)]
        public string Sciezka { get; set; }
        [Column("NAZWAPLIKU"), MaxLength(255)]
        public string Nazwapliku { get; set; }
        [Column("LOGIN"), MaxLength(255)]
        public string Login { get; set; }
        [Column("HASLO"), MaxLength(255)]
        public string Haslo { get; set; }
        [Column("OPCJE")]
        public int Opcje { get; set; }
        [Column("OPCJEIMPORTU")]
        public int Opcjeimportu { get; set; }
        [Column("OPCJEAKTUALIZACJI")]
        public int Opcjeaktualizacji { get; set; }
        [Column("OKRESANALIZY")]
        public int Okresanalizy { get; set; }
        [Column("NAZWASKROTKON"), MaxLength(255)]
        public string Nazwaskrotkon { get; set; }
        [Column("KATALOG1"), MaxLength(255)]
        public string Katalog1 { get; set; }
        [Column("KATALOG2"), MaxLength(255)]
        public string Katalog2 { get; set; }
        [Column("WERSJAZRODLA")]
        public int Wersjazrodla { get; set; }
        [Column("MAGAZYNDEF"), MaxLength(250)]
        public string Magazyndef { get; set; }
        [Column("FIRMA"), MaxLength(250)]
        public string Firma { get; set; }
        [Column("WYROZNIK"), MaxLength(250)]
        public string Wyroznik { get; set; }
        [Column("IDGRUPY")]
        public int Idgrupy { get; set; }
        [Column("MAGAZYNWZORZEC"), MaxLength(250)]
        public string Magazynwzorzec { get; set; }
        [Column("INFOBLOB"), MaxLength(Int32.MaxValue)]
        public string Infoblob { get; set; }

        public override int TableId => 1000;

        public override string SelectSQL(params (string, object)[] p)
        {
            // HASLO is coalesced so a NULL password comes back as an empty string.
            return @"
SELECT
IDKONFIMPORT ID, 
TYPPROGRAMU, 
SERWER,
SCIEZKA, 
NAZWAPLIKU, 
LOGIN, 
COALESCE(HASLO, '') HASLO, 
OPCJE, 
OPCJEIMPORTU,
OPCJEAKTUALIZACJI, 
OKRESANALIZY, 
NAZWASKROTKON, 
KATALOG1,
KATALOG2, 
WERSJAZRODLA, 
MAGAZYNDEF, 
FIRMA, 
WYROZNIK, 
IDGRUPY, 
MAGAZYNWZORZEC, 
INFOBLOB
FROM KONFIMPORT
WHERE 0=0
" + (p.HasParam("ID") ? "AND IDKONFIMPORT = @ID" : "") + @"
";
        }

        /// <summary>
        /// A non-negative Okresanalizy counts whole months back from the first day of the current
        /// month. A negative value counts that many days back from today. For example, on 15 March,
        /// 2 gives 1 January, 0 gives 1 March, and -10 gives 5 March.
        /// </summary>
        public DateTime ImportOd()
        {
            // AddDays(-Day + 1) moves to the first of the current month before the months are
            // subtracted, so the month lengths never shift the day.
            if ((int)this["Okresanalizy"] >= 0)
                return DateTime.Today.AddDays(-DateTime.Today.Day + 1).AddMonths(-(int)this["Okresanalizy"]);
            return DateTime.Today.AddDays((int)this["Okresanalizy"]);
        }




        /// <summary>
        /// Pobiera parametr z wartości Infoblob.
        /// </summary>
        /// <param name="key">Nazwa klucza.</param>
        /// <param name="def">Wartość domyślna.</param>
        /// <returns>Wartość wpisana obok nazwy parametru.</returns>
        public string GetParam(string key, string def = "")
        {
            // Infoblob is parsed with ToDictionaryCM, whereas Ekspkonf.Dodatkowe uses
            // ToDictionaryNL, so the two blobs are parsed by different helpers.
            if (infoblob == null)
                infoblob = Infoblob.ToDictionaryCM();
            return infoblob.Get(key, def);
        }

        /// <summary>
        /// Ustala opcję czy towaru do tej pory będziemy wyszukiwali po indeksie czy po codes
        /// </summary>
        /// <returns>0 - indeks, 1 - codes</returns>
        public int OpisTowaruDo()
        {
            // When the key is missing, empty, or not a number, the result falls back to 1.
            var val = GetParam("C_OPIS_TOWARU_DO", "");
            return string.IsNullOrEmpty(val) ? 1 : val.ToIntDef(1);
        }

        /// <summary>
        /// Zwraca ID Cennika Detaliczynego z Infoblob, jeżeli nie podano zwraca 0.
        /// </summary>
        /// <returns>Int</returns>
        public int IdCennikaDetal()
        {
            // Zero means no price list is set. The same rule holds for the A to D and purchase
            // price lists below, including when the value is not numeric.
            return GetParam("C_CENY_IMPORT_DETAL", "").ToIntDef(0);
        }

        /// <summary>
        /// Zwraca ID Cennika A z Infoblob, jeżeli nie podano zwraca 0.
        /// </summary>
        /// <returns>Int</returns>
        public int IdCennikaA()
        {
            return GetParam("C_CENY_IMPORT_A", "").ToIntDef(0);
        }

        /// <summary>
        /// Zwraca ID Cennika B z Infoblob, jeżeli nie podano zwraca 0.
        /// </summary>
        /// <returns>Int</returns>
        public int IdCennikaB()
        {
            return GetParam("C_CENY_IMPORT_B", "").ToIntDef(0);
        }

        /// <summary>
        /// Zwraca ID Cennika C z Infoblob, jeżeli nie podano zwraca 0.
        /// </summary>
        /// <returns>Int</returns>
        public int IdCennikaC()
        {
            return GetParam("C_CENY_IMPORT_C", "").ToIntDef(0);
        }

        /// <summary>
        /// Zwraca ID Cennika D z Infoblob, jeżeli nie podano zwraca 0.
        /// </summary>
        /// <returns>Int</returns>
        public int IdCennikaD()
        {
            return GetParam("C_CENY_IMPORT_D", "").ToIntDef(0);
        }

        /// <summary>
        /// Zwraca ID Cennika zakupu z Infoblob, jeżeli nie podano zwraca 0.
        /// </summary>
        /// <returns>Int</returns>
        public int IdCennikaZakup()
        {
            return GetParam("C_CENY_IMPORT_ZAKUP", "").ToIntDef(0);
        }
    }
}
