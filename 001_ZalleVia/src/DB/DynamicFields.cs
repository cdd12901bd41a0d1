namespace ZalleVia.DB
{
    /// <summary>
    /// Pole dynamiczne (np. pole dodatkowe): alias kolumny, wyrażenie SQL i typ wartości.
    /// </summary>
    public class DynamicField
    {
        public string Name { get; set; }
        public string SQL { get; set; }
        public Type Type { get; set; }
    }

    /// <summary>
    /// Pola dynamiczne zarejestrowane dla tabel, według nazwy tabeli.
    /// </summary>
    public class DynamicFields : Dictionary<string, List<DynamicField>>
    {
        public DynamicFields() : base(StringComparer.OrdinalIgnoreCase) { }

        public IEnumerable<KeyValuePair<string, Type>> GetTypes(string table)
        {
            return TryGetValue(table, out var fields) ? fields.Select(f => new KeyValuePair<string, Type>(f.Name, f.Type)) : [];
        }

        /// <summary>
        /// Dopisuje pola tabeli do listy kolumn zapytania jako "&lt;SQL&gt; &lt;Name&gt;", przed jego
        /// głównym FROM (pomija FROM w podzapytaniach).
        /// </summary>
        public string InjectSelectSQL(string table, string sql)
        {
            if (!TryGetValue(table, out var fields) || fields.Count == 0)
            {
                return sql;
            }

            bool granica(int k) => k < 0 || k >= sql.Length || !(char.IsLetterOrDigit(sql[k]) || sql[k] == '_');

            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '(')
                {
                    depth++;
                }
                else if (sql[i] == ')')
                {
                    depth--;
                }
                else if (depth == 0 && string.Compare(sql, i, "FROM", 0, 4, StringComparison.OrdinalIgnoreCase) == 0 && granica(i - 1) && granica(i + 4))
                {
                    return sql.Substring(0, i).TrimEnd() + string.Concat(fields.Select(f => $",\r\n{f.SQL} {f.Name}")) + "\r\n" + sql.Substring(i);
                }
            }

            return sql;
        }
    }
}
