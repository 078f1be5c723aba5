/*
 * Exercises the data layer against a temporary SQLite file: raw Db execution, transactions,
 * paging, insert, update and delete in expression, form-collection and object forms, where
 * translation, reading into entities, lists, data sets and readers, aggregates, and DataTable and
 * reader mapping. SQL Server, Oracle and OleDb builders are checked only by comparing generated
 * SQL text, never by running it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Simple.Data;
using Xunit;

namespace Simple.Tests
{
    /// <summary>
    /// DbTable maps Person to the people table; Article has no attribute and its SQL uses the class
    /// name.
    /// </summary>
    [DbTable("people")]
    public class Person
    {
        /// <summary>
        /// After Insert the new key is written back into ID.
        /// </summary>
        [PrimaryKey]
        public int ID { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string City { get; set; }
        /// <summary>
        /// Nullable, so a NULL column reads back as null; concatenated it prints as nothing.
        /// </summary>
        public int? Score { get; set; }
        /// <summary>
        /// Note has no column in people, yet inserting with it set still succeeds, so the attribute
        /// keeps it out of the generated insert.
        /// </summary>
        [ExtentionProperty]
        public string Note { get; set; }
    }

    public class Article
    {
        [PrimaryKey]
        public int ID { get; set; }
        public string Title { get; set; }
        public DateTime Created { get; set; }
    }

    public enum Level { Low = 1, High = 2 }

    /// <summary>
    /// Mapping target: a lower-case "score" column still fills Score, an int fills the Level enum,
    /// and Missing, matching no column, stays null.
    /// </summary>
    public class Row
    {
        public int? Score { get; set; }
        public Level Level { get; set; }
        public string Name { get; set; }
        public string Missing { get; set; }
    }

    /// <summary>
    /// xUnit builds a fresh instance per test, so each test has its own folder and database,
    /// removed in Dispose.
    /// </summary>
    public class DataTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "simple-data-" + Guid.NewGuid().ToString("N"));
        private readonly Db db;

        public DataTests()
        {
            Directory.CreateDirectory(folder);
            db = new Db("System.Data.SQLite", Path.Combine(folder, "test.db"));
            // AUTOINCREMENT gives IDs 1, 2, 3 in insert order, which expected results rely on.
            db.ExecuteNonQuery("CREATE TABLE [people] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT, [Age] INTEGER, [City] TEXT, [Score] INTEGER)");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Adds Ann 30, Bob 40 and Cyd 50, receiving IDs 1 to 3.
        /// </summary>
        private void Seed()
        {
            foreach (var p in new[] { "Ann:30", "Bob:40", "Cyd:50" })
                db.Query<Person>().Insert(new Person { Name = p.Split(':')[0], Age = int.Parse(p.Split(':')[1]) });
        }

        /// <summary>
        /// Ordering by ID makes the names come back in insert order.
        /// </summary>
        private List<string> Names(Expression<Func<Person, bool>> predicate)
        {
            return db.Query<Person>().Where(predicate).OrderBy(x => x.ID).ToList().Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Collapses whitespace runs so builder output compares regardless of line breaks and
        /// indentation.
        /// </summary>
        private static string Flat(string sql)
        {
            return Regex.Replace(sql, @"\s+", " ").Trim();
        }

        [Fact]
        public void RoundTripThroughDbAndQuery()
        {
            var ann = new Person { Name = "Ann", Age = 30 };
            Assert.True(db.Query<Person>().Insert(ann));
            Assert.True(db.Query<Person>().Insert(new Person { Name = "Bob", Age = 40 }));
            Assert.Equal(1, ann.ID);

            var rows = db.Query<Person>().Where(x => x.Age >= 30).OrderBy(x => x.Name).ToList();
            Assert.Equal(new[] { "Ann", "Bob" }, rows.Select(x => x.Name).ToArray());
            Assert.Equal(2, db.Query<Person>().Count());
        }

        [Fact]
        public void DbExecutesWithParameters()
        {
            Assert.Equal(1, db.ExecuteNonQuery(CommandType.Text, "INSERT INTO people (Name, Age) VALUES (@n, @a)",
                db.NewParameter("n", "Ann"), db.NewParameter("a", 30)));
            // SQLite hands back INTEGER as a long, hence 30L.
            Assert.Equal(30L, db.ExecuteScalar(CommandType.Text, "SELECT Age FROM people WHERE Name=@n", db.NewParameter("n", "Ann")));
            var ds = db.ExecuteDataSet(CommandType.Text, "SELECT * FROM people WHERE Age>@a", db.NewParameter("a", 20));
            Assert.Equal("Ann", ds.Tables[0].Rows[0]["Name"]);
            using (var reader = db.ExecuteReader(CommandType.Text, "SELECT Name FROM people WHERE ID=@id", db.NewParameter("id", 1)))
            {
                Assert.True(reader.Read());
                Assert.Equal("Ann", reader.GetString(0));
            }
            // Provider errors surface as exceptions from ExecuteNonQuery.
            Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery("SELECT * FROM nothing_here"));
        }

        [Fact]
        public void TransactionRollsBackAndCommits()
        {
            // Runs the same steps twice, rolling back then committing, so the table holds 0 rows
            // after the first pass and 1 after the second.
            foreach (var commit in new[] { false, true })
            {
                using (var conn = db.CreateConnection())
                using (var tran = conn.BeginTransaction())
                {
                    Assert.True(db.Query<Person>().AttachDbTrans(tran).Insert(new Person { Name = "T", Age = 1 }));
                    // Queries attached to the transaction see its uncommitted insert.
                    Assert.Single(db.Query<Person>().AttachDbTrans(tran).ToList());
                    // A failing statement inside the transaction does not stop the later Commit
                    // from keeping the insert.
                    Assert.ThrowsAny<Exception>(() => db.ExecuteNonQuery(tran, CommandType.Text, "SELECT * FROM nothing_here"));
                    // The reader is closed before the transaction ends.
                    db.Query<Person>().AttachDbTrans(tran).ToDataReader().Close();
                    if (commit) tran.Commit(); else tran.Rollback();
                }
                Assert.Equal(commit ? 1 : 0, db.Query<Person>().Count());
            }
        }

        [Fact]
        public void PagedDataSetReturnsPageAndCount()
        {
            Seed();
            int count;
            // Age DESC orders Cyd, Bob, Ann; page 2 of size 2 holds only Ann, while count reports
            // all 3 matching rows.
            var ds = db.ExecuteDataSet("Name", "people", "Age > 20", "Age DESC", 2, 2, out count);
            Assert.Equal(3, count);
            Assert.Equal("Ann", ds.Tables[0].Rows.Cast<DataRow>().Single()["Name"]);
        }

        [Fact]
        public void InstanceReadsTheConfigFile()
        {
            // Instance must resolve to the SQLite provider here for the probe table to work.
            Assert.Equal("System.Data.SQLite", Db.Instance.ProviderName);
            Assert.Equal(ProviderType.SQLite, Db.Instance.Type);
            Db.Instance.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS probe (v INTEGER)");
            Assert.Equal(0L, Db.Instance.ExecuteScalar("SELECT COUNT(1) FROM probe"));
        }

        [Fact]
        public void DialectHelpersFollowTheProvider()
        {
            // These Db objects only build SQL fragments; no statement runs, so a dummy connection
            // string is enough.
            var oracle = new Db("System.Data.OracleClient", "Data Source=none");
            var sql = new Db("System.Data.SqlClient", "Data Source=none");
            Assert.Equal(" to_date('2024-05-06 07:08:09','yyyy-mm-dd hh24:mi:ss')", oracle.GetDateTime(new DateTime(2024, 5, 6, 7, 8, 9)));
            Assert.Equal("'2024-05-06 07:08:09'", sql.GetDateTime(new DateTime(2024, 5, 6, 7, 8, 9)));
            // The string overload quotes its value and doubles inner apostrophes.
            Assert.Equal("'it''s'", sql.GetDateTime("it's"));
            Assert.Equal("nvl(a,0)", oracle.IsNull("a", "0"));
            Assert.Equal("isnull(a,0)", sql.IsNull("a", "0"));
            Assert.Equal("to_char(d,'yyyy-mm-dd')", oracle.GetDay("d"));
            Assert.Equal("Convert(varchar(10),d,120)", sql.GetDay("d"));
            Assert.Equal("to_char(d,'yyyy-mm')", oracle.GetMonth("d"));
            Assert.Equal("Convert(varchar(7),d,120)", sql.GetMonth("d"));
            Assert.Equal("to_char(d,'yyyy') || '-0' || to_char(d,'q')", oracle.GetQuarter("d"));
            Assert.Equal("DateName(year,d) + '-0' + DateName(quarter,d)", sql.GetQuarter("d"));
            Assert.Equal("to_char(d,'yyyy')", oracle.GetYear("d"));
            Assert.Equal("DateName(year,d)", sql.GetYear("d"));
            Assert.Equal("SUBSTR(s,2,3)", oracle.SubString("s", 2, 3));
            Assert.Equal("SUBSTRING(s,2,3)", sql.SubString("s", 2, 3));
            Assert.Equal(" || ", oracle.Plus());
            Assert.Equal(" + ", sql.Plus());
            Assert.Equal("TO_CHAR(n)", oracle.ToChar("n", 5));
            Assert.Equal("CAST(n as VARCHAR(5))", sql.ToChar("n", 5));
        }

        [Fact]
        public void InsertInItsThreeForms()
        {
            var ann = new Person { Name = "Ann", Age = 30, Score = 7, Note = "not a column" };
            Assert.True(db.Query<Person>().Insert(ann));
            Assert.Equal(1, ann.ID);
            // Score 7 survives the round trip through the nullable column.
            Assert.Equal(7, db.Query<Person>().Find(x => x.ID == 1).ToEntity().Score);

            // Keys lose the "p_" prefix to find properties; "40" is converted to the int Age, and
            // p_Note does not break the insert.
            var form = new NameValueCollection { { "p_Name", "Bob" }, { "p_Age", "40" }, { "p_Note", "x" } };
            Assert.True(db.Query<Person>().Insert(form, "p_"));

            // The member-initializer expression lists only the columns to set.
            Assert.True(db.Query<Person>().Insert(x => new Person { Name = "Cyd", Age = 50 }));

            Assert.Equal(new[] { "Ann:30", "Bob:40", "Cyd:50" },
                db.Query<Person>().OrderBy(x => x.ID).ToList().Select(x => x.Name + ":" + x.Age).ToArray());
        }

        [Fact]
        public void UpdateInItsThreeFormsAndDelete()
        {
            Seed();
            // The setter can read the old value: Ann's Age 30 becomes 31; each call returns the
            // affected row count.
            Assert.Equal(1, db.Query<Person>().Update(x => x.Name == "Ann", x => new Person { Age = x.Age + 1 }));
            Assert.Equal(1, db.Query<Person>().Update(x => x.Name == "Bob", new NameValueCollection { { "f.Age", "41" } }, "f."));
            // Updating from an object writes its values to the matching row, here Name Cy, Age 51,
            // Score 9.
            Assert.Equal(1, db.Query<Person>().Update(x => x.ID == 3, new Person { Name = "Cy", Age = 51, Score = 9 }));
            // Null scores print as empty, hence the trailing colon for Ann and Bob.
            Assert.Equal(new[] { "Ann:31:", "Bob:41:", "Cy:51:9" },
                db.Query<Person>().OrderBy(x => x.ID).ToList().Select(x => x.Name + ":" + x.Age + ":" + x.Score).ToArray());

            // Only Cy, now 51, is over 50; the string overload then deletes Ann by raw condition,
            // leaving Bob.
            Assert.Equal(1, db.Query<Person>().Delete(x => x.Age > 50));
            Assert.Equal(1, db.Query<Person>().Delete("Name = 'Ann'"));
            Assert.Equal(new[] { "Bob" }, Names(x => x.ID > 0).ToArray());
        }

        [Fact]
        public void WhereConditions()
        {
            Seed();
            // Captured locals such as min and ids are evaluated into the condition's values.
            int min = 35;
            var ids = new List<int> { 1, 3 };
            Assert.Equal(new[] { "Bob", "Cyd" }, Names(x => x.Age > min));
            Assert.Equal(new[] { "Bob" }, Names(x => x.Age >= 40 && x.Age <= 40));
            Assert.Equal(new[] { "Ann", "Cyd" }, Names(x => x.Age < 35 || x.Name == "Cyd"));
            Assert.Equal(new[] { "Bob" }, Names(x => x.Name != "Ann" && x.Age != 50));
            // Contains on a list selects IDs in it (1 and 3); NotContains selects the rest.
            Assert.Equal(new[] { "Ann", "Cyd" }, Names(x => ids.Contains(x.ID)));
            Assert.Equal(new[] { "Bob" }, Names(x => ids.NotContains(x.ID)));
            // String Contains, StartsWith and EndsWith become pattern matches and the Not variants
            // negate them; only Ann contains "n".
            Assert.Equal(new[] { "Ann" }, Names(x => x.Name.Contains("n")));
            Assert.Equal(new[] { "Bob", "Cyd" }, Names(x => x.Name.NotContains("n")));
            Assert.Equal(new[] { "Bob" }, Names(x => x.Name.StartsWith("B")));
            Assert.Equal(new[] { "Ann", "Cyd" }, Names(x => x.Name.NotStartsWith("B")));
            Assert.Equal(new[] { "Cyd" }, Names(x => x.Name.EndsWith("d")));
            Assert.Equal(new[] { "Ann", "Bob" }, Names(x => x.Name.NotEndsWith("d")));
            var none = new List<int>();
            // An empty list matches no rows instead of failing.
            Assert.Empty(Names(x => none.Contains(x.ID)));
            int? limit = 35;
            // A nullable captured value compares like a plain int.
            Assert.Equal(new[] { "Bob", "Cyd" }, Names(x => x.Age > limit));
            db.Query<Person>().Update(x => x.Name == "Bob", x => new Person { Score = 5 });
            // Comparing with null tests for NULL; only Bob has a Score after the update.
            Assert.Equal(new[] { "Ann", "Cyd" }, Names(x => x.Score == null));
            Assert.Equal(new[] { "Bob" }, Names(x => x.Score != null));
        }

        [Fact]
        public void ReadingShapes()
        {
            Seed();
            Assert.Equal("Bob", db.Query<Person>().Find(x => x.Age == 40).ToEntity().Name);
            // ToEntity returns null when no row matches.
            Assert.Null(db.Query<Person>().Find(x => x.Age == 99).ToEntity());
            Assert.Equal(new[] { "Cyd", "Bob", "Ann" }, db.Query<Person>().OrderByDescending(x => x.Age).ToList().Select(x => x.Name));
            Assert.Equal(new[] { "Ann", "Bob" }, db.Query<Person>().OrderBy("Name ASC").Top(2).ToList().Select(x => x.Name));
            // Page 2 of size 2 over three rows holds only the third, Cyd.
            Assert.Equal(new[] { "Cyd" }, db.Query<Person>().OrderBy(x => x.ID).GetRange(2, 2).ToList().Select(x => x.Name));
            var named = db.Query<Person>().Select(x => new { x.Name }).OrderBy(x => x.ID).ToList();
            // Projecting to Name reads only that column, so Age keeps its default 0.
            Assert.Equal(new[] { "Ann:0", "Bob:0", "Cyd:0" }, named.Select(x => x.Name + ":" + x.Age));
            // ToIntList and ToInt64List take the first column of each row.
            Assert.Equal(new[] { 1, 2, 3 }, db.Query<Person>().Select("ID").OrderBy(x => x.ID).ToIntList());
            Assert.Equal(new[] { 30L, 40L, 50L }, db.Query<Person>().Select("Age").OrderBy(x => x.Age).ToInt64List());
            Assert.Equal(3, db.Query<Person>().ToDataSet().Tables[0].Rows.Count);
            using (var reader = db.Query<Person>().Where(x => x.ID == 2).ToDataReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("Bob", reader["Name"]);
            }
            Assert.Equal(1, db.Query<Person>().Where(x => x.Age > 45).Count());

            var random = db.Query<Person>().Random();
            // SQL can be inspected before running; SQLite's random order is RANDOM().
            Assert.Contains("ORDER BY RANDOM()", random.SqlBuilder.SQL);
            Assert.Equal(3, random.ToList().Count);
        }

        [Fact]
        public void AggregatesGroupingAndDistinct()
        {
            Seed();
            // Resulting rows: Ann 30 Oslo, Bob 40 Rome, Cyd 50 Rome, Dee 30 Oslo.
            db.Query<Person>().Insert(new Person { Name = "Dee", Age = 30, City = "Oslo" });
            db.Query<Person>().Update(x => x.Age > 30, x => new Person { City = "Rome" });
            db.Query<Person>().Update(x => x.Name == "Ann", x => new Person { City = "Oslo" });
            Assert.Equal(50L, db.Query<Person>().Max(x => x.Age).ExecuteScalar());
            Assert.Equal(30L, db.Query<Person>().Min(x => x.Age).ExecuteScalar());
            // 30 + 40 + 50 + 30 = 150, and the average is 150 / 4 = 37.5.
            Assert.Equal(150L, db.Query<Person>().Sum(x => x.Age).ExecuteScalar());
            Assert.Equal(37.5, Convert.ToDouble(db.Query<Person>().Avg(x => x.Age).ExecuteScalar()));
            // Per-age sums are 60 for age 30 (Ann and Dee), 40 and 50; the expected 40, 50, 60 is
            // ascending by those sums.
            Assert.Equal(new[] { 40, 50, 60 }, db.Query<Person>().GroupBy(x => x.Age).Sum(x => x.Age).OrderBy("Age").ToIntList());
            // Rows per age: two at 30, one each at 40 and 50.
            Assert.Equal(new[] { 2, 1, 1 }, db.Query<Person>().Select("COUNT(1)").GroupBy("Age").OrderBy("Age").ToIntList());
            Assert.Equal(new[] { 30, 40, 50 }, db.Query<Person>().Select("Age").Distinct().OrderBy("Age").ToIntList());
            // Oldest per city: Oslo has only 30s and Rome's maximum is 50; no ORDER BY is built,
            // so the strings are sorted before comparing.
            var oldest = db.Query<Person>().Select("City").Max(x => x.Age).GroupBy(x => x.City).ToDataSet().Tables[0].Rows;
            Assert.Equal(new[] { "Oslo:30", "Rome:50" }, oldest.Cast<DataRow>().Select(r => r["City"] + ":" + r["Age"]).OrderBy(c => c));
            // The anonymous projection selects City like Select("City"); Rome's minimum is Bob's
            // 40.
            var youngest = db.Query<Person>().Select(x => new { x.City }).Min(x => x.Age).GroupBy(x => x.City).ToDataSet().Tables[0].Rows;
            Assert.Equal(new[] { "Oslo:30", "Rome:40" }, youngest.Cast<DataRow>().Select(r => r["City"] + ":" + r["Age"]).OrderBy(c => c));
        }

        [Fact]
        public void MappingFromTablesAndReaders()
        {
            var table = new DataTable();
            table.Columns.Add("score", typeof(long));
            table.Columns.Add("Level", typeof(int));
            table.Columns.Add("Name", typeof(string));
            // Column "score" is lower case and holds a long, yet fills the int? Score; Level holds
            // 2 for High.
            table.Rows.Add(7L, 2, "a");
            // DBNull becomes null for both the nullable int and the string.
            table.Rows.Add(DBNull.Value, 1, DBNull.Value);

            var fromReader = table.CreateDataReader().ToList<Row>();
            // The same rows map alike from a reader and from a table copy.
            var fromTable = table.Copy().ToList<Row>();
            foreach (var rows in new[] { fromReader, fromTable })
            {
                Assert.Equal(7, rows[0].Score);
                Assert.Equal(Level.High, rows[0].Level);
                Assert.Null(rows[0].Missing);
                Assert.Null(rows[1].Score);
                Assert.Null(rows[1].Name);
            }
            // Level 1 maps to Low when converting a single row.
            var entity = table.Rows[1].ToEntity<Row>();
            Assert.Equal(Level.Low, entity.Level);
            Assert.Null(entity.Score);

            table.Rows.RemoveAt(1);
            // With only the first row left, both list readers take the score column, 7.
            Assert.Equal(new[] { 7 }, table.Copy().ToIntList());
            Assert.Equal(new[] { 7 }, table.CreateDataReader().ToIntList());
            Assert.Equal(new[] { 7L }, table.Copy().ToInt64List());
            Assert.Equal(new[] { 7L }, table.CreateDataReader().ToInt64List());
        }

        [Fact]
        public void FilterDistinctAndCompile()
        {
            // Filter drops repeats, keeping first occurrences in order: 3, 1, 3, 2, 1 gives 3, 1,
            // 2.
            Assert.Equal(new[] { 3, 1, 2 }, new[] { 3, 1, 3, 2, 1 }.Filter());
            // Distinct with a key keeps the first item per key: "ab" and "ac" share 'a', so "ac"
            // is dropped.
            Assert.Equal(new[] { "ab", "b" }, new[] { "ab", "ac", "b" }.Distinct(s => s[0]));
            int n = 4;
            var list = new List<string> { "x" };
            // Compile evaluates an expression to its value: a property read gives 4, a closure
            // body gives the same list instance, a constant its value.
            Assert.Equal(4, Expression.Property(Expression.Constant(new { n }), "n").Compile());
            Expression<Func<List<string>>> lambda = () => list;
            Assert.Same(list, lambda.Body.Compile());
            Assert.Equal("k", Expression.Constant("k").Compile());
        }

        [Fact]
        public void SqlServerBuilderSql()
        {
            var sqlDb = new Db("System.Data.SqlClient", "Data Source=none");
            var page = sqlDb.Query<Article>().OrderBy(x => x.ID).GetRange(3, 10);
            // Page 3 of size 10 keeps row numbers 21 to 30, written as rowNum>20 AND rowNum<31.
            Assert.Equal("SELECT * FROM (SELECT ROW_NUMBER() OVER (ORDER BY [ID] ASC) AS rowNum, * FROM [Article]) AS v WHERE rowNum>20 AND rowNum<31",
                Flat(page.SqlBuilder.SQL));

            var old = sqlDb.Query<Article>().OrderBy(x => x.ID);
            ((SqlClientBuilder<Article>)old.SqlBuilder).GetRange2000(3, 10);
            Assert.Equal("SELECT * FROM (SELECT TOP 10 * FROM (SELECT TOP 30 * FROM [Article] ORDER BY [ID] ASC) as v ORDER BY [ID] DESC) as vv ORDER BY [ID] ASC",
                Flat(old.SqlBuilder.SQL));

            Assert.Equal("SELECT TOP 5 * FROM [Article]", Flat(sqlDb.Query<Article>().Top(5).SqlBuilder.SQL));
            Assert.Equal("SELECT * FROM [Article] ORDER BY NewID()", Flat(sqlDb.Query<Article>().Random().SqlBuilder.SQL));

            var insert = sqlDb.Query<Article>().SqlBuilder;
            insert.Type = SqlType.Insert;
            insert.BuildInsert(new Article { Title = "t" });
            // The key column is omitted and SCOPE_IDENTITY is selected after the insert; the unset
            // Created is still sent.
            Assert.Equal("INSERT INTO [Article] ([Title],[Created]) VALUES (@Title,@Created) select SCOPE_IDENTITY()", Flat(insert.SQL));
            Assert.Equal(new[] { "@Title", "@Created" }, insert.DbParameters.Select(p => p.ParameterName));

            var day = new DateTime(2024, 1, 2, 13, 0, 0);
            var days = sqlDb.Query<Article>().Where(x => x.Created.DayEqual(day) && x.Created.DayGreaterThan(day) && x.Created.DayGreaterThanOrEqual(day)
                && x.Created.DayLessThan(day) && x.Created.DayLessThanOrEqual(day));
            // Day comparisons become DATEDIFF in days against the date alone; the 13:00 time is
            // not written.
            Assert.Equal("SELECT * FROM [Article] WHERE DATEDIFF(d,'2024-01-02',Created)=0 AND DATEDIFF(d,'2024-01-02',Created)>0 AND DATEDIFF(d,'2024-01-02',Created)>=0 AND DATEDIFF(d,'2024-01-02',Created)<0 AND DATEDIFF(d,'2024-01-02',Created)<=0",
                Flat(days.SqlBuilder.SQL));

            var dates = new List<DateTime> { day };
            var inDates = sqlDb.Query<Article>().Where(x => dates.Contains(x.Created)).SqlBuilder;
            // List values go in as numbered parameters, not literals, and the DateTime keeps its
            // time.
            Assert.Equal("SELECT * FROM [Article] WHERE [Created] IN (@Created0)", Flat(inDates.SQL));
            Assert.Equal(day, inDates.DbParameters.Single().Value);
        }

        [Fact]
        public void OracleBuilderSql()
        {
            var oracle = new Db("System.Data.OracleClient", "Data Source=none");
            var page = oracle.Query<Article>().OrderBy(x => x.ID).GetRange(3, 10);
            // No bracket quoting here; ROWNUM < 31 caps the inner rows and RN > 20 skips the first
            // two pages.
            Assert.Equal("SELECT * FROM ( SELECT A.*, ROWNUM RN FROM (SELECT * FROM Article ORDER BY ID ASC) A WHERE ROWNUM < 31 ) WHERE RN > 20",
                Flat(page.SqlBuilder.SQL));
            // Top over a random order wraps the shuffled query and keeps ROWNUM <= 5.
            Assert.Equal("SELECT * FROM (SELECT * FROM Article ORDER BY dbms_random.value()) WHERE ROWNUM <= 5 ORDER BY ROWNUM ASC",
                Flat(oracle.Query<Article>().Random().Top(5).SqlBuilder.SQL));

            var insert = oracle.Query<Article>().SqlBuilder;
            insert.Type = SqlType.Insert;
            insert.BuildInsert(new Article { Title = "t" });
            // Unlike SQL Server, ID is in the column list, filled from the sequence, and
            // parameters use ':' instead of '@'.
            Assert.Equal("INSERT INTO Article (ID,Title,Created) VALUES (ARTICLE_ID_SEQ.nextval,:Title,:Created)", Flat(insert.SQL));
            Assert.Equal(new[] { ":Title", ":Created" }, insert.DbParameters.Select(p => p.ParameterName));

            var day = new DateTime(2024, 1, 2);
            var days = oracle.Query<Article>().Where(x => x.Created.DayEqual(day) || x.Created.DayLessThan(day));
            // OR terms are wrapped in parentheses and both sides are converted with to_date at day
            // precision.
            Assert.Equal("SELECT * FROM Article WHERE (to_date(Created,'yyyy-mm-dd')=to_date('2024-01-02','yyyy-mm-dd') OR to_date(Created,'yyyy-mm-dd')<to_date('2024-01-02','yyyy-mm-dd') )",
                Flat(days.SqlBuilder.SQL));
        }

        [Fact]
        public void AccessBuilderSql()
        {
            var access = new Db("System.Data.OleDb", "none.mdb");
            var page = access.Query<Article>().OrderBy(x => x.ID).GetRange(3, 10);
            // Access pages with the same nested TOP form.
            Assert.Equal("SELECT * FROM (SELECT TOP 10 * FROM (SELECT TOP 30 * FROM [Article] ORDER BY [ID] ASC) as v ORDER BY [ID] DESC) as vv ORDER BY [ID] ASC",
                Flat(page.SqlBuilder.SQL));
            var mixed = access.Query<Article>().OrderBy(x => x.Title).OrderByDescending(x => x.ID).GetRange(3, 10);
            // The middle query reverses every sort key: Title ASC, ID DESC become Title DESC, ID
            // ASC.
            Assert.Contains("as v ORDER BY [Title] DESC, [ID] ASC) as vv", Flat(mixed.SqlBuilder.SQL));
            // A bare "Title" counts as ascending, flips to DESC and is copied without brackets.
            Assert.Contains("as v ORDER BY Title DESC) as vv", Flat(access.Query<Article>().OrderBy("Title").GetRange(3, 10).SqlBuilder.SQL));
            // Top and a raw Where render into one SELECT regardless of call order.
            Assert.Equal("SELECT TOP 2 [Title] FROM [Article] WHERE Title <> ''", Flat(access.Query<Article>().Select("[Title]").Top(2).Where("Title <> ''").SqlBuilder.SQL));
        }
    }
}
