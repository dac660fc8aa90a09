/*
 * Keeps one arena's wave clock. Tick adds up elapsed seconds and starts at most one wave per call,
 * returning that wave's zero-based index. The first wave starts once the start delay has passed;
 * each later wave starts when the arena is clear or a full interval has passed since the previous
 * start.
 */
using System;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Per-arena wave clock. The first wave starts after <c>firstDelay</c>; each following wave starts
/// either when the arena is clear, or when the interval alone has elapsed (so an uncleared arena
/// keeps filling). Total wave count is fixed up front.
/// </summary>
public sealed class ArenaWaveSchedule
{
    readonly int _waveCount;
    readonly double _firstDelay;
    readonly double _interval;
    double _lastStart;

    public ArenaWaveSchedule(int waveCount, double firstDelaySeconds, double intervalSeconds)
    {
        _waveCount = Math.Max(0, waveCount);
        _firstDelay = Math.Max(0, firstDelaySeconds);
        // Only the interval is floored at one second, while the count and delay are floored at
        // zero; a count of zero makes AllStarted true from the start.
        _interval = Math.Max(1, intervalSeconds);
    }

    public double Elapsed { get; private set; }
    public int StartedWaves { get; private set; }
    public bool AllStarted => StartedWaves >= _waveCount;

    /// <summary>Advance the clock; returns the index of a newly started wave, if any.</summary>
    public int? Tick(double deltaSeconds, bool arenaClear)
    {
        if (deltaSeconds > 0) Elapsed += deltaSeconds;
        if (AllStarted) return null;

        // The 1e-9 slack absorbs floating-point drift: ten 0.1-second ticks sum to
        // 0.9999999999999999, which would otherwise miss a 1-second delay.
        bool due = StartedWaves == 0
            ? Elapsed + 1e-9 >= _firstDelay
            : arenaClear || (Elapsed - _lastStart + 1e-9 >= _interval);
        if (!due) return null;

        // The next interval counts from the tick that actually started this wave, not from its
        // ideal time, so any lateness carries forward.
        _lastStart = Elapsed;
        int started = StartedWaves;
        StartedWaves += 1;
        return started;
    }

    /// <summary>Seconds until the next wave would start if none were cleared early (diagnostics).</summary>
    public double SecondsUntilNextWave =>
        AllStarted ? 0 : StartedWaves == 0 ? Math.Max(0, _firstDelay - Elapsed) : Math.Max(0, _lastStart + _interval - Elapsed);
}
