/*
 * Adds SQL Server specifics on top of SqlBuilder: paging templates, identity readback after
 * INSERT, WHERE accumulation from lambdas and DATEDIFF-based day comparisons. All other SQL text
 * comes from the base builder.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;

namespace Simple.Data
{
    public class SqlClientBuilder<T> : SqlBuilder<T>, IBuilder<T>
    {

        public SqlClientBuilder(Db provider)
            : base(provider)
        {
        }


        /// <summary>
        /// Sql2005分页实现
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">页大小</param>
        /// <returns></returns>
        public IBuilder<T> GetRange(int pageIndex, int pageSize)
        {
            // pageIndex counts from 1, so page 3 of size 10 keeps rowNum 21 to 30 (rowNum > 20 AND
            // rowNum < 31); the $ markers are not replaced in this class.
            sqlPage = string.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER ($OrderBy) AS rowNum, $_SELECT) AS v WHERE rowNum>{0} AND rowNum<{1}",
                (pageIndex - 1) * pageSize, pageSize * pageIndex + 1);
            return this;
        }


        /// <summary>
        /// Sql2000分页实现
        /// </summary>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">页大小</param>
        /// <returns></returns>
        public IBuilder<T> GetRange2000(int pageIndex, int pageSize)
        {
            // Nested TOP form: page 3 of size 10 takes TOP 30 inside and TOP 10 of those outside.
            sqlPage = string.Format("SELECT * FROM (SELECT TOP {0} * FROM (SELECT TOP {1} $_SELECT $OrderBy) as v $_OrderBy) as vv $OrderBy", pageSize, pageSize * pageIndex);
            return this;
        }

        /// <summary>
        /// 获取自增标识符
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override IBuilder<T> BuildInsert(T item)
        {
            IBuilder<T> bd = base.BuildInsert(item);
            // The leading space keeps the appended query separate from the INSERT, so
            // ExecuteScalar in Query.Insert returns the new identity value.
            sqlResult += " select SCOPE_IDENTITY()";
            return bd;
        }


        public override IBuilder<T> BuildWhere(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null)
                return this;
            // The first condition opens the clause and later ones are joined with AND, so chained
            // Where calls must all hold.
            if (string.IsNullOrEmpty(sqlWhere))
                sqlWhere = string.Format(" WHERE {0}", BuildWhere(predicate.Body));
            else
                sqlWhere += " AND " + BuildWhere(predicate.Body);
            // An empty condition on the first call would leave a bare " WHERE ", so the clause is
            // cleared to null instead.
            if (sqlWhere == " WHERE ")
                sqlWhere = null;
            return this;
        }

        protected override string BuildWhere(Expression exp)
        {
            MethodCallExpression callExp = null;
            if (exp.NodeType == ExpressionType.AndAlso || exp.NodeType == ExpressionType.OrElse)
                return BuildAndOr(exp);
            else if (exp.NodeType == ExpressionType.Call)
            {
                callExp = (MethodCallExpression)exp;
                string name = callExp.Method.Name;
                // Static calls have no target object, so the member is taken from the first
                // argument.
                MemberExpression obj = (MemberExpression)callExp.Object;
                if (obj == null)
                    obj = (MemberExpression)callExp.Arguments[0];
                return BuildCall(name, obj, callExp.Arguments);
            }
            else
                return BuildSimpleCondition(exp);
        }

        protected override string BuildCall(string name, MemberExpression obj, ReadOnlyCollection<Expression> args)
        {
            string property = string.Empty;
            // True for the five Day* names only; any other method goes to the base BuildCall.
            if (!(!new[] { "DayEqual", "DayGreaterThan", "DayGreaterThanOrEqual", "DayLessThan", "DayLessThanOrEqual" }.Contains(name)))
            {
                property = ((MemberExpression)args[0]).Member.Name;
                string dateValue = ((DateTime)args[1].Compile()).ToString("yyyy-MM-dd");
                switch (name)
                {
                    case "DayEqual":
                        // DATEDIFF(d, day, column) counts day boundaries from the given day to the
                        // column value, so =0 means the same calendar day and >0 a later one; the
                        // property name is written as the column.
                        return string.Format("DATEDIFF(d,'{0}',{1})=0 ", dateValue, property);
                    case "DayGreaterThan":
                        return string.Format("DATEDIFF(d,'{0}',{1})>0 ", dateValue, property);
                    case "DayGreaterThanOrEqual":
                        return string.Format("DATEDIFF(d,'{0}',{1})>=0 ", dateValue, property);
                    case "DayLessThan":
                        return string.Format("DATEDIFF(d,'{0}',{1})<0 ", dateValue, property);
                    case "DayLessThanOrEqual":
                        return string.Format("DATEDIFF(d,'{0}',{1})<=0 ", dateValue, property);
                }
                return string.Empty;
            }
            else
                return base.BuildCall(name, obj, args);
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
