/*
 * Supplies OleDb paging on top of SqlBuilder: GetRange stores a nested TOP template in sqlPage, so
 * page 3 of size 10 takes TOP 30 rows, then TOP 10 of those.
 */
using System.Linq.Expressions;

namespace Simple.Data
{
    public class OleDbBuilder<T> : SqlBuilder<T>, IBuilder<T>
    {

        public OleDbBuilder(Db provider)
            : base(provider)
        {
        }


        public IBuilder<T> GetRange(int pageIndex, int pageSize)
        {
            sqlPage = string.Format("SELECT * FROM (SELECT TOP {0} * FROM (SELECT TOP {1} $_SELECT $OrderBy) as v $_OrderBy) as vv $OrderBy", pageSize, pageSize * pageIndex);
            return this;
        }

        public new string SQL
        {
            get
            {
                return base.SQL;
            }
        }


    }
}
