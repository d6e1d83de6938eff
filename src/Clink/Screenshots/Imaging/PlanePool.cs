using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Clink.Screenshots.Imaging;

/// <summary>
/// Keeps large float planes that a pass frees for the next pass, so repeated renders do not
/// allocate a fresh set each time. Both the count and the byte total kept are capped; Return is
/// where excess planes are let go.
/// </summary>
internal static class PlanePool
{
    /// <summary>At most this many planes are kept.</summary>
    public const int MaxKept = 6;
    /// <summary>At most this many bytes are kept.</summary>
    public const long MaxKeptBytes = 160L * 1024 * 1024;
    /// <summary>Below this, renting costs less than the bookkeeping around it.</summary>
    public const int MinPooled = 64 * 1024;

    /// <summary>Planes free between renders; Return keeps it bounded by both caps.</summary>
    private static readonly List<float[]> free = [];
    /// <summary>
    /// The rented planes with the generation they were rented in, weakly held so an abandoned
    /// plane is simply collected.
    /// </summary>
    private static readonly ConditionalWeakTable<float[], object> rented = new();

    /// <summary>
    /// Bumped by <see cref="Clear"/>, so a plane returned after a clear is dropped instead of
    /// being kept.
    /// </summary>
    private static int generation;

    /// <summary>A plane of at least <paramref name="length"/> floats, whose contents the caller must fill.</summary>
    public static float[] Rent(int length)
    {
        // Small planes are neither pooled nor tracked, and Return ignores them by the same test.
        if (length < MinPooled)
        {
            return new float[length];
        }

        lock (free)
        {
            // Best fit rather than first, so a large kept plane is not spent on a small request.
            int best = -1;
            for (int i = 0; i < free.Count; i++)
            {
                if (free[i].Length >= length && (best < 0 || free[i].Length < free[best].Length))
                {
                    best = i;
                }
            }

            if (best >= 0)
            {
                var plane = free[best];
                free.RemoveAt(best);
                // Records the current generation so a Clear during the rent makes Return drop the
                // plane.
                rented.AddOrUpdate(plane, generation);
                return plane;
            }

            // Rounded to a granule so small size changes reuse the same set.
            var fresh = new float[(int)Math.Min((length + Granule - 1L) / Granule * Granule, Array.MaxLength)];
            rented.AddOrUpdate(fresh, generation);
            return fresh;
        }
    }

    public static void Return(float[]? plane)
    {
        if (plane == null || plane.Length < MinPooled)
        {
            return;
        }

        lock (free)
        {
            if (rented.TryGetValue(plane, out object? gen))
            {
                rented.Remove(plane);
                // The plane was rented before the last Clear, so it is dropped.
                if ((int)gen != generation)
                {
                    return;
                }
            }

            // A second Return of the same plane would let two later renters share it, so
            // duplicates are ignored.
            if (free.Contains(plane))
            {
                return;
            }

            free.Add(plane);

            // Over the count cap the smallest plane goes; over the byte cap the largest ones go.
            if (free.Count > MaxKept)
            {
                int smallest = 0;
                for (int i = 1; i < free.Count; i++)
                {
                    if (free[i].Length < free[smallest].Length)
                    {
                        smallest = i;
                    }
                }

                free.RemoveAt(smallest);
            }

            long kept = 0;
            foreach (var p in free)
            {
                kept += (long)p.Length * sizeof(float);
            }

            // The largest planes go first until the total is within the cap; a single plane over
            // the cap is not kept at all.
            while (kept > MaxKeptBytes && free.Count > 0)
            {
                int largest = 0;
                for (int i = 1; i < free.Count; i++)
                {
                    if (free[i].Length > free[largest].Length)
                    {
                        largest = i;
                    }
                }

                kept -= (long)free[largest].Length * sizeof(float);
                free.RemoveAt(largest);
            }
        }
    }

    /// <summary>Lengths within one granule share a plane size, so close sizes still reuse it.</summary>
    private const int Granule = 256 * 1024;

    /// <summary>Drop everything kept.</summary>
    public static void Clear()
    {
        lock (free)
        {
            free.Clear();
            // Planes rented before the clear must not re-enter the pool.
            generation++;
        }
    }

    /// <summary>Bytes kept for reuse.</summary>
    public static long KeptBytes
    {
        get
        {
            lock (free)
            {
                return free.Sum(p => (long)p.Length * sizeof(float));
            }
        }
    }
}
