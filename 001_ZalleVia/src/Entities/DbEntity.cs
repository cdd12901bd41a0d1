/*
 * Base for database row types: each subclass supplies its SELECT text and table number and
 * inherits an ID key and a name-based indexer. The indexer reads and writes real properties
 * through reflection and sends unknown names to a case-insensitive dictionary created on first
 * use. Generate reads the column schema of a subclass's unfiltered query and writes a matching
 * partial class source file.
 */
using ZalleVia.DB;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace ZalleVia.Entities {

    public abstract class DbEntity {

        /// <summary>
        /// The tuples carry named parameters, and the derived queries add a filter only when its
        /// name is present, so calling this with no arguments applies none of those filters.
        /// </summary>
        public abstract string SelectSQL(params (string parName, object value)[] p);
        public abstract int TableId { get; }

        /// <summary>
        /// Resolved on each read from TableId through the Consts.Tables lookup.
        /// </summary>
        public string TableName => Consts.Tables.GetTableName(TableId);
        /// <summary>
        /// Ends with TableId/Id, so a row with TableId 7 and Id 12 yields a value ending in 7/12.
        /// </summary>
        public string Link => $"milafen://{TableId}/{Id}";

        [Key]
        [Column("ID")]
        public int Id { get; set; }

        public override string ToString() {
            // For example an Eksphead with Id 15 prints as Eksphead(15).
            return $"{GetType().Name}({Id})";
        }

        /// <summary>
        /// Holds values for names that match no property of the runtime type; stays null until the
        /// first such write.
        /// </summary>
        private Dictionary<string, object> dp;

        /// <summary>
        /// A property found by GetProperty, which matches case-sensitively, wins; otherwise the
        /// dictionary is used. Reading an unknown name returns null while the dictionary is null,
        /// but once it exists a missing key makes its indexer throw KeyNotFoundException.
        /// </summary>
        public object this[string propertyName] {
            get {
                PropertyInfo p = GetType().GetProperty(propertyName);
                if (p != null)
                    return p.GetValue(this, null);
                return dp?[propertyName];
            }

            set {
                PropertyInfo p = GetType().GetProperty(propertyName);
                if (p != null) {
                    p.SetValue(this, value, null);
                    return;
                }

                dp ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                dp[propertyName] = value;
            }
        }

        /// <summary>
        /// Checks public instance properties first, then dictionary keys, which compare ignoring
        /// case.
        /// </summary>
        public bool HasProperty(string propertyName) {
            if (GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance) != null)
                return true;

            return dp?.ContainsKey(propertyName) ?? false;
        }

        /// <summary>
        /// ID is skipped because DbEntity already declares it; string columns get MaxLength from
        /// the column size and key columns get Key. The Table attribute takes BaseTableName from
        /// the first schema row, so the query must return at least one column.
        /// </summary>
        public void Generate(Db db)
        {
            var source = "\r\nusing System.ComponentModel.DataAnnotations;\r\nusing System.ComponentModel.DataAnnotations.Schema;\r\nnamespace ZalleVia.Entities\r\n{\r\n\r\n// !!! WARNING !!! This is auto-generated partial class file.\r\n// Don't edit it manually, any changes will be overridden!\r\n";

            var schema = db.GetSQLSchema(SelectSQL());

            source += $"\r\n[Table(\"{schema[0].BaseTableName}\")]\r\npublic partial class {this.GetType().Name} : DbEntity\r\n{{\r\n";

            foreach (var fi in schema)
                if (!fi.ColumnName.Equals("ID", StringComparison.OrdinalIgnoreCase))
                {
                    source += "[Column(\"" + fi.ColumnName + "\")]\r\n";

                    if (fi.DataType == typeof(string))
                        source += $"[MaxLength({fi.ColumnSize})]\r\n";

                    if (fi.IsKey)
                        source += "[Key]\r\n";

                    source += $"public {fi.DataType.PrimitiveTypeName()}{(fi.AllowDBNull ? "" : "")} {fi.ColumnName.Capitalize()} {{get; set;}}\r\n\r\n\r\n";
                }

            // Trim drops the trailing blank lines, then the two braces close the class and the
            // namespace.
            source = source.Trim() + "}}";

            // The file is named after the runtime type with an .Auto.cs suffix.
            File.WriteAllText(@"D:\Projekty\Go.NET\ZalleVia\Entities\" + this.GetType().Name + ".Auto.cs", source);
        }
    }

    /// <summary>
    /// Both attributes may appear several times on a class or property; they only store their
    /// constructor arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class DynamicParamAttribute : Attribute {
        public string PropertyName;
        public string ParamName;
        /// <summary>
        /// ParamName defaults to ID when only the property name is given.
        /// </summary>
        public DynamicParamAttribute(string propertyName, string paramName = "ID") {
            this.PropertyName = propertyName;
            this.ParamName = paramName;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public class StaticParamAttribute : Attribute {
        public string ParamName;
        public object ParamValue;
        public StaticParamAttribute(string paramName, object paramValue) {
            this.ParamName = paramName;
            this.ParamValue = paramValue;
        }
    }

}
