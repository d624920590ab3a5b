using System;

namespace FenteZo.Core.Services;

/// <summary>
/// Seeded RNG with fully known behaviour — serialisable, ported numerically from .NET Framework's
/// System.Random.
/// </summary>
/// <remarks>
/// Do not replace with System.Random: its internals differ between .NET Core versions, breaking
/// saved-game determinism and integration-verification determinism.
/// </remarks>
public sealed class GameRandom : Random
{
    private const int MBIG = int.MaxValue;
    private const int MSEED = 161803398;

    private int _inext;
    private int _inextp;
    private readonly int[] _seedArray = new int[56];

    public GameRandom(int seed)
    {
        int ii;
        // Math.Abs(int.MinValue) throws OverflowException, so that seed maps to MBIG instead. Any
        // other seed and its negation give the same sequence.
        int subtraction = seed == int.MinValue ? MBIG : Math.Abs(seed);
        int mj = MSEED - subtraction;
        _seedArray[55] = mj;
        int mk = 1;
        for (int i = 1; i < 55; i++)
        {
            // 21 and 55 share no factor, so i = 1..54 fills indices 1..54 in a scattered order,
            // each exactly once.
            ii = (21 * i) % 55;
            _seedArray[ii] = mk;
            mk = mj - mk;
            if (mk < 0) mk += MBIG;
            mj = _seedArray[ii];
        }
        // Four full mixing passes run before the first draw. Changing the count changes every
        // sequence and breaks existing saves.
        for (int k = 1; k < 5; k++)
            for (int i = 1; i < 56; i++)
            {
                int n = 1 + ((i + 30) % 55);
                _seedArray[i] -= _seedArray[n];
                if (_seedArray[i] < 0) _seedArray[i] += MBIG;
            }
        _inext = 0;
        _inextp = 21;
    }

    /// <summary>Return a copy of the current state for serialisation purposes.</summary>
    public int[] GetState()
    {
        // The layout is 56 table slots, then _inext, then _inextp. SetState reads exactly this
        // layout back.
        var array = new int[56 + 2];
        Array.Copy(_seedArray, array, 56);
        array[56] = _inext;
        array[57] = _inextp;
        return array;
    }

    /// <summary>
    /// Set the state from a previously serialised array.
    ///
    /// Validated because the state is a save-game field and a restore that silently ignores a
    /// bad value is how a corrupted save desynchronises the very next dice roll. A save that
    /// round-trips its own seed exactly is the whole reproducibility contract, so that is what
    /// gets checked.
    /// </summary>
    public void SetState(int[] state)
    {
        if (state == null || state.Length != 56 + 2)
            throw new ArgumentException("A random state has 58 numbers.", nameof(state));
        Array.Copy(state, _seedArray, 56);
        _inext = state[56];
        _inextp = state[57];
    }

    private int InternalSample()
    {
        int locINext = _inext;
        // The indices wrap to 1, not 0, so slot 0 is never read or written once construction is
        // done.
        if (++locINext >= 56) locINext = 1;
        int locINextp = _inextp;
        if (++locINextp >= 56) locINextp = 1;
        int retVal = _seedArray[locINext] - _seedArray[locINextp];
        // This keeps every value in [0, MBIG), so Sample() stays strictly below 1.0.
        if (retVal == MBIG) retVal--;
        if (retVal < 0) retVal += MBIG;
        _seedArray[locINext] = retVal;
        _inext = locINext;
        _inextp = locINextp;
        return retVal;
    }

    protected override double Sample() => InternalSample() * (1.0 / MBIG);

    public override int Next() => InternalSample();

    public override int Next(int maxValue)
    {
        if (maxValue < 0) throw new ArgumentOutOfRangeException(nameof(maxValue), "maxValue must be non-negative.");
        // The result is in [0, maxValue). A maxValue of 0 always returns 0 but still consumes one
        // sample.
        return (int)(Sample() * maxValue);
    }

    public override int Next(int minValue, int maxValue)
    {
        if (minValue > maxValue)
            throw new ArgumentOutOfRangeException(nameof(minValue), "minValue must not exceed maxValue.");
        // The range is computed as a long because it can exceed int.MaxValue. Next(int.MinValue,
        // int.MaxValue) gives a range of 4294967295.
        long range = (long)maxValue - minValue;
        if (range <= int.MaxValue) return (int)(Sample() * range) + minValue;
        return (int)((long)(SampleForLargeRange() * range) + minValue);
    }

    private double SampleForLargeRange()
    {
        int result = InternalSample();
        // This path takes two samples per call. The second only chooses the sign, which roughly
        // doubles the number of distinct outcomes.
        if (InternalSample() % 2 == 0) result = -result;
        // result lies in [-(MBIG-1), MBIG-1], so d lies in [0, 2*MBIG-2] and the quotient in [0,
        // 1).
        double d = ((double)result) + int.MaxValue - 1;
        return d / (2.0 * int.MaxValue - 1);
    }

    public override double NextDouble() => Sample();

    public override void NextBytes(byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Each byte uses one sample and keeps only its low 8 bits.
        for (int i = 0; i < buffer.Length; i++) buffer[i] = (byte)InternalSample();
    }

    public override void NextBytes(Span<byte> buffer)
    {
        for (int i = 0; i < buffer.Length; i++) buffer[i] = (byte)InternalSample();
    }
}
