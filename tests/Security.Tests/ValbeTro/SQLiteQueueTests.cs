/*
 * Checks SQLiteQueue<T>, a queue kept in a SQLite file. Items come out first in, first out and
 * stay in the file when the queue is disposed and reopened. Peek and Dequeue on an empty queue
 * throw InvalidOperationException, and Dequeue calls from many threads at once hand out each item
 * exactly once. Each test uses its own temp folder holding queue.db3, and Dispose removes that
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValbeTro;
using Xunit;

namespace Security.Tests.ValbeTro
{
    public class SQLiteQueueTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public SQLiteQueueTests()
        {
            Directory.CreateDirectory(_folder);
            _file = Path.Combine(_folder, "queue.db3");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void KeepsFifoOrderAndItemsAcrossCloseAndReopen()
        {
            using (SQLiteQueue<string> queue = new SQLiteQueue<string>(_file))
            {
                queue.Enqueue("first");
                queue.Enqueue("second");
                queue.Enqueue("third");
            }

            // A second instance on the same file sees all three items, so they were written to the
            // file and not only held in memory.
            using (SQLiteQueue<string> queue = new SQLiteQueue<string>(_file))
            {
                Assert.Equal(3, queue.Count);
                Assert.Equal("first", queue.Dequeue());
            }

            // After reopening, only the dequeued first item is gone; second and third remain, in
            // order.
            using (SQLiteQueue<string> queue = new SQLiteQueue<string>(_file))
            {
                Assert.Equal(2, queue.Count);
                Assert.Equal("second", queue.Dequeue());
                Assert.Equal("third", queue.Dequeue());
                Assert.Equal(0, queue.Count);
            }
        }

        [Fact]
        public void FullQueuePeeksWithoutRemovingAndClearEmptiesIt()
        {
            using (SQLiteQueue<int[]> queue = new SQLiteQueue<int[]>(_file))
            {
                for (int i = 0; i < 50; i++)
                {
                    // Each item is the pair {i, i*i}, so the values show the order: the head is
                    // {0, 0}, then {1, 1}.
                    queue.Enqueue(new int[] { i, i * i });
                }

                Assert.Equal(new int[] { 0, 0 }, queue.Peek());
                // Peeking twice gives the same head and Count stays 50, so Peek leaves the item in
                // place.
                Assert.Equal(new int[] { 0, 0 }, queue.Peek());
                Assert.Equal(50, queue.Count);
                Assert.Equal(new int[] { 0, 0 }, queue.Dequeue());
                Assert.Equal(new int[] { 1, 1 }, queue.Peek());
                Assert.Equal(49, queue.Count);

                queue.Clear();

                Assert.Equal(0, queue.Count);
                Assert.Throws<InvalidOperationException>(() => queue.Peek());
                Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
                // After Clear the queue still accepts new items and returns them.
                queue.Enqueue(new int[] { 7 });
                Assert.Equal(new int[] { 7 }, queue.Dequeue());
            }
        }

        [Fact]
        public void ThreadsDequeuingTogetherTakeEachItemOnce()
        {
            using (SQLiteQueue<int> queue = new SQLiteQueue<int>(_file))
            {
                for (int i = 0; i < 2000; i++)
                {
                    queue.Enqueue(i);
                }

                var taken = new ConcurrentBag<int>();
                // left is a shared budget of 2000 dequeues. Each worker claims one with
                // Interlocked.Decrement before calling Dequeue, so exactly 2000 calls are made in
                // total and none of them meets an empty queue.
                var left = 2000;
                Parallel.For(0, 16, new ParallelOptions { MaxDegreeOfParallelism = 16 }, worker =>
                {
                    while (Interlocked.Decrement(ref left) >= 0)
                    {
                        taken.Add(queue.Dequeue());
                    }
                });

                // The sorted bag must equal 0 to 1999, so a duplicated or a missing item fails the
                // test.
                Assert.Equal(Enumerable.Range(0, 2000), taken.OrderBy(item => item));
                Assert.Equal(0, queue.Count);
            }
        }
    }
}
