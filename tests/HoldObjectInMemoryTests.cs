/*
 * Checks that HoldObjectInMemory keeps an otherwise unreferenced object alive across forced
 * collections until Release. A WeakReference observes the object without keeping it. Two threads
 * then hold and release objects under the same range of ids at once, and neither may throw.
 */
using System;
using System.Threading;
using CacheImplementation;
using Xunit;

public class HoldObjectInMemoryTests
{
    // runs on a thread of its own, so no stack slot of the test's thread keeps the object (Mono scans stacks conservatively)
    static void OnThread(ThreadStart work)
    {
        Thread thread = new Thread(work);
        thread.Start();
        thread.Join();
    }

    static void Collect()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The second pass reclaims objects that only became unreachable once finalizers had run.
        GC.Collect();
    }

    [Fact]
    public void HeldObjectSurvivesCollectionUntilReleased()
    {
        WeakReference reference = null;
        OnThread(() =>
        {
            object held = new byte[1000];
            HoldObjectInMemory.HoldObject(5, held);
            // The lambda's local dies with the worker thread, so after this only the holder and
            // the weak reference point at the array.
            reference = new WeakReference(held);
        });
        Collect();
        Assert.True(reference.IsAlive);

        // Target is read on a worker thread, so the strong reference it returns is gone before the
        // next collection.
        OnThread(() => HoldObjectInMemory.Release(reference.Target));
        Collect();
        Assert.False(reference.IsAlive);
    }

    [Fact]
    public void ThreadsHoldDifferentObjectsAtOnce()
    {
        Exception failure = null;
        ThreadStart work = () =>
        {
            try
            {
                for (int i = 0; i < 20000; i++)
                {
                    object held = new object();
                    // Ids cycle through 1 to 3000, so each thread reuses every id about 6 or 7
                    // times (20000 / 3000), and both threads use the same ids concurrently.
                    HoldObjectInMemory.HoldObject(1 + i % 3000, held);
                    HoldObjectInMemory.Release(held);
                }
            }
            catch (Exception e)
            {
                // Exceptions on these threads would not fail the test by themselves, so they are
                // captured here; only the last one written is kept.
                failure = e;
            }
        };
        Thread first = new Thread(work), second = new Thread(work);
        first.Start();
        second.Start();
        first.Join();
        second.Join();
        Assert.Null(failure);
    }
}
