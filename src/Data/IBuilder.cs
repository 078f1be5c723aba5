/*
 * Describes a chainable SQL builder: each Build, ordering, paging and aggregate method returns the
 * builder, and the accumulated text is read from SQL with its values gathered in DbParameters.
 * Type picks which statement SQL renders, and callers set it before building an insert.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;

namespace Simple.Data
{
    /// <summary>
    /// The SQL builder that Query&lt;T&gt; drives; each dialect's builder implements it.
    /// </summary>
    public interface IBuilder<T>
    {
        SqlType Type { get; set; }
        string SQL { get; }
        List<DbParameter> DbParameters { get; }
        PropertyInfo PrimaryKey { get; }
        string SEQ { get; }
        void SetPrimaryKey(T item, object obj);
        IBuilder<T> BuildWhere(string cond);
        IBuilder<T> BuildWhere(Expression<Func<T, bool>> predicate);
        IBuilder<T> BuildUpdate(Expression<Func<T, object>> pars);
        /// <summary>
        /// Keys are prefix plus property name, so "p_Age" with prefix "p_" fills Age.
        /// </summary>
        IBuilder<T> BuildUpdate(NameValueCollection col, string prefix);
        IBuilder<T> BuildUpdate(T item);
        IBuilder<T> BuildInsert(Expression<Func<T, object>> pars);
        IBuilder<T> BuildInsert(NameValueCollection col, string prefix);
        IBuilder<T> BuildInsert(T item);
        IBuilder<T> Top(int n);
        IBuilder<T> GroupBy(params string[] group);
        IBuilder<T> GroupBy<K>(Expression<Func<T, K>> group);
        /// <summary>
        /// The text goes into ORDER BY as given, such as "Name ASC".
        /// </summary>
        IBuilder<T> OrderBy(string fieldAndType);
        IBuilder<T> OrderBy<K>(Expression<Func<T, K>> sort);
        IBuilder<T> OrderByDescending<K>(Expression<Func<T, K>> sort);
        IBuilder<T> Random();
        IBuilder<T> Select(params string[] fields);
        IBuilder<T> Select(Expression<Func<T, object>> selector);
        IBuilder<T> Distinct();
        /// <summary>
        /// pageIndex counts from 1: (3, 10) selects rows 21 through 30.
        /// </summary>
        IBuilder<T> GetRange(int pageIndex, int pageSize);
        IBuilder<T> Max<K>(Expression<Func<T, K>> field);
        IBuilder<T> Min<K>(Expression<Func<T, K>> field);
        IBuilder<T> Sum<K>(Expression<Func<T, K>> field);
        IBuilder<T> Avg<K>(Expression<Func<T, K>> field);
    }
}
