using System;
using System.Linq.Expressions;

namespace Simple.Data
{
    public class SQLiteBuilder<T> : SqlBuilder<T>, IBuilder<T>
    {

        public SQLiteBuilder(Db provider)
            : base(provider)
        {
        }


        public IBuilder<T> GetRange(int pageIndex, int pageSize)
        {
            // SQLite's LIMIT takes offset,count. For page 3 of size 10 this is LIMIT 20,10.
            sqlTop = string.Format("LIMIT {0},{1}", (pageIndex - 1) * pageSize ,pageSize);
            return this;
        }

        /// <summary>
        /// 取前记录数
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public IBuilder<T> Top(int n)
        {
            // Top is a LIMIT that starts at offset 0.
            sqlTop = "Limit 0," + n;
            return this;
        }

        public override IBuilder<T> Random()
        {
            if (string.IsNullOrEmpty(sqlOrderBy))
                sqlOrderBy = "ORDER BY RANDOM()";
            else
                sqlOrderBy += ", RANDOM()";
            return this;
        }

        public new string SQL
        {
            get
            {
                SqlType type = this.Type;

                switch (type)
                {
                    case SqlType.Select:
                        // Only SELECT is rendered here so that the LIMIT can go at the end; every
                        // other type uses the base SQL. The trailing comma that Select and the
                        // aggregates leave on the field list is trimmed as the base does.
                        sqlField = sqlField.Trim(',');
                        return string.Format("SELECT {0}{1} FROM [{2}]{3} {4} {5} {6}", sqlDistinct, sqlField, TableMetadata.Name, sqlWhere, sqlGroupBy, sqlOrderBy, sqlTop);
                    default:
                        return base.SQL;
                }
            }
        }

        /// <summary>
        /// 获取自增标识符
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override IBuilder<T> BuildInsert(T item)
        {
            IBuilder<T> bd = base.BuildInsert(item);
            // last_insert_rowid() returns the key of the row just inserted, which Query.Insert
            // reads through ExecuteScalar.
            sqlResult += ";select last_insert_rowid();";// SQLite中添加返回主键代码

            return bd;
        }
    }
}
