/*
 * Edits rows of a Windows Installer database through the WindowsInstaller.Installer automation
 * object, called late-bound through InvokeMethod, GetPropertyValue and SetPropertyValue. The
 * constructor opens the database at filePath, and each Transform call sets at most one column of
 * one row, chosen by primary key. Dispose writes a fresh GUID into the summary information,
 * commits and releases the COM objects. Commit is called only in Dispose, so edits are committed
 * only when the transformer is disposed.
 */
namespace Evdevo.BrisaRa
{
    using System;

    public class WindowsInstallerTransformer : IInstallerTransformer, IDisposable
    {
        /// <summary>
        /// Both objects are set in the constructor and released in Dispose; a null field means that
        /// step never succeeded.
        /// </summary>
        private object installer;
        private object database;

        public WindowsInstallerTransformer(string filePath)
        {
            Type typeFromProgID;
            try
            {
                // Where there is no COM (Mono), the automation object's stand-in
                // (stubs/WindowsInstallerAutomation) takes its place.
                typeFromProgID = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? Type.GetTypeFromProgID("WindowsInstaller.Installer")
                    : Type.GetType("WindowsInstaller.Installer, WindowsInstallerAutomation", true);
                this.installer = Activator.CreateInstance(typeFromProgID);
                // The database is opened with mode 1, and this handle is used by every Transform
                // call and by the Commit in Dispose.
                this.database = this.installer.InvokeMethod("OpenDatabase", new object[] { filePath, 1 });
            }
            catch
            {
                // Dispose only acts on fields already set, so a failure partway through
                // construction releases whatever COM objects were created before the error is
                // rethrown.
                this.Dispose();
                throw;
            }
        }
    
        public void Dispose()
        {
            if (this.database != null)
            {
                // Before committing, summary property 9 is set to a newly generated GUID string,
                // so each disposal that reaches this point stamps a different value.
                string guidString = Guid.NewGuid().GetWindowsInstallerGuidString();
                object summaryInformation = database.GetPropertyValue("SummaryInformation", new object[] { 20 });
                summaryInformation.SetPropertyValue("Property", guidString, new object[] { 9 });
                summaryInformation.InvokeMethod("Persist", new object[0]);
                ReleaseComObject(summaryInformation);
                this.database.InvokeMethod("Commit", new object[0]);
                ReleaseComObject(this.database);
            }
            if (this.installer != null)
            {
                ReleaseComObject(this.installer);
            }
        }

        /// <summary>
        /// The IsComObject check lets plain managed objects pass through without error, since
        /// Marshal.ReleaseComObject accepts only COM objects.
        /// </summary>
        static void ReleaseComObject(object o)
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(o))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
        }

        public void Transform(InstallerTransformStatement transformStatement)
        {
            object view = null;
            object record = null;
            // Only the first primary-key column of the table is read, so a row is matched on that
            // column alone.
            object primaryKeys = this.database.InvokeMethod("PrimaryKeys", new object[] { transformStatement.TableName });
            try
            {
                // For table Property, key column Property, key value O'Brien and set column Value,
                // the query reads SELECT Value FROM Property WHERE Property = 'O''Brien'; quotes
                // are doubled only in the key value.
                string query = string.Format(
                    "SELECT {3} FROM {0} WHERE {1} = '{2}'",
                    transformStatement.TableName,
                    primaryKeys.GetPropertyValue("StringData", new object[] { 1 }),
                    transformStatement.PrimaryKeyValue.Replace("'", "''"),
                    transformStatement.SetColumnName);
                view = this.database.InvokeMethod("OpenView", new object[] { query });
                view.InvokeMethod("Execute", new object[0]);
                record = view.InvokeMethod("Fetch", new object[0]);
                // Only the first fetched row is updated; when no row matches, the table is left
                // unchanged.
                if (record != null)
                {
                    record.SetPropertyValue("StringData", transformStatement.SetColumnValue, new object[] { 1 });
                    // Modify mode 2 (update) writes the changed field back to the fetched row.
                    view.InvokeMethod("Modify", new object[] { 2, record });
                }
                view.InvokeMethod("Close", new object[0]);
            }
            finally
            {
                if (view != null)
                {
                    ReleaseComObject(view);
                }
                if (primaryKeys != null)
                {
                    ReleaseComObject(primaryKeys);
                }
                if (record != null)
                {
                    ReleaseComObject(record);
                }
            }
        }
    }
}
