/*
 * Wraps one IBuilder<T> and a Db provider into a fluent query object. The constructor picks the
 * builder from the provider name. Chained methods such as Where, OrderBy, Select and GetRange
 * store clauses in that builder and return this. Delete, Update, Insert, Count and the To* methods
 * render SqlBuilder.SQL with its DbParameters and run it through Provider, passing the attached
 * DbTransaction on each call. Nothing resets the builder between statements, so clauses and Type
 * persist for the life of the Query.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;

namespace Simple.Data
{
    public class Query<T>
    {
        private Db provider;
        private DbTransaction dbTrans;
        private IBuilder<T> sqlBuilder;

        #region ctor

        public Query(Db provider)
        {
            this.Provider = provider;
            // Any provider name other than the three listed falls back to the OleDb builder.
            switch (provider.ProviderName)
            {
                case "System.Data.SqlClient":
                    SqlBuilder = new SqlClientBuilder<T>(provider);
                    break;
                case "System.Data.SQLite":
                    SqlBuilder = new SQLiteBuilder<T>(provider);
                    break;
                case "System.Data.OracleClient":
                    SqlBuilder = new OracleClientBuilder<T>(provider);
                    break;
                default:
                    SqlBuilder = new OleDbBuilder<T>(provider);
                    break;
            }

            // Type starts as Select, so a new Query reads rows unless a write method changes it.
            this.SqlBuilder.Type = SqlType.Select;
        }

        #endregion ctor

        #region attachDbTrans

        /// <summary>
        /// Returns this so the transaction can be attached mid-chain, before the call that
        /// executes.
        /// </summary>
        public Query<T> AttachDbTrans(DbTransaction trans)
        {
            DbTrans = trans;
            return this;
        }

        #endregion

        #region delete

        /// <summary>
        /// Type is left as Delete afterwards and the condition stays in the builder, so a later
        /// call on this Query reuses both; the result is the affected-row count.
        /// </summary>
        public int Delete(Expression<Func<T, bool>> predicate)
        {
            SqlBuilder.Type = SqlType.Delete;
            SqlBuilder = SqlBuilder.BuildWhere(predicate);
            return ExecuteNonQuery();
        }

        /// <summary>
        /// Same steps as the lambda overload, with the condition passed to the builder as a string.
        /// </summary>
        public int Delete(string where)
        {
            SqlBuilder.Type = SqlType.Delete;
            SqlBuilder = SqlBuilder.BuildWhere(where);
            return ExecuteNonQuery();
        }

        #endregion

        #region update

        /// <summary>
        /// 使用Lambda更新
        /// </summary>
        /// <remarks>
        ///c.Update(x=>x.Title=="启动资金", x=>new EAdvert { Ontop=1,Title="Hello CSDN"});
        /// </remarks>
        public int Update(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> pars)
        {
            // The where and set clauses are only stored here; ExecuteNonQuery renders them into
            // one UPDATE and returns the affected-row count.
            SqlBuilder.Type = SqlType.Update;
            SqlBuilder = SqlBuilder.BuildWhere(predicate);
            SqlBuilder = SqlBuilder.BuildUpdate(pars);
            return ExecuteNonQuery();
        }

        public int Update(Expression<Func<T, bool>> predicate, NameValueCollection col, string prefix)
        {
            SqlBuilder.Type = SqlType.Update;
            SqlBuilder = SqlBuilder.BuildWhere(predicate);
            SqlBuilder = SqlBuilder.BuildUpdate(col, prefix);
            return ExecuteNonQuery();
        }

        public int Update(Expression<Func<T, bool>> predicate, T item)
        {
            SqlBuilder.Type = SqlType.Update;
            SqlBuilder = SqlBuilder.BuildWhere(predicate);
            SqlBuilder = SqlBuilder.BuildUpdate(item);
            return ExecuteNonQuery();
        }

        #endregion

        #region insert

        public bool Insert(T item)
        {
            this.SqlBuilder.Type = SqlType.Insert;
            SqlBuilder = SqlBuilder.BuildInsert(item);
            Object pk = null;
            // Without a primary key there is nothing to read back, so the insert just runs and
            // success means at least one row changed.
            if (SqlBuilder.PrimaryKey == null)
                return this.ExecuteNonQuery() > 0;

            // Oracle takes two round trips: the first scalar call runs the INSERT and its result
            // is ignored, then the key is read from the builder's sequence.
            if (Provider.ProviderName == "System.Data.OracleClient")
            {
                this.ExecuteScalar();
                pk = ExecuteIndentity();
            }
            else
                pk = this.ExecuteScalar();
            // Writes the key back onto item; a null key makes the method return false after this.
            SqlBuilder.SetPrimaryKey(item, pk);
            return pk != null;
        }

        public bool Insert(NameValueCollection col, string prefix)
        {
            this.SqlBuilder.Type = SqlType.Insert;
            SqlBuilder = SqlBuilder.BuildInsert(col, prefix);
            // No key is read back; success means at least one row was affected.
            return (ExecuteNonQuery() > 0);
        }

        /// <summary>
        /// LAMBDA表达式构造INSERT
        /// </summary>
        /// <param name="pars"></param>
        /// <returns></returns>
        /// <remarks>
        /// 范例：
        /// Person p = new Person();
        /// p.Name = "AU人民币";
        /// p.Age = 89;
        /// Provider.Provide().Query<Person>().Insert(
        ///     x => new Person()
        ///     {
        ///         Name = p.Name,
        ///         Age = p.Age
        ///     });
        /// </remarks>
        public bool Insert(Expression<Func<T, object>> pars)
        {
            this.SqlBuilder.Type = SqlType.Insert;
            SqlBuilder = SqlBuilder.BuildInsert(pars);
            return (ExecuteNonQuery() > 0);
        }

        #endregion

        #region where

        public Query<T> Where(string cond)
        {
            SqlBuilder = SqlBuilder.BuildWhere(cond);
            return this;
        }

        /// <summary>
        /// Each call adds to the builder's where clause; the SqlClient builder joins later
        /// conditions with AND.
        /// </summary>
        public Query<T> Where(Expression<Func<T, bool>> predicate)
        {
            SqlBuilder = SqlBuilder.BuildWhere(predicate);
            return this;
        }

        #endregion

        public Query<T> Find(Expression<Func<T, bool>> predicate)
        {
            SqlBuilder = SqlBuilder.BuildWhere(predicate);
            // Find only limits the query to one row; nothing runs until a To* method is called.
            SqlBuilder = SqlBuilder.Top(1);
            return this;
        }
        #region groupby

        public Query<T> GroupBy(params string[] group)
        {
            SqlBuilder = SqlBuilder.GroupBy(group);
            return this;
        }

        public Query<T> GroupBy<K>(Expression<Func<T, K>> group)
        {
            SqlBuilder = SqlBuilder.GroupBy<K>(group);
            return this;
        }

        #endregion

        #region orderby

        public Query<T> OrderBy(string fieldAndType)
        {
            SqlBuilder = SqlBuilder.OrderBy(fieldAndType);
            return this;
        }

        public Query<T> OrderBy<K>(Expression<Func<T, K>> sort)
        {
            SqlBuilder = SqlBuilder.OrderBy<K>(sort);
            return this;
        }

        public Query<T> OrderByDescending<K>(Expression<Func<T, K>> sort)
        {
            SqlBuilder = SqlBuilder.OrderByDescending<K>(sort);
            return this;
        }

        #endregion

        #region random

        /// <summary>
        /// Delegates to the builder; the Oracle and SQLite builders add a random sort key after any
        /// existing ORDER BY fields.
        /// </summary>
        public Query<T> Random()
        {
            SqlBuilder = SqlBuilder.Random();
            return this;
        }

        #endregion

        #region top

        public Query<T> Select(params string[] fields)
        {
            SqlBuilder = SqlBuilder.Select(fields);
            return this;
        }

        public Query<T> Select(Expression<Func<T, object>> selector)
        {
            SqlBuilder = SqlBuilder.Select(selector);
            return this;
        }

        public Query<T> Top(int n)
        {
            SqlBuilder = SqlBuilder.Top(n);
            return this;
        }

        #endregion

        #region Distinct

        public Query<T> Distinct()
        {
            SqlBuilder = SqlBuilder.Distinct();
            return this;
        }

        #endregion

        #region getrange

        public Query<T> GetRange(int pageIndex, int pageSize)
        {
            // The builders count pageIndex from 1: page 2 of size 10 covers rows 11 to 20.
            SqlBuilder = SqlBuilder.GetRange(pageIndex, pageSize);
            return this;
        }

        #endregion

        #region max

        /// <summary>
        /// 求某字段最大值
        /// </summary>
        /// <typeparam name="K"></typeparam>
        /// <param name="field"></param>
        /// <returns></returns>
        public Query<T> Max<K>(Expression<Func<T, K>> field)
        {
            // Like Min, Sum and Avg, this only stores the aggregate in the builder; nothing runs
            // here.
            SqlBuilder = SqlBuilder.Max<K>(field);
            return this;
        }

        #endregion

        #region min

        /// <summary>
        /// 求某字段最小值
        /// </summary>
        /// <typeparam name="K"></typeparam>
        /// <param name="field"></param>
        /// <returns></returns>
        public Query<T> Min<K>(Expression<Func<T, K>> field)
        {
            SqlBuilder = SqlBuilder.Min<K>(field);
            return this;
        }

        #endregion

        #region sum

        /// <summary>
        /// 求某字段总和
        /// </summary>
        /// <typeparam name="K"></typeparam>
        /// <param name="field"></param>
        /// <returns></returns>
        public Query<T> Sum<K>(Expression<Func<T, K>> field)
        {
            SqlBuilder = SqlBuilder.Sum<K>(field);
            return this;
        }

        #endregion

        #region avg

        /// <summary>
        /// 求某字段平均值
        /// </summary>
        /// <typeparam name="K"></typeparam>
        /// <param name="field"></param>
        /// <returns></returns>
        public Query<T> Avg<K>(Expression<Func<T, K>> field)
        {
            SqlBuilder = SqlBuilder.Avg<K>(field);
            return this;
        }

        #endregion

        //INFO:添加COUNT方法
        public int Count()
        {
            // Type is switched to Count only for this call and restored afterwards, so Count can
            // sit between building a query and reading its rows; if the call throws, Type stays
            // Count.
            SqlType OldType = SqlBuilder.Type;
            this.SqlBuilder.Type = SqlType.Count;

            Object result = Provider.ExecuteScalar(this.DbTrans,
                                                   CommandType.Text, (string)this.SqlBuilder.SQL,
                                                   (IDbDataParameter[])this.SqlBuilder.DbParameters.ToArray());

            this.SqlBuilder.Type = OldType;
            // Convert.ToInt32 turns a null result into 0.
            return Convert.ToInt32(result);
        }

        public Db Provider
        {
            get
            {
                return provider;
            }
            set
            {
                provider = value;
            }
        }

        /// <summary>
        /// Set by AttachDbTrans; when not null, every execution joins this transaction and the list
        /// methods take the DataSet path.
        /// </summary>
        public DbTransaction DbTrans
        {
            get
            {
                return dbTrans;
            }
            set
            {
                dbTrans = value;
            }
        }

        #region execute

        /// <summary>
        /// SQL is rendered at call time, so every clause set before this point is included.
        /// </summary>
        public int ExecuteNonQuery()
        {
            return Provider.ExecuteNonQuery(DbTrans, CommandType.Text, this.SqlBuilder.SQL,
                                        (IDbDataParameter[])this.SqlBuilder.DbParameters.ToArray());
        }

        public object ExecuteScalar()
        {
            return Provider.ExecuteScalar(DbTrans, CommandType.Text, this.SqlBuilder.SQL,
                                        (IDbDataParameter[])this.SqlBuilder.DbParameters.ToArray());
        }

        /// <summary>
        /// Reads currval of the sequence named by SqlBuilder.SEQ, with no parameters and on the
        /// same transaction; Insert calls it right after the Oracle INSERT.
        /// </summary>
        object ExecuteIndentity()
        {
            return Provider.ExecuteScalar(DbTrans, CommandType.Text,
                                        string.Format("select {0}.currval FROM dual", SqlBuilder.SEQ),
                                        new IDbDataParameter[0]);
        }

        #endregion

        public IBuilder<T> SqlBuilder
        {
            get
            {
                return sqlBuilder;
            }
            set
            {
                sqlBuilder = value;
            }
        }

        #region toList

        public List<int> ToIntList()
        {
            // Without a transaction rows are read through a data reader; with one, the whole
            // result is loaded as a DataSet first.
            if (DbTrans == null)
            {
                return ToDataReader().ToIntList();
            }
            else
            {

                DataSet ds = this.ToDataSet();
                // A missing DataSet or one with no tables yields an empty list rather than null.
                if (ds == null || ds.Tables.Count == 0)
                    return new List<int>();
                return ds.Tables[0].ToIntList();
            }
        }

        /// <summary>
        /// 取Int64值集合
        /// </summary>
        /// <example>
        /// List<Int64> IDs = Query<Advert>.Create.Find(x => x.Ontop > 0).OrderBy(x => x.ID).ToInt64List();
        /// </example>
        /// <returns></returns>
        public List<Int64> ToInt64List()
        {
            if (DbTrans == null)
            {
                return ToDataReader().ToInt64List();
            }
            else
            {
                DataSet ds = this.ToDataSet();
                if (ds == null || ds.Tables.Count == 0)
                    return new List<Int64>();
                return ds.Tables[0].ToInt64List();
            }
        }

        public List<T> ToList()
        {
            if (DbTrans == null)
            {
                return ToDataReader().ToList<T>();
            }
            else
            {
                DataSet ds = ToDataSet();
                if (ds == null || ds.Tables.Count == 0)
                    return new List<T>();
                return ds.Tables[0].ToList<T>();
            }
        }
        #endregion

        #region ToEntity

        public T ToEntity()
        {
            DataSet ds = this.ToDataSet();
            // Loads the whole result and maps only its first row; no rows gives default(T), which
            // is null for reference types.
            if (ds == null || ds.Tables[0].Rows.Count == 0)
                return default(T);
            return ds.Tables[0].Rows[0].ToEntity<T>();
        }

        #endregion

        #region toDataset

        public DataSet ToDataSet()
        {
            return Provider.ExecuteDataSet(DbTrans, CommandType.Text, this.SqlBuilder.SQL,
                                           (IDbDataParameter[])this.SqlBuilder.DbParameters.ToArray());
        }

        #endregion

        #region todatareader

        /// <summary>
        /// The caller owns the returned reader and must dispose it.
        /// </summary>
        public IDataReader ToDataReader()
        {
            return Provider.ExecuteReader(DbTrans, CommandType.Text, this.SqlBuilder.SQL,
                                          (IDbDataParameter[])this.SqlBuilder.DbParameters.ToArray());
        }
        #endregion




    }
}
