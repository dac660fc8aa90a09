/*
 * Wraps one round's waves with read-only totals and a canonical text form. The hash of that text
 * gives a stable checksum, so two plans match when they have equal round, mode and wave times and
 * the same spawn fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UltimateCombatArena.Core.Common;

namespace UltimateCombatArena.Core.Waves;

public sealed class WavePlan
{
    public WavePlan(int round, WaveSpawnMode mode, IReadOnlyList<WaveDefinition> waves)
    {
        Round = round;
        Mode = mode;
        Waves = waves;
    }

    public int Round { get; }
    public WaveSpawnMode Mode { get; }
    public IReadOnlyList<WaveDefinition> Waves { get; }

    /// <summary>
    /// Negative rewards or values count as zero, and the sums run in long so many large rewards
    /// cannot overflow int.
    /// </summary>
    public long TotalGold => Waves.SelectMany(w => w.Spawns).Sum(s => (long)Math.Max(0, s.GoldReward));
    public long TotalValue => Waves.SelectMany(w => w.Spawns).Sum(s => (long)Math.Max(0, s.Value));
    public long TotalXp => Waves.SelectMany(w => w.Spawns).Sum(s => (long)Math.Max(0, s.XpReward));
    public int TotalSpawns
    {
        get { int n = 0; foreach (var w in Waves) n += w.Spawns.Count; return n; }
    }
    public int TotalElites
    {
        get
        {
            int n = 0;
            foreach (var w in Waves)
                foreach (var s in w.Spawns)
                    if (s.IsElite) n++;
            return n;
        }
    }

    /// <summary>
    /// Field order is fixed and each double uses round-trip format in the invariant culture, so the
    /// same plan yields the same text on any machine. A missing elite is written as '-', a boss as
    /// 1 or 0, and enums by name. A spawn line looks like 0|Golem|-|1|Large2|5|1.5|1|40|80|80.
    /// </summary>
    public string ToCanonicalString()
    {
        var builder = new StringBuilder();
        builder.Append("round=").Append(Round).Append(";mode=").Append(Mode).Append('\n');
        foreach (var wave in Waves)
        {
            builder.Append("wave ").Append(wave.Index).Append(" t=")
                .Append(wave.StartTime.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            foreach (var s in wave.Spawns)
            {
                builder.Append(s.Order).Append('|')
                    .Append(s.MonsterKey).Append('|')
                    .Append(s.EliteKey ?? "-").Append('|')
                    .Append(s.IsBoss ? '1' : '0').Append('|')
                    .Append(s.PointKind).Append(s.PointIndex).Append('|')
                    .Append(s.Level).Append('|')
                    .Append(s.HealthMultiplier.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(s.DamageMultiplier.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(s.GoldReward).Append('|')
                    .Append(s.XpReward).Append('|')
                    .Append(s.Value).Append('\n');
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Any change to a written field, or to the order of waves or spawns, gives different text to
    /// hash, so checksums only match for plans built identically.
    /// </summary>
    public ulong Checksum() => StableHash.Fnv1a64(ToCanonicalString());
}
