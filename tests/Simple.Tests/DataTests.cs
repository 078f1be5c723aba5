using System;
using System.IO;
using System.Linq;
using Simple.Data;
using Xunit;

namespace Simple.Tests
{
    public class Person
    {
        [PrimaryKey]
        public int ID { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class DataTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "simple-data-" + Guid.NewGuid().ToString("N"));
        private readonly Db db;

        public DataTests()
        {
            Directory.CreateDirectory(folder);
            db = new Db("System.Data.SQLite", Path.Combine(folder, "test.db"));
            db.ExecuteNonQuery("CREATE TABLE [Person] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] TEXT, [Age] INTEGER)");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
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
    }
}
