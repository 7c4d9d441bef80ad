using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;


namespace QuateLix.Utilities
{
    /// <summary>
    /// Implementation of an observable collection that can be sorted.
    /// </summary>
    /// <typeparam name="T">The type of the collection.</typeparam>
    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Sorts the SortableObservableCollection using the default comparer.
        /// </summary>
        public void Sort()
        {
            this.Sort(0, this.Count, null);
        }

        /// <summary>
        /// Sorts the SortableObservableCollection using the passed in comparer.
        /// </summary>
        /// <param name="comparer">The IComparer implementation to use when comparing elements, or null to use the default Comparer.</param>
        public void Sort(IComparer<T> comparer)
        {
            this.Sort(0, this.Count, comparer);
        }

        /// <summary>
        /// Sorts the SortableObservableCollection using the passed in index, count, and comparer.
        /// </summary>
        /// <param name="index">The starting index from which to sort.</param>
        /// <param name="count">The number of elements to sort.</param>
        /// <param name="comparer">The IComparer implementation to use when comparing elements, or null to use the default Comparer.</param>
        public void Sort(int index, int count, IComparer<T> comparer)
        {
            // CheckReentrancy throws InvalidOperationException when called from a
            // CollectionChanged handler while more than one handler is attached. Every swap below
            // writes through the indexer and raises a Replace notification.
            CheckReentrancy();

            if ((index < 0) || (count < 0))
            {
                throw new ArgumentOutOfRangeException();
            }

            // The range must lie inside the list: with Count = 5, index = 3 and count = 3, 5 - 3 =
            // 2 < 3 throws.
            if (this.Count - index < count)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (comparer == null)
            {
                comparer = Comparer<T>.Default;
            }

            // this method is an implementation of the QuickSort method
            if (count > 1)
            {
                // Both bounds passed on are inclusive: index 2 and count 5 sort positions 2..6. A
                // count of 0 or 1 returns without calling the comparer.
                SortItems(index, index + count - 1, comparer);
            }
        }

        /// <summary>
        /// The recursive method that do the implementation of the QuickSort method.
        /// </summary>
        /// <param name="left">The starting index form which to sort.</param>
        /// <param name="right">The last index up to which to sort.</param>
        /// <param name="comparer">The IComparer implementation to use when comparing elements.</param>
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.MayCorruptInstance, System.Runtime.ConstrainedExecution.Cer.MayFail)]
        protected virtual void SortItems(int left, int right, IComparer<T> comparer)
        {
            do
            {
                int a = left;
                int b = right;
                // (b - a) >> 1 avoids the overflow a + b could hit on large indexes; left 0 and
                // right 9 give c = 4.
                int c = a + ((b - a) >> 1);

                // this code the current form queue to some logical queues
                SwapIfGreater(comparer, a, c);
                // Together with the call above this orders the left, middle and right items, so
                // this[left] <= pivot <= this[right].
                SwapIfGreater(comparer, a, b);
                SwapIfGreater(comparer, c, b);

                // d keeps the median value for the whole partition even when swaps move that item.
                // Because the ends are now no smaller and no greater than d, the two scans below
                // stop without bounds checks.
                T d = this[c];

                do
                {
                    // if current form key less then d key will not change it`s queue
                    while (comparer.Compare(this[a], d) < 0)
                    {
                        a++;
                    }

                    // if current form key greater then d key will not replace it by previous
                    while (comparer.Compare(d, this[b]) < 0)
                    {
                        b--;
                    }

                    // if current form not changed the queue will keep it k queue and go to the next iteration
                    if (a > b)
                    {
                        break;
                    }

                    // if the first condition not right (current form key greater then d or equal to him)
                    // and if the second condition not right (current form key less then d or equal to him)
                    // the current form will replace to the next logical queue and change it`s queue
                    if (a < b)
                    {
                        // Items equal to d are swapped too, which keeps both halves similar in
                        // size when many keys are equal.
                        T e = this[a];
                        this[a] = this[b];
                        this[b] = e;
                    }

                    // Step past the pair just placed, also when a == b, so the loop ends with b <
                    // a.
                    a++;
                    b--;
                }
                while (a <= b) ;

                // Recurse into the smaller part and loop on the larger one. This keeps stack depth
                // near log2(n), about 20 levels for a million items even on unlucky pivots.
                if ((b - left) <= (right - a))
                {
                    if (left < b)
                    {
                        SortItems(left, b, comparer);
                    }
                    left = a;
                }
                else
                {
                    if (a < right)
                    {
                        SortItems(a, right, comparer);
                    }
                    right = b;
                }
            }
            while (left < right);
        }

        /// <summary>
        /// Compare to form keys and seitch if the current form greteer then next one.
        /// </summary>
        /// <param name="comparer">The IComparer implementation to use when comparing elements.</param>
        /// <param name="a">The current queue where we find the current form.</param>
        /// <param name="b">The next logical queue where we want to change the current form to.</param>
        protected void SwapIfGreater(IComparer<T> comparer, int a, int b)
        {
            // Comparing an item with itself is skipped.
            if (a != b)
            {
                try
                {
                    // if current form key greated then the new form key their queues will change
                    if (comparer.Compare(this[a], this[b]) > 0)
                    {
                        T temp = this[a];
                        this[a] = this[b];
                        this[b] = temp;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // Index failures surface as ArgumentException. Any other failure, including
                    // one thrown by the comparer, surfaces as InvalidOperationException carrying
                    // only the original message.
                    throw new ArgumentException();
                }
                catch (Exception exc)
                {
                    throw new InvalidOperationException(exc.Message);
                }
            }
        }

        /// <summary>
        /// Searches an entire sorted SortableObservableCollection for an element using
        /// the default comparer and returns the zero-based index of the element.
        /// </summary>
        /// <param name="item">The object to locate. The value can be null for reference types.</param>
        /// <returns>The zero-based index of item in the sorted SortableObservableCollection, if item is found; otherwise, a negative number that is the bitwise complement of the index of the next element that is larger than item or, if there is no larger element, the bitwise complement of Count.</returns>
        public int BinarySearch(T item)
        {
            return this.BinarySearch(0, this.Count, item, null);
        }

        /// <summary>
        /// Searches an entire sorted SortableObservableCollection for an element using
        /// the spesific comparer and returns the zero-based index of the element.
        /// </summary>
        /// <param name="item">The object to locate. The value can be null for reference types.</param>
        /// <param name="comparer">The IComparer implementation to use when comparing elements.-or- null to use the default comparer Default.</param>
        /// <returns>The zero-based index of item in the sorted SortableObservableCollection, if item is found; otherwise, a negative number that is the bitwise complement of the index of the next element that is larger than item or, if there is no larger element, the bitwise complement of Count.</returns>
        public int BinarySearch(T item, IComparer<T> comparer)
        {
            return this.BinarySearch(0, this.Count, item, comparer);
        }


        /// <summary>
        /// Searches a range of elements in the sorted SortableObservableCollection for an element using the spesific index, count and comparer
        /// and returns the zero-based index of the element either uses the default comparer.
        /// </summary>
        /// <param name="index">The zero-based starting index of the range to search.</param>
        /// <param name="count">The length of the range to search.</param>
        /// <param name="item">The object to locate. The value can be null for reference types.</param>
        /// <param name="comparer">The IComparer implementation to use when comparing elements.-or- null to use the default comparer Default.</param>
        /// <returns>The zero-based index of item in the sorted SortableObservableCollection, if item is found; otherwise, a negative number that is the bitwise complement of the index of the next element that is larger than item or, if there is no larger element, the bitwise complement of Count.</returns>
        public int BinarySearch(int index, int count, T item, IComparer<T> comparer)
        {
            CheckReentrancy();

            if (comparer == null)
            {
                comparer = Comparer<T>.Default;
            }

            int left = index;
            // The range is inclusive. A count of 0 gives right = index - 1, so the loop never runs
            // and ~index is returned.
            int right = index + count - 1;

            // this code search for the matching index using key compare
            while (left <= right)
            {
                int middle = left + ((right - left) >> 1);
                int result = comparer.Compare(this[middle], item);
                if (result == 0)
                {
                    // With duplicate keys this is any matching index, not necessarily the first.
                    return middle;
                }
                if (result < 0)
                {
                    left = middle + 1;
                }
                else
                {
                    right = middle - 1;
                }
            }

            // A miss returns the complement of the insertion point. Searching 25 in 10, 20, 30
            // ends with left = 2 and returns -3, and ~(-3) = 2. Searching 40 returns ~3 = -4.
            return ~left;
        }
    }
}
