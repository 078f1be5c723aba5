/*
 * Extension helpers that deduplicate sequences, turn IDataReader and DataTable rows into new T
 * objects, read the first column as int or long lists, and evaluate an expression tree to its
 * value. Row mapping matches public writable property names to column names and shares one
 * conversion rule: DBNull becomes null, generic property types use their first type argument,
 * enums go through Enum.ToObject, IConvertible values through Convert.ChangeType, and anything
 * else becomes its string. The reader and table overloads close or dispose their source once its
 * rows are read, so callers must not reuse it afterwards; the DataTable ToList skips this when the
 * table is null or has no rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

namespace Simple
{
    public static class Extention
    {
        /// <summary>
        /// Keeps the first occurrence of each item in source order, using List.Contains with
        /// default equality, so each item scans every item kept so far.
        /// </summary>
        public static List<T> Filter<T>(this IEnumerable<T> source)
        {
            List<T> list = new List<T>();
            foreach (T item in source)
            {
                if (list.Contains(item)) continue;
                list.Add(item);
            }
            return list;
        }
        /// <summary>
        /// !Contains; in a Query&lt;T&gt; lambda it becomes NOT IN.
        /// </summary>
        public static bool NotContains<T>(this List<T> list, T item)
        {
            return !list.Contains(item);
        }
        /// <summary>
        /// Deferred: nothing runs until the result is enumerated. HashSet.Add returns false for a
        /// key already seen, so only the first item per key is yielded; keys 1, 2, 1 yield the
        /// first and second items.
        /// </summary>
        public static IEnumerable<T> Distinct<T, K>(this IEnumerable<T> source, Func<T, K> keySelector)
        {
            HashSet<K> keys = new HashSet<K>();
            foreach (T item in source)
            {
                K key = keySelector(item);
                if (keys.Add(key))
                {
                    yield return item;
                }
            }
            yield break;
        }

        public static List<T> ToList<T>(this IDataReader reader)
        {
            List<T> list = new List<T>();
            PropertyInfo[] l_Properties = typeof(T).GetProperties();
            List<string> colNames = new List<string>();
            // Column names are lowered once here so properties match columns regardless of case.
            for (int i = 0; i < reader.FieldCount; i++)
                colNames.Add(reader.GetName(i).ToLower());

            while (reader.Read())
            {
                T item = Activator.CreateInstance<T>();
                foreach (PropertyInfo info in l_Properties)
                {
                    // Any failure while setting one property is swallowed, leaving that property
                    // at its default and moving on to the next.
                    try
                    {
                        if (!info.CanWrite) continue;
                        if (!colNames.Contains(info.Name.ToLower())) continue;
                        if (reader[info.Name] == DBNull.Value)
                        {
                            info.SetValue(item, null, null);
                            continue;
                        }
                        object val = null;
                        Type type = info.PropertyType;
                        // Nullable<int> becomes int here so Convert.ChangeType targets the
                        // underlying type.
                        if (type.IsGenericType) type = type.GetGenericArguments()[0];
                        // An enum property receives the enum member for the raw column value; a
                        // column value of 2 yields the member whose value is 2.
                        if (type.BaseType == typeof(Enum)) val = Enum.ToObject(type, reader[info.Name]);
                        else if (reader[info.Name] is IConvertible) val = Convert.ChangeType(reader[info.Name], type);
                        else val = reader[info.Name].ToString();
                        info.SetValue(item, val, null);
                    }
                    catch { }
                }
                list.Add(item);
            }
            // The reader is consumed to the end and closed here, so it cannot be read again by the
            // caller.
            reader.Close();
            reader.Dispose();
            return list;
        }
        public static List<int> ToIntList(this IDataReader reader)
        {
            List<int> list = new List<int>();
            while (reader.Read())
            {
                // Only the first column of each row is read; other columns are ignored.
                list.Add(Convert.ToInt32(reader[0]));
            }
            reader.Close();
            reader.Dispose();
            return list;
        }
        public static List<long> ToInt64List(this IDataReader reader)
        {
            List<long> list = new List<long>();
            while (reader.Read())
            {
                list.Add(Convert.ToInt64(reader[0]));
            }
            reader.Close();
            reader.Dispose();
            return list;
        }
        public static List<int> ToIntList(this DataTable table)
        {
            List<int> list = new List<int>();
            foreach (DataRow dr in table.Rows)
                list.Add(Convert.ToInt32(dr[0]));
            // Disposes the caller's table after copying the first column of every row.
            table.Dispose();
            return list;
        }
        public static List<long> ToInt64List(this DataTable table)
        {
            List<long> list = new List<long>();
            foreach (DataRow dr in table.Rows)
                list.Add(Convert.ToInt64(dr[0]));
            table.Dispose();
            return list;
        }
        public static List<T> ToList<T>(this DataTable table)
        {
            List<T> list = new List<T>();
            // A null or empty table returns an empty list and is not disposed.
            if (table == null || table.Rows.Count == 0) return list;
            Type Ts = typeof(T);
            PropertyInfo[] l_Properties = Ts.GetProperties();
            foreach (DataRow dr in table.Rows)
            {
                // Types in the System namespace, such as int or string, take each row's first
                // column by direct cast instead of property mapping.
                if (Ts.FullName.StartsWith("System."))
                {
                    list.Add((T)dr[0]);
                    continue;
                }

                T item = Activator.CreateInstance<T>();

                foreach (PropertyInfo info in l_Properties)
                {
                    // Unlike the reader version there is no try/catch, so a failed conversion
                    // propagates to the caller.
                    if (!table.Columns.Contains(info.Name) || !info.CanWrite) continue;
                    if (dr[info.Name] == DBNull.Value)
                    {
                        info.SetValue(item, null, null);
                        continue;
                    }
                    object val = null;
                    Type type = info.PropertyType;
                    if (type.IsGenericType) type = type.GetGenericArguments()[0];
                    if (type.BaseType == typeof(Enum)) val = Enum.ToObject(type, dr[info.Name]);
                    else if (dr[info.Name] is IConvertible) val = Convert.ChangeType(dr[info.Name], type);
                    else val = dr[info.Name].ToString();
                    info.SetValue(item, val, null);
                }
                list.Add(item);
            }
            table.Dispose();
            return list;
        }
        public static T ToEntity<T>(this DataRow dr)
        {
            PropertyInfo[] l_Properties = typeof(T).GetProperties();

            T item = Activator.CreateInstance<T>();

            foreach (PropertyInfo info in l_Properties)
            {
                // Missing columns, DBNull values and read-only properties are all skipped, leaving
                // those properties at their defaults; the row's table is left open.
                if (!dr.Table.Columns.Contains(info.Name) || dr[info.Name] == DBNull.Value || !info.CanWrite) continue;
                object val = null;
                Type type = info.PropertyType;
                if (type.IsGenericType) type = type.GetGenericArguments()[0];
                if (type.BaseType == typeof(Enum)) val = Enum.ToObject(type, dr[info.Name]);
                else if (dr[info.Name] is IConvertible) val = Convert.ChangeType(dr[info.Name], type);
                else val = dr[info.Name].ToString();
                info.SetValue(item, val, null);
            }
            return item;
        }

        public static object Compile(this Expression exp)
        {             
            // Constants need no compilation; a literal 5 returns 5 directly. Other nodes, such as
            // captured variables or member accesses, are wrapped in a parameterless lambda,
            // compiled and invoked to get their current value.
            if (exp is ConstantExpression) return ((ConstantExpression)exp).Value;

            // The CLR type name picks a strongly typed Func; String has no case here and reaches
            // the Func<string> at the end.
            switch (exp.Type.Name)
            {
                case "Int32":
                    return Expression.Lambda<Func<int>>(exp).Compile().Invoke();
                case "Int16":
                    return Expression.Lambda<Func<Int16>>(exp).Compile().Invoke();
                case "Int64":
                    return Expression.Lambda<Func<Int64>>(exp).Compile().Invoke();
                case "Byte":
                    return Expression.Lambda<Func<Byte>>(exp).Compile().Invoke();
                case "Double":
                    return Expression.Lambda<Func<double>>(exp).Compile().Invoke();
                case "Single":
                    return Expression.Lambda<Func<Single>>(exp).Compile().Invoke();
                case "Decimal":
                    return Expression.Lambda<Func<decimal>>(exp).Compile().Invoke();
                case "Boolean":
                    return Expression.Lambda<Func<Boolean>>(exp).Compile().Invoke();
                case "Guid":
                    return Expression.Lambda<Func<Guid>>(exp).Compile().Invoke();
                case "DateTime":
                    return Expression.Lambda<Func<DateTime>>(exp).Compile().Invoke();
                case "Nullable`1":
                    // DateTime? gets a typed delegate; other nullable types are compiled untyped
                    // and run through DynamicInvoke.
                    if (exp.Type.FullName.Contains("DateTime")) return Expression.Lambda<Func<DateTime?>>(exp).Compile().Invoke();
                    return Expression.Lambda(exp).Compile().DynamicInvoke();
                case "List`1":
                    // The element type is found by substring of the full generic type name; lists
                    // of element types not listed are invoked untyped.
                    if (exp.Type.FullName.Contains("System.Int32")) return Expression.Lambda<Func<List<int>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Int64")) return Expression.Lambda<Func<List<long>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Int16")) return Expression.Lambda<Func<List<short>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Byte")) return Expression.Lambda<Func<List<byte>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Double")) return Expression.Lambda<Func<List<double>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Single")) return Expression.Lambda<Func<List<float>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Decimal")) return Expression.Lambda<Func<List<decimal>>>(exp).Compile().Invoke();
                    if (exp.Type.FullName.Contains("System.Guid")) return Expression.Lambda<Func<List<Guid>>>(exp).Compile().Invoke();
                    return Expression.Lambda(exp).Compile().DynamicInvoke();
            }
            // Reached for every type name without a case, so the expression is expected to be of
            // type string.
            return Expression.Lambda<Func<string>>(exp).Compile().Invoke();
        }
    }
}
