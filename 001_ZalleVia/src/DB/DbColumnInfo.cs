/*
 * Holds a plain description of one result column, with property names that match the columns of
 * the ADO.NET schema table from DbDataReader.GetSchemaTable. It has no logic, so whatever fills it
 * decides which values are set, and any property left unset stays 0, false or null.
 */
namespace ZalleVia.DB
{
    /// <summary>
    /// Opis jednej kolumny wyniku zapytania (wiersz tabeli schematu), zwracany przez Db.GetSQLSchema.
    /// </summary>
    public class DbColumnInfo
    {
        public string ColumnName { get; set; }
        public int ColumnOrdinal { get; set; }
        public int ColumnSize { get; set; }
        public int NumericPrecision { get; set; }
        public int NumericScale { get; set; }
        public Type DataType { get; set; }
        public int ProviderType { get; set; }
        public bool IsLong { get; set; }
        public bool AllowDBNull { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsRowVersion { get; set; }
        public bool IsUnique { get; set; }
        public bool IsKey { get; set; }
        public bool IsAutoIncrement { get; set; }
        public bool IsAliased { get; set; }
        public bool IsExpression { get; set; }
        public string BaseSchemaName { get; set; }
        public string BaseCatalogName { get; set; }
        public string BaseTableName { get; set; }
        public string BaseColumnName { get; set; }
    }
}
