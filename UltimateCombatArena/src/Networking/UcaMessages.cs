/*
 * Declares four more UNet messages: the match phase state, the settings snapshot that a client
 * applies by revision, a participant's token wallet, and one duel's live state. Each has its own
 * hand-written layout, so reader and writer must change together. MatchStateMessage puts Protocol
 * first in the stream. SettingsSnapshotMessage bounds its list size by the bytes actually left in
 * the message rather than by a fixed cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;

namespace UltimateCombatArena.Networking
{
    // Host -> client match state.
    internal sealed class MatchStateMessage : MessageBase
    {
        public int PhaseSerial;
        public byte Phase;
        public int Round;
        public int SettingsRevision;
        public int ReadyCount;
        public int ParticipantCount;
        public float Remaining = -1f;
        public int Protocol = UcaProtocol.Version;

        public override void Serialize(NetworkWriter writer)
        {
            // Protocol is written first, so it is the first value any reader sees.
            writer.Write(Protocol);
            writer.Write(PhaseSerial);
            writer.Write(Phase);
            writer.Write(Round);
            // The wire order is Serialize's order, not the declaration order. Remaining is sent
            // right after Round and before SettingsRevision, and Deserialize follows that order.
            writer.Write(Remaining);
            writer.Write(SettingsRevision);
            writer.Write(ReadyCount);
            writer.Write(ParticipantCount);
        }
        public override void Deserialize(NetworkReader reader)
        {
            Protocol = reader.ReadInt32();
            PhaseSerial = reader.ReadInt32();
            Phase = reader.ReadByte();
            Round = reader.ReadInt32();
            Remaining = reader.ReadSingle();
            SettingsRevision = reader.ReadInt32();
            ReadyCount = reader.ReadInt32();
            ParticipantCount = reader.ReadInt32();
        }
    }

    // The host's settings snapshot as key/value pairs, tagged with its revision.
    internal sealed class SettingsSnapshotMessage : MessageBase
    {
        public int Revision;
        public List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        public override void Serialize(NetworkWriter writer)
        {
            // Layout: Revision, the pair count, then each key and value as strings.
            writer.Write(Revision);
            writer.Write(Values.Count);
            foreach (var kv in Values)
            {
                writer.Write(kv.Key);
                writer.Write(kv.Value);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            Revision = reader.ReadInt32();
            int n = reader.ReadInt32();
            // Each pair takes at least four bytes (two string length prefixes), so the data
            // left in the message bounds how many pairs it can hold.
            long maxPairs = Math.Max(0L, (long)reader.Length - (long)reader.Position) / 4;
            // Worked example: with 40 bytes left after the count, maxPairs is 10, so a claimed
            // count of 1000 presizes the list to 10. A negative count presizes it to 0, and the
            // loop does not run.
            Values = new List<KeyValuePair<string, string>>((int)Math.Min(n < 0 ? 0 : n, maxPairs));
            for (int i = 0; i < n; i++)
            {
                string key = reader.ReadString();
                string value = reader.ReadString();
                Values.Add(new KeyValuePair<string, string>(key, value));
            }
        }
    }

    // A participant's token balance.
    internal sealed class WalletMessage : MessageBase
    {
        public int Tokens;
        public int ParticipantId = -1;

        /// <summary>
        /// Tokens goes first and ParticipantId second. ParticipantId stays at -1 unless the sender
        /// sets it.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Tokens);
            writer.Write(ParticipantId);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Tokens = reader.ReadInt32();
            ParticipantId = reader.ReadInt32();
        }
    }

    // The state of one duel: both sides' names, lives, health and bodies, plus the result.
    internal sealed class DuelStateMessage : MessageBase
    {
        public byte Stage;
        public int Index;
        public int Count;
        public int IdA, IdB;
        public string NameA = string.Empty, NameB = string.Empty;
        public int LivesA, LivesB;
        /// <summary>
        /// HealthA and HealthB start at 1, while HpA, MaxHpA, HpB and MaxHpB start at 0 until the
        /// sender fills them in.
        /// </summary>
        public float HealthA = 1f, HealthB = 1f;
        public byte Result;
        public int WinnerId = -1;
        public bool EliminatedA, EliminatedB;
        public uint BodyA, BodyB;
        public float HpA, MaxHpA, HpB, MaxHpB;

        /// <summary>
        /// Twenty-one fields in a fixed order. The two name strings sit between the ids and the
        /// lives, and a null name is sent as empty.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Stage);
            writer.Write(Index);
            writer.Write(Count);
            writer.Write(IdA);
            writer.Write(IdB);
            writer.Write(NameA ?? string.Empty);
            writer.Write(NameB ?? string.Empty);
            writer.Write(LivesA);
            writer.Write(LivesB);
            writer.Write(HealthA);
            writer.Write(HealthB);
            writer.Write(Result);
            writer.Write(WinnerId);
            writer.Write(EliminatedA);
            writer.Write(EliminatedB);
            // BodyA and BodyB use plain 4-byte uint writes, not the packed form used in
            // RosterMessage and CeremonyMessage. The reader must use ReadUInt32 to stay aligned.
            writer.Write(BodyA);
            writer.Write(BodyB);
            writer.Write(HpA);
            writer.Write(MaxHpA);
            writer.Write(HpB);
            writer.Write(MaxHpB);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Stage = reader.ReadByte();
            Index = reader.ReadInt32();
            Count = reader.ReadInt32();
            IdA = reader.ReadInt32();
            IdB = reader.ReadInt32();
            NameA = reader.ReadString();
            NameB = reader.ReadString();
            LivesA = reader.ReadInt32();
            LivesB = reader.ReadInt32();
            HealthA = reader.ReadSingle();
            HealthB = reader.ReadSingle();
            Result = reader.ReadByte();
            WinnerId = reader.ReadInt32();
            EliminatedA = reader.ReadBoolean();
            EliminatedB = reader.ReadBoolean();
            BodyA = reader.ReadUInt32();
            BodyB = reader.ReadUInt32();
            HpA = reader.ReadSingle();
            MaxHpA = reader.ReadSingle();
            HpB = reader.ReadSingle();
            MaxHpB = reader.ReadSingle();
        }
    }
}
