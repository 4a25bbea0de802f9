using System;
using System.Runtime.CompilerServices;
using CacheImplementation;
using Xunit;

public class HoldObjectInMemoryTests
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static WeakReference HeldObject()
    {
        object held = new byte[1000];
        HoldObjectInMemory.HoldObject(5, held);
        return new WeakReference(held);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Release(WeakReference reference)
    {
        HoldObjectInMemory.Release(reference.Target);
    }

    static void Collect()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    [Fact]
    public void HeldObjectSurvivesCollectionUntilReleased()
    {
        WeakReference reference = HeldObject();
        Collect();
        Assert.True(reference.IsAlive);

        Release(reference);
        Collect();
        Assert.False(reference.IsAlive);
    }
}
