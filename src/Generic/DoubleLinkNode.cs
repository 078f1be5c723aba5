/*
 * Holds one value with links to its neighbours in both directions; the constructor sets only
 * Value, so Next and Previous start null.
 */
namespace Simple.Generic
{
    /// <summary>
    /// 双向链表节点
    /// </summary>
    public class DoubleLinkNode<T>
    {
        public DoubleLinkNode(T value)
        {
            Value = value;
        }

        /// <summary>
        /// 节点的值
        /// </summary>
        public T Value { get; set; }
        /// <summary>
        /// 下一个节点
        /// </summary>
        public DoubleLinkNode<T> Next { get; set; }
        /// <summary>
        /// 上一个节点
        /// </summary>
        public DoubleLinkNode<T> Previous { get; set; }

        /// <summary>
        /// A null Value gives an empty string instead of throwing.
        /// </summary>
        public override string ToString()
        {
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}
