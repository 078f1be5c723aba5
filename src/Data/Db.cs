/*
 * Wraps an ADO.NET provider factory, chosen by provider name, and runs SQL text through it,
 * returning row counts, scalars, DataSets or readers. CreateFactory fixes the provider type,
 * parameter prefix, field quoting and final connection string. Every execute path goes through
 * PrepareCommand, which either opens a fresh connection via CreateConnection or borrows the
 * connection of a given transaction. Without a transaction the connection is closed once the call
 * ends (for readers, when the reader closes); with one, the caller keeps ownership. String helpers
 * build SQL fragments that switch between an Oracle form and a T-SQL-style default, and the paged
 * query counts rows before fetching one page.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Web;

namespace Simple.Data
{
    /// <summary>
    /// The shared instance comes from the application configuration; the public constructors build
    /// independent instances for any other connection settings.
    /// </summary>
    public class Db
    {
        /// <summary>
        /// Set only by CreateFactory; every command, connection, data adapter and parameter is
        /// created from it.
        /// </summary>
        private DbProviderFactory factory;

        public ProviderType Type { get; set; }

        public string ProviderName { get; private set; }

        /// <summary>
        /// Prefix that NewParameter puts before parameter names: '@' for SQLite and the default
        /// case, ':' for Oracle, '?' for OleDb.
        /// </summary>
        public string ParameterFormat { get; private set; }

        /// <summary>
        /// Format used to quote a column name; starts as '[{0}]' and becomes a bare '{0}' for
        /// Oracle.
        /// </summary>
        public string FieldFormat { get; set; }

        /// <summary>
        /// After CreateFactory this holds the final string given to connections; for SQLite and
        /// OleDb the configured value is treated as a file path and wrapped in a pattern.
        /// </summary>
        public string ConnectionString { get; set; }


        /// <summary>
        /// Holder for the lazily built shared instance: the empty static constructor keeps the
        /// field from being initialised before Nested is first touched, and the CLR runs type
        /// initialisation once, so Db is created on the first read of Db.Instance.
        /// </summary>
        private class Nested
        {
            static Nested()
            {
            }
            internal static readonly Db Instance = new Db();
        }

        public static Db Instance
        {
            get
            {
                return Nested.Instance;
            }
        }

        /// <summary>
        /// Reads the connection string entry at index 1, so at least two entries must be visible to
        /// ConfigurationManager; with fewer it throws a DataException, which reaches the caller of
        /// Db.Instance wrapped in a TypeInitializationException.
        /// </summary>
        private Db()
        {
            // Set before CreateFactory so the Oracle case can override it.
            FieldFormat = "[{0}]";
            var connectionSetting = ConfigurationManager.ConnectionStrings;
            if (connectionSetting.Count > 1)
            {
                var connSetting = connectionSetting[1];
                CreateFactory(connSetting.ProviderName, connSetting.ConnectionString);
            }
            else
            {
                throw new DataException("config error");
            }
        }

        public Db(ConnectionStringSettings connSetting)
            : this(connSetting.ProviderName, connSetting.ConnectionString)
        {
        }

        public Db(string providerName, string connectionString)
        {
            FieldFormat = "[{0}]";
            CreateFactory(providerName, connectionString);
        }

        /// <summary>
        /// Returns an already opened connection that the caller, or the execute method that
        /// requested it, must close. If Open fails, the connection is disposed and the error is
        /// rethrown wrapped, with the provider name appended to the message.
        /// </summary>
        public DbConnection CreateConnection()
        {
            var conn = factory.CreateConnection();
            conn.ConnectionString = ConnectionString;
            try
            {
                conn.Open();
            }
            catch (Exception exception)
            {
                conn.Dispose();
                throw new Exception("数据库登录失败" + ProviderName, exception);
            }
            return conn;
        }

        public Query<T> Query<T>()
        {
            return new Query<T>(this);
        }

        /// <summary>
        /// Assigns ProviderName and ConnectionString first, because the SQLite and OleDb cases
        /// rebuild ConnectionString from that raw value. HttpContext.Current is null outside a web
        /// request, and file paths are then used as given.
        /// </summary>
        private void CreateFactory(string providerName, string connectionString)
        {
            ProviderName = providerName;
            ConnectionString = connectionString;
            var context = HttpContext.Current;
            switch (providerName)
            {
                case "System.Data.SQLite":
                    Type = ProviderType.SQLite;
                    // Loads the factory type by assembly and type name through Activator, so the
                    // provider assembly only has to be resolvable at run time.
                    factory = (DbProviderFactory)Activator.CreateInstance(providerName, providerName + ".SQLiteFactory").Unwrap();
                    ParameterFormat = "@";

                    const String sqlitePattern = @"data source = {0}";
                    String path = ConnectionString;
                    if (context != null)
                    {
                        // Maps a virtual path such as '~/App_Data/x.db' to a physical file path
                        // before it goes into the pattern.
                        path = context.Server.MapPath(ConnectionString);
                    }
                    ConnectionString = String.Format(sqlitePattern, path);
                    break;
                case "System.Data.OracleClient":
                    Type = ProviderType.OracleClient;
                    factory = DbProviderFactories.GetFactory(providerName);
                    ParameterFormat = ":";
                    FieldFormat = "{0}";
                    ConnectionString = ConnectionString;
                    break;

                case "System.Data.OleDb":
                    Type = ProviderType.OleDb;
                    factory = OleDbFactory.Instance;
                    ParameterFormat = "?";
                    const String pattern = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0}";
                    String oleDbPath = ConnectionString;
                    if (context != null)
                    {
                        oleDbPath = context.Server.MapPath(ConnectionString);
                    }
                    ConnectionString = String.Format(pattern, oleDbPath);
                    break;

                // Any other name goes through the registered factories, and GetFactory throws if
                // the name is not registered; Type keeps whatever value it already had.
                default:
                    factory = DbProviderFactories.GetFactory(providerName);
                    ParameterFormat = "@";
                    ConnectionString = ConnectionString;
                    break;

            }
        }

        /// <summary>
        /// Pages a query: count receives the number of matching rows, then page pageIndex (1-based)
        /// of pageSize rows, sorted by order, is fetched; a pageSize of 0 returns all rows.
        /// Dispatch is on ProviderName, so only the Oracle client name gets ROWNUM paging and every
        /// other provider gets the ROW_NUMBER form.
        /// </summary>
        public DataSet ExecuteDataSet(String field, String table, String where, String order, Int32 pageIndex, Int32 pageSize, out Int32 count)
        {
            switch (ProviderName)
            {
                case "System.Data.OracleClient":
                    return ExecuteOracleClientDataSet(field, table, where, order, pageIndex, pageSize, out count);

                default:
                    return ExecuteSQLClientDataSet(field, table, where, order, pageIndex, pageSize, out count);

            }


        }


        /// <summary>
        /// For Oracle the text is parsed with DateTime.Parse, so null or unparsable input throws.
        /// Otherwise the text is quoted with embedded single quotes doubled, so O'x becomes 'O''x',
        /// and null becomes ''.
        /// </summary>
        public String GetDateTime(String datetime)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format(" to_date('{0}','yyyy-mm-dd hh24:mi:ss')", DateTime.Parse(datetime).ToString("yyyy-MM-dd HH:mm:ss"));
                default:
                    return "'" + (datetime ?? "").Replace("'", "''") + "'";
            }
        }

        /// <summary>
        /// Both branches format to 24-hour 'yyyy-MM-dd HH:mm:ss'; only Oracle wraps the text in
        /// to_date.
        /// </summary>
        public String GetDateTime(DateTime datetime)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format(" to_date('{0}','yyyy-mm-dd hh24:mi:ss')", datetime.ToString("yyyy-MM-dd HH:mm:ss"));
                default:
                    return "'" + datetime.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            }
        }
        /// <summary>
        /// Both arguments are inserted as raw SQL, so callers pass column expressions or already
        /// quoted literals.
        /// </summary>
        public String IsNull(String a, String defaultval)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("nvl({0},{1})", a, defaultval);
                default:
                    return String.Format("isnull({0},{1})", a, defaultval);
            }
        }
        /// <summary>
        /// Both forms yield 'yyyy-mm-dd' text: style 120 gives 'yyyy-mm-dd hh:mi:ss', and
        /// varchar(10) cuts it after the date.
        /// </summary>
        public String GetDay(String field)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("to_char({0},'yyyy-mm-dd')", field);
                default:
                    return String.Format("Convert(varchar(10),{0},120)", field);
            }
        }

        /// <summary>
        /// Returns the day of month, as two-digit text on Oracle and as a number from DATEPART
        /// elsewhere.
        /// </summary>
        public String GetDay2(String field)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("to_char({0},'dd')", field);
                default:
                    return String.Format("DATEPART(dd,{0})", field);
            }
        }

        /// <summary>
        /// Style 120 cut to 7 characters leaves 'yyyy-mm', matching the Oracle format.
        /// </summary>
        public String GetMonth(String field)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("to_char({0},'yyyy-mm')", field);
                default:
                    return String.Format("Convert(varchar(7),{0},120)", field);
            }
        }
        /// <summary>
        /// Builds the year, '-0' and the quarter number, so the third quarter gives a '-03' suffix
        /// after the year; field appears twice in the output.
        /// </summary>
        public String GetQuarter(String field)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("to_char({0},'yyyy') || '-0' || to_char({0},'q')", field);
                default:
                    return String.Format("DateName(year,{0}) + '-0' + DateName(quarter,{0})", field);
            }
        }
        public String GetYear(String field)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("to_char({0},'yyyy')", field);
                default:
                    return String.Format("DateName(year,{0})", field);
            }
        }
        public String SubString(String field, Int32 index, Int32 len)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("SUBSTR({0},{1},{2})", field, index, len);
                default:
                    return String.Format("SUBSTRING({0},{1},{2})", field, index, len);
            }
        }
        public String Plus()
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return " || ";
                default:
                    return " + ";
            }
        }
        /// <summary>
        /// len only affects the default branch; Oracle's TO_CHAR gets no length.
        /// </summary>
        public String ToChar(String field, Int32 len)
        {
            switch (Type)
            {
                case ProviderType.OracleClient:
                    return String.Format("TO_CHAR({0})", field);
                default:
                    return String.Format("CAST({0} as VARCHAR({1}))", field, len);
            }
        }

        /// <summary>
        /// ROWNUM is assigned as rows leave the inner ordered query, so the upper bound is applied
        /// there and the lower bound is applied outside on the aliased RN. With pageIndex 2 and
        /// pageSize 10, RN &gt; 10 and ROWNUM &lt; 21 keep rows 11 to 20; pageSize 0 makes the
        /// bounds 0 and Int32.MaxValue, keeping every row.
        /// </summary>
        DataSet ExecuteOracleClientDataSet(String field, String table, String where, String order, Int32 pageIndex, Int32 pageSize, out Int32 count)
        {
            var sql = "";
            if (!String.IsNullOrEmpty(where))
                where = "WHERE " + where;
            // The count uses the same table and where clause as the page query, so it is the total
            // across all pages.
            count = Convert.ToInt32(ExecuteScalar(String.Format("SELECT COUNT(1) FROM {0} {1}", table, where)));
            sql = String.Format(@"
SELECT * FROM 
(
SELECT A.*, ROWNUM RN 
FROM (SELECT {2} FROM {3} {4} ORDER BY {5}) A 
WHERE ROWNUM < {1}
)
WHERE RN > {0}", (pageIndex - 1) * pageSize, pageSize == 0 ? Int32.MaxValue : pageSize * pageIndex + 1, field, table, where, order);
            return ExecuteDataSet(sql);
        }
        /// <summary>
        /// Numbers the rows with ROW_NUMBER over order and keeps rowNum &gt; (pageIndex-1)*pageSize
        /// and &lt; pageSize*pageIndex+1, so pageIndex 3 with pageSize 20 keeps rows 41 to 60. With
        /// pageSize 0 the rowNum filter is dropped, and the rowNum column is returned alongside the
        /// fields.
        /// </summary>
        DataSet ExecuteSQLClientDataSet(String field, String table, String where, String order, Int32 pageIndex, Int32 pageSize, out Int32 count)
        {
            var sql = "";
            if (!String.IsNullOrEmpty(where))
                where = "where " + where;
            count = Convert.ToInt32(ExecuteScalar(String.Format("SELECT COUNT(1) FROM {0} {1}", table, where)));
            if (pageSize == 0)
            {
                sql = String.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER (order by {0}) AS rowNum, {1} FROM {2} {3}) AS v ",
                    order, field, table, where);

            }
            else
            {
                sql =
                    String.Format("SELECT * FROM (SELECT ROW_NUMBER() OVER (order by {2}) AS rowNum, {3} FROM {4} {5}) AS v WHERE rowNum>{0} AND rowNum<{1}"
                    , (pageIndex - 1) * pageSize, pageSize * pageIndex + 1, order, field, table, where);
            }
            return ExecuteDataSet(sql);
        }



        /// <summary>
        /// Without a transaction, PrepareCommand opens a new connection, which is closed here after
        /// success or after a DbException. With a transaction, its connection is used and left open
        /// for the caller to commit or roll back.
        /// </summary>
        public int ExecuteNonQuery(DbTransaction tran, CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            using (var cmd = factory.CreateCommand())
            {
                try
                {
                    PrepareCommand(cmd, tran, cmdType, cmdText, cmdParameters);
                    int val = cmd.ExecuteNonQuery();
                    // Detaches the parameters from this command so the same parameter objects can
                    // be added to another command.
                    cmd.Parameters.Clear();
                    if (tran == null) cmd.Connection.Close();
                    return val;
                }
                catch (DbException exception)
                {
                    if (tran == null) cmd.Connection.Close();
                    throw exception;
                }
            }
        }

        public int ExecuteNonQuery(CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            return this.ExecuteNonQuery(null, cmdType, cmdText, cmdParameters);
        }

        public int ExecuteNonQuery(CommandType cmdType, String cmdText)
        {
            // Passing null as the params array leaves cmdParameters null, and PrepareCommand then
            // adds no parameters.
            return this.ExecuteNonQuery(cmdType, cmdText, null);
        }
        public int ExecuteNonQuery(String cmdText)
        {
            return this.ExecuteNonQuery(CommandType.Text, cmdText);
        }

        /// <summary>
        /// Connection handling is the same as in ExecuteNonQuery; returns the first column of the
        /// first row as the provider gives it.
        /// </summary>
        public object ExecuteScalar(DbTransaction tran, CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            using (var cmd = factory.CreateCommand())
            {
                try
                {
                    PrepareCommand(cmd, tran, cmdType, cmdText, cmdParameters);
                    var val = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    if (tran == null) cmd.Connection.Close();
                    return val;
                }
                catch (DbException exception)
                {
                    if (tran == null) cmd.Connection.Close();
                    throw exception;
                }
            }
        }
        public object ExecuteScalar(CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            return this.ExecuteScalar(null, cmdType, cmdText, cmdParameters);
        }

        public object ExecuteScalar(CommandType cmdType, String cmdText)
        {
            return this.ExecuteScalar(cmdType, cmdText, null);
        }


        public object ExecuteScalar(String cmdText)
        {
            return this.ExecuteScalar(CommandType.Text, cmdText);
        }



        /// <summary>
        /// Fills a new DataSet through a data adapter built from the same factory, with the
        /// prepared command as its select command; connection handling matches ExecuteNonQuery.
        /// </summary>
        public DataSet ExecuteDataSet(DbTransaction tran, CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            using (var cmd = factory.CreateCommand())
            {
                try
                {
                    PrepareCommand(cmd, tran, cmdType, cmdText, cmdParameters);
                    using (var da = factory.CreateDataAdapter())
                    {
                        da.SelectCommand = cmd;
                        var ds = new DataSet();
                        da.Fill(ds);
                        cmd.Parameters.Clear();
                        if (tran == null) cmd.Connection.Close();
                        return ds;
                    }
                }
                catch (DbException exception)
                {
                    if (tran == null) cmd.Connection.Close();
                    throw exception;
                }
            }
        }
        public DataSet ExecuteDataSet(CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            return this.ExecuteDataSet(null, cmdType, cmdText, cmdParameters);
        }
        public DataSet ExecuteDataSet(CommandType cmdType, String cmdText)
        {
            return this.ExecuteDataSet(cmdType, cmdText, null);
        }
        public DataSet ExecuteDataSet(String cmdText)
        {
            return this.ExecuteDataSet(CommandType.Text, cmdText);
        }


        /// <summary>
        /// Returns an open reader. Without a transaction, CommandBehavior.CloseConnection ties the
        /// new connection to the reader, so the caller must close or dispose the reader to release
        /// the connection; with a transaction the connection stays open.
        /// </summary>
        public IDataReader ExecuteReader(DbTransaction tran, CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            using (var cmd = factory.CreateCommand())
            {
                try
                {
                    PrepareCommand(cmd, tran, cmdType, cmdText, cmdParameters);
                    var rdr = cmd.ExecuteReader(tran == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                    cmd.Parameters.Clear();
                    return rdr;
                }
                catch (DbException exception)
                {
                    if (tran == null) cmd.Connection.Close();
                    throw exception;
                }
            }
        }

        public IDataReader ExecuteReader(CommandType cmdType, String cmdText, params IDbDataParameter[] cmdParameters)
        {
            return this.ExecuteReader(null, cmdType, cmdText, cmdParameters);
        }

        public IDataReader ExecuteReader(CommandType cmdType, String cmdText)
        {
            return this.ExecuteReader(cmdType, cmdText, null);
        }

        public IDataReader ExecuteReader(String cmdText)
        {
            return this.ExecuteReader(CommandType.Text, cmdText);
        }




        /// <summary>
        /// DateTime.MinValue counts as no value and becomes null, which AddParameters later turns
        /// into DBNull for input parameters; the direction is set after the name, value and type.
        /// </summary>
        public DbParameter NewParameter(String name, DbType type, Object value, ParameterDirection direction)
        {
            if (type == DbType.DateTime && value is DateTime && (DateTime)value == DateTime.MinValue)
                value = null;
            var sqlPrams = NewParameter(name, type, value);
            sqlPrams.Direction = direction;
            return sqlPrams;
        }
        /// <summary>
        /// Sets DbType only after NewParameter(name, value) has assigned the value, so the explicit
        /// type is applied last.
        /// </summary>
        public DbParameter NewParameter(String name, DbType type, Object value)
        {
            if (type == DbType.DateTime && value is DateTime && (DateTime)value == DateTime.MinValue)
                value = null;
            var sqlPrams = NewParameter(name, value);
            sqlPrams.DbType = type;
            return sqlPrams;
        }
        public DbParameter NewParameter(String name, Object value)
        {
            if (value is DateTime)
            {
                if ((DateTime)value == DateTime.MinValue)
                {
                    value = null;
                }
            }
            var sqlPrams = factory.CreateParameter();
            sqlPrams.ParameterName = ParameterFormat + name;
            sqlPrams.Value = value;
            return sqlPrams;
        }


        /// <summary>
        /// When a transaction is given, the command must use that transaction's connection.
        /// Otherwise a freshly opened connection from CreateConnection is attached, and the calling
        /// execute method is responsible for closing it.
        /// </summary>
        void PrepareCommand(DbCommand cmd, DbTransaction tran, CommandType cmdType, String cmdText, IDbDataParameter[] cmdParameters)
        {
            if (tran != null)
            {
                cmd.Transaction = tran;
                cmd.Connection = tran.Connection;
            }
            else
            {
                cmd.Connection = CreateConnection();
            }
            cmd.CommandType = cmdType;
            cmd.CommandText = cmdText;
            if (cmdParameters != null) AddParameters(cmd, cmdParameters);
        }
        /// <summary>
        /// Skips null entries. A null value on an Input or InputOutput parameter is replaced with
        /// DBNull.Value so it is sent as SQL NULL, while Output and ReturnValue parameters keep
        /// null.
        /// </summary>
        void AddParameters(DbCommand cmd, IDbDataParameter[] cmdParameters)
        {
            foreach (var parameter in cmdParameters)
            {
                if (parameter != null)
                {
                    if ((parameter.Direction == ParameterDirection.InputOutput || parameter.Direction == ParameterDirection.Input) && parameter.Value == null)
                    {
                        parameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(parameter);
                }
            }
        }

    }
}
