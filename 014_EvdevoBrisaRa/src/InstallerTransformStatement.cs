namespace Evdevo.BrisaRa
{
    /// <summary>
    /// One edit of an installer table: in the row of TableName whose primary key is
    /// PrimaryKeyValue, the column SetColumnName gets SetColumnValue.
    /// </summary>
    public class InstallerTransformStatement
    {
        public InstallerTransformStatement(string tableName, string primaryKeyValue, string setColumnName, string setColumnValue)
        {
            this.TableName = tableName;
            this.PrimaryKeyValue = primaryKeyValue;
            this.SetColumnName = setColumnName;
            this.SetColumnValue = setColumnValue;
        }

        public string TableName { get; private set; }
        public string PrimaryKeyValue { get; private set; }
        public string SetColumnName { get; private set; }
        public string SetColumnValue { get; private set; }
    }
}
