/*
 * A DbOperation is one step applied to an open connection; DbTextOperation performs it by
 * generating SQL text and running it through ExecuteNonQuery with no parameters.
 */
using System.Data.Common;

namespace Evdevo.BrisaRa
{
    public abstract class DbOperation
    {
        public abstract void Perform(DbConnection connection);
    }

    public abstract class DbTextOperation : DbOperation
    {
        public abstract string GenerateSql();

        public override void Perform(DbConnection connection)
        {
            string sql = GenerateSql();
            connection.ExecuteNonQuery(sql);
        }
    }
}
