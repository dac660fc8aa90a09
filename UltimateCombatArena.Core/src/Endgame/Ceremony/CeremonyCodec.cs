/*
 * Converts a ceremony outcome to a list of text lines and back. Each record is one line of
 * pipe-separated fields whose first field is a tag: "H" for the header, "E" for each entrant, "A"
 * for each award and "D" for each duel. Lists inside a field are separated by ';', and pairs
 * inside a list by ':'. Free-text names go through Esc and come back through Unesc, so they cannot
 * break these separators. Decode reverses Encode and returns null when there is no header or a
 * field cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Endgame.Ranking;
using UltimateCombatArena.Core.Players;

namespace UltimateCombatArena.Core.Endgame.Ceremony
{
    /// <summary>
    /// The ceremony's telegram lines: one line per record, with a
    /// letter at the front as its tag.
    /// </summary>
    public static class CeremonyCodec
    {
        /// <summary>
        /// Every number is written and read with the invariant culture, so a decimal point never
        /// turns into a comma on machines with other regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static List<string> Encode(CeremonyOutcome o)
        {
            List<string> lines = new List<string>();
            // The header comes first. LastSurvivor is an empty field when absent, and Decode turns
            // the empty field back into null.
            lines.Add(Join("H", o.Serial.ToString(Inv), ((int)o.Rule).ToString(Inv),
                ((int)o.Cage).ToString(Inv), Bool(o.Solo), Bool(o.JokesCount),
                o.LastSurvivor == null ? "" : o.LastSurvivor.Value.Value.ToString(Inv),
                Esc(o.MatchWinnerName), Bool(o.MatchWinnerIsBot)));
            // The field order here must match the f[1]..f[15] indexes in Decode's "E" case.
            // MainHistory pairs are written as "a:b", for example "2:150;3:90".
            foreach (CeremonyEntrant e in o.Entrants)
                lines.Add(Join("E", e.Id.Value.ToString(Inv), Esc(e.Name), Esc(e.Body),
                    Bool(e.Connected), Bool(e.Eliminated), e.Lives.ToString(Inv),
                    e.Place.ToString(Inv), e.SurvivalRank.ToString(Inv),
                    e.Main.ToString(Inv), e.Bonus.ToString(Inv), e.Joke.ToString(Inv),
                    e.Total.ToString(Inv),
                    string.Join(";", e.Awards),
                    string.Join(";", e.Stats.Select(Num)),
                    string.Join(";", e.MainHistory.Select(h => h.Item1.ToString(Inv) + ":" + h.Item2.ToString(Inv)))));
            // An absent Value is written as an empty field. Best is written as "id:value" pairs
            // with ';' between them.
            foreach (AwardResult a in o.Awards)
                lines.Add(Join("A", a.AwardId,
                    string.Join(";", a.Winners.Select(w => w.Value.ToString(Inv))),
                    a.Value == null ? "" : Num(a.Value.Value),
                    a.TrophiesEach.ToString(Inv), ((int)a.Kind).ToString(Inv),
                    ((int)a.Skipped).ToString(Inv),
                    string.Join(";", a.Best.Select(b => b.Participant.Value.ToString(Inv) + ":" + Num(b.Value)))));
            foreach (CeremonyDuel d in o.Duels)
                lines.Add(Join("D", d.Round.ToString(Inv), Esc(d.A), Esc(d.B), d.Result.ToString(Inv)));
            return lines;
        }

        /// <summary>
        /// Lines may arrive in any order because entrants, awards and duels are collected
        /// separately and only attached once all lines are read. If there are several "H" lines,
        /// the last one is kept.
        /// </summary>
        public static CeremonyOutcome Decode(IEnumerable<string> parts)
        {
            CeremonyOutcome o = null;
            List<CeremonyEntrant> entrants = new List<CeremonyEntrant>();
            List<AwardResult> awards = new List<AwardResult>();
            List<CeremonyDuel> duels = new List<CeremonyDuel>();
            try
            {
                foreach (string line in parts)
                {
                    // A line with too few fields makes f[n] throw IndexOutOfRangeException, and
                    // the filter below turns that into a null result.
                    string[] f = line.Split('|');
                    // Lines with an unknown tag fall through the switch and are ignored.
                    switch (f[0])
                    {
                        case "H": o = new CeremonyOutcome
                        {
                            Serial = Int(f[1]), Rule = (ChampionRule)Int(f[2]),
                            Cage = (CageDecision)Int(f[3]), Solo = f[4] == "1", JokesCount = f[5] == "1",
                            LastSurvivor = f[6].Length == 0 ? (ParticipantId?)null
                                : new ParticipantId(Int(f[6])),
                            MatchWinnerName = Unesc(f[7]), MatchWinnerIsBot = f[8] == "1"
                        }; break;
                        case "E": entrants.Add(new CeremonyEntrant
                        {
                            Id = new ParticipantId(Int(f[1])), Name = Unesc(f[2]), Body = Unesc(f[3]),
                            Connected = f[4] == "1", Eliminated = f[5] == "1",
                            Lives = Int(f[6]), Place = Int(f[7]), SurvivalRank = Int(f[8]),
                            Main = Int(f[9]), Bonus = Int(f[10]), Joke = Int(f[11]), Total = Int(f[12]),
                            Awards = Split(f[13]).ToList(),
                            Stats = Split(f[14]).Select(Dbl).ToArray(),
                            MainHistory = (from h in Split(f[15]).Select(x => x.Split(':'))
                                           where h.Length == 2
                                           select (Int(h[0]), Int(h[1]))).ToList()
                        }); break;
                        // The argument order must follow Encode's "A" line: id, winners, value,
                        // trophies each, kind, skip reason, standings.
                        case "A": awards.Add(new AwardResult(
                            f[1],
                            Split(f[2]).Select(w => new ParticipantId(Int(w))).ToList(),
                            f[3].Length == 0 ? (double?)null : Dbl(f[3]),
                            Int(f[4]), (TrophyKind)Int(f[5]), (AwardSkipReason)Int(f[6]),
                            (from b in Split(f[7]).Select(x => x.Split(':'))
                             where b.Length == 2
                             select new AwardStanding(new ParticipantId(Int(b[0])), Dbl(b[1]))).ToList())); break;
                        case "D": duels.Add(new CeremonyDuel
                        {
                            Round = Int(f[1]), A = Unesc(f[2]), B = Unesc(f[3]), Result = Int(f[4])
                        }); break;
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException
                || ex is OverflowException)
            {
                return null;
            }
            // Without a header there is nothing to attach the collected records to, so the result
            // is null even when "E", "A" or "D" lines were read.
            if (o == null) return null;
            // Entrants are sorted by Place. OrderBy is stable, so entrants with the same place
            // keep the order of their lines.
            o.Entrants = entrants.OrderBy(e => e.Place).ToList();
            o.Awards = awards;
            o.Duels = duels;
            return o;
        }

        static string Join(params string[] fields) { return string.Join("|", fields); }
        static string Bool(bool b) { return b ? "1" : "0"; }
        /// <summary>
        /// The "R" round-trip format writes enough digits for Dbl to read back exactly the same
        /// double.
        /// </summary>
        static string Num(double d) { return d.ToString("R", Inv); }
        static int Int(string s) { return int.Parse(s, NumberStyles.Integer, Inv); }
        static double Dbl(string s) { return double.Parse(s, NumberStyles.Float, Inv); }
        /// <summary>
        /// Empty items are dropped, so an empty field becomes an empty list instead of a list
        /// holding one empty string.
        /// </summary>
        static IEnumerable<string> Split(string s) { return s.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }

        // Names travel inside pipe-delimited lines: escape the delimiters and
        // controls.
        static string Esc(string s)
        {
            StringBuilder sb = new StringBuilder((s ?? string.Empty).Length);
            foreach (char c in (s ?? string.Empty))
            {
                // '%' is escaped too, so every '%' in the output begins an escape. Each such
                // character becomes '%' followed by four hex digits of its code; for example, '|'
                // (code 124) becomes "%007C".
                if (c == '%' || c == '|' || c == ';' || c == ':' || c < 32)
                    sb.Append('%').Append(((int)c).ToString("X4", Inv));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static string Unesc(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // The four hex digits are decoded only when they all fit inside the string. A '%'
                // without four valid digits after it is copied unchanged.
                if (s[i] == '%' && i + 4 < s.Length
                    && int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, Inv, out int code))
                { sb.Append((char)code); i += 4; }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
