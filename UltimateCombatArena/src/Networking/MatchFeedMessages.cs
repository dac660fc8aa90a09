/*
 * Declares the UNet messages the arena sends. Host-to-client feeds cover standings, the betting
 * board, wave status, the roster and the Battle ceremony; the others carry client requests, the
 * host's replies, arena setup and chest-exchange rulings. Each type has public fields and a
 * hand-written Serialize/Deserialize pair, and a message is readable only if Deserialize reads
 * exactly the fields, types and order that Serialize wrote, so a new field must go in the same
 * position in both. Lists go out as a count followed by their elements, and readers clamp that
 * count before allocating. String fields that are null on the sender are written as empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;

namespace UltimateCombatArena.Networking
{
    // Host -> client standings: who is in, who is eliminated, who won.
    internal sealed class StandingEntry
    {
        public int Id;
        public string Name = string.Empty;
        public int Lives, Wins, Losses, Draws;
        public bool Eliminated;
    }

    /// <summary>
    /// Serialize writes Round, MatchOver, WinnerId and the entry count. Then, per entry, it writes
    /// Id, Name, Lives, Wins, Losses, Draws and Eliminated. WinnerId stays at -1 unless the sender
    /// sets it.
    /// </summary>
    internal sealed class StandingsMessage : MessageBase
    {
        public int Round;
        public bool MatchOver;
        public int WinnerId = -1;
        public List<StandingEntry> Entries = new List<StandingEntry>();
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Round);
            writer.Write(MatchOver);
            writer.Write(WinnerId);
            writer.Write(Entries.Count);
            foreach (var e in Entries)
            {
                writer.Write(e.Id);
                // A null name goes out as an empty string, so the reader never gets null back for
                // it.
                writer.Write(e.Name ?? string.Empty);
                writer.Write(e.Lives);
                writer.Write(e.Wins);
                writer.Write(e.Losses);
                writer.Write(e.Draws);
                writer.Write(e.Eliminated);
            }
        }
        public override void Deserialize(NetworkReader reader)
        {
            Round = reader.ReadInt32();
            MatchOver = reader.ReadBoolean();
            WinnerId = reader.ReadInt32();
            // At most 32 entries are read.
            int n = reader.ReadInt32();
            // Math.Min followed by Math.Max keeps the capacity between 0 and 32. A count of -5
            // gives capacity 0 and the loop does not run; a count of 100 gives capacity 32 and 32
            // entries are read.
            Entries = new List<StandingEntry>(Math.Max(0, Math.Min(n, 32)));
            for (int i = 0; i < n && i < 32; i++)
            {
                // C# evaluates object initializers in written order, so these reads happen in the
                // same order in which Serialize wrote the fields.
                Entries.Add(new StandingEntry
                {
                    Id = reader.ReadInt32(),
                    Name = reader.ReadString(),
                    Lives = reader.ReadInt32(),
                    Wins = reader.ReadInt32(),
                    Losses = reader.ReadInt32(),
                    Draws = reader.ReadInt32(),
                    Eliminated = reader.ReadBoolean()
                });
            }
        }
    }

    /// <summary>
    /// One duel on the betting board. TotalA and TotalB are 64-bit longs, while a single
    /// PlacedBet.Amount is a 32-bit int.
    /// </summary>
    internal sealed class DuelBetsEntry
    {
        public int Index, IdA, IdB;
        public string NameA = string.Empty, NameB = string.Empty;
        public bool Open, Settled;
        public long TotalA, TotalB;
    }

    /// <summary>
    /// One bet as it appears on the board. Amount travels as a 32-bit int and Payout as a 64-bit
    /// long.
    /// </summary>
    internal sealed class PlacedBet
    {
        public int Duel, Bettor, Pick, Amount;
        public long Payout;
    }

    // The betting board: the round's duels with their pool totals, plus the placed bets and
    // their payouts.
    internal sealed class BetsMessage : MessageBase
    {
        public int Round;
        public List<DuelBetsEntry> Duels = new List<DuelBetsEntry>();
        public List<PlacedBet> Bets = new List<PlacedBet>();
        /// <summary>
        /// Layout: Round, the duel count, each duel's nine fields, then the bet count and each
        /// bet's five fields. Deserialize reads the two lists in this same order.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Round);
            writer.Write(Duels.Count);
            foreach (var d in Duels)
            {
                writer.Write(d.Index);
                writer.Write(d.IdA);
                writer.Write(d.IdB);
                writer.Write(d.NameA ?? string.Empty);
                writer.Write(d.NameB ?? string.Empty);
                writer.Write(d.Open);
                writer.Write(d.Settled);
                writer.Write(d.TotalA);
                writer.Write(d.TotalB);
            }
            writer.Write(Bets.Count);
            foreach (var b in Bets)
            {
                writer.Write(b.Duel);
                writer.Write(b.Bettor);
                writer.Write(b.Pick);
                writer.Write(b.Amount);
                writer.Write(b.Payout);
            }
        }
        public override void Deserialize(NetworkReader reader)
        {
            Round = reader.ReadInt32();
            // At most 16 duels and 256 bets are read.
            int n = Math.Min(reader.ReadInt32(), 16);
            // A negative count makes n negative, so Math.Max keeps the capacity at 0 and the loop
            // body never runs. A count of 20 is cut to 16.
            Duels = new List<DuelBetsEntry>(Math.Max(0, n));
            for (int i = 0; i < n; i++)
            {
                Duels.Add(new DuelBetsEntry
                {
                    Index = reader.ReadInt32(),
                    IdA = reader.ReadInt32(),
                    IdB = reader.ReadInt32(),
                    NameA = reader.ReadString(),
                    NameB = reader.ReadString(),
                    Open = reader.ReadBoolean(),
                    Settled = reader.ReadBoolean(),
                    TotalA = reader.ReadInt64(),
                    TotalB = reader.ReadInt64()
                });
            }
            // Bets get the same clamp: a count of 300 reads 256 bets, and a negative count reads
            // none.
            int bn = Math.Min(reader.ReadInt32(), 256);
            Bets = new List<PlacedBet>(Math.Max(0, bn));
            for (int i = 0; i < bn; i++)
            {
                Bets.Add(new PlacedBet
                {
                    Duel = reader.ReadInt32(),
                    Bettor = reader.ReadInt32(),
                    Pick = reader.ReadInt32(),
                    Amount = reader.ReadInt32(),
                    Payout = reader.ReadInt64()
                });
            }
        }
    }

    // The wave status broadcast to every client: wave progress, the countdown to the next
    // wave and the current state.
    internal sealed class FarmStatusMessage : MessageBase
    {
        /// <summary>
        /// A fixed-size message with no lists: eight ints, one float, one byte and two bools. That
        /// comes to 39 bytes in UNet's fixed-width encoding.
        /// </summary>
        public int Wave, Waves, Alive, Remaining;
        public float NextWaveIn = -1f;
        public byte State;
        public int Bonus, LivesLost;
        public bool PerArena;
        public bool BeforeFirstWave;
        public int CompensationGold;
        public int CompensationXp;
        /// <summary>
        /// Writes and reads must match field by field. PerArena, BeforeFirstWave and the two
        /// compensation fields come after LivesLost on both sides.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Wave);
            writer.Write(Waves);
            writer.Write(Alive);
            writer.Write(Remaining);
            writer.Write(NextWaveIn);
            writer.Write(State);
            writer.Write(Bonus);
            writer.Write(LivesLost);
            writer.Write(PerArena);
            writer.Write(BeforeFirstWave);
            writer.Write(CompensationGold);
            writer.Write(CompensationXp);
        }
        public override void Deserialize(NetworkReader reader)
        {
            Wave = reader.ReadInt32();
            Waves = reader.ReadInt32();
            Alive = reader.ReadInt32();
            Remaining = reader.ReadInt32();
            NextWaveIn = reader.ReadSingle();
            State = reader.ReadByte();
            Bonus = reader.ReadInt32();
            LivesLost = reader.ReadInt32();
            PerArena = reader.ReadBoolean();
            BeforeFirstWave = reader.ReadBoolean();
            CompensationGold = reader.ReadInt32();
            CompensationXp = reader.ReadInt32();
        }
    }

    /// <summary>
    /// One contender in the roster snapshot. Gold is 64-bit, Equipment defaults to -1, and items
    /// travel as index/count pairs.
    /// </summary>
    internal sealed class RosterEntry
    {
        public int Id;
        public string Name = string.Empty;
        public string Body = string.Empty;
        public bool IsBot, Eliminated;
        public int Lives;
        public long Gold;
        public int RerollTokens;
        public int Level;
        public int Wins, Losses, Draws;
        public int Equipment = -1;
        public List<RosterItem> Items = new List<RosterItem>();
    }

    // The roster snapshot: at most MaxEntries contenders with at most MaxItems items each.
    internal sealed class RosterMessage : MessageBase
    {
        /// <summary>
        /// Both limits are applied on the writing side and again on the reading side, so the counts
        /// written and read agree.
        /// </summary>
        public const int MaxEntries = 32;
        public const int MaxItems = 512;
        public int Round;
        public int Phase;
        public List<RosterEntry> Entries = new List<RosterEntry>();
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Round);
            writer.Write(Phase);
            // The count written is the clamped one. Entries past MaxEntries are not sent, and the
            // reader sees a count that matches the entries that follow.
            int n = Math.Min(Entries.Count, MaxEntries);
            writer.Write(n);
            for (int i = 0; i < n; i++)
            {
                var e = Entries[i];
                writer.Write(e.Id);
                writer.Write(e.Name ?? string.Empty);
                writer.Write(e.Body ?? string.Empty);
                writer.Write(e.IsBot);
                writer.Write(e.Eliminated);
                writer.Write(e.Lives);
                writer.Write(e.Gold);
                writer.Write(e.RerollTokens);
                writer.Write(e.Level);
                writer.Write(e.Wins);
                writer.Write(e.Losses);
                writer.Write(e.Draws);
                writer.Write(e.Equipment);
                // Items get the same clamp: for a contender with 600 items, 512 is written as the
                // count and only the first 512 items go out.
                int ni = Math.Min(e.Items.Count, MaxItems);
                writer.Write(ni);
                for (int j = 0; j < ni; j++)
                {
                    // The packed encoding takes fewer bytes for small values. Negatives are raised
                    // to 0 first, so an Index or Count of -3 arrives as 0.
                    writer.WritePackedUInt32((uint)Math.Max(0, e.Items[j].Index));
                    writer.WritePackedUInt32((uint)Math.Max(0, e.Items[j].Count));
                }
            }
        }
        public override void Deserialize(NetworkReader reader)
        {
            Round = reader.ReadInt32();
            Phase = reader.ReadInt32();
            int n = reader.ReadInt32();
            // The capacity stays between 0 and MaxEntries even for a negative or oversized count.
            Entries = new List<RosterEntry>(Math.Max(0, Math.Min(n, MaxEntries)));
            for (int i = 0; i < n && i < MaxEntries; i++)
            {
                var e = new RosterEntry
                {
                    Id = reader.ReadInt32(),
                    Name = reader.ReadString(),
                    Body = reader.ReadString(),
                    IsBot = reader.ReadBoolean(),
                    Eliminated = reader.ReadBoolean(),
                    Lives = reader.ReadInt32(),
                    Gold = reader.ReadInt64(),
                    RerollTokens = reader.ReadInt32(),
                    Level = reader.ReadInt32(),
                    Wins = reader.ReadInt32(),
                    Losses = reader.ReadInt32(),
                    Draws = reader.ReadInt32(),
                    Equipment = reader.ReadInt32()
                };
                // Each entry's item count is read right after its Equipment field, matching the
                // write order.
                int ni = reader.ReadInt32();
                e.Items = new List<RosterItem>(Math.Max(0, Math.Min(ni, MaxItems)));
                for (int j = 0; j < ni && j < MaxItems; j++)
                    e.Items.Add(new RosterItem { Index = (int)reader.ReadPackedUInt32(), Count = (int)reader.ReadPackedUInt32() });
                Entries.Add(e);
            }
        }
    }

    // One frame of the Battle ceremony: the plan, its origin, up to MaxParts parts and up to
    // 32 masters.
    internal sealed class CeremonyMessage : MessageBase
    {
        /// <summary>
        /// MaxParts caps Parts on both sides, and Masters uses a literal cap of 32 in both
        /// Serialize and Deserialize.
        /// </summary>
        public const int MaxParts = 512;
        public int Serial;
        public string Plan = string.Empty;
        public float OriginX, OriginY, OriginZ;
        public List<string> Parts = new List<string>();
        public List<KeyValuePair<int, uint>> Masters = new List<KeyValuePair<int, uint>>();
        /// <summary>
        /// Layout: Serial, Plan, the three origin floats, the part count and the parts, then the
        /// master count and each master's int key followed by its packed uint value.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Serial);
            writer.Write(Plan ?? string.Empty);
            writer.Write(OriginX);
            writer.Write(OriginY);
            writer.Write(OriginZ);
            int n = Math.Min(Parts.Count, MaxParts);
            writer.Write(n);
            // Null parts are sent as empty strings.
            for (int i = 0; i < n; i++) writer.Write(Parts[i] ?? string.Empty);
            int m = Math.Min(Masters.Count, 32);
            writer.Write(m);
            for (int i = 0; i < m; i++)
            {
                writer.Write(Masters[i].Key);
                // Only the value is packed; the key is a fixed 4-byte int. The reader mirrors this
                // with ReadInt32 followed by ReadPackedUInt32.
                writer.WritePackedUInt32(Masters[i].Value);
            }
        }
        public override void Deserialize(NetworkReader reader)
        {
            Serial = reader.ReadInt32();
            Plan = reader.ReadString();
            OriginX = reader.ReadSingle();
            OriginY = reader.ReadSingle();
            OriginZ = reader.ReadSingle();
            int n = reader.ReadInt32();
            // Clamped so that a negative count gives an empty list and a count over MaxParts reads
            // only MaxParts strings.
            Parts = new List<string>(Math.Max(0, Math.Min(n, MaxParts)));
            for (int i = 0; i < n && i < MaxParts; i++) Parts.Add(reader.ReadString());
            int m = reader.ReadInt32();
            Masters = new List<KeyValuePair<int, uint>>(Math.Max(0, Math.Min(m, 32)));
            for (int i = 0; i < m && i < 32; i++)
                Masters.Add(new KeyValuePair<int, uint>(reader.ReadInt32(), reader.ReadPackedUInt32()));
        }
    }

    // An event during the Battle ceremony, decided on the host.
    internal sealed class CeremonyEventMessage : MessageBase
    {
        /// <summary>
        /// Fixed layout of 13 bytes: Serial (4), Kind (1), A (4) and B (4).
        /// </summary>
        public int Serial;
        public byte Kind;
        public int A, B;
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Serial);
            writer.Write(Kind);
            writer.Write(A);
            writer.Write(B);
        }
        public override void Deserialize(NetworkReader reader)
        {
            Serial = reader.ReadInt32();
            Kind = reader.ReadByte();
            A = reader.ReadInt32();
            B = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Per-contender live fields. This type does not derive from MessageBase and defines no
    /// serialization.
    /// </summary>
    internal sealed class LiveEntry
    {
        public int Id;
        public string Name = string.Empty;
        public bool IsBot;
        public uint Body;
        public int Health, MaxHealth, Lives;
        public byte Activity;
        public int Wave, Waves;
    }

    // A client request to the host; Type selects the request, Payload carries its argument.
    internal sealed class ClientRequestMessage : MessageBase
    {
        public byte Type;
        /// <summary>
        /// RequestId is a 64-bit value, and RequestReplyMessage and ChestOfferMessage each carry a
        /// field with the same name and type.
        /// </summary>
        public long RequestId;
        public int PhaseSerial;
        public string Payload = string.Empty;
        /// <summary>
        /// Layout: Type (1 byte), RequestId (8), PhaseSerial (4), then Payload as a string. A null
        /// Payload is sent as empty.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Type);
            writer.Write(RequestId);
            writer.Write(PhaseSerial);
            writer.Write(Payload ?? string.Empty);
        }
        public override void Deserialize(NetworkReader reader)
        {
            Type = reader.ReadByte();
            RequestId = reader.ReadInt64();
            PhaseSerial = reader.ReadInt32();
            Payload = reader.ReadString();
        }
    }

    // The host's answer for a ClientRequestMessage: Accepted says whether the request was
    // applied; Info carries the accompanying text.
    internal sealed class RequestReplyMessage : MessageBase
    {
        public long RequestId;
        public bool Accepted;
        public string Info = string.Empty;
        /// <summary>
        /// Layout: RequestId (8 bytes), Accepted (1), then Info as a string, with null sent as
        /// empty.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(RequestId);
            writer.Write(Accepted);
            writer.Write(Info ?? string.Empty);
        }
        public override void Deserialize(NetworkReader reader)
        {
            RequestId = reader.ReadInt64();
            Accepted = reader.ReadBoolean();
            Info = reader.ReadString();
        }
    }

    // Arena setup announced by the host: template, size, count and PvP kind.
    internal sealed class ArenaSetupMessage : MessageBase
    {
        public int Serial;
        public string TemplateKey = string.Empty;
        public float Size;
        public int Count;
        public byte PvpKind;
        /// <summary>
        /// Layout: Serial, TemplateKey, Size as a float, Count, then PvpKind as one byte.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Serial);
            writer.Write(TemplateKey ?? string.Empty);
            writer.Write(Size);
            writer.Write(Count);
            writer.Write(PvpKind);
        }
        public override void Deserialize(NetworkReader reader)
        {
            Serial = reader.ReadInt32();
            TemplateKey = reader.ReadString();
            Size = reader.ReadSingle();
            Count = reader.ReadInt32();
            PvpKind = reader.ReadByte();
        }
    }

    // The host's ruling on one chest exchange request: Success, or Failure with the reason;
    // on success the applied price, the remaining rerolls, the picked index, the player's
    // tokens and the offered options with their tiers.
    internal sealed class ChestOfferMessage : MessageBase
    {
        public long RequestId;
        public byte Kind;
        public long OfferId;
        public byte Chest;
        public bool Success;
        public byte Failure;
        public int Price;               // applied price; -1 = item exchange
        public int Rerolls;
        public int PickedIndex = -1;
        public int Tokens;
        public List<KeyValuePair<string, byte>> Options = new List<KeyValuePair<string, byte>>();
        /// <summary>
        /// Writes the ten scalar fields in declaration order, then every option with no cap. Each
        /// option is its name string followed by its tier byte, and a null name goes out empty.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(RequestId);
            writer.Write(Kind);
            writer.Write(OfferId);
            writer.Write(Chest);
            writer.Write(Success);
            writer.Write(Failure);
            writer.Write(Price);
            writer.Write(Rerolls);
            writer.Write(PickedIndex);
            writer.Write(Tokens);
            writer.Write(Options.Count);
            foreach (var o in Options)
            {
                writer.Write(o.Key ?? string.Empty);
                writer.Write(o.Value);
            }
        }
        public override void Deserialize(NetworkReader reader)
        {
            RequestId = reader.ReadInt64();
            Kind = reader.ReadByte();
            OfferId = reader.ReadInt64();
            Chest = reader.ReadByte();
            Success = reader.ReadBoolean();
            Failure = reader.ReadByte();
            Price = reader.ReadInt32();
            Rerolls = reader.ReadInt32();
            PickedIndex = reader.ReadInt32();
            Tokens = reader.ReadInt32();
            int n = reader.ReadInt32();
            // At most 16 name+tier pairs are read.
            Options = new List<KeyValuePair<string, byte>>(n < 0 ? 0 : Math.Min(n, 16));
            // A negative count reads nothing, and a count of 20 reads 16 pairs.
            for (int i = 0; i < n && i < 16; i++)
            {
                // Name comes before tier, matching the order in which each pair was written.
                string name = reader.ReadString();
                byte tier = reader.ReadByte();
                Options.Add(new KeyValuePair<string, byte>(name, tier));
            }
        }
    }
}
