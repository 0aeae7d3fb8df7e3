// Stand-in for the Windows Installer automation object (ProgID "WindowsInstaller.Installer") as
// far as 014's WindowsInstallerTransformer calls it late-bound: OpenDatabase, PrimaryKeys,
// OpenView/Execute/Fetch/Modify/Close, Record.StringData, SummaryInformation.Property/Persist and
// Commit. A real installer database is a compound file that only Windows Installer edits; the
// stand-in's database is an XML file of the same tables:
//   <Database>
//     <SummaryInformation><Property Id="9">{package code}</Property></SummaryInformation>
//     <Table Name="Property" PrimaryKey="Property">
//       <Row><Property>ProductName</Property><Value>BrisaRa</Value></Row>
//     </Table>
//   </Database>
// Views understand the one statement the transformer runs: SELECT column FROM table WHERE key = 'value'.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WindowsInstaller
{
    public class Installer
    {
        /// <summary>Mode 0 opens read-only; the others keep changes until Commit.</summary>
        public Database OpenDatabase(string databasePath, object openMode)
        {
            return new Database(databasePath, Convert.ToInt32(openMode) != 0);
        }
    }

    public class Database
    {
        readonly string path;
        readonly bool isWritable;
        internal readonly XDocument Document;

        internal Database(string path, bool isWritable)
        {
            this.path = path;
            this.isWritable = isWritable;
            Document = XDocument.Load(path);
        }

        [IndexerName("SummaryInformation")]
        public SummaryInfo this[int maxProperties]
        {
            get { return new SummaryInfo(this); }
        }

        internal XElement GetTable(string tableName)
        {
            var table = Document.Root.Elements("Table").FirstOrDefault(t => (string)t.Attribute("Name") == tableName);
            if (table == null)
                throw new ArgumentException("No table " + tableName);
            return table;
        }

        public Record PrimaryKeys(string tableName)
        {
            return new Record(new[] { (string)GetTable(tableName).Attribute("PrimaryKey") });
        }

        public View OpenView(string sql)
        {
            var match = Regex.Match(sql, @"^\s*SELECT\s+`?(\w+)`?\s+FROM\s+`?(\w+)`?\s+WHERE\s+`?(\w+)`?\s*=\s*'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("The stand-in runs only SELECT column FROM table WHERE key = 'value': " + sql);
            return new View(this, match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value.Replace("''", "'"));
        }

        public void Commit()
        {
            if (!isWritable)
                throw new InvalidOperationException("The database is open read-only");
            Document.Save(path);
        }
    }

    public class View
    {
        readonly Database database;
        readonly string columnName, tableName, keyColumnName, keyValue;
        XElement[] rows;
        int next;

        internal View(Database database, string columnName, string tableName, string keyColumnName, string keyValue)
        {
            this.database = database;
            this.columnName = columnName;
            this.tableName = tableName;
            this.keyColumnName = keyColumnName;
            this.keyValue = keyValue;
        }

        public void Execute()
        {
            rows = database.GetTable(tableName).Elements("Row").Where(r => (string)r.Element(keyColumnName) == keyValue).ToArray();
            next = 0;
        }

        /// <summary>The next row, or null (as the automation object gives Nothing) after the last.</summary>
        public Record Fetch()
        {
            if (next >= rows.Length)
                return null;
            var row = rows[next++];
            return new Record(new[] { (string)row.Element(columnName) }) { Row = row };
        }

        /// <summary>Writes the fetched record's field back to its row: mode 2, update. A replace or
        /// any other mode needs the row's keys in the record, which a one-column view lacks.</summary>
        public void Modify(int mode, Record record)
        {
            if (mode != 2)
                throw new NotSupportedException("The stand-in updates fetched records only (mode 2)");
            if (record.Row == null)
                throw new InvalidOperationException("The record was not fetched from this view");
            record.Row.SetElementValue(columnName, record[1]);
        }

        public void Close()
        {
            rows = null;
        }
    }

    public class Record
    {
        readonly string[] fields;
        internal XElement Row;

        internal Record(string[] fields)
        {
            this.fields = fields;
        }

        /// <summary>Fields count from 1.</summary>
        [IndexerName("StringData")]
        public string this[int field]
        {
            get { return fields[field - 1]; }
            set { fields[field - 1] = value; }
        }
    }

    public class SummaryInfo
    {
        readonly Database database;

        internal SummaryInfo(Database database)
        {
            this.database = database;
        }

        XElement Properties
        {
            get
            {
                var properties = database.Document.Root.Element("SummaryInformation");
                if (properties == null)
                    database.Document.Root.AddFirst(properties = new XElement("SummaryInformation"));
                return properties;
            }
        }

        [IndexerName("Property")]
        public object this[int propertyId]
        {
            get { return (string)Properties.Elements("Property").FirstOrDefault(p => (int)p.Attribute("Id") == propertyId); }
            set
            {
                Properties.Elements("Property").Where(p => (int)p.Attribute("Id") == propertyId).Remove();
                Properties.Add(new XElement("Property", new XAttribute("Id", propertyId), value));
            }
        }

        /// <summary>The properties go into the database, to be saved by its Commit.</summary>
        public void Persist()
        {
        }
    }
}
