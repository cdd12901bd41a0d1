/*
 * Wraps one ADO.NET connection behind an abstract base whose subclasses supply the provider
 * factory and the connection string. On top of it sit query helpers that return tables, sets,
 * dictionaries, single rows, scalars, mapped objects and DbEntity graphs. Connect must succeed
 * before any query, because every command is built by GetCommand, which calls CheckConnection.
 * Each helper takes an optional transaction: when none is passed it starts its own and commits and
 * disposes it in a finally block, while a caller's transaction is left for the caller to finish.
 * Entity loading builds SQL from the entity's SelectSQL plus DynamicFields, copies reader columns
 * onto public properties and dynamic fields, and, while depth stays above zero, recursively loads
 * linked entities inside the same transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using System;
using ZalleVia.Interfaces;
using ZalleVia.Entities;

namespace ZalleVia.DB
{
	/// <summary>
	/// Abstrakcyjna klasa służąca do obsługi baz danych w różny sposób
	/// korzystajac cały czas z tego samego kodu
	/// </summary>
	public abstract class Db : IDisposable
	{
		#region Properties
		/// <summary>
		/// Called anew for each connection, data adapter and parameter created in this class, so
		/// all of them come from the provider this returns.
		/// </summary>
		public abstract DbProviderFactory Factory();
        /// <summary>
        /// The one connection shared by every helper. It is null before Connect, after Disconnect,
        /// and after a failed CreateConnection; after a failed Open it is assigned but not open,
        /// which CheckConnection also rejects.
        /// </summary>
        protected DbConnection connection;
        /// <summary>
        /// Read inside Connect's first try block, so an exception thrown here is logged and makes
        /// Connect return false rather than propagate.
        /// </summary>
        public abstract string GetConnectionString();
        public abstract string GetServerVersion();
		public string Host { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string User { get; set; } = string.Empty;
        public string Pass { get; set; } = string.Empty;
        public ZalleVia.Interfaces.ILogger L { get; set; }
        /// <summary>
        /// Used in log messages. Example: User "u", Host "h", Name "d" gives "u@h:d"; with a blank
        /// or whitespace Host the host part and its colon are dropped, giving "u@d".
        /// </summary>
        public string DbName { get { return User + "@" + (string.IsNullOrWhiteSpace(Host) ? "" : Host + ":") + Name; } }
        private DynamicFields _dynamicFields;
        /// <summary>
        /// Created on first read and then kept for the life of this object, so all entity queries
        /// made through this instance share the same DynamicFields.
        /// </summary>
        public DynamicFields DynamicFields { 
            get
            {
                if (_dynamicFields == null)
                {
                    _dynamicFields = new DynamicFields();
                }
                return _dynamicFields;
            }
        }
		#endregion Properties

		/// <summary>
		/// Metoda nawiązująca połączenie z bazą danych
		/// </summary>
		/// <returns>TRUE - jelżi wszystko poszło dobrze, kopnełzy FALSE jeżeli wystąpił problem</returns>
		public bool Connect()
		{
            // Closing first means a second Connect replaces the previous connection instead of
            // leaving it open, and leaves the field null if the next step fails.
            Disconnect();
            string s = string.Empty;
            try
            {
                s = GetConnectionString();

                // Failures in this block are logged with the factory rather than DbName, because
                // no connection exists yet.
                connection = this.Factory().CreateConnection();
            }
            catch (Exception e)
            {
                this.L?.Error($"Błąd tworzenia połączenia {this.Factory()}: {e.Message}!");
                return false;
            }
            // A connection string the provider rejects is logged with DbName below, like a failure
            // to connect.
            try
            {
                connection.ConnectionString = s;
                // An exception thrown by an AfterConnect override is caught below too, so Connect
                // then returns false even though Open succeeded.
                connection.Open();
                this.AfterConnect();
                return true;
            }
            catch (Exception e)
            {
                this.L?.Error($"Błąd łączenia z {DbName}: {e.Message}!");
                return false;
			}
		}

        /// <summary>
        /// Hook run after each successful Open; overrides replace the default log line unless they
        /// call the base.
        /// </summary>
        public virtual void AfterConnect()
        {
            this.L?.Info("Połączono z bazą: " + this.DbName);
        }
		/// <summary>
		/// Metoda zamykająca połączenie z bazą danych
		/// </summary>
		public void Disconnect()
		{
			try
			{
				// If Close throws, the error is only logged and the field keeps the old
				// connection, because the null assignment below is skipped.
				connection?.Close();
                connection = null;
			}
			catch (Exception e)
			{
                this.L?.Error("W czasie rozłączania z bazą danych wystąpił błąd: " + e.Message);
			}
		}

		/// <summary>
		/// Zakończenie używania bazy danych i rzecz jasna połączenia z nią
		/// </summary>
		public void Dispose()
		{
			// Calling Dispose more than once is harmless, since Disconnect tolerates a null
			// connection.
			Disconnect();
		}

		/// <summary>
		/// Sprawdzanie czy połączenie jest nawiązane
		/// </summary>
		protected void CheckConnection()
		{
			// Thrown before any transaction or command is created, so helpers fail early when
			// Connect was not called or did not succeed.
			if (connection == null || connection.State != ConnectionState.Open)
			{
				throw new Exception("Brak połączenia z bazą danych!");
			}
		}

		/// <summary>
		/// Rozpoczynanie transakcji
		/// </summary>
		/// <param name="readOnly">TRUE - transakcja jest tylko do odczytu</param>
		/// <returns></returns>
		public IDbTransaction StartTransaction(bool readOnly = false)
		{
			CheckConnection();
			// Firebird connections get provider-specific options from Consts.FbDB, choosing the
			// read-only or the writable set. Any other provider gets ReadCommitted, and readOnly
			// has no effect there.
			if (connection is FbConnection)
			{
				return !readOnly ? ((FbConnection)connection).BeginTransaction(Consts.FbDB.transactionOptions)
					: ((FbConnection)connection).BeginTransaction(Consts.FbDB.readTransactionOptions);
			}
			else
			{
                return connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }
		}
        /// <summary>
        /// Runs the query with SchemaOnly behaviour, so no rows are fetched and only the column
        /// metadata table of the result is returned. The commit closes the read-only transaction;
        /// if an exception escapes, the using block disposes the transaction without committing.
        /// </summary>
        public DataTable GetSchema(string sql)
        {
            DataTable? result;
            using (var t = this.StartTransaction(true))
            {
                using (var c = this.GetCommand(sql, t))
                {
                    using (var r = this.GetDataReader(c, false, true))
                    {
                        result = r.GetSchemaTable();
                    }
                }
                t.Commit();
            }
            return result;
        }
        /// <summary>
        /// Same SchemaOnly run as GetSchema, but each schema row, one per result column, is copied
        /// into a DbColumnInfo. The result is an empty list when the schema table has no rows.
        /// </summary>
        public List<DbColumnInfo> GetSQLSchema(string sql)
        {
            List<DbColumnInfo> result = new List<DbColumnInfo>();
            using (var t = this.StartTransaction(true))
            {
                using (var c = this.GetCommand(sql, t))
                {
                    using (var r = this.GetDataReader(c, false, true))
                    {
                        foreach (DataRow row in r.GetSchemaTable().Rows)
                        {
                            DbColumnInfo col =  new DbColumnInfo();


                            col.ColumnName = row.Get<string>("ColumnName");
                            col.ColumnOrdinal = row.Get<int>("ColumnOrdinal");
                            col.ColumnSize = row.Get<int>("ColumnSize");
                            col.NumericPrecision = row.Get<int>("NumericPrecision");
                            col.NumericScale = row.Get<int>("NumericScale");
                            // DataType holds a System.Type, so it is read with DataRow.Field
                            // rather than the Get helper used for the other columns.
                            col.DataType = row.Field<Type>("DataType");
                            col.ProviderType = row.Get<int>("ProviderType");
                            col.IsLong = row.Get<bool>("IsLong");
                            col.AllowDBNull = row.Get<bool>("AllowDBNull");
                            col.IsReadOnly = row.Get<bool>("IsReadOnly");
                            col.IsRowVersion = row.Get<bool>("IsRowVersion");
                            col.IsUnique = row.Get<bool>("IsUnique");
                            col.IsKey = row.Get<bool>("IsKey");
                            col.IsAutoIncrement = row.Get<bool>("IsAutoIncrement");
                            col.IsAliased = row.Get<bool>("IsAliased");
                            col.IsExpression = row.Get<bool>("IsExpression");
                            col.BaseSchemaName = row.Get<string>("BaseSchemaName");
                            col.BaseCatalogName = row.Get<string>("BaseCatalogName");
                            col.BaseTableName = row.Get<string>("BaseTableName");
                            col.BaseColumnName = row.Get<string>("BaseColumnName");

                            result.Add(col);
                        }
                    }
                }
                t.Commit();
            }
            return result;
        }

        /// <summary>
        /// Pobranie komendy
        /// </summary>
        /// <param name="sql">Instrukcja w języku SQL</param>
        /// <param name="p">Parametry funkcji (opcjonalne)</param>
        /// <returns></returns>
        private IDbCommand GetCommand(string sql, IDbTransaction t, params IDbDataParameter[] p)
        {
            // The command is bound to t, so t must belong to this same connection.
            CheckConnection();

            IDbCommand cmd = connection.CreateCommand();

            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = t;

            // Parameters are added in the order given; how names map to placeholders is left to
            // the provider.
            foreach (var ptmp in p)
            {
                cmd.Parameters.Add(ptmp);
            }

            return cmd;
        }

        /// <summary>
        /// Generowanie data adaptera do poku poleceń
        /// </summary>
        /// <param name="cmd">Komenda jaka ma być wykonana pokutem</param>
        /// <returns></returns>
        private IDbDataAdapter GetDataAdapter(IDbCommand cmd)
        {
            // The cast requires cmd to be a DbCommand, which holds for commands created by
            // GetCommand.
            DbDataAdapter a = this.Factory().CreateDataAdapter();
            a.SelectCommand = (DbCommand)cmd;
            return a;
        }

        /// <summary>
        /// Pobranie odczytu danych z polecenia
        /// </summary>
        /// <param name="cmd">Komenda, która ma zostać wykonana</param>
        /// <param name="singleRow">TRUE - ma zostać zwrócony tylko jeden wiersz (bez konieczności przjścia na początek zestawu danych)</param>
        /// <returns></returns>
        private DbDataReader GetDataReader(IDbCommand cmd, bool singleRow = false, bool schemaOnly = false)
        {
            // Flags are combined bitwise. Example: singleRow true and schemaOnly false gives
            // SingleRow; both false gives 0, which is CommandBehavior.Default.
            var behavior = (singleRow ? CommandBehavior.SingleRow : 0)
                | (schemaOnly ? CommandBehavior.SchemaOnly : 0);
            
            
            return (DbDataReader)cmd.ExecuteReader(behavior);
        }

        /// <summary>
        /// Wygenerowanie standardowego parametru wywołania dla wywołania SQL
        /// </summary>
        /// <param name="name">Nazwa parametru w kwerendzie SQL</param>
        /// <param name="value">Wartość parametru</param>
        /// <returns></returns>
        public IDbDataParameter P(string name, object value)
        {
            // The value is set as given and no DbType is set here, so the provider's handling of
            // the value decides the parameter type.
            IDbDataParameter p = this.Factory().CreateParameter();

            p.ParameterName = name;
            p.Value = value;

            return p;
        }

        /// <summary>
        /// Wygenerowanie parametru wywołania dla wywołania SQL jako parametr wyjściowy
        /// </summary>
        /// <param name="name">Nazwa parametru w kwerendzie SQL</param>
        /// <returns></returns>
        public IDbDataParameter PO(string name)
        {
            // No value is set; after ExecuteNonQuery runs, the provider fills it and the output
            // overload collects it by ParameterName.
            IDbDataParameter p = this.Factory().CreateParameter();

            p.ParameterName = name;
            p.Direction = ParameterDirection.Output;

            return p;
        }

        /// <summary>
        /// Converts name/value tuples into provider parameters through P and keeps their order; an
        /// empty input gives an empty array.
        /// </summary>
        private IDbDataParameter[] DbParams(params System.ValueTuple<string,object>[] p)
        {
            IDbDataParameter[] tmpParams = new IDbDataParameter[p.Length];
            for (int i = 0; i < tmpParams.Length; i++)
            {
                tmpParams[i] = P(p[i].Item1, p[i].Item2);
            }
            return tmpParams;
        }

        /// <summary>
        /// Wykonanie kwerendy SQL zwracającej ilość zwróconych wierszy
        /// </summary>
        /// <param name="sql">Kwerenda SQL do wykonania</param>
        /// <param name="table">Wynik zwrócony z kwerendy SQL</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int GetDataTable(string sql, out System.Data.DataTable table, params IDbDataParameter[] p)
        {
            // Passing a null transaction makes the main overload start, commit and dispose its own
            // read-only transaction.
            return this.GetDataTable(sql, out table, null, p);
        }

        /// <summary>
        /// Wykonanie kwerendy SQL zwracającej ilość zwróconych wierszy
        /// </summary>
        /// <param name="sql">Kwerenda SQL do wykonania</param>
        /// <param name="table">Wynik zwrócony z kwerendy SQL</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int GetDataTable(string sql, out System.Data.DataTable table, IDbTransaction t = null, params IDbDataParameter[] p)
        {
            int result = -1;
            table = null;

            // A transaction is only owned here when t is null; the finally block tests t, not
            // tout, to decide whether to commit.
            IDbTransaction tout = t ?? this.StartTransaction(true);

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    using (DbDataReader r = GetDataReader(cmd))
                    {
                        table = new System.Data.DataTable();

                        //Pobranie nazw kolumn i ich typów
                        DataTable schemaTable = r.GetSchemaTable();

                        
                        // With a schema, columns are built from ColumnName and DataType and marked
                        // nullable, non-unique and not auto-increment, so source constraints
                        // cannot reject copied rows. Duplicate column names, as in "SELECT a.ID,
                        // b.ID", make Columns.Add throw. Without a schema, DataTable.Load reads
                        // the rows instead.
                        if (schemaTable != null)
                        {
                            if (schemaTable.Rows.Count > 0)
                            {

                                for (int i = 0; i < schemaTable.Rows.Count; i++)
                                {
                                    System.Data.DataColumn c = new System.Data.DataColumn(
                                        schemaTable.Rows[i]["ColumnName"].ToString(),
                                        (Type)schemaTable.Rows[i]["DataType"]);

                                    c.AllowDBNull = true;
                                    c.Unique = false;
                                    c.AutoIncrement = false;

                                    table.Columns.Add(c);
                                }
                            }

                            // Values are copied by ordinal, so column i of the table always
                            // matches field i of the reader; DBNull values are stored as they are,
                            // which AllowDBNull permits.
                            while (r.Read())
                            {
                                DataRow row = table.NewRow();

                                for (int i = 0; i < table.Columns.Count; i++)
                                {
                                    row[i] = r[i];
                                }

                                table.Rows.Add(row);
                            }
                        }
                        else
                        {
                            table.Load(r);
                        }

                        // Zero for a query that returns no rows.
                        result = table.Rows.Count;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Logs the SQL, the dumped parameters, the message and, when present, the first
                // row error, then rethrows the original exception unchanged.
                this.L?.Error(sql ?? "");
                this.L?.Error(p.Dump() ?? "");
                this.L?.Error("GetDataTable: " + e.Message);
                if (table != null && table.HasErrors)
                {
                    var errors = table.GetErrors();
                    this.L?.Error(errors[0].RowError);
                }
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so a transaction started here is committed
                // even while an exception is rethrown. A caller's transaction is never committed
                // or disposed here.
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Forwards with a null transaction, so the main overload owns a read-only transaction.
        /// </summary>
        public int GetHashSet<T>(string sql, out HashSet<T> set, params IDbDataParameter[] p)
        {
            return this.GetHashSet<T>(sql, out set, null, p);
        }
        /// <summary>
        /// Pobiera informację o jakiejś jednej kolumnie, która zostanie umieszczona w zbiorze
        /// </summary>
        /// <typeparam name="T">Typ kolumny</typeparam>
        /// <param name="sql">Wyrażenie SQL</param>
        /// <param name="set">Zbiór do umieszczenia w nim zwróconych rezultatów</param>
        /// <param name="t">Transakcja w jakiej wystąpi zapytanie</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int GetHashSet<T>(string sql, out HashSet<T> set, IDbTransaction t = null, params IDbDataParameter[] p)
        {
            int result = -1;
            set = null;

            IDbTransaction tout = t ?? this.StartTransaction(true);

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    using (DbDataReader r = GetDataReader(cmd))
                    {
                        // Exactly one column is required; otherwise the exception is logged and
                        // rethrown.
                        if (r.FieldCount != 1)
                        {
                            throw new Exception("Zapytanie dla metody GetHashSet musi zwracać jedną kolumnę!");
                        }

                        // Result becomes 0 rather than -1 once the query shape is accepted, so an
                        // empty result gives an empty set and 0.
                        set = new HashSet<T>();
                        result = 0;

                        if (r.HasRows)
                        {
                            while (r.Read())
                            {
                                set.Add(r.Get<T>(0));
                            }
                            // Duplicates collapse in the set, so the count is of distinct values.
                            // Example: rows 5, 5, 7 give {5, 7} and a result of 2.
                            result = set.Count;
                        }
                    }
                }          
            }
            catch (System.Exception e)
            {
                this.L?.Error(sql ?? "");
                this.L?.Error(p.Dump() ?? "");
                this.L?.Error("GetHashSet: " + e.Message);
                throw;
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Forwards with a null transaction, so the main overload owns a read-only transaction.
        /// </summary>
        public int GetDictionary<K, V>(string sql, out Dictionary<K, V> dict, params IDbDataParameter[] p)
        {
            return this.GetDictionary<K,V>(sql, out dict, null, p);
        }
        /// <summary>
        /// Pobiera informację o dwóch pierwszych kolumnach, które zostaną umieszczone w słowniku
        /// </summary>
        /// <typeparam name="K">Typ kolumny klucza</typeparam>
        /// <typeparam name="V">Typ kolumny wartości</typeparam>
        /// <param name="sql">Wyrażenie SQL</param>
        /// <param name="dict">Słownik do umieszczenia w nim zwróconych rezultatów</param>
        /// <param name="t">Transakcja w jakiej wystąpi zapytanie</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int GetDictionary<K, V>(string sql, out Dictionary<K,V> dict, IDbTransaction t = null, params IDbDataParameter[] p)
        {
            int result = -1;
            dict = null;

            IDbTransaction tout = t ?? this.StartTransaction(true);

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    using (DbDataReader r = GetDataReader(cmd))
                    {
                        // At least two columns are required; column 0 is the key, column 1 the
                        // value, and any further columns are ignored.
                        if (r.FieldCount < 2)
                        {
                            throw new Exception("Zapytanie dla metody GetDictionary musi zwracać minimum dwie kolumny!");
                        }

                        dict = new Dictionary<K, V>();
                        result = 0;

                        if (r.HasRows)
                        {
                            while (r.Read())
                            {
                                // Dictionary.Add throws on a repeated key, so two rows with key 3
                                // abort the whole call through the logging catch.
                                dict.Add(r.Get<K>(0), r.Get<V>(1));
                            }
                            result = dict.Count;
                        }
                    }
                }          
            }
            catch (System.Exception e)
            {
                this.L?.Error(sql ?? "");
                this.L?.Error(p.Dump() ?? "");
                this.L?.Error("GetDictionary: " + e.Message);
                throw;
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        public bool GetFirstRow(string sql, out IDictionary<string, object> row, params IDbDataParameter[] p)
        {
            return this.GetFirstRow(sql, out row, null, p);
        }

        /// <summary>
        /// Unlike GetDataTable, GetHashSet and GetDictionary, a transaction started here is the
        /// writable kind, because StartTransaction is called without readOnly.
        /// </summary>
        public bool GetFirstRow(string sql, out IDictionary<string, object> row, IDbTransaction t = null, params IDbDataParameter[] p)
        {
            bool result = false;
            row = null;

            IDbTransaction tout = t ?? this.StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    // SingleRow behaviour lets the provider stop after the first row; only that
                    // row is read.
                    using (DbDataReader r = GetDataReader(cmd, true))
                    {
                        // With no rows the method returns false and row stays null.
                        if (r.Read())
                        {
                            // Keys ignore case, so row["id"] and row["ID"] give the same value.
                            // When two columns share a name, the later one overwrites the earlier.
                            row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                row[r.GetName(i)] = r[i];
                            }
                            result = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                this.L?.Error(sql ?? "");
                this.L?.Error(p.Dump() ?? "");
                this.L?.Error("GetFirstRow: " + e.Message);
                throw;
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// When obj is null a new T is created from its parameterless constructor, and the matching
        /// reader columns are then copied onto it.
        /// </summary>
        private void SetObjectProps<T>(DbDataReader reader, ref T obj) where T : new()
        {
            //Generowanie obiektu
            if (obj == null)
            {
                obj = new T();
            }

            SetObjectProps(reader, obj);
        }
        private void SetObjectProps(DbDataReader reader, object obj)
        {

            try
            {
                // Only public instance properties whose name matches a reader column are set, by
                // ordinal from HasColumn; other properties keep their current values. Any failure
                // is logged with the object type and rethrown.
                foreach (var p in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    int i;

                    if (reader.HasColumn(p.Name, out i))
                    {
                        p.SetValue(obj, reader.Get(i, p.PropertyType));
                    }
                }
            }
            catch (Exception e)
            {
                this.L?.Error($"SetObjectProps<{obj.GetType()}>(): {e.Message}!");
                throw;
            }
        }
        /// <summary>
        /// Ordinary properties are filled first, then the dynamic fields registered for the
        /// entity's TableName are filled through the entity's indexer.
        /// </summary>
        private void SetDbEntityProps(DbDataReader reader, DbEntity obj)
        {
            SetObjectProps(reader, obj);

            try
            {
                foreach (var p in DynamicFields.GetTypes(obj.TableName))
                {
                    int i;
                    if (reader.HasColumn(p.Key, out i))
                    {
                        // A dynamic field typed as a DbEntity subclass holds only the int read
                        // from its column here; SetDbEntity replaces that id with the loaded
                        // entity when depth is above zero.
                        if (p.Value.IsSubclassOf(typeof(DbEntity)))
                        {
                            obj[p.Key] = reader.Get(i, typeof(int));
                        }
                        else
                        {
                            obj[p.Key] = reader.Get(i, p.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.L?.Error($"SetDbEntityProps<{obj.GetType()}>(): {e.Message}!");
                throw;
            }
        }

        /// <summary>
        /// Row counterpart of the reader mapping: a property is set when the row's table has a
        /// column of the same name, with the value converted to the property type.
        /// </summary>
        private void SetObjectProps(DataRow row, object obj)
        {

            try
            {
                foreach (var p in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (row.Table.Columns.Contains(p.Name))
                    {
                        p.SetValue(obj, row.Get(p.Name, p.PropertyType));
                    }
                }
            }
            catch (Exception e)
            {
                this.L?.Error($"SetObjectProps<{obj.GetType()}>(): {e.Message}!");
                throw;
            }
        }
        public bool GetObject<T>(string sql, out T obj, params IDbDataParameter[] p) where T : new()
        {
            return GetObject(sql, out obj, null, p);
        }
        /// <summary>
        /// This overload has no catch of its own; mapping errors are logged inside SetObjectProps,
        /// and other exceptions propagate without logging here.
        /// </summary>
        public bool GetObject<T>(string sql, out T obj, IDbTransaction t = null, params IDbDataParameter[] p) where T : new()
        {
            // Stays default(T) when no row matches, so SetObjectProps creates a new instance only
            // when a row exists.
            obj = default(T);
            bool result = false;
            
            IDbTransaction tout = t ?? this.StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    using (DbDataReader reader = GetDataReader(cmd, true))
                    {
                        if (reader.Read())
                        {
                            //Generowanie obiektu
                            SetObjectProps(reader, ref obj);
                            
                            // Returning here disposes the reader and the command first, then the
                            // finally block commits an owned transaction.
                            return true;
                        }
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        public int GetObjectList<T>(string sql, out List<T> obj, params IDbDataParameter[] p) where T : new()
        {
            return this.GetObjectList(sql, out obj, null, p);
        }
        /// <summary>
        /// An empty result is reported as obj null and -1, not as an empty list and 0, because the
        /// list is only created when HasRows is true.
        /// </summary>
        public int GetObjectList<T>(string sql, out List<T> obj, IDbTransaction t = null, params IDbDataParameter[] p) where T : new()
        {
            obj = null;
            int result = -1;

            IDbTransaction tout = t ?? this.StartTransaction();

            try
            {

                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    using (DbDataReader reader = GetDataReader(cmd))
                    {

                        if (reader.HasRows)
                        {
                            obj = new List<T>();

                            while (reader.Read())
                            {
                                // Starting each row from default makes SetObjectProps create a
                                // fresh instance, so list items never share an object.
                                T tmp = default(T);

                                //Generowanie obiektu
                                SetObjectProps(reader, ref tmp);

                                obj.Add(tmp);
                            }

                            result = obj.Count;
                        }
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Pobranie wartości "Scalar" czyli najwyższej wartości z kolumny, która jest wynikiem funkcji Min/Max albo też wartości Count
        /// </summary>
        /// <param name="sql">Wyrażenie SQL</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public T GetScalar<T>(string sql, T def = default, params IDbDataParameter[] p)
        {
            // Forwards with a null transaction, so the main overload owns a writable transaction.
            return this.GetScalar(sql, null, def, p);
        }

        /// <summary>
        /// Pobranie wartości "Scalar" czyli najwyższej wartości z kolumny, która jest wynikiem funkcji Min/Max albo też wartości Count
        /// </summary>
        /// <param name="sql">Wyrażenie SQL</param>
        /// <param name="t">Transakcja</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public T GetScalar<T>(string sql, IDbTransaction t , T def = default, params IDbDataParameter[] p)
        {
            // def is returned when there is no row, or when the first column reads back as null or
            // DBNull.
            T result = def;

            IDbTransaction tout = t ?? this.StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    using (DbDataReader r = GetDataReader(cmd, true))
                    {
                        try
                        {
                            object o = null;
                            if (r.Read())
                            {
                                // Only column 0 of the first row is read. Example: "SELECT
                                // COUNT(*) ..." with T int and 12 rows gives 12; a query with no
                                // rows and def -1 gives -1.
                                o = r.Get<T>(0);
                            }

                            if (o != null && o.GetType() != typeof(System.DBNull))
                            {
                                result = (T)o;
                            }
                        }
                        catch (System.Exception e)
                        {
                            this.L?.Error(sql ?? "");
                            this.L?.Error(p.Dump() ?? "");
                            this.L?.Error("GetScalar: " + e.Message + "!");

                            throw;
                        }
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;

        }

        /// <summary>
        /// Wykonanie kwerendy na bazie danych i zwrócenie ilości dodanych, zmienionych lub usuniętych rekordów
        /// </summary>
        /// <param name="sql">Kwerenda SQL</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, params IDbDataParameter[] p)
        {
            return this.ExecuteNonQuery(sql, null, p);
        }

        /// <summary>
        /// Wykonanie kwerendy na bazie danych i zwrócenie ilości dodanych, zmienionych lub usuniętych rekordów
        /// </summary>
        /// <param name="sql">Kwerenda SQL</param>
        /// <param name="t">Transakcja</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, IDbTransaction t = null, params IDbDataParameter[] p)
        {
            // The output-parameter overload does the work; collected output values are discarded
            // here.
            Dictionary<string, object>? o;

            return this.ExecuteNonQuery(sql, t, out o, p);
        }

        /// <summary>
        /// Wykonanie kwerendy na bazie danych i zwrócenie ilości dodanych, zmienionych lub usuniętych rekordów
        /// </summary>
        /// <param name="sql">Kwerenda SQL</param>
        /// <param name="output">Słownik parametrów wyjściowych</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, out Dictionary<string, object?>? output, params IDbDataParameter[] p)
        {
            return this.ExecuteNonQuery(sql, null, out output, p);
        }


        /// <summary>
        /// Wykonanie kwerendy na bazie danych i zwrócenie ilości dodanych, zmienionych lub usuniętych rekordów
        /// </summary>
        /// <param name="sql">Kwerenda SQL</param>
        /// <param name="t">Transakcja</param>
        /// <param name="output">Słownik parametrów wyjściowych</param>
        /// <param name="p">Parametry SQL</param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, IDbTransaction t, out Dictionary<string, object?>? output, params IDbDataParameter[] p)
        {
            int result = -1;
            output = null;

            // A transaction started here is writable and committed in the finally block, even when
            // the statement failed and the exception is rethrown.
            IDbTransaction tout = t ?? this.StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tout, p))
                {
                    try
                    {
                        // The count comes from the provider's ExecuteNonQuery.
                        result = cmd.ExecuteNonQuery();

                        // Only parameters with Direction Output are collected, keyed by
                        // ParameterName; Input, InputOutput and ReturnValue ones are skipped.
                        // output stays null when there are none, and a repeated name makes Add
                        // throw.
                        foreach (var param in p)
                        {
                            if (param.Direction == ParameterDirection.Output)
                            {
                                if (output == null)
                                {
                                    output = new Dictionary<string, object>();
                                }
                                output.Add(param.ParameterName, param.Value);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The SQL is logged at Error level, while the parameters and the message
                        // go to Debug.
                        this.L?.Error(sql ?? "");
                        this.L?.Debug(p.Dump() ?? "");
                        this.L?.Debug("ExecuteNonQuery: " + e.Message + "!");

                        throw;
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tout.Commit();
                    tout.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Podstawowa metoda GetDbEntity pobiera wartości z DB dla jednego ID oraz atrybut @Depth, aby określić czy pobierać inne wartości z innych pokrewnych tablic powiązanych z tym rekordem
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        public T GetDbEntity<T>(int id, int depth = 0) where T : DbEntity, new()
        {
            // "ID" serves both as the filter name given to SelectSQL and as the bound parameter
            // name, so SelectSQL's placeholder has to use that name.
            return GetDbEntity<T>(null, depth, ("ID", id));
        }

        /// <summary>
        /// Podstawowa metoda GetDbEntity pobiera wartości z DB dla jednego ID oraz atrybut @Depth, aby określić czy pobierać inne wartości z innych pokrewnych tablic powiązanych z tym rekordem
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        public T GetDbEntity<T>(IDbTransaction t, int id, int depth = 0) where T : DbEntity, new()
        {
            return GetDbEntity<T>(t, depth, ("ID", id));
        }

        /// <summary>
        /// Metoda GetDbEntity pobiera wartość z DB bazując na wartościach parametrów podanych jako kolejny argument
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="p"></param>
        /// <returns></returns>
        public T GetDbEntity<T>(params (string name, object value)[] p) where T : DbEntity, new()
        {
            // null matches the IDbTransaction parameter here, so the call reaches the transaction
            // overload, which uses depth 0.
            return GetDbEntity<T>(null, p);
        }
        /// <summary>
        /// Metoda GetDbEntity pobiera wartość z DB bazując na wartościach parametrów podanych jako kolejny argument
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="p"></param>
        /// <returns></returns>
        public T GetDbEntity<T>(IDbTransaction t = null, params (string name, object value)[] p) where T : DbEntity, new()
        {
            return GetDbEntity<T>(t, 0, p);
        }

        /// <summary>
        /// Metoda GetDbEntity pobiera wartość z DB bazując na wartościach parametrów podanych jako ostatni argument, uwzględniając głębokość wyszukiwania
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="depth"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public T GetDbEntity<T>(int depth = 0, params (string name, object value)[] p) where T : DbEntity, new()
        {
            return GetDbEntity<T>(null, depth, p);
        }

        /// <summary>
        /// Metoda GetDbEntity pobiera wartość z DB bazując na wartościach parametrów podanych jako ostatni argument, uwzględniając głębokość wyszukiwania
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="depth"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public T GetDbEntity<T>(IDbTransaction t = null, int depth = 0, params (string name, object value)[] p) where T : DbEntity, new()
        {
            // The instance is created first to obtain TableName and SelectSQL, and the same
            // instance is filled and returned when a row is found.
            T result = new T();

            // The entity builds SQL for the given filter names and values, and
            // DynamicFields.InjectSelectSQL then processes it for the entity's table.
            string sql = this.DynamicFields.InjectSelectSQL(result.TableName, result.SelectSQL(p));

            IDbTransaction tx = t ?? StartTransaction();

            try
            {
                // The same tuples are bound as parameters through DbParams, so the names in the
                // generated SQL must match the tuple names.
                using (IDbCommand cmd = GetCommand(sql, tx, DbParams(p)))
                {
                    using (DbDataReader r = GetDataReader(cmd, true))
                    {
                        // Only the first row is used; when nothing matches, null is returned and
                        // the created instance is dropped.
                        if (r.Read())
                        {
                            // The transaction is passed on so that linked entities loaded for
                            // depth are read in the same transaction.
                            SetDbEntity(tx, r, result, depth);

                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tx.Commit();
                    tx.Dispose();
                }
            }
        }

        public T[] GetDbEntities<T>(params (string name, object value)[] p) where T : DbEntity, new()
        {
            return GetDbEntities<T>(null, 0, p);
        }
        /// <summary>
        /// Returns an empty array, never null, when no rows match; each row gets its own new T.
        /// </summary>
        public T[] GetDbEntities<T>(IDbTransaction t = null, int depth = 0, params (string name, object value)[] p) where T : DbEntity, new()
        {
            List<T> result = new List<T>();

            T temp = new T();

            string sql = this.DynamicFields.InjectSelectSQL(temp.TableName, temp.SelectSQL(p));

            IDbTransaction tx = t ?? StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tx, DbParams(p)))
                {
                    using (DbDataReader r = GetDataReader(cmd))
                    {
                        while (r.Read())
                        {
                            T tr = new T();
                            SetDbEntity(tx, r, tr, depth);
                            result.Add(tr);
                        }

                        return result.ToArray();
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tx.Commit();
                    tx.Dispose();
                }
            }
        }

        /// <summary>
        /// Non-generic form used during recursion, when the type is known only at runtime;
        /// Activator.CreateInstance needs a public parameterless constructor.
        /// </summary>
        private DbEntity GetDbEntity(IDbTransaction t, Type type, int depth = 0, params (string name, object value)[] p)
        {
            DbEntity result = (DbEntity)Activator.CreateInstance(type);

            string sql = this.DynamicFields.InjectSelectSQL(result.TableName, result.SelectSQL(p));
            
            IDbTransaction tx = t ?? StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tx, DbParams(p)))
                {
                    using (DbDataReader r = GetDataReader(cmd, true))
                    {
                        if (r.Read())
                        {
                            SetDbEntity(tx, r, result, depth);
                            return result;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tx.Commit();
                    tx.Dispose();
                }
            }
        }

        /// <summary>
        /// Runtime-type counterpart of GetDbEntities&lt;T&gt;; returns an empty list when no rows
        /// match.
        /// </summary>
        private List<DbEntity> GetDbEntities(IDbTransaction t, Type type, int depth = 0, params (string name, object value)[] p)
        {
            List<DbEntity> result = new List<DbEntity>();
            DbEntity temp = (DbEntity)Activator.CreateInstance(type);

            string sql = this.DynamicFields.InjectSelectSQL(temp.TableName, temp.SelectSQL(p));

            IDbTransaction tx = t ?? StartTransaction();

            try
            {
                using (IDbCommand cmd = GetCommand(sql, tx, DbParams(p)))
                {
                    using (DbDataReader r = GetDataReader(cmd))
                    {
                        while (r.Read())
                        {
                            DbEntity tr = (DbEntity)Activator.CreateInstance(type);
                            SetDbEntity(tx, r, tr, depth);
                            result.Add(tr);
                        }

                        return result;
                    }
                }
            }
            finally
            {
                if (t == null)
                {
                    tx.Commit();
                    tx.Dispose();
                }
            }
        }

        /// <summary>
        /// Metoda pobierająca dane z baz danych w tym także powiązane za pomocą DynamicParam
        /// </summary>
        /// <param name="t"></param>
        /// <param name="reader"></param>
        /// <param name="value"></param>
        /// <param name="depth"></param>
        private void SetDbEntity(IDbTransaction t, DbDataReader reader, DbEntity value, int depth = 0)
        {
            // Columns and dynamic fields are always filled. Depth controls recursion: depth 1
            // loads direct links with depth 0, which fill only their own columns, and depth 2 also
            // loads their links. At depth 0, linked properties are untouched and dynamic entity
            // fields keep the raw int ids.
            SetDbEntityProps(reader, value);

            if (depth > 0)
            {
                foreach (PropertyInfo p in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {

                    // A property qualifies when its type derives from DbEntity or is an array
                    // whose element type does.
                    if (p.PropertyType.IsSubclassOf(typeof(DbEntity)) || (p.PropertyType.IsArray && p.PropertyType.GetElementType().IsSubclassOf(typeof(DbEntity))))
                    {
                        var param = GetDbParams(value, p);
                        // An empty parameter set means no link to follow, for example an int key
                        // of zero or less, or no parameter attributes; the property then keeps its
                        // value.
                        if (param != null && param.Length > 0)
                        {
                            if (p.PropertyType.IsArray)
                            {
                                List<DbEntity> arrTemp = GetDbEntities(t, p.PropertyType.GetElementType(), depth - 1, param);
                                // A typed array is built with the exact element type, because a
                                // List<DbEntity> cannot be assigned to a property declared as an
                                // array of a subclass.
                                Array arr = Array.CreateInstance(p.PropertyType.GetElementType(), arrTemp.Count);
                                for (int i = 0; i < arrTemp.Count; i++)
                                {
                                    arr.SetValue(arrTemp[i], i);
                                }

                                p.SetValue(value, arr);
                            }
                            else
                            {
                                // Set to null when no row matches the parameters.
                                p.SetValue(value, GetDbEntity(t, p.PropertyType, depth - 1, param));
                            }
                        }
                    }
                }

                // Dynamic entity fields were filled with int ids by SetDbEntityProps and are
                // swapped for loaded entities here.
                foreach (var p in DynamicFields.GetTypes(value.TableName))
                {
                    if (p.Value.IsSubclassOf(typeof(DbEntity)))
                    {
                        // Example: id 42 loads the record with ID 42 as the field's entity type,
                        // one level shallower; 0 or a negative id sets the field to null instead
                        // of querying.
                        int id = value[p.Key].As<int>();

                        if (id > 0)
                        {
                            value[p.Key] = GetDbEntity(t, p.Value, depth - 1, ("ID", id));
                        }
                        else
                        {
                            value[p.Key] = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the filter for one linked property from its attributes, in the order
        /// GetCustomAttributes returns them. Attribute types are compared exactly, so subclasses of
        /// these attributes are not recognised.
        /// </summary>
        private (string name, object value)[] GetDbParams(object o, PropertyInfo prop)
        {
            List<(string name, object value)> result = new List<(string name, object value)>();

            foreach (var attr in (prop.GetCustomAttributes()))
            {
                //Atrybut ustawiający mozliwość pobrania dynamicznie innego obiektu na podstawie kolekcji parametrów
                if (attr.GetType() == typeof(DynamicParamAttribute))
                {
                    var att = (DynamicParamAttribute)attr;
                    // The source property is looked up by name on the runtime type of o; if it
                    // does not exist, that attribute adds nothing.
                    var pi = o.GetType().GetProperty(att.PropertyName);

                    if (pi != null)
                    {
                        // An int key of zero or less is taken to mean "no linked record", so no
                        // parameter is returned, not even a static one, and the caller skips that
                        // property.
                        if (pi.PropertyType == typeof(int))
                        {
                            int i = (int)pi.GetValue(o);

                            if (i > 0)
                            {
                                result.Add((att.ParamName, pi.GetValue(o)));
                            }
                            else
                            {
                                return [];
                            }
                        }
                        else
                        {
                            // Non-int values are added without any check, including null.
                            result.Add((att.ParamName, pi.GetValue(o)));
                        }
                    }
                }

                //Atrybut dodający parametrow
                if (attr.GetType() == typeof(StaticParamAttribute))
                {
                    var att = (StaticParamAttribute)attr;
                    // A fixed name and value from the attribute itself, added whenever the static
                    // attribute is present.
                    result.Add((att.ParamName, att.ParamValue));
                }

            }

            return result.ToArray();
        }
    }
}
