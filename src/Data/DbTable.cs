/*
 * Attribute that names the table a class maps to, with an optional sequence name stored
 * upper-cased, or null when empty.
 */
using System;

namespace Simple.Data
{
    public class DbTable : Attribute
    {
        public DbTable(String name)
        {
            Name = name;
        }
        public DbTable(String name, String seq)
        {
            Name = name;
            SEQ = String.IsNullOrEmpty(seq) ? null : seq.ToUpper();
        }

        public String Name { get; set; }
        public String SEQ { get; set; }
    }
}
