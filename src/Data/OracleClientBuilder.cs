/*
 * Turns the shared SqlBuilder clause fields into Oracle SQL text. Query calls the builder methods
 * that fill sqlWhere, sqlOrderBy, sqlTop, sqlPage and the rest and set Type. The SQL getter then
 * assembles one statement for that Type, wrapping a SELECT first in the Top filter and then in the
 * paging template. Day comparisons in lambda predicates become to_date expressions, and other
 * calls go to the base BuildCall.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;

namespace Simple.Data
{
    public class OracleClientBuilder<T> : SqlBuilder<T>, IBuilder<T>
    {

        public OracleClientBuilder(Db provider)
            : base(provider)
        {
        }


        public IBuilder<T> GetRange(int pageIndex, int pageSize) 
        {
            // The doubled braces survive Format as a literal {0}, which the SQL getter fills with
            // the inner SELECT. Page 3 of size 10 gives ROWNUM < 31 and RN > 20, so rows 21 to 30
            // come back, and pageIndex counts from 1.
            sqlPage = string.Format(@"
SELECT * FROM 
(
SELECT A.*, ROWNUM RN 
FROM ({{0}}) A 
WHERE ROWNUM < {1}
)
WHERE RN > {0}", (pageIndex - 1) * pageSize ,pageSize * pageIndex + 1);
            return this;
        }

        public override IBuilder<T> Random()
        {
            // Alone it starts a new ORDER BY; after existing sort fields it only breaks ties.
            if(string.IsNullOrEmpty(sqlOrderBy))
                sqlOrderBy = "ORDER BY dbms_random.value()";
            else
                sqlOrderBy += ", dbms_random.value()";
            return this;
        }

        public override IBuilder<T> Top(int n)
        {
            // Applied to the ordered inner SELECT wrapped as a subquery, so the limit keeps the
            // first n rows in sqlOrderBy order.
            sqlTop = " WHERE ROWNUM <= " + n + "  ORDER BY ROWNUM ASC";
            return this;
        }

        public new string SQL
        {
            get
            {
                string SqlCmd = string.Empty;
                // Any Type not listed yields an empty string.
                switch (this.Type)
                {
                    case SqlType.Delete:
                        SqlCmd = string.Format("DELETE FROM {0} {1}", TableMetadata.Name, sqlWhere);
                        break;
                    case SqlType.Update:
                        SqlCmd = string.Format("UPDATE {0}  SET {1} {2}", TableMetadata.Name, sqlUpdate, sqlWhere);
                        break;
                    case SqlType.Insert:
                        SqlCmd = string.Format("INSERT INTO {0} ({1}) VALUES ({2}) {3}", TableMetadata.Name, sqlInsert, sqlInsertVal, sqlResult);
                        break;
                    case SqlType.Count:
                        SqlCmd = string.Format("SELECT COUNT(1) FROM {0} {1}", TableMetadata.Name, sqlWhere);
                        break;
                    case SqlType.Select:
                        sqlField = sqlField.Trim(new char[] { ',' });
                        SqlCmd = string.Format("SELECT {0} {1} FROM {2} {3} {4} {5}", sqlDistinct, sqlField, TableMetadata.Name, sqlWhere, sqlGroupBy, sqlOrderBy);
                        // Top wraps first and the paging template wraps that, so with both set a
                        // page is taken from within the first n rows.
                        if (!string.IsNullOrEmpty(sqlTop))
                            SqlCmd = string.Format("SELECT * FROM ({0}) {1}", SqlCmd, sqlTop);
                        if (!string.IsNullOrEmpty(sqlPage))
                            SqlCmd = string.Format(sqlPage, SqlCmd);
                        break;
                }
                return SqlCmd;
            }
        }

        protected override string BuildWhere(Expression exp)
        {
            MethodCallExpression callExp = null;
            if (exp.NodeType == ExpressionType.AndAlso || exp.NodeType == ExpressionType.OrElse)
                return BuildAndOr(exp);
            else if (exp.NodeType == ExpressionType.Call)
            {
                // Static calls have no target, so the member comes from the first argument; a
                // target that is not a member access fails the cast.
                callExp = (MethodCallExpression)exp;
                string name = callExp.Method.Name;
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
            // True for the five Day* names only.
            if (!(!new[] { "DayEqual", "DayGreaterThan", "DayGreaterThanOrEqual", "DayLessThan", "DayLessThanOrEqual" }.Contains(name)))
            {
                property = ((MemberExpression)args[0]).Member.Name;
                // The second argument's Compile() result must be a DateTime; only its date part
                // goes into the literal, so the time of day is ignored.
                string dateValue = ((DateTime)args[1].Compile()).ToString("yyyy-MM-dd");
                switch (name)
                {
                    case "DayEqual":
                        // Both sides go through to_date with the same mask, and the property name
                        // is written as the column name as is.
                        return string.Format("to_date({0},'yyyy-mm-dd')=to_date('{1}','yyyy-mm-dd') ", property, dateValue);
                    case "DayGreaterThan":
                        return string.Format("to_date({0},'yyyy-mm-dd')>to_date('{1}','yyyy-mm-dd') ", property, dateValue);
                    case "DayGreaterThanOrEqual":
                        return string.Format("to_date({0},'yyyy-mm-dd')>=to_date('{1}','yyyy-mm-dd') ", property, dateValue);
                    case "DayLessThan":
                        return string.Format("to_date({0},'yyyy-mm-dd')<to_date('{1}','yyyy-mm-dd') ", property, dateValue);
                    case "DayLessThanOrEqual":
                        return string.Format("to_date({0},'yyyy-mm-dd')<=to_date('{1}','yyyy-mm-dd') ", property, dateValue);
                }
                return string.Empty;
            }
            else
                return base.BuildCall(name, obj, args);
        }
    }
}
