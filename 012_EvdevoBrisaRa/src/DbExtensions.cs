/*
 * Extension methods that let a DbConnection build SELECT, UPDATE and INSERT text from a
 * TableDefinition, bind values as positional parameters named @A, @B and so on, run commands with
 * timing and error tracing, and choose dialect-specific SQL from the connection's class name. The
 * table-driven methods walk ColumnDefinitions in declaration order. Columns the object cannot hold
 * travel beside it as an array of non-object values, matched by position, so a caller that selects
 * rows and later updates them passes that array back in the same order. ExecuteNonQuery,
 * ExecuteScalar and ExecuteReader build their commands through CreateCommand, which gives the
 * value at array position i the name GetDecoratedParameterName(i), so placeholders written into
 * SQL text must follow the same naming. PerformTransaction wraps a delegate or a sequence of
 * DbOperation objects in one transaction.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Evdevo.BrisaRa
{
    public static class DbExtensions
    {
        /// <summary>
        /// Maps rows lazily through selector. The reader opens only when enumeration starts and is
        /// disposed when the loop ends or the enumerator is disposed. The same record object is
        /// passed for every row, so selector must copy values out rather than keep the record.
        /// </summary>
        public static IEnumerable<T> ExecuteSelect<T>(this DbConnection connection, String sql, Func<IDataRecord, T> selector, params object[] parameterValues)
        {
            using (DbDataReader reader = connection.ExecuteReader(sql, parameterValues))
                while (reader.Read())
                    yield return selector(reader);
        }

        /// <summary>
        /// Selects all defined columns in definition order, then appends appendSql verbatim right
        /// after the table name with no space inserted, so a WHERE clause must bring its own
        /// leading space. Each row yields a new object from selectObjectCreator, paired with the
        /// values of the columns the object cannot hold.
        /// </summary>
        public static IEnumerable<Tuple<T, object[]>> ExecuteSelect<T>(this DbConnection connection, TableDefinition tableDefinition, Func<T> selectObjectCreator, String appendSql, params object[] parameterValues)
        {
            // Counts the columns whose values cannot be set on the object; the count sizes the
            // side array for each row.
            int nonObjectValueCount = 0;
            StringBuilder columnBuilder = new StringBuilder();
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // Puts ", " between column names but not before the first, because the builder is
                // empty only at the start.
                AppendSeparatorIfEmpty(columnBuilder);
                columnBuilder.Append(columnDefinition.ColumnName);
                if (!columnDefinition.CanSetValueToObject)
                    nonObjectValueCount++;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("SELECT ");
            builder.Append(columnBuilder);
            builder.Append(" FROM ");
            builder.Append(tableDefinition.TableName);
            builder.Append(appendSql);

            using (DbDataReader reader = connection.ExecuteReader(builder.ToString(), parameterValues))
                while (reader.Read())
                {
                    T selectObject = selectObjectCreator();
                    // A fresh array is made for each row because each yielded tuple keeps its own
                    // array.
                    Object[] nonObjectValues = new Object[nonObjectValueCount];
                    int nonObjectValueIndex = 0;
                    // Index i is also the reader ordinal, because the SELECT list came from the
                    // same ColumnDefinitions in the same order. Example: with columns Id
                    // (settable), Extra (not settable) and Name (settable), ordinals 0 and 2 fill
                    // the object and ordinal 1 goes to nonObjectValues[0].
                    for (int i = 0; i < tableDefinition.ColumnDefinitions.Length; i++)
                        if (tableDefinition.ColumnDefinitions[i].CanSetValueToObject)
                            tableDefinition.ColumnDefinitions[i].SetValueToObject(selectObject, reader, i);
                        else
                            nonObjectValues[nonObjectValueIndex++] = reader.GetValue(i);

                    yield return Tuple.Create(selectObject, nonObjectValues);
                }
        }

        /// <summary>
        /// Builds an UPDATE in which columns listed in PrimaryKeyColumnNames go to the WHERE clause
        /// and all others go to SET, each written as "name = placeholder". A value comes from the
        /// object where the column can read one; otherwise it comes from nonObjectValues in column
        /// order. A column with neither source is left out of both clauses.
        /// </summary>
        public static void ExecuteUpdate<T>(this DbConnection connection, TableDefinition tableDefinition, T updateObject, params Object[] nonObjectValues)
        {
            // A shared cursor into nonObjectValues that advances only when a value is consumed, so
            // the n-th column without an object getter takes the n-th extra value.
            int nonObjectValueIndex = 0;
            List<Object> parameterValues = new List<object>();

            StringBuilder setClauseBuilder = new StringBuilder();
            StringBuilder whereClauseBuilder = new StringBuilder();
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                // The returned index is both the value's position in parameterValues and the
                // placeholder's name index, so the two stay paired even when skipped columns leave
                // gaps. Example: if the second column is skipped, the third column gets @B.
                int parameterValueIndex = TryAddParameterValue(parameterValues, columnDefinition, updateObject, nonObjectValues, ref nonObjectValueIndex);
                if (parameterValueIndex != -1)
                {
                    // Key and non-key columns share one parameter numbering, so placeholders in
                    // WHERE may come before or after those in SET.
                    StringBuilder tempClauseBuilder = tableDefinition.PrimaryKeyColumnNames.Contains(columnDefinition.ColumnName) ? whereClauseBuilder : setClauseBuilder;
                    AppendSeparatorIfEmpty(tempClauseBuilder);
                    tempClauseBuilder.Append(columnDefinition.ColumnName);
                    tempClauseBuilder.Append(" = ");
                    tempClauseBuilder.Append(GetDecoratedParameterName(parameterValueIndex));
                }
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("UPDATE ");
            builder.Append(tableDefinition.TableName);
            builder.Append(" SET ");
            builder.Append(setClauseBuilder);
            builder.Append(" WHERE ");
            builder.Append(whereClauseBuilder);
            connection.ExecuteNonQuery(builder.ToString(), parameterValues.ToArray());
        }

        /// <summary>
        /// Builds INSERT INTO table (names) VALUES (placeholders) using the same value rules as
        /// ExecuteUpdate, with key columns treated like any other column. A column with no value
        /// source is left out, so the database supplies its own default or NULL for it.
        /// </summary>
        public static void ExecuteInsert<T>(this DbConnection connection, TableDefinition tableDefinition, T updateObject, params Object[] nonObjectValues)
        {
            int nonObjectValueIndex = 0;
            List<Object> parameterValues = new List<object>();

            StringBuilder namesClauseBuilder = new StringBuilder();
            StringBuilder valuesClauseBuilder = new StringBuilder();
            foreach (ColumnDefinition columnDefinition in tableDefinition.ColumnDefinitions)
            {
                int parameterValueIndex = TryAddParameterValue(parameterValues, columnDefinition, updateObject, nonObjectValues, ref nonObjectValueIndex);
                if (parameterValueIndex != -1)
                {
                    // Both lists get their separators together, which keeps each name aligned with
                    // its placeholder.
                    AppendSeparatorIfEmpty(namesClauseBuilder);
                    AppendSeparatorIfEmpty(valuesClauseBuilder);

                    namesClauseBuilder.Append(columnDefinition.ColumnName);
                    valuesClauseBuilder.Append(GetDecoratedParameterName(parameterValueIndex));
                }
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("INSERT INTO ");
            builder.Append(tableDefinition.TableName);
            builder.Append(" (");
            builder.Append(namesClauseBuilder);
            builder.Append(") VALUES (");
            builder.Append(valuesClauseBuilder);
            builder.Append(")");
            connection.ExecuteNonQuery(builder.ToString(), parameterValues.ToArray());
        }

        /// <summary>
        /// Appends ", " only when the builder already has text, so calling it before each item
        /// gives a comma-separated list with no leading comma.
        /// </summary>
        private static void AppendSeparatorIfEmpty(StringBuilder builder)
        {
            if (builder.Length != 0)
                builder.Append(", ");
        }

        /// <summary>
        /// Adds one value for the column and returns its index in parameterValues, or -1 when the
        /// column has no getter and nonObjectValues is used up. A value read from the object passes
        /// through the column's GetDbValueFromObjectValue; an extra value is added as given.
        /// </summary>
        private static int TryAddParameterValue<T>(List<Object> parameterValues, ColumnDefinition columnDefinition, T obj, Object[] nonObjectValues, ref int nonObjectValueIndex)
        {
            if (columnDefinition.CanGetValueFromObject)
            {
                Object userValue = columnDefinition.GetValueFromObject(obj);
                Object dbValue = columnDefinition.GetDbValueFromObjectValue(userValue);
                parameterValues.Add(dbValue);
            }
            else if (nonObjectValues.Length > nonObjectValueIndex)
                parameterValues.Add(nonObjectValues[nonObjectValueIndex++]);
            else
                return -1;
            // After a successful Add the new value is last, so its index is Count - 1.
            return parameterValues.Count - 1;
        }

        public static string GetDecoratedParameterName(Int32 index)
        {
            return "@" + new String((Char)((index % 26) + 65), (index / 26) + 1);
        }

        /// <summary>
        /// Looks up the named entry in the configuration's connectionStrings section, creates a
        /// connection through the factory registered for its ProviderName, and returns it already
        /// open; the caller owns the connection and disposes it. If setting the string or opening
        /// fails, DisposeQuietly is called on the connection before the exception is rethrown.
        /// </summary>
        public static DbConnection GetOpenConnection(String connectionStringName)
        {
            var connectionStringSettingsItem = ConfigurationManager.ConnectionStrings[connectionStringName];
            DbProviderFactory factory = DbProviderFactories.GetFactory(connectionStringSettingsItem.ProviderName);
            var connection = factory.CreateConnection();
            try
            {
                connection.ConnectionString = connectionStringSettingsItem.ConnectionString;
                connection.Open();
                TypeTrace<DbConnection>.TraceMessage("Opened connection to '{0}'.", connectionStringName);
            }
            catch
            {
                connection.DisposeQuietly();
                throw;
            }
            return connection;
        }

        /// <summary>
        /// Returns a command that carries the SQL and its positional parameters; the caller owns
        /// and disposes it.
        /// </summary>
        public static DbCommand CreateCommand(this DbConnection connection, String sql, params object[] parameterValues)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            AddParameterValues(command, parameterValues);
            return command;
        }

        /// <summary>
        /// On success the duration is traced; on failure a warning with the SQL is traced before
        /// the exception is rethrown. The using block disposes the command either way.
        /// </summary>
        public static void ExecuteNonQuery(this DbConnection connection, String sql, params object[] parameterValues)
        {
            using (DbCommand command = connection.CreateCommand(sql, parameterValues))
                try
                {
                    // Timing covers only execution, not building the command.
                    long startTickCount = Singleton<Toolkit>.Instance.GetMillisecondCount();
                    command.ExecuteNonQuery();
                    TraceCommand("ExecuteNonQuery", startTickCount, sql);
                }
                catch (Exception ex)
                {
                    TraceError("ExecuteNonQuery", ex, sql);
                    throw;
                }
        }

        /// <summary>
        /// The result is the first column of the first row.
        /// </summary>
        public static T ExecuteScalar<T>(this DbConnection connection, String sql, params object[] parameterValues)
        {
            using (DbCommand command = connection.CreateCommand(sql, parameterValues))
            {
                try
                {
                    long startTickCount = Singleton<Toolkit>.Instance.GetMillisecondCount();
                    Object objT = command.ExecuteScalar();
                    TraceCommand("ExecuteScalar", startTickCount, sql);
                    // No row (null) or a database NULL maps to default(T); any other value must
                    // already be exactly T or its boxed form, since the cast does no conversion.
                    return objT == null || objT == DBNull.Value ? default(T) : (T)objT;
                }
                catch (Exception ex)
                {
                    TraceError("ExecuteScalar", ex, sql);
                    throw;
                }
            }
        }

        /// <summary>
        /// The caller owns the returned reader and must keep the connection open while reading it.
        /// A failure while building or executing the command is traced with the SQL and rethrown.
        /// </summary>
        public static DbDataReader ExecuteReader(this DbConnection connection, String sql, params object[] parameterValues)
        {
            try
            {
                DbCommand command = connection.CreateCommand(sql, parameterValues);
                long startTickCount = Singleton<Toolkit>.Instance.GetMillisecondCount();
                DbDataReader reader = command.ExecuteReader();
                TraceCommand("ExecuteReader", startTickCount, sql);
                return reader;
            }
            catch (Exception ex)
            {
                TraceError("ExecuteReader", ex, sql);
                throw;
            }
        }

        /// <summary>
        /// Copies one column from a table's rows into a new temporary table and returns that
        /// table's name for later queries on this connection. The name is "A" plus the GUID's 32
        /// hex digits, so it starts with a letter. On SQL Server a "#" prefix makes it a local temp
        /// table filled by SELECT INTO; other databases use CREATE TEMPORARY TABLE ... AS SELECT.
        /// appendSql follows the FROM table name with no space inserted.
        /// </summary>
        public static String ExecuteCreateSingleColumnTempTableFromSelect(this DbConnection connection, String selectFromTableName, String selectColumn, String appendSql, params object[] parameterValues)
        {
            String tempTableName = "A" + Guid.NewGuid().ToString("N");
            String formatSql = null;
            DatabaseType databaseType = connection.GetDatabaseType();
            if (databaseType == DatabaseType.SqlServer)
            {
                tempTableName = "#" + tempTableName;
                formatSql = "SELECT {0} INTO {1} FROM {2}";
            }
            else
                formatSql = "CREATE TEMPORARY TABLE {1} AS SELECT {0} FROM {2}";
            String sql = String.Format(formatSql, selectColumn, tempTableName, selectFromTableName);
            connection.ExecuteNonQuery(sql + appendSql, parameterValues);
            return tempTableName;
        }

        public static void AddParameterValues(this DbCommand command, params object[] parameterValues)
        {
            for (int i = 0; i < parameterValues.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = GetDecoratedParameterName(i);
                parameter.Value = parameterValues[i];
                command.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Only SQL Server counts as accepting the MAX length specifier; GetColumnDefinitionSql
        /// uses a fixed large length for the other databases.
        /// </summary>
        public static bool IsMaxSpecifierSupported(this DbConnection connection)
        {
            return connection.GetDatabaseType() == DatabaseType.SqlServer;
        }

        /// <summary>
        /// Returns the statement that reclaims unused space; Oracle and unknown types throw. In the
        /// SQL Server form, 0 means the current database.
        /// </summary>
        public static string GetCompactDatabaseSql(this DbConnection connection)
        {
            DatabaseType databaseType = connection.GetDatabaseType();
            switch (databaseType)
            {
                case DatabaseType.Sqlite:
                    return "VACUUM";
                case DatabaseType.SqlServer:
                    return "DBCC SHRINKDATABASE (0)";
                case DatabaseType.Oracle:
                    throw new InvalidOperationException();
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns an SQL expression that makes a new identifier each time it is evaluated: 16
        /// random bytes on SQLite, newid() on SQL Server and sys_guid() on Oracle.
        /// </summary>
        public static string GetGenerateGuidSql(this DbConnection connection)
        {
            DatabaseType databaseType = connection.GetDatabaseType();
            switch (databaseType)
            {
                case DatabaseType.Sqlite:
                    return "randomblob(16)";
                case DatabaseType.SqlServer:
                    return "newid()";
                case DatabaseType.Oracle:
                    return "sys_guid()";
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// For SQLite the literal is a blob of ToByteArray's bytes, whose first three fields are
        /// little-endian, so it matches only GUIDs stored in that same byte layout. SQL Server and
        /// Oracle get the hyphenated string form in quotes.
        /// </summary>
        public static string GetGuidLiteral(this DbConnection connection, Guid guid)
        {
            DatabaseType databaseType = connection.GetDatabaseType();
            switch (databaseType)
            {
                case DatabaseType.Sqlite:
                    return "X'" + guid.ToByteArray().ToHexString() + "'";
                case DatabaseType.SqlServer:
                case DatabaseType.Oracle:
                    return "'" + guid.ToString() + "'";
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Joins the literals with commas for use inside IN (...); the caller supplies the
        /// parentheses.
        /// </summary>
        public static string GetGuidInClauseInnerSql(this DbConnection connection, IEnumerable<Guid> guids)
        {
            return guids.Select(g => connection.GetGuidLiteral(g)).Join(",");
        }

        /// <summary>
        /// Commits if proc returns; if proc throws, the transaction is rolled back and the
        /// exception rethrown. If Commit itself throws, the catch block also attempts a rollback.
        /// </summary>
        public static void PerformTransaction(this DbConnection connection, Proc proc)
        {
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                TypeTrace<DbConnection>.TraceMessage("Started database transaction {0}", transaction);
                try
                {
                    proc();

                    transaction.Commit();
                    TypeTrace<DbConnection>.TraceMessage("Committed transaction {0}", transaction);
                }
                catch
                {
                    transaction.Rollback();
                    TypeTrace<DbConnection>.TraceMessage("Rolled back transaction {0}", transaction);
                    throw;
                }
            }
        }

        /// <summary>
        /// A transaction is started only when the sequence has at least one item, so an empty
        /// sequence issues nothing. The first item is produced before BeginTransaction and the rest
        /// inside it, so lazily generated operations are created while the transaction is open. An
        /// exception thrown by the sequence itself also causes a rollback.
        /// </summary>
        public static void PerformTransaction(this DbConnection connection, IEnumerable<DbOperation> operations)
        {
            IEnumerator<DbOperation> enumerator = operations.GetEnumerator();
            if (enumerator.MoveNext())
                connection.PerformTransaction(() =>
                {
                    do
                        enumerator.Current.Perform(connection);
                    while (enumerator.MoveNext());
                });
        }

        /// <summary>
        /// Logs a warning above 50 ms and a normal message otherwise; both messages include the
        /// SQL.
        /// </summary>
        private static void TraceCommand(string type, long startTickCount, string sql)
        {
            Int64 elapsedMilliseconds = Singleton<Toolkit>.Instance.GetMillisecondCount() - startTickCount;
            if (elapsedMilliseconds > 50)
                TypeTrace<DbConnection>.TraceWarning("{0} took {1} milliseconds: {2}", type, elapsedMilliseconds, sql);
            else
                TypeTrace<DbConnection>.TraceMessage("{0} took {1} milliseconds: {2}", type, elapsedMilliseconds, sql);
        }

        private static void TraceError(string type, Exception ex, string sql)
        {
            // Only the exception message is logged; the caller rethrows the exception itself.
            TypeTrace<DbConnection>.TraceWarning("Error {0} '{1}': {2}", type, sql, ex.Message);
        }

        /// <summary>
        /// Detection is by provider class name prefix, SQLite in any case (SQLiteConnection,
        /// Mono's SqliteConnection); anything not starting with SQLite or Oracle is treated as SQL
        /// Server.
        /// </summary>
        private static DatabaseType GetDatabaseType(this DbConnection connection)
        {
            if (connection.GetType().Name.StartsWith("SQLite", StringComparison.OrdinalIgnoreCase))
                return DatabaseType.Sqlite;

            // Unlike the SQLite check, this prefix match is case-sensitive.
            if (connection.GetType().Name.StartsWith("Oracle"))
                return DatabaseType.Oracle;

            return DatabaseType.SqlServer;
        }

        private enum DatabaseType
        {
            Sqlite,
            SqlServer,
            Oracle
        }
    }
}
