/*
 * Gives each thread its own Random, seeded once from a shared Random under a lock. No instance is
 * used by two threads at once.
 */
namespace JalveBex.Core.Infrastructure.Helpers;

public static class ThreadSafeRandom
{
    private static readonly Random Global = new();

    [ThreadStatic] private static Random? _local;

    public static int Next(int lowerBound, int upperBound)
    {
        var inst = _local;
        if (inst is null)
            lock (Global)
                _local = inst = new Random(Global.Next());
        // The upper bound is exclusive: Next(1, 4) returns 1, 2 or 3.
        return inst.Next(lowerBound, upperBound);
    }
}
