/*
 * Provides extension methods for reading database values, looking up entity parameters, handling
 * strings and naming types. All the Get and As overloads go through ConvertTo, so a NULL from the
 * database, a missing value and a type conversion follow the same rules whether the value comes
 * from a DbDataReader, a DataRow or a plain object.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Xml.Serialization;

namespace ZalleVia
{
    /// <summary>
    /// Metody rozszerzające używane w bibliotece i programach MilaFen.
    /// </summary>
    public static class Extensions
    {
        #region Odczyt wartości z bazy

        /// <summary>
        /// Zamienia wartość z bazy na podany typ; NULL z bazy daje wartość domyślną typu.
        /// </summary>
        private static object ConvertTo(object value, Type type)
        {
            // Null and DBNull both count as missing. Get<int> then gives 0, while Get<int?> and
            // Get<string> give null, because Activator.CreateInstance of a Nullable type returns
            // null.
            if (value == null || value is DBNull)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            // Convert.ChangeType cannot target Nullable<T>, so the conversion aims at the
            // underlying type. For example, a long 5 read as int? becomes a boxed int 5, which
            // then casts to int?.
            Type target = Nullable.GetUnderlyingType(type) ?? type;

            // A value that already has the target type is returned unchanged, without any
            // conversion.
            if (target.IsInstanceOfType(value))
            {
                return value;
            }

            // The invariant culture makes a string such as "1.5" parse the same way on any machine
            // locale. A value that cannot be converted throws from ChangeType.
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cast cannot fail on type, because ConvertTo returns either T itself or T's
        /// underlying type, boxed.
        /// </summary>
        public static T Get<T>(this DbDataReader reader, int i) => (T)reader.Get(i, typeof(T));

        public static object Get(this DbDataReader reader, int i, Type type) => ConvertTo(reader.GetValue(i), type);

        public static T Get<T>(this DataRow row, string column) => (T)row.Get(column, typeof(T));

        public static object Get(this DataRow row, string column, Type type) => ConvertTo(row[column], type);

        public static T As<T>(this object o) => (T)ConvertTo(o, typeof(T));

        /// <summary>
        /// Szuka kolumny o podanej nazwie bez względu na wielkość liter.
        /// </summary>
        public static bool HasColumn(this DbDataReader reader, string name, out int index)
        {
            // The scan is linear and stops at the first name that matches regardless of case. When
            // nothing matches, index is set to -1.
            for (index = 0; index < reader.FieldCount; index++)
            {
                if (string.Equals(reader.GetName(index), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            index = -1;
            return false;
        }

        /// <summary>
        /// Parametry zapytania w postaci "NAZWA=wartość, ..." do logu błędów.
        /// </summary>
        public static string Dump(this IDbDataParameter[] p)
        {
            // A null array gives an empty string, and a parameter whose Value is null prints as
            // "NAME=".
            return p == null ? "" : string.Join(", ", p.Select(x => $"{x.ParameterName}={x.Value}"));
        }

        #endregion

        #region Parametry encji

        public static bool HasParam(this (string name, object value)[] p, string name)
        {
            return p != null && p.Any(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static object GetParam(this (string name, object value)[] p, string name)
        {
            // When no name matches, FirstOrDefault returns the default tuple, whose value is null,
            // so a missing parameter and a parameter holding null look the same here. HasParam
            // tells the two apart.
            return p?.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)).value;
        }

        #endregion

        #region Napisy

        public static int ToIntDef(this string s, int def)
        {
            // The string is trimmed first, and null falls back to def. For example, " 42 " gives
            // 42, while "4.2" or a number too large for int gives def.
            return int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : def;
        }

        public static string Left(this string s, int length)
        {
            // When length is larger than the string, the whole string is returned.
            return s.Substring(0, Math.Min(length, s.Length));
        }

        public static string Delete(this string s, int start, int count)
        {
            // count is cut at the end of the string, so "abcdef".Delete(4, 10) gives "abcd".
            return s.Remove(start, Math.Min(count, s.Length - start));
        }

        /// <summary>
        /// "IDTYPAKCJI" daje "Idtypakcji", tak jak nazwane są właściwości encji.
        /// </summary>
        public static string Capitalize(this string s)
        {
            // Everything after the first character is lowercased, so "ABC_DEF" becomes "Abc_def".
            // Null and empty strings are returned unchanged.
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }

        public static Dictionary<string, string> ToDictionaryNL(this string list) => Utils.StringList.ToDictionaryNL(list);

        public static Dictionary<string, string> ToDictionaryCM(this string list) => Utils.StringList.ToDictionaryCM(list);

        public static string Get(this Dictionary<string, string> dict, string key, string def)
        {
            return dict.TryGetValue(key, out string value) ? value : def;
        }

        #endregion

        #region Typy i XML

        private static readonly Dictionary<Type, string> primitiveTypeNames = new()
        {
            [typeof(bool)] = "bool",
            [typeof(byte)] = "byte",
            [typeof(short)] = "short",
            [typeof(int)] = "int",
            [typeof(long)] = "long",
            [typeof(float)] = "float",
            [typeof(double)] = "double",
            [typeof(decimal)] = "decimal",
            [typeof(string)] = "string",
            [typeof(object)] = "object",
            [typeof(byte[])] = "byte[]"
        };

        /// <summary>
        /// Nazwa typu tak, jak pisze się ją w C# (int, string, decimal, DateTime...).
        /// </summary>
        public static string PrimitiveTypeName(this Type type)
        {
            // Any type not in the table falls back to Type.Name. For example, DateTime gives
            // "DateTime", char gives "Char" and int? gives "Nullable`1".
            return primitiveTypeNames.TryGetValue(type, out string name) ? name : type.Name;
        }

        /// <summary>
        /// Odwrotność Utils.Xml.Deserialize.
        /// </summary>
        public static string Serialize(this object o)
        {
            // The serializer is built from the runtime type, so an instance of a derived class is
            // written as that class. A null o throws here.
            var serializer = new XmlSerializer(o.GetType());
            using var writer = new StringWriter();
            serializer.Serialize(writer, o);
            return writer.ToString();
        }

        #endregion
    }
}
