/*
 * Counts how many times each value has been added, keeping a dictionary entry only while that
 * value's count is above zero.
 */
namespace CloudMounter
{
    public class Counter<T>
    {
        System.Collections.Generic.Dictionary<T, int> counts = new System.Collections.Generic.Dictionary<T, int>();

        /// <summary>
        /// Returns the new count: 1 on a value's first add, 2 on its second. A null key throws, as
        /// Dictionary does.
        /// </summary>
        public int Add(T val)
        {
            if (!counts.ContainsKey(val))
            {
                return counts[val] = 1;
            }

            return ++counts[val];
        }

        /// <summary>
        /// A key that has no entry is ignored. A count of 1 deletes the entry rather than storing
        /// 0, so stored counts never reach 0.
        /// </summary>
        public void Remove(T key)
        {
            if (counts.TryGetValue(key, out var count))
            {
                if (count == 1)
                {
                    counts.Remove(key);
                }
                else
                {
                    counts[key]--;
                }
            }
        }
    }
}
