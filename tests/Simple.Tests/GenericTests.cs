/*
 * Tests CircleList, a linked list whose last node links back to the first. Nodes are appended with
 * AddLast, read by index, Find and enumeration, and unlinked by value at the head, middle and
 * tail. The tests also check that Clear leaves a list that can be refilled.
 */
using System.Linq;
using Simple.Generic;
using Xunit;

namespace Simple.Tests
{
    public class GenericTests
    {
        /// <summary>
        /// Appends each item in order, so positions match the argument order.
        /// </summary>
        private static CircleList<string> List(params string[] items)
        {
            var list = new CircleList<string>();
            foreach (var item in items)
                list.AddLast(item);
            return list;
        }

        [Fact]
        public void AddIndexFindAndEnumerate()
        {
            var list = List("a", "b", "c", "d", "e");
            Assert.Equal(5, list.Count);
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, list.ToArray());
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, Enumerable.Range(0, 5).Select(i => list[i].Value));
            Assert.Equal("c", list.Find(n => n.Value == "c").Value);
            Assert.Null(list.Find(n => n.Value == "z"));
            // The wrap-around link from Last back to First is what makes the list circular.
            Assert.Same(list.First, list.Last.Next);
            Assert.StartsWith("Node:a   NextNode:b   PreviousNode:e\r\n", list.ToString());
            // Two nested enumerations of the same list give 5 × 5 = 25 distinct pairs, which shows
            // each enumerator keeps its own position and stops after one lap.
            Assert.Equal(25, (from x in list from y in list select x + y).Distinct().Count());
            // Reading the indexer inside the predicate during enumeration must not disturb it, so
            // all 5 items are still counted.
            Assert.Equal(5, list.Count(x => list[4].Value == "e"));
        }

        [Fact]
        public void RemoveFirstMiddleAndLast()
        {
            var list = List("a", "b", "c", "d", "e", "f");
            // Removing the head moves First to b, and ToString shows b's previous link now wraps
            // to f.
            list.Remove("a");
            Assert.Equal(new[] { "b", "c", "d", "e", "f" }, list.ToArray());
            Assert.Equal("b", list[0].Value);
            Assert.StartsWith("Node:b   NextNode:c   PreviousNode:f", list.ToString());

            list.Remove("c");
            Assert.Equal(new[] { "b", "d", "e", "f" }, list.ToArray());

            // After the tail goes, e is at index 2, and the following AddLast lands after e, which
            // shows Last was moved back correctly.
            list.Remove("f");
            Assert.Equal("e", list[2].Value);
            list.AddLast("g");
            Assert.Equal(new[] { "b", "d", "e", "g" }, list.ToArray());
            Assert.Equal("g", list[3].Value);

            // Removing a value that is not present leaves the list unchanged.
            list.Remove("x");
            Assert.Equal(4, list.Count);
        }

        [Fact]
        public void ClearAndReuse()
        {
            var list = List("a", "b");
            list.Clear();
            Assert.Empty(list);
            list.AddLast("z");
            Assert.Equal(new[] { "z" }, list.ToArray());
            list.Remove("z");
            Assert.Empty(list);
            list.AddLast("y");
            Assert.Equal(new[] { "y" }, list.ToArray());
            // With a single node, its Next points to itself.
            Assert.Same(list.First, list.First.Next);
        }
    }
}
