/*
 * Describes database tables as column, primary-key and foreign-key definitions, and turns schema
 * changes into SQL statement text. Column definitions carry a value type. The generic subclasses
 * hand value conversion to a DbTypeConverter and add delegates that read and write the value on an
 * entity object. Each schema operation builds its statement in GenerateSql from the target table
 * name. Column fragments come from the DbSchemaManager it was given.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;


namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The constructor rejects null arrays but accepts empty ones. It does not check that the
    /// primary-key or foreign-key names match any column.
    /// </summary>
    public class TableDefinition
    {
        public TableDefinition(string tableName, ColumnDefinition[] columnDefinitions, string[] primaryKeyColumnNames, ForeignKeyDefinition[] foreignKeyDefinitions)
        {
            this.TableName = tableName.AssertArgumentNonNull();
            this.ColumnDefinitions = columnDefinitions.AssertArgumentNonNull();
            this.PrimaryKeyColumnNames = primaryKeyColumnNames.AssertArgumentNonNull();
            this.ForeignKeyDefinitions = foreignKeyDefinitions.AssertArgumentNonNull();
        }


        public string TableName { get; private set; }
        public ColumnDefinition[] ColumnDefinitions { get; private set; }
        public string[] PrimaryKeyColumnNames { get; private set; }
        public ForeignKeyDefinition[] ForeignKeyDefinitions { get; private set; }
    }

    /// <summary>
    /// The base class cannot reach entity objects: its get returns null, its set does nothing and
    /// its conversions return the value unchanged. The subclasses override these members.
    /// </summary>
    public class ColumnDefinition
    {
        /// <summary>
        /// A column built through this constructor is never nullable.
        /// </summary>
        public ColumnDefinition(string columnName, Type dataType) : this(columnName, dataType, false) { }
        public ColumnDefinition(string columnName, Type dataType, bool isNullable)
        {
            this.ColumnName = columnName.AssertArgumentNonNull();
            this.ObjectDataType = dataType.AssertArgumentNonNull();
            this.IsNullable = isNullable;
        }


        public virtual bool CanDisplayValue { get { return true; } }
        public virtual bool CanGetValueFromObject { get { return false; } }
        public virtual bool CanSetValueToObject { get { return false; } }
        public virtual object GetValueFromObject(object obj) { return null; }
        /// <summary>
        /// Reads through the virtual getter and then applies the user conversion. On the base class
        /// this yields null unless the conversion override maps null to something else.
        /// </summary>
        public object GetUserValueFromObject(object obj)
        {
            var value = this.GetValueFromObject(obj);
            return this.GetUserValueFromObjectValue(value);
        }
        public virtual object GetDbValueFromObjectValue(object objectValue) { return objectValue; }
        public virtual object GetUserValueFromObjectValue(object objectValue) { return objectValue; }
        public virtual void SetValueToObject(object obj, IDataRecord dataRecord, int index) { }

        public string ColumnName { get; private set; }
        public Type ObjectDataType { get; private set; }
        public bool IsNullable { get; private set; }
        public virtual Type GetDbDataType() { return this.ObjectDataType; }
        public virtual Type GetUserDataType() { return this.ObjectDataType; }
    }

    /// <summary>
    /// Every conversion and data-type query is handed to the converter created for TValue. The base
    /// call always leaves IsNullable false.
    /// </summary>
    public class ColumnDefinition<TValue> : ColumnDefinition
    {
        DbTypeConverter<TValue> dbTypeConverter;

        public ColumnDefinition(string columnName) : base(columnName, typeof(TValue)) { this.dbTypeConverter = DbTypeConverter.TryCreate<TValue>(); }
        public TValue GetValueFromDataRecord(IDataRecord dataRecord, int index) { return this.dbTypeConverter.GetObjectValueFromDataRecord(dataRecord, index); }
        /// <summary>
        /// The cast throws InvalidCastException for a value of another type. When TValue is a value
        /// type, a null value throws NullReferenceException.
        /// </summary>
        public override object GetDbValueFromObjectValue(object objectValue) { return this.dbTypeConverter.GetDbValueFromObjectValue((TValue)objectValue); }
        public override object GetUserValueFromObjectValue(object objectValue) { return this.dbTypeConverter.GetUserValueFromObjectValue((TValue)objectValue); }
        public override Type GetDbDataType() { return this.dbTypeConverter.GetDbDataType(); }
        public override Type GetUserDataType() { return this.dbTypeConverter.GetUserDataType(); }
        public override bool CanDisplayValue { get { return this.dbTypeConverter.CanDisplayValue; } }
    }

    /// <summary>
    /// Ties the column to a TObject entity through a getter and an optional setter.
    /// CanGetValueFromObject and CanSetValueToObject report only whether each delegate was
    /// supplied.
    /// </summary>
    public class ColumnDefinition<TValue, TObject> : ColumnDefinition<TValue>
    {
        /// <summary>
        /// With no setter given, CanSetValueToObject is false.
        /// </summary>
        public ColumnDefinition(string columnName, Func<TObject, TValue> getValueFromObjectFunc) : this(columnName, getValueFromObjectFunc, null) { }
        public ColumnDefinition(string columnName, Func<TObject, TValue> getValueFromObjectFunc, Proc<TObject, TValue> setValueToObjectProc) : base(columnName)
        {
            this.GetValueFromObjectFunc = getValueFromObjectFunc;
            this.SetValueToObjectProc = setValueToObjectProc;
        }


        public Func<TObject, TValue> GetValueFromObjectFunc { get; private set; }
        public Proc<TObject, TValue> SetValueToObjectProc { get; private set; }
        public override bool CanGetValueFromObject { get { return this.GetValueFromObjectFunc != null; } }
        public override bool CanSetValueToObject { get { return this.SetValueToObjectProc != null; } }
        public override object GetValueFromObject(object obj) { return this.GetValueFromObjectFunc((TObject)obj); }
        /// <summary>
        /// Converts the record's field at index to TValue and then assigns it through the setter.
        /// Callers check CanSetValueToObject first, because a missing setter cannot be invoked.
        /// </summary>
        public override void SetValueToObject(object obj, IDataRecord dataRecord, int index) { var value = this.GetValueFromDataRecord(dataRecord, index); this.SetValueToObjectProc((TObject)obj, value); }
    }

    public class ForeignKeyDefinition
    {
        public ForeignKeyDefinition(string[] columnNames, string referencesTableName) { this.ColumnNames = columnNames.AssertArgumentNonNull(); this.ReferencesTableName = referencesTableName.AssertArgumentNonNull(); }


        public string[] ColumnNames { get; set; }
        public string ReferencesTableName { get; private set; }
    }

    /// <summary>
    /// The base for statement builders. The schema manager supplies the SQL for each column, and
    /// the table name is inserted into the statement unquoted.
    /// </summary>
    public abstract class DbSchemaOperation : DbTextOperation
    {
        public DbSchemaOperation(DbSchemaManager schemaManager, string tableName) { this.SchemaManager = schemaManager.AssertArgumentNonNull(); this.TableName = tableName.AssertArgumentNonNull(); }


        public DbSchemaManager SchemaManager { get; private set; }
        public string TableName { get; private set; }
    }

    public class DbTableCreate : DbSchemaOperation
    {
        public DbTableCreate(DbSchemaManager schemaManager, string tableName, ColumnDefinition[] columnDefinitions, string[] primaryKeyColumnNames, ForeignKeyDefinition[] foreignKeyDefinitions) : base(schemaManager, tableName) { this.ColumnDefinitions = columnDefinitions.AssertArgumentNonNull(); this.PrimaryKeyColumnNames = primaryKeyColumnNames.AssertArgumentNonNull(); this.ForeignKeyDefinitions = foreignKeyDefinitions.AssertArgumentNonNull(); }


        public ColumnDefinition[] ColumnDefinitions { get; private set; }
        public string[] PrimaryKeyColumnNames { get; private set; }
        public ForeignKeyDefinition[] ForeignKeyDefinitions { get; private set; }

        /// <summary>
        /// Example: table Item with columns Id and Name, primary key Id and a foreign key on
        /// OwnerId referencing Owner gives "CREATE TABLE Item (&lt;Id sql&gt;, &lt;Name sql&gt;,
        /// PRIMARY KEY (Id), FOREIGN KEY (OwnerId) REFERENCES Owner ON DELETE CASCADE)".
        /// </summary>
        public override string GenerateSql()
        {
            var columnNamesAndDefinitions = this.ColumnDefinitions.Select(cd => this.SchemaManager.GetColumnDefinitionSql(cd)).ToArray();

            var builder = new System.Text.StringBuilder();
            builder.AppendFormat("CREATE TABLE {0} ({1}", this.TableName, String.Join(", ", columnNamesAndDefinitions));
            // With an empty primary-key list the clause is left out, and the statement ends right
            // after the columns and any foreign keys.
            if (this.PrimaryKeyColumnNames.Length != 0)
                builder.AppendFormat(", PRIMARY KEY ({0})", String.Join(", ", this.PrimaryKeyColumnNames));
            // Each foreign key adds its own clause. Deleting a referenced row also deletes the
            // rows that point to it.
            foreach (var foreignKeyDefinition in this.ForeignKeyDefinitions)
                builder.AppendFormat(", FOREIGN KEY ({0}) REFERENCES {1} ON DELETE CASCADE", String.Join(", ", foreignKeyDefinition.ColumnNames), foreignKeyDefinition.ReferencesTableName);
            // The closing parenthesis comes after every optional clause, so it wraps columns and
            // constraints alike.
            builder.Append(')');

            return builder.ToString();
        }
    }

    public class DbTableDrop : DbSchemaOperation
    {
        public DbTableDrop(DbSchemaManager schemaManager, string tableName) : base(schemaManager, tableName) { }

        public override string GenerateSql()
        {
            // The table name is appended as given, with no quoting.
            return "DROP TABLE " + this.TableName;
        }
    }

    public class DbColumnAdd : DbSchemaOperation
    {
        public DbColumnAdd(DbSchemaManager schemaManager, string tableName, ColumnDefinition columnDefinition) : base(schemaManager, tableName) { this.ColumnDefinition = columnDefinition.AssertArgumentNonNull(); }


        public ColumnDefinition ColumnDefinition { get; private set; }

        public override string GenerateSql()
        {
            string columnDefinitionSql = this.SchemaManager.GetColumnDefinitionSql(this.ColumnDefinition);
            // The column fragment comes from the same manager method that CREATE TABLE uses, so
            // added columns are declared the same way.
            return "ALTER TABLE " + this.TableName + " ADD COLUMN " + columnDefinitionSql;
        }
    }

    public class DbColumnDrop : DbSchemaOperation
    {
        public DbColumnDrop(DbSchemaManager schemaManager, string tableName, string columnName) : base(schemaManager, tableName) { this.ColumnName = columnName.AssertArgumentNonNull(); }


        public string ColumnName { get; private set; }

        public override string GenerateSql()
        {
            // Only the column name is needed, so the schema manager is not consulted here.
            return "ALTER TABLE " + this.TableName + " DROP COLUMN " + this.ColumnName;
        }
    }
}
