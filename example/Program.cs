/*
 * Creates a throwaway SQLite database in a fresh temporary folder, makes a Book table, inserts
 * four rows, then reads them back filtered, counted and paged before deleting the folder.
 * Query<Book> maps to the table named after the class, so that table is created first.
 */
using System;
using System.IO;
using Simple.Data;

namespace Example
{
    public class Book
    {
        [PrimaryKey]
        public int ID { get; set; }
        public string Title { get; set; }
        public int Year { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            string folder = Path.Combine(Path.GetTempPath(), "simple-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var db = new Db("System.Data.SQLite", Path.Combine(folder, "books.db"));
            db.ExecuteNonQuery("CREATE TABLE [Book] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Title] TEXT, [Year] INTEGER)");

            foreach (var title in new[] { "Dune", "Emma", "Ulysses", "Walden" })
            {
                // Year is 1800 plus 20 per letter: "Dune" gives 1880, "Ulysses" 1940.
                var book = new Book { Title = title, Year = 1800 + title.Length * 20 };
                db.Query<Book>().Insert(book);
                Console.WriteLine("inserted #{0} {1} ({2})", book.ID, book.Title, book.Year);
            }

            foreach (var book in db.Query<Book>().Where(x => x.Year > 1900).OrderBy(x => x.Title).ToList())
                Console.WriteLine("after 1900: {0} ({1})", book.Title, book.Year);

            Console.WriteLine("count: {0}", db.Query<Book>().Count());

            // GetRange counts pages from 1: page 2 of size 2 by ID is rows 3 and 4, Ulysses and
            // Walden.
            foreach (var book in db.Query<Book>().OrderBy(x => x.ID).GetRange(2, 2).ToList())
                Console.WriteLine("page 2: #{0} {1}", book.ID, book.Title);

            Directory.Delete(folder, true);
        }
    }
}
