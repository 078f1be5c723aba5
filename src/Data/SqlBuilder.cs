/*
 * Turns calls made on an entity type T into parameterized SQL text for delete, update, insert,
 * count and select statements. The constructor fixes the table name and sequence from a DbTable
 * attribute on T. Each fluent call then appends a fragment to one of the protected string fields,
 * and the SQL getter joins the fragments chosen by Type, so Type and the fragments must be set
 * before SQL is read. Lambda predicates are translated by a recursive walk from BuildWhere through
 * BuildAndOr, BuildCall and BuildSimpleCondition. Values taken from expressions go into
 * DbParameters under names suffixed with the shared counter i.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Simple.Data
{
    /// <summary>
    /// Every fluent method returns this cast to IBuilder&lt;T&gt;, but the class does not declare
    /// that interface itself, so the casts succeed only on an instance of a derived type that
    /// implements it. Fragments accumulate across calls and no method here resets them, so reusing
    /// an instance extends the previous statement.
    /// </summary>
    public class SqlBuilder<T>
    {
        /// <summary>
        /// Holds the WHERE clause with its leading space, for example " WHERE A = ...", or null
        /// when no condition has been added; later conditions are joined to it with AND.
        /// </summary>
        protected string sqlWhere;
        /// <summary>
        /// Once set, this starts with the nine characters "ORDER BY ", and the paging code in SQL
        /// relies on that prefix when it strips it with Substring(9).
        /// </summary>
        protected string sqlOrderBy;
        /// <summary>
        /// Starts with "GROUP BY "; only the unpaged select appends it.
        /// </summary>
        protected string sqlGroupBy;
        protected string sqlUpdate;
        protected string sqlInsert;
        /// <summary>
        /// Comma-separated value list that matches sqlInsert column for column; the BuildInsert
        /// overloads append to both in step.
        /// </summary>
        protected string sqlInsertVal;
        protected string sqlResult;
        protected string sqlTop;
        /// <summary>
        /// Paging template read by SQL; the placeholders $SELECT, $_SELECT, $OrderBy and $_OrderBy
        /// in it are replaced there.
        /// </summary>
        protected string sqlPage;
        protected string sqlDistinct;
        /// <summary>
        /// Column list for SELECT. It defaults to *, which the aggregate methods clear on first
        /// use, and it carries a trailing comma that SQL trims.
        /// </summary>
        protected string sqlField = "*";
        protected Db provider;
        /// <summary>
        /// Counter appended to generated parameter names such as Id0 or Field1. It only grows, so
        /// names built from it stay distinct across all where, IN, LIKE and value parameters of
        /// this builder.
        /// </summary>
        protected int i;
        /// <summary>
        /// Reads the DbTable attribute from T itself, ignoring inherited attributes. Without the
        /// attribute the table name is the type name and the sequence stays null, so SEQ derives
        /// one later. PrimaryKey is not set here; only the item or collection BuildInsert and the
        /// collection BuildUpdate record it.
        /// </summary>
        public SqlBuilder(Db provider)
        {
            this.provider = provider;
            DbParameters = new List<DbParameter>();
            var type = typeof(T);
            var attributes = type.GetCustomAttributes(typeof(DbTable), false);
            string tableName = (attributes.Count() > 0) ? ((DbTable)attributes[0]).Name : type.Name;
            string seqname = (attributes.Count() > 0) ? ((DbTable)attributes[0]).SEQ : null;
            TableMetadata = new DbTable(tableName, seqname);
        }
        private DbTable _TableMetadata;
        public DbTable TableMetadata { get { return _TableMetadata; } protected set { _TableMetadata = value; } }
        private PropertyInfo _PrimaryKey;
        public PropertyInfo PrimaryKey { get { return _PrimaryKey; } protected set { _PrimaryKey = value; } }
        /// <summary>
        /// Returns the configured sequence name, or derives and caches one from the table and
        /// primary key names, which needs PrimaryKey to be set. Example: table Orders with key Id
        /// gives ORDERS_ID, then ORDERS_ID_SEQ. The stem is cut to 26 characters, so the result is
        /// at most 30.
        /// </summary>
        public string SEQ
        {
            get
            {
                if (!string.IsNullOrEmpty(TableMetadata.SEQ)) return TableMetadata.SEQ;
                TableMetadata.SEQ = (TableMetadata.Name + "_" + PrimaryKey.Name).ToUpper();
                if (TableMetadata.SEQ.Length > 26) 
                    TableMetadata.SEQ = TableMetadata.SEQ.Substring(0, 26);
                TableMetadata.SEQ = TableMetadata.SEQ + "_SEQ";
                return TableMetadata.SEQ;
            }
        }
        /// <summary>
        /// Composes the statement for the current Type, and any other Type gives an empty string.
        /// Reading it for a select trims sqlField in place.
        /// </summary>
        protected string SQL
        {
            get
            {
                string sql = string.Empty;
                switch (Type)
                {
                    case SqlType.Delete:
                        sql = string.Format("DELETE FROM [{0}]{1}", TableMetadata.Name, sqlWhere);
                        break;
                    case SqlType.Update:
                        sql = string.Format("UPDATE [{0}]  SET {1} {2}", TableMetadata.Name, sqlUpdate, sqlWhere);
                        break;
                    case SqlType.Insert:
                        sql = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2}) {3}", TableMetadata.Name, sqlInsert, sqlInsertVal, sqlResult);
                        break;
                    case SqlType.Count:
                        sql = string.Format("SELECT COUNT(1) FROM [{0}]{1}", TableMetadata.Name, sqlWhere);
                        break;
                    case SqlType.Select:
                        sqlField = sqlField.Trim(',');
                        sql = string.Format("SELECT {0} {1}{2} FROM [{3}]{4}", sqlDistinct, sqlTop, sqlField, TableMetadata.Name, sqlWhere);
                        if (!string.IsNullOrEmpty(sqlPage))
                        {
                            // Paged select: $_SELECT receives the statement without its leading
                            // SELECT keyword (Substring(6)) and $SELECT the whole statement. This
                            // path needs an ORDER BY to be set and does not append sqlGroupBy.
                            string newSql = sqlPage.Replace("$_SELECT", sql.Substring(6));
                            newSql = newSql.Replace("$SELECT", sql);
                            // Each ordering term is reversed on its own; a term with no direction is ascending.
                            string reversed = string.Join(", ", Regex.Split(sqlOrderBy.Substring(9), @",(?![^(]*\))").Select(f => f.Trim()).Select(f =>
                                f.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase) ? f.Substring(0, f.Length - 5) + " ASC" :
                                f.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase) ? f.Substring(0, f.Length - 4) + " DESC" : f + " DESC"));
                            // The regex splits only on commas outside parentheses, so a term such
                            // as ISNULL(A,0) stays whole. Example: "ORDER BY Name ASC, Id DESC"
                            // puts "ORDER BY Name DESC, Id ASC" into $_OrderBy, while $OrderBy
                            // keeps the original.
                            sql = newSql.Replace("$_OrderBy", "ORDER BY " + reversed);
                            sql = sql.Replace("$OrderBy", sqlOrderBy);
                        }
                        else
                        {
                            // An unpaged select simply appends GROUP BY and ORDER BY; empty
                            // fragments only leave extra spaces.
                            sql = sql + " " + sqlGroupBy + " " + sqlOrderBy;
                        }
                        break;
                }
                return sql;
            }
        }
        private List<DbParameter> _DbParameters;

        /// <summary>
        /// Collects one parameter for each parameter placeholder written into the fragments, in the
        /// order they were written.
        /// </summary>
        public List<DbParameter> DbParameters
        {
            get { return _DbParameters; }
            set { _DbParameters = value; }
        }
        private SqlType _Type;

        public SqlType Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        #region IBuilder<T> Members

        /// <summary>
        /// Appends caller text as a condition, joined with AND to any earlier one; nothing in cond
        /// is parameterized.
        /// </summary>
        public IBuilder<T> BuildWhere(string cond)
        {
            if (string.IsNullOrEmpty(sqlWhere))
                sqlWhere = string.Format(" WHERE {0}", cond);
            else
                sqlWhere += " AND " + cond;
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// A null predicate leaves the clause unchanged. Conditions from separate calls are joined
        /// with AND, with no extra parentheses around them.
        /// </summary>
        public virtual IBuilder<T> BuildWhere(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null)
                return (IBuilder<T>)this;
            else
            {
                if (string.IsNullOrEmpty(sqlWhere))
                    sqlWhere = string.Format(" WHERE {0}", BuildWhere(predicate.Body));
                else
                    sqlWhere += " AND " + BuildWhere(predicate.Body);
                // A translation that yields nothing, such as x => x.IsActive, a bare member access
                // that BuildSimpleCondition does not handle, leaves " WHERE " on the first call.
                // It is reset to null so that no empty WHERE is emitted.
                if (sqlWhere == " WHERE ")
                    sqlWhere = null;
                return (IBuilder<T>)this;
            }
        }


        /// <summary>
        /// Expects a member-initializer body such as p =&gt; new T { Hits = p.Hits + 1 }, and any
        /// other body fails the cast. Each binding becomes column=expression. GetRight receives the
        /// lambda's parameter name so that references to p render as columns rather than values.
        /// </summary>
        public virtual IBuilder<T> BuildUpdate(Expression<Func<T, object>> pars)
        {
            var paramName = pars.Parameters[0].Name;
            var bindings = ((MemberInitExpression)pars.Body).Bindings;
            foreach (var bind in bindings)
            {
                var exp = ((MemberAssignment)bind).Expression;
                // With i at 0, the example renders FieldFormat applied to Hits, "=", the same
                // column, " + " and a parameter named Field0 that holds 1.
                sqlUpdate += string.Format("{0}={1},", string.Format(provider.FieldFormat, bind.Member.Name), GetRight(exp, paramName));
            }
            sqlUpdate = sqlUpdate.Trim(',');
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Builds SET from request-style values keyed by prefix plus property name. Properties with
        /// no key, no setter, or declared on a base type are skipped. A PrimaryKey-marked property
        /// is remembered for SetPrimaryKey and SEQ but left out of SET, and so are
        /// ExtentionProperty properties.
        /// </summary>
        public IBuilder<T> BuildUpdate(NameValueCollection col, string prefix)
        {
            PropertyInfo[] list = typeof(T).GetProperties();
            foreach (PropertyInfo pi in list)
            {

                string val = col[prefix + pi.Name];
                if (val == null)
                    continue;
                if (!pi.CanWrite || pi.DeclaringType != typeof(T))
                    continue;
                var primaryKey = pi.GetCustomAttributes(typeof(PrimaryKey), false);
                var extention = pi.GetCustomAttributes(typeof(ExtentionProperty), false);
                if (primaryKey.Length > 0)
                    PrimaryKey = pi;
                if (primaryKey.Length > 0 || extention.Length > 0)
                    continue;

                // A blank DateTime field is sent as a null parameter. Checkbox-style booleans map
                // "on" or "true", in any case, to "true" and everything else to "false".
                if (pi.PropertyType == typeof(DateTime) && val == string.Empty)
                    val = null;
                else if (pi.PropertyType == typeof(bool))
                    val = (val.ToLower() == "on" || val.ToLower() == "true") ? "true" : "false";
                // Parameters here are named by the bare property name, without the counter i.
                sqlUpdate += string.Format("{0}={1}{2},", string.Format(provider.FieldFormat, pi.Name), provider.ParameterFormat, pi.Name);
                DbParameters.Add(provider.NewParameter(pi.Name, val));
            }
            sqlUpdate = sqlUpdate.Trim(',');
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Writes every settable property declared on T itself into SET with one parameter each,
        /// except the primary key and ExtentionProperty properties. PrimaryKey is not recorded
        /// here, and no WHERE is built, so the condition that picks the row must be added
        /// separately.
        /// </summary>
        public IBuilder<T> BuildUpdate(T item)
        {
            PropertyInfo[] list = typeof(T).GetProperties();
            foreach (PropertyInfo pi in list)
            {
                if (!pi.CanWrite || pi.DeclaringType != typeof(T))
                    continue;
                var primaryKey = pi.GetCustomAttributes(typeof(PrimaryKey), false);
                var extention = pi.GetCustomAttributes(typeof(ExtentionProperty), false);
                if (primaryKey.Length > 0 || extention.Length > 0)
                    continue;
                sqlUpdate += string.Format("{0}={1}{2},", string.Format(provider.FieldFormat, pi.Name), provider.ParameterFormat, pi.Name);
                object val = pi.GetValue(item, null);
                if (val != null)
                    val = Convert.ChangeType(val, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType);
                // Only a non-nullable DateTime property is tested; its DateTime.MinValue, the
                // default of an unset date, is sent as null.
                if (pi.PropertyType == typeof(DateTime) && (DateTime)val==DateTime.MinValue)
                    val = null;
                DbParameters.Add(provider.NewParameter(pi.Name, val));
            }
            sqlUpdate = sqlUpdate.Trim(',');
            return (IBuilder<T>)this;
        }
        
        /// <summary>
        /// Uses the same member-initializer form as the expression BuildUpdate. For example, p
        /// =&gt; new T { Name = "a" } adds the column Name and a Field parameter that holds "a".
        /// </summary>
        public virtual IBuilder<T> BuildInsert(Expression<Func<T, object>> pars)
        {
            var bindings = ((MemberInitExpression)pars.Body).Bindings;
            var paramName = pars.Parameters[0].Name;
            foreach (var bind in bindings)
            {
                var exp = ((MemberAssignment)bind).Expression;
                sqlInsert += string.Format("{0},", string.Format(provider.FieldFormat, bind.Member.Name));
                sqlInsertVal += string.Format("{0},", GetRight(exp, paramName));
            }
            sqlInsert = sqlInsert.Trim(',');
            sqlInsertVal = sqlInsertVal.Trim(',');
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Follows the collection BuildUpdate rules, except that a blank DateTime field drops the
        /// column from the INSERT altogether instead of sending null.
        /// </summary>
        public virtual IBuilder<T> BuildInsert(NameValueCollection col, string prefix)
        {
            PropertyInfo[] list = typeof(T).GetProperties();
            foreach (PropertyInfo pi in list)
            {

                string val = col[prefix + pi.Name];
                if (val == null)
                    continue;
                if (!pi.CanWrite || pi.DeclaringType != typeof(T))
                    continue;
                var primaryKey = pi.GetCustomAttributes(typeof(PrimaryKey), false);
                var extention = pi.GetCustomAttributes(typeof(ExtentionProperty), false);
                if (primaryKey.Length > 0)
                    PrimaryKey = pi;
                if (primaryKey.Length > 0 || extention.Length > 0)
                    continue;

                if (pi.PropertyType == typeof(DateTime) && val == string.Empty)
                    continue;
                if (pi.PropertyType == typeof(bool))
                    val = (val.ToLower() == "on" || val.ToLower() == "true") ? "true" : "false";
                sqlInsert += string.Format("{0},", string.Format(provider.FieldFormat, pi.Name));
                sqlInsertVal += string.Format("{0}{1},", provider.ParameterFormat, pi.Name);
                DbParameters.Add(provider.NewParameter(pi.Name, val));
            }
            sqlInsert = sqlInsert.Trim(',');
            sqlInsertVal = sqlInsertVal.Trim(',');
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Unlike the item-based BuildUpdate, this includes inherited properties, because only the
        /// setter is checked. The key property is recorded in PrimaryKey before the provider check,
        /// and SEQ relies on that a few lines below.
        /// </summary>
        public virtual IBuilder<T> BuildInsert(T item)
        {
            PropertyInfo[] list = typeof(T).GetProperties();
            foreach (PropertyInfo pi in list)
            {
                if (!pi.CanWrite)
                    continue;
                var primaryKey = pi.GetCustomAttributes(typeof(PrimaryKey), false);
                var extention =  pi.GetCustomAttributes(typeof(ExtentionProperty), false);
                if (primaryKey.Length > 0)
                    PrimaryKey = pi;
                if (extention.Length > 0)
                    continue;
                // Outside System.Data.OracleClient the key column is left out of the insert; with
                // that provider it is kept and filled from the sequence.
                if (primaryKey.Length > 0 && provider.ProviderName != "System.Data.OracleClient")
                    continue;
                object val = null;
                var obj =pi.GetValue(item, null);
                if (obj != null)
                     val = Convert.ChangeType(obj, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType);
                if (pi.PropertyType == typeof(DateTime) && (DateTime)val == DateTime.MinValue)
                    val = null;

                sqlInsert += string.Format("{0},", string.Format(provider.FieldFormat, pi.Name));
                // Example: table Orders with key Id and no configured sequence adds the value
                // ORDERS_ID_SEQ.nextval, with no parameter.
                if (primaryKey.Length > 0 && provider.ProviderName == "System.Data.OracleClient")
                    sqlInsertVal += string.Format("{0}.nextval,",SEQ);
                else
                {
                    DbParameters.Add(provider.NewParameter(pi.Name, val));
                    sqlInsertVal += string.Format("{0}{1},", provider.ParameterFormat, pi.Name);
                }
            }
            sqlInsert = sqlInsert.Trim(',');
            sqlInsertVal = sqlInsertVal.Trim(',');
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Copies a key value returned after an insert into item, converted to the key property's
        /// type. It does nothing when no key was recorded or when the value is null or DBNull.
        /// </summary>
        public void SetPrimaryKey(T item, object obj)
        {
            if (this.PrimaryKey == null || obj is DBNull || obj == null) return;
            this.PrimaryKey.SetValue(item, Convert.ChangeType(obj, this.PrimaryKey.PropertyType), null);
        }
        /// <summary>
        /// The selector body must be a plain member access such as x =&gt; x.Name; each call adds
        /// one ascending column after any existing terms.
        /// </summary>
        public IBuilder<T> OrderBy<K>(Expression<Func<T, K>> sort)
        {
            if (string.IsNullOrEmpty(sqlOrderBy))
                sqlOrderBy = string.Format("ORDER BY {0} ASC", string.Format(provider.FieldFormat, ((MemberExpression)sort.Body).Member.Name));
            else
                sqlOrderBy += string.Format(", {0} ASC", string.Format(provider.FieldFormat, ((MemberExpression)sort.Body).Member.Name));
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Appends caller text as given, direction included; a term without ASC or DESC counts as
        /// ascending when SQL reverses it for paging.
        /// </summary>
        public IBuilder<T> OrderBy(string fieldAndType)
        {
            if (string.IsNullOrEmpty(sqlOrderBy))
                sqlOrderBy = string.Format("ORDER BY {0}", fieldAndType);
            else
                sqlOrderBy += string.Format(", {0}", fieldAndType);
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Appends NewID() as an ordering term, which in SQL Server returns rows in random order.
        /// </summary>
        public virtual IBuilder<T> Random()
        {
            if (string.IsNullOrEmpty(sqlOrderBy))
                sqlOrderBy = "ORDER BY NewID()";
            else
                sqlOrderBy += ", NewID()";
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Descending counterpart of OrderBy&lt;K&gt;. The " , " separator does no harm, because
        /// the paging reversal trims each term.
        /// </summary>
        public IBuilder<T> OrderByDescending<K>(Expression<Func<T, K>> sort)
        {
            if (string.IsNullOrEmpty(sqlOrderBy))
                sqlOrderBy = string.Format("ORDER BY {0} DESC", string.Format(provider.FieldFormat, ((MemberExpression)sort.Body).Member.Name));
            else
                sqlOrderBy += string.Format(" , {0} DESC", string.Format(provider.FieldFormat, ((MemberExpression)sort.Body).Member.Name)); ;
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// The body must be a member access, and columns accumulate after GROUP BY in call order.
        /// </summary>
        public IBuilder<T> GroupBy<K>(Expression<Func<T, K>> group)
        {
            if (string.IsNullOrEmpty(sqlGroupBy))
                sqlGroupBy = string.Format("GROUP BY {0}", string.Format(provider.FieldFormat, ((MemberExpression)group.Body).Member.Name));
            else
                sqlGroupBy += string.Format(" , {0}", string.Format(provider.FieldFormat, ((MemberExpression)group.Body).Member.Name));
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Each name is passed through FieldFormat, unlike Select(params string[]), which uses
        /// names as given.
        /// </summary>
        public IBuilder<T> GroupBy(params string[] group)
        {
            for (int n = 0; n < group.Length; n++)
                if (string.IsNullOrEmpty(sqlGroupBy))
                    sqlGroupBy = string.Format("GROUP BY {0}", string.Format(provider.FieldFormat, group[n]));
                else
                    sqlGroupBy += string.Format(" , {0}", string.Format(provider.FieldFormat, group[n])); ;
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Replaces the column list with the given text, unformatted, so expressions and aliases
        /// pass through; SQL trims the trailing comma left here.
        /// </summary>
        public IBuilder<T> Select(params string[] fields)
        {
            var sb = new StringBuilder();
            foreach (var item in fields)
                sb.AppendFormat("{0},", item);
            sqlField = sb.ToString();
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Expects an anonymous projection such as x =&gt; new { x.Id, x.Name }. Columns come from
        /// the anonymous type's member names, so new { Key = x.Id } selects a column named Key, not
        /// Id.
        /// </summary>
        public IBuilder<T> Select(Expression<Func<T, object>> selector)
        {
            var exp = (NewExpression)selector.Body;
            var list = exp.Members;
            var sb = new StringBuilder();
            foreach (var item in list)
                sb.AppendFormat("{0},", string.Format(provider.FieldFormat, item.Name.Replace("get_","")));
            sqlField = sb.ToString();
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// Stored as "TOP n " and placed between DISTINCT and the column list; a later call
        /// replaces the earlier value.
        /// </summary>
        public virtual IBuilder<T> Top(int n)
        {
            sqlTop = string.Format("TOP {0} ", n);
            return (IBuilder<T>)this;
        }
        public IBuilder<T> Distinct()
        {
            sqlDistinct = " DISTINCT ";
            return (IBuilder<T>)this;
        }
        /// <summary>
        /// The first aggregate replaces the default *, and after a Select it appends instead.
        /// Example: Select("A") then Max(x =&gt; x.B) gives A,MAX(B) AS B, with FieldFormat applied
        /// to B and the alias repeating the column name.
        /// </summary>
        public IBuilder<T> Max<K>(Expression<Func<T, K>> field)
        {
            if (sqlField == "*")
                sqlField = string.Empty;
            sqlField += string.Format("MAX({0}) AS {0},", string.Format(provider.FieldFormat, ((MemberExpression)field.Body).Member.Name));
            return (IBuilder<T>)this;
        }
        public IBuilder<T> Min<K>(Expression<Func<T, K>> field)
        {
            if (sqlField == "*")
                sqlField = string.Empty;
            sqlField += string.Format("MIN({0}) AS {0},", string.Format(provider.FieldFormat, ((MemberExpression)field.Body).Member.Name));
            return (IBuilder<T>)this;
        }
        public IBuilder<T> Avg<K>(Expression<Func<T, K>> field)
        {
            if (sqlField == "*")
                sqlField = string.Empty;
            sqlField += string.Format("Avg({0}) AS {0},", string.Format(provider.FieldFormat, ((MemberExpression)field.Body).Member.Name));
            return (IBuilder<T>)this;
        }
        public IBuilder<T> Sum<K>(Expression<Func<T, K>> field)
        {
            if (sqlField == "*")
                sqlField = string.Empty;
            sqlField += string.Format("SUM({0}) AS {0},", string.Format(provider.FieldFormat, ((MemberExpression)field.Body).Member.Name));
            return (IBuilder<T>)this;
        }
        #endregion
        /// <summary>
        /// Renders field IN (...) with one counter-suffixed parameter per element. Example: field
        /// Id, i at 3 and the list [5, 7] give the placeholders Id3 and Id4 and leave i at 5. An
        /// empty list returns 1=2, a condition that no row meets, because IN () is not valid SQL.
        /// </summary>
        private string BuildIn<V>(List<V> list, string field)
        {
            string sql = string.Empty;
            if (list.Count == 0) return "1=2";
            var sb = new StringBuilder();
            sb.AppendFormat("{0} IN (", string.Format(provider.FieldFormat, field));
            for (int n = 0; n < list.Count; n++)
            {
                sb.AppendFormat("{0}{1},", provider.ParameterFormat, field + i);
                DbParameters.Add(provider.NewParameter(field + i, list[n]));
                i++;
            }
            sql = sb.Append(")").ToString();
            // Drops the comma left after the last placeholder.
            sql = sql.Replace(",)", ")");
            return sql;
        }
        /// <summary>
        /// Built the same way as BuildIn, but with NOT IN.
        /// </summary>
        private string BuildNotIn<V>(List<V> list, string field)
        {
            string sql = string.Empty;
            if (list.Count == 0) return "1=2";
            var sb = new StringBuilder();
            sb.AppendFormat("{0} NOT IN (", string.Format(provider.FieldFormat, field));
            for (int n = 0; n < list.Count; n++)
            {
                sb.AppendFormat("{0}{1},", provider.ParameterFormat, field + i);
                DbParameters.Add(provider.NewParameter(field + i, list[n]));
                i++;
            }
            sql = sb.Append(")").ToString();
            sql = sql.Replace(",)", ")");
            return sql;
        }
        /// <summary>
        /// Recurses through BuildWhere for both sides. OR pairs are wrapped in parentheses so they
        /// keep their grouping next to AND: x.A == 1 &amp;&amp; (x.B == 2 || x.C == 3) renders A =
        /// ... AND (B = ... OR C = ...).
        /// </summary>
        protected string BuildAndOr(Expression exp)
        {
            var e = (BinaryExpression)exp;
            if (exp.NodeType == ExpressionType.AndAlso)
                return BuildWhere(e.Left) + " AND " + BuildWhere(e.Right);
            else if (exp.NodeType == ExpressionType.OrElse)
                return "(" + BuildWhere(e.Left) + " OR " + BuildWhere(e.Right) + ")";
            else
                return string.Empty;
        }
        /// <summary>
        /// Handles method-call predicates. obj is the instance the method was called on, or the
        /// first argument of a static call, and args holds the call's arguments by position. A list
        /// gives an IN or NOT IN test, a string gives a LIKE test, and anything else returns an
        /// empty string.
        /// </summary>
        protected virtual string BuildCall(string name, MemberExpression obj, ReadOnlyCollection<Expression> args)
        {
            string sql = string.Empty;
            string memberName = string.Empty;

            // Lists are recognised by their generic type name. The element type is read from the
            // full type name so that the value from Extention.Compile can be cast to the matching
            // List<X>; element types not named here go through the non-generic enumeration.
            if (obj.Type.Name == "List`1") //容易出错：datetime,string
            {
                if (name == "Contains")
                {
                    // For ids.Contains(x.Id), the column comes from the single argument.
                    memberName = ((MemberExpression)args[0]).Member.Name;
                    if (obj.Type.FullName.Contains("System.Int32"))
                    {
                        var list = (List<int>)Extention.Compile(obj);
                        sql = BuildIn<int>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Int16"))
                    {
                        var list = (List<short>)Extention.Compile(obj);
                        sql = BuildIn<short>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Byte"))
                    {
                        var list = (List<byte>)Extention.Compile(obj);
                        sql = BuildIn<byte>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Int64"))
                    {
                        var list = (List<long>)Extention.Compile(obj);
                        sql = BuildIn<long>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Decimal"))
                    {
                        var list = (List<decimal>)Extention.Compile(obj);
                        sql = BuildIn<decimal>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Single"))
                    {
                        var list = (List<float>)Extention.Compile(obj);
                        sql = BuildIn<float>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Double"))
                    {
                        var list = (List<double>)Extention.Compile(obj);
                        sql = BuildIn<double>(list, memberName);
                    }
                    else
                    {
                        var list = ((System.Collections.IEnumerable)Extention.Compile(obj)).Cast<object>().ToList();
                        sql = BuildIn<object>(list, memberName);
                    }
                }
                else if (name == "NotContains")
                {
                    // NotContains is matched by name only. Its column is taken from the second
                    // argument, so the list is expected first.
                    memberName = ((MemberExpression)args[1]).Member.Name;
                    if (obj.Type.FullName.Contains("System.Int32"))
                    {
                        var list = (List<int>)Extention.Compile(obj);
                        sql = BuildNotIn<int>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Int16"))
                    {
                        var list = (List<short>)Extention.Compile(obj);
                        sql = BuildNotIn<short>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Byte"))
                    {
                        var list = (List<byte>)Extention.Compile(obj);
                        sql = BuildNotIn<byte>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Int64"))
                    {
                        var list = (List<long>)Extention.Compile(obj);
                        sql = BuildNotIn<long>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Decimal"))
                    {
                        var list = (List<decimal>)Extention.Compile(obj);
                        sql = BuildNotIn<decimal>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Single"))
                    {
                        var list = (List<float>)Extention.Compile(obj);
                        sql = BuildNotIn<float>(list, memberName);
                    }
                    else if (obj.Type.FullName.Contains("System.Double"))
                    {
                        var list = (List<double>)Extention.Compile(obj);
                        sql = BuildNotIn<double>(list, memberName);
                    }
                    else
                    {
                        var list = ((System.Collections.IEnumerable)Extention.Compile(obj)).Cast<object>().ToList();
                        sql = BuildNotIn<object>(list, memberName);
                    }
                }
            }
            else if (obj.Type.Name == "String")
            {
                // Only these six names are translated; any other string method gives an empty
                // condition.
                if (!new string[] { "Contains", "StartsWith", "EndsWith", "NotContains", "NotStartsWith", "NotEndsWith" }.Contains(name)) return string.Empty;
                object val = string.Empty;
                memberName = obj.Member.Name;
                switch (name)
                {
                    case "NotContains":
                        // The Not forms read the pattern text from the second argument and the
                        // others from the first, because the string member itself is obj. Example:
                        // x.Name.StartsWith("ab") yields the pattern ab%.
                        val = string.Format("%{0}%", Extention.Compile(args[1]));
                        break;
                    case "Contains":
                        val = string.Format("%{0}%", Extention.Compile(args[0]));
                        break;
                    case "NotStartsWith":
                        val = string.Format("{0}%", Extention.Compile(args[1]));
                        break;
                    case "StartsWith":
                        val = string.Format("{0}%", Extention.Compile(args[0]));
                        break;
                    case "NotEndsWith":
                        val = string.Format("%{0}", Extention.Compile(args[1]));
                        break;
                    case "EndsWith":
                        val = string.Format("%{0}", Extention.Compile(args[0]));
                        break;
                }
                // One parameter holds the whole pattern and is named by column plus counter, so
                // the value never enters the SQL text.
                DbParameters.Add(provider.NewParameter(memberName + i, val));
                if (name.StartsWith("Not"))
                    sql = string.Format("{0} NOT LIKE {1}{2}", string.Format(provider.FieldFormat, memberName), provider.ParameterFormat, memberName + i);
                else
                    sql = string.Format("{0} LIKE {1}{2}", string.Format(provider.FieldFormat, memberName), provider.ParameterFormat, memberName + i);
                i++;

            }
            return sql;
        }
        /// <summary>
        /// Translates one comparison. The left side must be a member, or a conversion wrapping one,
        /// as in (int)x.Status == 1. The right side is passed to Extention.Compile, and its value
        /// becomes a parameter. A comparison written the other way round, such as 18 &lt;= x.Age,
        /// returns an empty string, and so does any other node type.
        /// </summary>
        protected string BuildSimpleCondition(Expression exp)
        {
            BinaryExpression be = null;
            string symbol = string.Empty;
            string fieldName = string.Empty;
            string sql = string.Empty;
            switch (exp.NodeType)
            {
                case ExpressionType.Equal: be = (BinaryExpression)exp; symbol = "="; break;
                case ExpressionType.GreaterThan: be = (BinaryExpression)exp; symbol = ">"; break;
                case ExpressionType.GreaterThanOrEqual: be = (BinaryExpression)exp; symbol = ">="; break;
                case ExpressionType.LessThan: be = (BinaryExpression)exp; symbol = "<"; break;
                case ExpressionType.LessThanOrEqual: be = (BinaryExpression)exp; symbol = "<="; break;
                case ExpressionType.NotEqual: be = (BinaryExpression)exp; symbol = "<>"; break;
                case ExpressionType.ExclusiveOr: break;
                case ExpressionType.Invoke: break;
                case ExpressionType.Lambda: break;
                case ExpressionType.LeftShift: break;
            }
            if (!string.IsNullOrEmpty(symbol) && (be.Left is MemberExpression || be.Left is UnaryExpression))
            {
                if (be.Left is UnaryExpression)
                    fieldName = ((MemberExpression)((UnaryExpression)be.Left).Operand).Member.Name;
                else
                    fieldName = ((MemberExpression)be.Left).Member.Name;
                var val = Extention.Compile(be.Right);
                // A comparison with NULL never matches, so equality with null becomes IS (NOT) NULL.
                if (val == null && (symbol == "=" || symbol == "<>"))
                    return string.Format("{0} IS {1}NULL", string.Format(provider.FieldFormat, fieldName), symbol == "=" ? "" : "NOT ");
                // Example: x.Age >= 18 with i at 2 adds the parameter Age2 = 18 and renders the
                // Age column, >=, then ParameterFormat followed by Age2.
                DbParameters.Add(provider.NewParameter(fieldName + i, val));
                sql = string.Format("{0} {1} {2}{3}", string.Format(provider.FieldFormat, fieldName), symbol, provider.ParameterFormat, fieldName + i);
                i++;
            }
            return sql;
        }
        /// <summary>
        /// Dispatches on node type: AND and OR go to BuildAndOr, method calls to BuildCall, and
        /// everything else to BuildSimpleCondition. Because it is virtual, it can be overridden to
        /// translate more node types.
        /// </summary>
        protected virtual string BuildWhere(Expression exp)
        {
            MethodCallExpression m = null;
            if (exp.NodeType == ExpressionType.AndAlso || exp.NodeType == ExpressionType.OrElse)
                return BuildAndOr(exp);
            else if (exp.NodeType == ExpressionType.Call)
            {
                //上面代码得到一个MethodCallExpression实例，接着做分析
                m = (MethodCallExpression)exp;
                //得到MethodName
                string name = m.Method.Name;
                //对我封装好的几个方法进行分解并调用相应的分析方法

                //如果是象GE("Price",50)这种情况
                //   m.Object为null,而m.Arguments中保存了参数
                //如果是象T.Price.GE(50)这种情况
                //   m.Object中保存了Member，m.Arguments中保存了参数
                var expr = (MemberExpression)m.Object;
                if (expr == null)
                    expr = (MemberExpression)m.Arguments[0];
                // The full argument list is passed on, and BuildCall picks the column and value
                // arguments by position.
                return BuildCall(name, expr, m.Arguments);
            }
            else
                return BuildSimpleCondition(exp);

        }
        /// <summary>
        /// Renders an expression from an update or insert binding. Binary nodes recurse with
        /// GetOperator between the two sides, and members of the lambda parameter p become columns.
        /// A static member, a captured variable, or a member reached through another member not
        /// named p is evaluated into a Field parameter, and so are constants and any other node.
        /// </summary>
        protected string GetRight(Expression exp, string p)
        {
            string right = string.Empty;
            if (exp is BinaryExpression)
            {
                BinaryExpression b = (BinaryExpression)exp;
                right = GetRight(b.Left, p) + GetOperator(b.NodeType) + GetRight(b.Right, p);
            }
            else if (exp is MemberExpression)
            {
                MemberExpression m = (MemberExpression)exp;
                if (m.Expression == null || m.Expression.NodeType == ExpressionType.Constant || (m.Expression.NodeType == ExpressionType.MemberAccess && ((MemberExpression)m.Expression).Member.Name != p))
                {
                    right = "Field" + i;
                    i++;
                    DbParameters.Add(provider.NewParameter(right, Extention.Compile(m)));
                    right = provider.ParameterFormat + right;
                }
                else
                {
                    right = string.Format("{0}", string.Format(provider.FieldFormat, m.Member.Name));
                }
            }
            else if (exp is ConstantExpression)
            {
                ConstantExpression c = (ConstantExpression)exp;

                // Field names share the counter i with the where parameters, so no number is
                // reused within one builder.
                right = "Field" + i;
                i++;
                DbParameters.Add(provider.NewParameter(right, c.Value));
                right = provider.ParameterFormat + right;
            }
            else
            {
                right = "Field" + i;
                i++;
                DbParameters.Add(provider.NewParameter(right, Extention.Compile(exp)));
                right = provider.ParameterFormat + right;
            }
            return right;
        }
        /// <summary>
        /// Maps the four arithmetic operators to SQL text padded with spaces; other node types
        /// return an empty string.
        /// </summary>
        private static string GetOperator(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Add: return " + ";
                case ExpressionType.Subtract: return " - ";
                case ExpressionType.Divide: return " / ";
                case ExpressionType.Multiply: return " * ";
            }
            return string.Empty;
        }

    }
}
