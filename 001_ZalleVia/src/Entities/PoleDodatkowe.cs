/*
 * Maps POLADODATKOWE rows and turns each one into a DB.DynamicField. Name is USER followed by Id,
 * SQL() gives the expression that produces the field's value, and Type() gives the CLR type of
 * that value. Both SQL() and Type() branch on Typ, and for Typ 7 and 8 Type() reads settings out
 * of the Wlasciwosci text through Wlasciwosc. SelectSQL loads definitions by id, location, type or
 * USER name. Its list filters are written straight into the query after NumberList or TextList
 * normalises them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace ZalleVia.Entities;

[Table("POLADODATKOWE")]
public class Poledodatkowe : DbEntity
{
    [Column("NAZWA")]
    [MaxLength(50)]
    public string Nazwa { get; set; }//VARCHAR
    [Column("TYP")]
    public short Typ { get; set; }//SMALLINT
    [Column("OPIS")]
    [MaxLength(int.MaxValue)]
    public string Opis { get; set; }//BLOB
    [Column("KOMENTARZ")]
    [MaxLength(100)]
    public string Komentarz { get; set; }//VARCHAR
    [Column("AKTYWNE")]
    public short Aktywne { get; set; }//SMALLINT
    [Column("LOKALIZACJA")]
    public short Lokalizacja { get; set; }//SMALLINT
    [Column("DATAUTWORZENIA")]
    public DateTime Datautworzenia { get; set; }//TIMESTAMP
    [Column("POLEDB")]
    [MaxLength(50)]
    public string Poledb { get; set; }//VARCHAR
    [Column("ZAKLADKA")]
    public int Zakladka { get; set; }//INTEGER
    [Column("REJESTR")]
    public short Rejestr { get; set; }//SMALLINT
    [Column("GRID")]
    public short Grid { get; set; }//SMALLINT
    [Column("WLASCIWOSCI")]
    [MaxLength(int.MaxValue)]
    public string Wlasciwosci { get; set; }//BLOB
    [Column("SQL_ID")]
    [MaxLength(int.MaxValue)]
    public string Sql_id { get; set; }//BLOB
    [Column("SQL_NAME")]
    [MaxLength(int.MaxValue)]
    public string Sql_name { get; set; }//BLOB
    [Column("SQL_FROM")]
    [MaxLength(int.MaxValue)]
    public string Sql_from { get; set; }//BLOB
    [Column("SQL_WHERE")]
    [MaxLength(int.MaxValue)]
    public string Sql_where { get; set; }//BLOB
    [Column("SQL_ORDER")]
    [MaxLength(int.MaxValue)]
    public string Sql_order { get; set; }//BLOB
    [Column("SQL_FIELDS")]
    [MaxLength(int.MaxValue)]
    public string Sql_fields { get; set; }//BLOB
    public override int TableId => (int)Consts.Tables.Id.POLADODATKOWE;
    /// <summary>
    /// Single values use @-placeholders, but the list filters IDS, LOKALIZACJE, TYPY and POLA are
    /// written into the text, so they pass through NumberList or TextList first. POLE and POLA
    /// compare against 'USER' || ID, the same form as Name, so POLE = USER42 selects the row whose
    /// ID is 42. Rows with nonzero USUNIETY are always left out.
    /// </summary>
    public override string SelectSQL(params (string parName, object value)[] p) =>
$@"
SELECT 
ID, 
NAZWA, 
TYP, 
OPIS, 
KOMENTARZ, 
AKTYWNE, 
LOKALIZACJA,
DATAUTWORZENIA, " +
$"POLEDB,\r\nZAKLADKA, \r\nREJESTR, \r\nGRID, \r\nWLASCIWOSCI," +
$"SQL_ID, \r\nSQL_NAME, \r\nSQL_FROM, \r\nSQL_WHERE, \r\nSQL_ORDER, \r\nSQL_FIELDS" +
$"\r\nFROM POLADODATKOWE\r\nWHERE USUNIETY = 0\r\n" +
$"{(p.HasParam("ID") ? "AND ID = @ID" : "")}\r\n" +
$"{(p.HasParam("IDS") ? $"AND ID IN ({NumberList(p.GetParam("IDS"))})" : "")}\r\n" +
$"{(p.HasParam("LOKALIZACJA") ? "AND LOKALIZACJA = @LOKALIZACJA" : "")}\r\n" +
$"{(p.HasParam("LOKALIZACJE") ? $"AND LOKALIZACJA IN ({NumberList(p.GetParam("LOKALIZACJE"))})" : "")}\r\n" +
$"{(p.HasParam("TYP") ? "AND TYP = @TYP" : "")}\r\n" +
$"{(p.HasParam("TYPY") ? $"AND TYP IN ({NumberList(p.GetParam("TYPY"))})" : "")}\r\n" +
$"{(p.HasParam("POLE") ? "AND 'USER' || ID = @POLE" : "")}\r\n" +
$"{(p.HasParam("POLA") ? $"AND 'USER' || ID IN ({TextList(p.GetParam("POLA"))})" : "")}\r\n" +
$"ORDER BY ID  \r\n";
    /// <summary>
    /// Builds the field by calling Name, SQL() and Type() once each.
    /// </summary>
    public static implicit operator DB.DynamicField(Poledodatkowe p) => new DB.DynamicField { Name = p.Name, SQL = p.SQL(), Type = p.Type() };
    public string Name => $"USER{Id}";
    /// <summary>
    /// Types 0 and 3 return Nazwa as a quoted SQL literal with its apostrophes doubled, so O'Neil
    /// becomes 'O''Neil'. Type 8 applies two case-insensitive replacements to Sql_name, treating
    /// null as empty, and wraps the result in parentheses. First, $TAB$. becomes the table name for
    /// Lokalizacja followed by a dot; then :IDOPERATORA becomes -1. Any other Typ returns an empty
    /// string.
    /// </summary>
    public string SQL()
    {
        string sql = string.Empty;       
        switch (Typ)
        {
            case 0:
            case 3:
                {
                    return $"'{Nazwa.Replace("'", "''")}'";                    
                }
            case 8:
                {
                    sql = Sql_name ?? "";
                    sql = sql.Replace("$TAB$.", $"{Consts.Tables.GetTableName(Consts.FieldValues.POLADODATKOWE.LOKALIZACJA.TableId(Lokalizacja))}.", StringComparison.OrdinalIgnoreCase);
                    sql = sql.Replace(":IDOPERATORA", "-1", StringComparison.OrdinalIgnoreCase);
                    return $"({sql})";
                }
        }
        return sql;
    }
    /// <summary>
    /// Maps Typ to the CLR type of the field's value, and any unlisted Typ falls back to string.
    /// For Typ 8 the TYPPOLA property decides: 1 gives double, 2 gives DateTime, 3, 5 and 6 give
    /// int, and anything else gives string.
    /// </summary>
    public Type Type()
    {
        switch (Typ)
        {
            case 1:     return typeof(short);
            case 2:     return typeof(string);
            case 5:     return typeof(DateTime);
            case 6:     return typeof(decimal);
            case 4:     return typeof(Entities.Slownik);
            case 7:
                {
                    // For type 7 the referenced table comes from the IDTABELI property, a table
                    // number that matches the TableId of the entity.
                    switch(WlasciwoscInt(Consts.FieldValues.POLADODATKOWE.WLASCIWOSCI.KEYS.IDTABELI))
                    {
                        case (int)Consts.Tables.Id.KONTRAHENT:    return typeof(Entities.Kontrahent);
                        case (int)Consts.Tables.Id.TOWARY:        return typeof(Entities.Towar);
                        case (int)Consts.Tables.Id.ZAMHEAD:       return typeof(Entities.Zamhead);
                        case (int)Consts.Tables.Id.ZAMDETAIL:     return typeof(Entities.Zamdetail);
                        case (int)Consts.Tables.Id.OPERATOR:      return typeof(Entities.Operator);
                        case (int)Consts.Tables.Id.WALUTY:        return typeof(Entities.Waluta);
                        case (int)Consts.Tables.Id.SLOWNIK:       return typeof(Entities.Slownik);
                        // An IDTABELI value that names none of the listed tables falls back to
                        // string.
                        default:    return typeof(string);
                    }                 
                }
            case 9:     return typeof(Int32);
            case 10:    return typeof(byte[]);
            case 11:    return typeof(string);
            case 12:    return typeof(string);
            case 8:
                {
                    switch(WlasciwoscInt(Consts.FieldValues.POLADODATKOWE.WLASCIWOSCI.KEYS.TYPPOLA))
                    {
                        case 0: return typeof(string);
                        case 4: return typeof(string);
                        case 3: return typeof(int);
                        case 1: return typeof(double);
                        case 2: return typeof(DateTime);
                        case 5: return typeof(int);
                        case 6: return typeof(int);
                        default: return typeof(string);
                    }
                }
            case 3:     return typeof(string);
            case 0:     return typeof(string);
            default: return typeof(string);
        }
    }
    /// <summary>
    /// Wlasciwosci holds entries of the form &gt;KEY=value; and the key is matched
    /// case-insensitively. The &gt; and = around the key stop one key from matching inside a longer
    /// one. For example, with &gt;IDTABELI=12; the key IDTABELI yields 12. A blank text or key, a
    /// key that is not found, or a missing ; after the key gives an empty string.
    /// </summary>
    public string Wlasciwosc(string key)
    {
        if (string.IsNullOrWhiteSpace(Wlasciwosci) || string.IsNullOrWhiteSpace(key))
            return string.Empty;
        string propKey = ">" + key + "=";
        int start = Wlasciwosci.IndexOf(propKey, StringComparison.OrdinalIgnoreCase);
        int end = start >= 0 ? Wlasciwosci.IndexOf(";", start, StringComparison.OrdinalIgnoreCase) : -1;
        return start >= 0 && end > 0 ? Wlasciwosci.Substring(start + propKey.Length, end - start - propKey.Length) : string.Empty;
    }
    /// <summary>
    /// Converts the value of key through ToIntDef, passing def as the fallback.
    /// </summary>
    public int WlasciwoscInt(string key, int def = 0) => Wlasciwosc(key).ToIntDef(def);
    /// <summary>
    /// Splits on commas, trims each item, drops empty items, and rewrites each one as a long in
    /// invariant form, so "3, 7,,12" becomes 3,7,12. An item that is not an integer makes
    /// long.Parse throw.
    /// </summary>
    private static string NumberList(object value) =>
        string.Join(",", Convert.ToString(value, CultureInfo.InvariantCulture)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Splits and trims the same way, then strips apostrophes from both ends of each item, doubles
    /// any left inside, and quotes the result, so USER5, 'USER7' becomes 'USER5','USER7'.
    /// </summary>
    private static string TextList(object value) =>
        string.Join(",", Convert.ToString(value, CultureInfo.InvariantCulture)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => $"'{s.Trim('\'').Replace("'", "''")}'"));
}
