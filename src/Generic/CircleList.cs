/*
 * Keeps items in a circular doubly linked list where Last.Next points back to First and
 * First.Previous back to Last, so every walk is bounded by Count rather than by reaching a null
 * link. AddLast splices new nodes in between Last and First. Remove unlinks a node, moves First or
 * Last past it, and clears the list when the last node goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Simple.Generic
{
    /// <summary>
    /// 泛型双线链表
    /// </summary>
    public class CircleList<T> : IEnumerable<T>
    {
        #region 声明变量
        /// <summary>
        /// This cursor is shared by the indexer, Find and ToString, and each of them resets it.
        /// Enumeration walks with its own node and index, so a foreach is not moved by them.
        /// </summary>
        DoubleLinkNode<T> current;
        /// <summary>
        /// Position of current, counted from First as 0; every walk moves it together with current.
        /// </summary>
        int currentIndex;
        #endregion

        #region 声明属性
        /// <summary>
        /// 第一个节点
        /// </summary>
        public DoubleLinkNode<T> First { get; private set; }
        /// <summary>
        /// 最后一个节点
        /// </summary>
        public DoubleLinkNode<T> Last { get; private set; }
        /// <summary>
        /// 当前节点计数
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// 按索引访问链表
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public DoubleLinkNode<T> this[int index]
        {
            get
            {
                #region 被索引的节点是否更靠近链表末尾，如果是则反转遍历方向
                // Walks backward from Last when the index is nearer the end. With Count 10, index
                // 7 gives 3 < 7 and takes two steps back from 9, while index 3 walks three steps
                // forward from First.
                if (Count - index < index)
                {
                    currentIndex = Count - 1;
                    current = Last;

                    while (currentIndex > 0)
                    {
                        if (currentIndex == index) break;
                        currentIndex--;
                        current = current.Previous;
                    }
                }
                else
                {
                    Reset();
                    while (currentIndex < Count - 1)
                    {
                        if (currentIndex == index) break;
                        currentIndex++;
                        current = current.Next;
                    }
                }

                // An index past the end walks down to 0 and returns First, a negative index walks
                // up to Count - 1 and returns Last, and an empty list returns null.
                return current;

                #endregion
            }
        }
        #endregion

        #region 声明方法
        /// <summary>
        /// 追加一个双向链表节点到双重链表的结尾处
        /// </summary>
        /// <param name="node"></param>
        public void AddLast(DoubleLinkNode<T> node)
        {
            // On an empty list both ends become the new node, and the steps below link it to
            // itself in both directions, giving a one-node circle.
            if (Last == null) Last = node;
            if (First == null) First = node;

            // On a non-empty list the node is spliced between the old Last and First and then
            // becomes Last.
            Last.Next = node;
            node.Previous = Last;
            Last = node;            //将追加的节点重新作为链表的最后一个节点
            node.Next = First;      //重新将链表最后一个节点的Next属性设为第一个节点，因为这是一个循环链表
            First.Previous = node;

            Count += 1;             //添加链表节点个数

            //补漏：解决特殊清空下，链表被清号，此时，Last已经为新，但First仍为null的情况；并重置first.Next.
            Last.Next = First;
        }

        /// <summary>
        /// 追加一个Item进链表
        /// </summary>
        /// <param name="item"></param>
        public void AddLast(T item)
        {
            DoubleLinkNode<T> node = new DoubleLinkNode<T>(item);
            this.AddLast(node);
        }


        /// <summary>
        /// 从当前链表移除指定项
        /// </summary>
        /// <param name="node"></param>
        public void Remove(DoubleLinkNode<T> node)
        {
            // Unlinking goes through the node's own neighbours, so the node must belong to this
            // list. A lone node points to itself, so its links stay as they are, and Clear then
            // resets First and Last once Count reaches 0.
            node.Previous.Next = node.Next;
            node.Next.Previous = node.Previous;
            if (node == First) First = node.Next;
            if (node == Last) Last = node.Previous;
            Count -= 1;    //删除链表节点个数
            if (Count == 0) Clear();
        }

        /// <summary>
        /// 从当前链表移除某个Item
        /// </summary>
        /// <param name="item"></param>
        public void Remove(T item)
        {
            // Only the first node, counting from First, whose value equals item under the default
            // comparer is removed. When nothing matches, the list is left unchanged.
            DoubleLinkNode<T> link = Find(o => EqualityComparer<T>.Default.Equals(o.Value, item));
            if (link == null) return;
            this.Remove(link);
        }

        /// <summary>
        /// 根据匹配条件查询链表节点,若未找到,则返回null
        /// </summary>
        /// <param name="match"></param>
        /// <returns></returns>
        public DoubleLinkNode<T> Find(Predicate<DoubleLinkNode<T>> match)
        {
            Reset();

            // The loop is bounded by Count because the circle has no null end. An empty list
            // returns null without calling match.
            while (currentIndex < Count)
            {
                if (match(current))
                {
                    return current;
                }

                currentIndex++;
                current = current.Next;
            }

            return null;
        }
        #endregion

        #region IEnumerable<T>
        /// <summary>
        /// 遍历该集合
        /// </summary>
        /// <returns></returns>
        public IEnumerator<T> GetEnumerator()
        {
            // Counting up to Count stops the walk after one lap of the circle, yielding values
            // from First onward.
            DoubleLinkNode<T> node = First;
            int index = 0;

            while (index < Count)
            {
                yield return node.Value;

                node = node.Next;
                index++;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region 重写
        /// <summary>
        /// 重写ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string debugString = string.Empty;

            Reset();

            //遍历链表
            while (currentIndex < Count)
            {
                // Produces one CRLF-terminated line per node showing the node and its two
                // neighbours; an empty list gives an empty string.
                debugString += string.Format("Node:{0}   NextNode:{1}   PreviousNode:{2}\r\n", current, current.Next, current.Previous);
                currentIndex++;
                current = current.Next;
            }

            return debugString;
        }
        #endregion

        #region 其他方法
        /// <summary>
        /// 清空链表
        /// </summary>
        public void Clear()
        {
            // Only the list's own references are dropped; the nodes keep their Next and Previous
            // links.
            Count = 0;
            First = null;
            Last = null;
        }
        /// <summary>
        /// 重置链表
        /// </summary>
        void Reset()
        {
            currentIndex = 0;
            current = First;
        }
        #endregion
    }
}
