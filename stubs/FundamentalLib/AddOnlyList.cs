// Stand-in for FundamentalLib's AddOnlyList, written for this project from its callers: a list that
// one thread appends to while others enumerate the items added so far.
using System.Collections;

namespace FundamentalLib.Utilities
{
    public class AddOnlyList<T> : IEnumerable<T>
    {
        private T[] items = new T[16];
        private volatile int count;

        public int Count => count;

        public void Add(T item)
        {
            lock (this)
            {
                if (count == items.Length)
                {
                    var grown = new T[items.Length * 2];
                    Array.Copy(items, grown, count);
                    items = grown;
                }
                items[count] = item;
                count++;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            var snapshot = items;
            var n = Math.Min(count, snapshot.Length);
            for (var i = 0; i < n; i++) yield return snapshot[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
