/*
 * Tracks a scheduler clock fed by Tick, the count of started waves and the time the last wave
 * started. On each tick it releases the waves that have become due. The caller's callback receives
 * the index of the most recently started wave and reports whether every active arena has cleared
 * it. SecondsUntilNextWave reads the same state without changing it.
 */
using System;
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Decides, from simulation ticks, when a wave may be spawned. Interval mode starts waves on a
/// clock; AllClear mode starts the next wave once every active arena has been cleared or the
/// maximum wait has passed; FastFromStart works like AllClear but may start several due waves in one tick.
/// </summary>
public sealed class WaveScheduler
{
    private readonly WavePlan _plan;
    private readonly WaveSyncMode _mode;
    private readonly double _maxWaitSeconds;
    private readonly double _firstDelay;

    /// <summary>
    /// Time at which the latest wave started, which the max-wait timeout is measured from.
    /// </summary>
    private double _lastStartTime;

    public WaveScheduler(WavePlan plan, WaveSyncMode mode, double maxWaitSeconds, double firstWaveDelay = 0)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _mode = mode;
        _maxWaitSeconds = Math.Max(0, maxWaitSeconds);
        _firstDelay = Math.Max(0, firstWaveDelay);
    }

    public double Elapsed { get; private set; }

    /// <summary>Number of waves already started.</summary>
    public int StartedWaves { get; private set; }

    public bool AllWavesStarted => StartedWaves >= _plan.Waves.Count;

    /// <summary>Advance the clock; returns indices of waves that became due and should be spawned now.</summary>
    public IReadOnlyList<int> Tick(double deltaSeconds, Func<int, bool> allActiveArenasCleared)
    {
        // Zero or negative deltas are ignored, so the clock never moves backwards.
        if (deltaSeconds > 0) Elapsed += deltaSeconds;
        var due = new List<int>();
        while (!AllWavesStarted)
        {
            if (!ShouldStartNext(allActiveArenasCleared)) break;
            due.Add(StartedWaves);
            _lastStartTime = Elapsed;
            StartedWaves++;
            // Interval and FastFromStart keep looping, so one large delta can release several
            // waves.
            if (_mode == WaveSyncMode.AllClear) break; // next wave waits for the next clear
        }
        return due;
    }

    /// <summary>Seconds until the next wave may start (0 if it may start or all have started).</summary>
    public double SecondsUntilNextWave()
    {
        if (AllWavesStarted) return 0;
        if (_mode == WaveSyncMode.Interval || StartedWaves == 0)
            return Math.Max(0, _firstDelay + _plan.Waves[StartedWaves].StartTime - Elapsed);
        // Only the max-wait remainder is reported here, because a clear reported through the
        // callback can start the wave earlier.
        return Math.Max(0, _lastStartTime + _maxWaitSeconds - Elapsed);
    }

    private bool ShouldStartNext(Func<int, bool> allActiveArenasCleared)
    {
        int next = StartedWaves;
        if (_mode == WaveSyncMode.Interval)
            return Elapsed + 1e-9 >= _firstDelay + _plan.Waves[next].StartTime;

        // AllClear / FastFromStart: the very first wave always waits for its start offset
        if (next == 0) return Elapsed + 1e-9 >= _firstDelay + _plan.Waves[0].StartTime;
        return allActiveArenasCleared(next - 1)
               || Elapsed - _lastStartTime + 1e-9 >= _maxWaitSeconds;
    }
}
