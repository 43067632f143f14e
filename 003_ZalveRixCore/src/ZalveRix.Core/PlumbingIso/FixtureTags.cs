namespace ZalveRix.Core.PlumbingIso;

using ZalveRix.Core.Align;
using ZalveRix.Core.RoomExposure;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Reads a drawing's own fixture tags: the hexagon text each fixture
/// carries on the plan, so the riser travels the same name the labels
/// do.  A tag sits beside the symbol it names ("WB-1" next to a kitchen
/// sink in a mech room); taken by sight alone the kitchen sink would
/// get the mech sink's tag.
/// </summary>
public static class FixtureTags
{
    // The tag reads within an eye's span: the eye is 3 ft, the arrow
    // 1 ft (it points at the symbol), the leader's tail 1 1/2 ft, and
    // rival fixtures are told apart beyond a quarter foot's margin.
    public const double TagReachFt = 3.0;
    public const double ArrowReachFt = 1.0;
    public const double LeaderTailReachFt = 1.5;
    public const double ClearMarginFt = 0.25;

    /// <summary>A fixture accepts a tag from further off, sized by the
    /// symbol, up to a cap.</summary>
    public const double FarReachPerSize = 2.5;
    public const double FarReachMaxFt = 8.0;

    /// <summary>
    /// Matches a trailing TYP or TYPICAL, dotted or in brackets, but only after a blank or an
    /// opening bracket. "E2 (TYP)" and "E2 TYP." lose it; "ETYP" keeps it.
    /// </summary>
    static readonly Regex TypicalSuffix = new Regex(
        @"(?:\s+\(?|\s*\()\s*TYP(?:ICAL)?\.?\s*\)?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// One to four letters, an optional hyphen, one to three digits and an optional letter. "WB-1",
    /// "FD-2A" and "LAV8" pass; "WB" and "WB-1234" fail.
    /// </summary>
    static readonly Regex TagShape = new Regex(
        @"^[A-Z]{1,4}-?[0-9]{1,3}[A-Z]?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Letter runs that read as a tag's own shape but are marks
    /// (CO: a cleanout) or schedule words — never a fixture name.</summary>
    static readonly HashSet<string> NotFixtureWords = new HashSet<string>(
        new[] { "CO", "FCO", "WCO", "ECO", "KN", "NOTE" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>A tag is a fixture's name on the plan: a short code and a
    /// number ("WB-1", "FD-2A", "E5", "LAV8"), with any typical marker
    /// read away.  Words and counts fail the code's own shape.</summary>
    public static bool IsTag(string text)
    {
        string tag = Clean(text);
        if (!TagShape.IsMatch(tag))
            return false;
        string code = Regex.Match(tag, "^[A-Za-z]+").Value;
        return !NotFixtureWords.Contains(code);
    }

    /// <summary>The tag as the drawing writes it: blanks around the
    /// hyphen read away ("WB - 2" is the fixture the riser calls
    /// "WB-2"), a plan's "TYP" after it read off.  Empty when there is
    /// no tag.</summary>
    public static string Clean(string text)
    {
        // Blanks around hyphens collapse before the suffix is stripped, and upper case comes last,
        // so "wb - 2 (typ)" becomes "WB-2". Null reads as empty.
        string tag = Regex.Replace(RoomTags.Clean(text ?? string.Empty), @"\s*-\s*", "-");
        return TypicalSuffix.Replace(tag, string.Empty).ToUpperInvariant();
    }

    /// <summary>True when the text marks its tag as one standing for a
    /// repeated fixture: "E2 (TYP)" is a hundred cubicles' tag, and a
    /// tag read this way may ride to any of the same fixtures around it.</summary>
    public static bool IsTypical(string text)
    {
        // The suffix is kept here so it can be seen; IsTag strips it again before testing the
        // shape.
        string flat = Regex.Replace(RoomTags.Clean(text ?? string.Empty), @"\s*-\s*", "-");
        return TypicalSuffix.IsMatch(flat) && IsTag(flat);
    }

    /// <summary>Layer words that mark a layer as carrying no fixture tags:
    /// a room tag, a door tag, a grid line, a wall mark.</summary>
    static readonly string[] NeverTagWords = { "ROOM", "RM", "DOOR", "GRID", "WALL", "IDEN" };

    /// <summary>Layer disciplines that never carry fixture tags:
    /// architectural and structural layers, and the electrical ones,
    /// whose tags ("E-1") share the fixture tags' shape.</summary>
    static readonly HashSet<string> NeverTagDisciplines =
        new HashSet<string>(new[] { "A", "S", "E" }, StringComparer.Ordinal);

    /// <summary>True for a layer that never carries fixture tags: its
    /// first word is such a discipline (when more words follow), or one
    /// of its words names a room, door, grid or wall mark.</summary>
    public static bool NeverTagLayer(string layer)
    {
        var words = PipeLayers.Words(layer);
        if (words.Count == 0)
            return false;
        // A lone word such as "E" is not taken as a discipline. Only a first word followed by more
        // counts.
        if (words.Count > 1 && NeverTagDisciplines.Contains(words[0]))
            return true;
        // Two-letter words must match whole, so "RM" does not hit inside "FIRM". Longer words
        // match anywhere, so "ROOMTAGS" hits "ROOM".
        return words.Any(w => NeverTagWords.Any(n => w == n || (n.Length > 2 && w.Contains(n))));
    }

    static readonly string[] TagBlockWords = { "HEX", "HEXAGON", "BUBBLE", "BALLOON", "CALLOUT" };

    /// <summary>A block that carries the drawing's own annotation around
    /// its symbol: its name says so ("30D-FIXTURE-TAG"), or a name word,
    /// trailing digits read off, is itself the annotation kind (a bubble
    /// or a hexagon's bare "-HEX" suffix).</summary>
    public static bool IsTagBlockName(string blockName)
    {
        string name = WallLayers.BaseName(blockName).ToUpperInvariant();
        if (name.Contains("TAG"))
            return true;
        // Trailing digits are read off each word, so "HEX2" and "BUBBLE10" count.
        return Regex.Split(name, "[^A-Z0-9]+")
            .Select(w => Regex.Replace(w, @"[0-9]+$", string.Empty))
            .Any(w => TagBlockWords.Contains(w));
    }

    /// <summary>The tag an annotation block's own writing carries: the one
    /// value among them that reads as a tag (an "E2 (TYP)" hexagon carries
    /// two attributes; the tag is the one that reads as one), the first
    /// when several arrive.  A value filed under a name of its own is the
    /// tag among anything else the block carries.</summary>
    public static string AttributeTag(IEnumerable<KeyValuePair<string, string>> attributes)
    {
        var tags = (attributes ?? Enumerable.Empty<KeyValuePair<string, string>>())
            .Where(a => IsTag(a.Value)).ToList();
        var named = tags.FirstOrDefault(a => NamedLikeTag(a.Key));
        // With no named match, FirstOrDefault gives a default pair whose Value is null, so this
        // test means none was found. The method returns null, not empty, when no value reads as a
        // tag.
        if (named.Value != null)
            return Clean(named.Value);
        return tags.Count > 0 ? Clean(tags[0].Value) : null;
    }

    /// <summary>An attribute filed under a name that says which field it
    /// is ("TAG1", "MARK", "NAME") holds the tag, whatever else
    /// accompanies it.</summary>
    static bool NamedLikeTag(string name)
    {
        string n = (name ?? string.Empty).ToUpperInvariant();
        if (n.Contains("TAG") || n.Contains("MARK") || n.Contains("NUMBER"))
            return true;
        // These short words count only as whole words, so "VALID" and "NOTE" do not match.
        return Regex.Split(n, "[^A-Z0-9]+")
            .Any(w => w == "NAME" || w == "ID" || w == "NO" || w == "NUM");
    }

    /// <summary>One tag text on the plan: where it reads from, the
    /// fixtures it reaches, and how far it got.</summary>
    sealed class Cand
    {
        public Cand(string tag, bool typical, Vec from, bool leader,
            List<(FixturePoint Fixture, double Dist)> ranked)
        {
            Tag = tag;
            Typical = typical;
            From = from;
            Leader = leader;
            Ranked = ranked;
        }

        public string Tag { get; }
        public bool Typical { get; }
        public Vec From { get; }
        public bool Leader { get; }
        /// <summary>Every fixture the reading reaches, nearest first.</summary>
        public List<(FixturePoint Fixture, double Dist)> Ranked { get; }
        /// <summary>Every fixture the reading can mean: within twice the
        /// nearest distance plus the margin, and within each one's own
        /// reach.</summary>
        public List<FixturePoint> Tied { get; set; } = new List<FixturePoint>();
        /// <summary>Read from beyond the eye's 3 ft without a leader: used
        /// only once the nearer tags are settled.</summary>
        public bool Far { get; set; }
        /// <summary>Outbid at its fixture by a nearer tag, or its fixture
        /// already named by the drawing.</summary>
        public bool Lost { get; set; }
        public bool Used { get; set; }
    }

    /// <summary>The tags alone, with the fixtures set apart as too close
    /// to call.</summary>
    public static Dictionary<FixturePoint, string> Assign(
        IReadOnlyList<FixturePoint> fixtures,
        IEnumerable<PlanText> texts,
        IEnumerable<PlanLeader> leaders,
        double unitsPerFoot,
        out HashSet<FixturePoint> tooClose)
    {
        var reading = Read(fixtures, texts, leaders, unitsPerFoot);
        tooClose = reading.TooClose;
        return reading.Tags;
    }

    /// <summary>Maps each tag a fixture carries to that fixture: a code
    /// text sitting within its eye's span is the tag, and a tag claimed
    /// two ways (a hex between two sinks, a "TYP" near both, a leader
    /// aimed between two) stays with neither.  A fixture the drawing
    /// labels itself keeps its own label.</summary>
    public static FixtureTagReading Read(
        IReadOnlyList<FixturePoint> fixtures,
        IEnumerable<PlanText> texts,
        IEnumerable<PlanLeader> leaders,
        double unitsPerFoot)
    {
        var reading = new FixtureTagReading();
        var result = reading.Tags;
        var tooClose = reading.TooClose;
        var conflicted = reading.Conflicted;
        var guessed = reading.Guessed;
        // No fixtures gives an empty reading.
        if (fixtures == null || fixtures.Count == 0)
            return reading;
        // A non-positive scale falls back to 12 units per foot.
        double upf = unitsPerFoot > 0 ? unitsPerFoot : 12.0;

        // Labels go in first so every later pass sees labelled fixtures as taken.
        foreach (var f in fixtures)
            if (f.Label.Length > 0)
                result[f] = f.Label;   // the drawing's own name: final

        var tagTexts = (texts ?? Enumerable.Empty<PlanText>())
            .ToList();
        var candidates = tagTexts.Where(t => IsTag(t.Text) && !NeverTagLayer(t.Layer)).ToList();
        if (candidates.Count == 0)
            return reading;

        // Each leader lends its arrowhead to the nearest free-standing
        // text within 1 1/2 ft of its tail; a text two leaders reach
        // takes the nearer.
        var arrowTag = new Dictionary<PlanText, Vec>();
        var arrowOff = new Dictionary<PlanText, double>();
        double arrowCap = LeaderTailReachFt * upf;
        // Texts with their own pointer are skipped. For one leader, a later text at equal distance
        // replaces the earlier one. A text reached by two leaders keeps the nearer tail; at equal
        // distance the first leader keeps it.
        foreach (var l in leaders ?? Enumerable.Empty<PlanLeader>())
        {
            PlanText bestText = null;
            double bestDist = arrowCap;
            foreach (var t in tagTexts.Where(x => !x.Pointer.HasValue))
            {
                double d = (t.At - l.Tail).Length;
                if (d <= bestDist) { bestDist = d; bestText = t; }
            }
            if (bestText != null && (!arrowOff.TryGetValue(bestText, out double seen) || seen > bestDist))
            {
                arrowTag[bestText] = l.Arrow;
                arrowOff[bestText] = bestDist;
            }
        }

        // Each tag reads from its arrowhead or its own place, ranking the
        // fixtures nearest first.  A tag whose fixture already carries it
        // is dropped.
        double margin = ClearMarginFt * upf;
        var cands = new List<Cand>();
        foreach (var t in candidates)
        {
            // A text's own pointer wins over a leader's arrowhead.
            Vec? pointer = t.Pointer != null ? t.Pointer
                : (arrowTag.TryGetValue(t, out Vec arrowhead) ? (Vec?)arrowhead : null);
            Vec from = pointer ?? t.At;
            // Equal distances are ordered by X, then Y, so the ranking does not depend on input
            // order. Ranked[0] exists because fixtures is non-empty.
            var c = new Cand(Clean(t.Text), IsTypical(t.Text), from, pointer.HasValue,
                fixtures.Select(f => (Fixture: f, Dist: Distance(f, from)))
                    .OrderBy(x => x.Dist)
                    .ThenBy(x => x.Fixture.At.X).ThenBy(x => x.Fixture.At.Y)
                    .ToList());
            var first = c.Ranked[0];
            // Beyond its nearest fixture's reach (1 ft from an arrow, else
            // the fixture's far reach) a tag names nothing.
            double reach = c.Leader ? ArrowReachFt * upf : avg(first.Fixture);
            if (first.Dist > reach)
                continue;
            // A nearest fixture 1 ft off gives a tie band of 2.25 ft. Each fixture in the band
            // must also lie within its own reach.
            c.Tied = c.Ranked.Where(x => x.Dist <= first.Dist * 2 + margin
                                         && x.Dist <= (c.Leader ? ArrowReachFt * upf : avg(x.Fixture)))
                .Select(x => x.Fixture).ToList();
            // Far readings wait until the nearer tags are settled.
            c.Far = !c.Leader && first.Dist > TagReachFt * upf;
            // A tag whose band already holds a fixture labelled with it is dropped entirely.
            if (!c.Tied.Any(f => f.Label == c.Tag))
                cands.Add(c);
        }
        var map = new Dictionary<FixturePoint, List<Cand>>();

        foreach (var c in cands.Where(x => x.Tied.Count == 1 && !x.Far))
        {
            var f = c.Tied[0];
            // The tag is marked lost, so it may still ride on in the later pass.
            if (f.Label.Length > 0) { c.Lost = true; continue; }   // the drawing already names it
            if (!map.TryGetValue(f, out var list))
                map[f] = list = new List<Cand>();
            list.Add(c);
        }
        foreach (var pair in map)
        {
            var groups = pair.Value
                .GroupBy(c => c.Tag)
                .Select(g => (tag: g.Key, dist: g.Min(c => c.Ranked[0].Dist), group: g.ToList()))
                .OrderBy(x => x.dist)
                .ToList();
            // A fixture keeps its nearest tag only when the runner-up stands more than twice as
            // far plus the margin. With the nearest at 1 ft and a margin of 0.25 ft, a rival at
            // 2.5 ft loses. A rival at 2 ft makes the fixture conflicted, and every tag there is
            // spent.
            bool alone = groups.Count == 1 || groups[1].dist > groups[0].dist * 2 + margin;
            if (!alone)
            {
                conflicted.Add(pair.Key);
                foreach (var c in pair.Value) c.Used = true;
                continue;
            }
            result[pair.Key] = groups[0].tag;
            foreach (var c in groups[0].group) c.Used = true;
            foreach (var c in groups.Skip(1).SelectMany(x => x.group)) c.Lost = true;
        }

        var tied = cands.Where(x => x.Tied.Count > 1).ToList();
        bool detailed = false;
        // Settling one tag can leave another with a single free fixture, so the inner pass repeats
        // until nothing changes. When it stalls, the nearest unresolved tag is forced onto one
        // fixture, and each later settlement is recorded as a halfway guess.
        while (true)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var c in tied.Where(x => !x.Used).ToList())
                {
                    var free = c.Tied.Where(f => !result.ContainsKey(f) && !conflicted.Contains(f)).ToList();
                    if (free.Count == 0)
                    {
                        c.Used = true;
                    }
                    else if (c.Typical)
                    {
                        // every free fixture of the same name carries the tag
                        foreach (var f in free.Where(f => f.Name == free[0].Name))
                            Settle(f, c, detailed ? (TagGuessKind?)TagGuessKind.Halfway : null);
                        changed = true;
                    }
                    else
                    {
                        var only = free.Count == 1 ? free[0] : null;
                        // otherwise the one no other tag stands nearer to
                        if (only == null)
                        {
                            var keep = free.Where(f => !cands.Any(o => !ReferenceEquals(o, c)
                                && Distance(f, o.From) < Distance(f, c.From) - 1e-9 * upf)).ToList();
                            if (keep.Count == 1) only = keep[0];
                        }
                        if (only == null)
                            continue;
                        Settle(only, c, detailed ? (TagGuessKind?)TagGuessKind.Halfway : null);
                        changed = true;
                    }
                }
            }
            var tie = tied.Where(x => !x.Used).OrderBy(x => x.Ranked[0].Dist).FirstOrDefault();
            if (tie == null)
                break;
            var tiedFree = tie.Ranked.Where(x => tie.Tied.Contains(x.Fixture)
                && !result.ContainsKey(x.Fixture) && !conflicted.Contains(x.Fixture)).ToList();
            // tiedFree is never empty here, because a tag still unused after the inner pass had a
            // free fixture. Fixtures within a twelfth of a foot of the nearest count as equal. The
            // leftmost one wins, then the lowest, and the rest are marked too close.
            var choice = tiedFree
                .Where(x => x.Dist <= tiedFree[0].Dist + upf / 12.0)
                .OrderBy(x => x.Fixture.At.X).ThenBy(x => x.Fixture.At.Y)
                .First().Fixture;   // leftmost of the near equals
            foreach (var f in tie.Tied.Where(f => f != choice
                && !result.ContainsKey(f) && !conflicted.Contains(f)))
                tooClose.Add(f);
            Settle(choice, tie, TagGuessKind.Halfway);
            detailed = true;
        }

        // A far or outbid tag rides on to the nearest open fixture, when
        // every nearer one holds another tag and no other open fixture
        // is nearly as close.
        var beyond = new Dictionary<FixturePoint, List<Cand>>();
        // Only readings that reached a single fixture and were set aside as far or outbid get this
        // pass.
        foreach (var c in cands.Where(x => !x.Used && x.Tied.Count == 1 && (x.Far || x.Lost)))
        {
            FixturePoint target = null;
            double bestReach = 0;
            bool clear = true;
            // Walking nearest first, the tag may pass only fixtures that hold a different tag. A
            // conflicted fixture, or one already holding this same tag, stops it.
            foreach (var (f, d) in c.Ranked)
            {
                if (!result.ContainsKey(f) && !conflicted.Contains(f))
                { target = f; bestReach = d; break; }
                if (!result.TryGetValue(f, out string heldBy) || heldBy == c.Tag)
                { clear = false; break; }
            }
            // The target must lie within its own far reach.
            if (!clear || target == null || bestReach > avg(target))
                continue;   // its nearer fixtures are the ones it names
            // another open fixture nearly as close leaves the tag with neither
            if (c.Ranked.Where(x => x.Fixture != target
                        && !result.ContainsKey(x.Fixture) && !conflicted.Contains(x.Fixture)
                        && x.Dist <= avg(x.Fixture))
                    .Select(x => x.Dist).DefaultIfEmpty(double.MaxValue)
                    .First() <= bestReach * 2 + margin)
                continue;
            if (!beyond.TryGetValue(target, out var list))
                beyond[target] = list = new List<Cand>();
            list.Add(c);
        }
        foreach (var pair in beyond)
        {
            var groups = pair.Value
                .GroupBy(c => c.Tag)
                .Select(g => (tag: g.Key, dist: g.Min(c => Distance(pair.Key, c.From)), group: g.ToList()))
                .OrderBy(x => x.dist)
                .ToList();
            // Rivals for one target face the same twice-plus-margin rule; a close contest leaves
            // the target open.
            if (groups.Count > 1 && groups[1].dist <= groups[0].dist * 2 + margin)
                continue;   // equally one way each: stays with neither
            var chosen = groups[0].group.OrderBy(c => Distance(pair.Key, c.From)).First();
            // A tag outbid near its own fixture is recorded as NearerAnother, and a far reading as
            // Far.
            Settle(pair.Key, chosen, chosen.Lost && !chosen.Far  // held where its nearer was sold
                ? (TagGuessKind?)TagGuessKind.NearerAnother : TagGuessKind.Far);
        }

        // Every conflicted fixture is too close to call, unless it ended
        // up with a tag after all.
        foreach (var f in conflicted)
            tooClose.Add(f);
        foreach (var f in result.Keys)
            tooClose.Remove(f);
        return reading;

        double avg(FixturePoint f) => FarReachFt(f, upf) * upf;

        void Settle(FixturePoint f, Cand c, TagGuessKind? guess)
        {
            result[f] = c.Tag;
            c.Used = true;
            // a placement past the eye's 3 ft, or one made from a far
            // reading, is recorded as a guess
            bool far = c.Far || Distance(f, c.From) > 3.0 * upf;
            if (guess != null || far)
                guessed[f] = new TagGuess(guess ?? TagGuessKind.Far,
                    Distance(f, c.From) / upf);
        }
    }

    /// <summary>How far a fixture's tag may stand off: its size scaled,
    /// held between the eye's reach and the far cap.</summary>
    public static double FarReachFt(FixturePoint f, double unitsPerFoot)
    {
        double upf = unitsPerFoot > 0 ? unitsPerFoot : 12.0;
        // The larger side in feet is scaled by 2.5 and held to 3–8 ft: 2 ft across gives 5 ft, 1
        // ft gives 3 ft and 4 ft gives 8 ft.
        double size = Math.Max(f.Max.X - f.Min.X, f.Max.Y - f.Min.Y) / upf;
        return Math.Max(TagReachFt, Math.Min(FarReachMaxFt, FarReachPerSize * size));
    }

    /// <summary>Distance to the fixture's footprint (zero inside it) or
    /// to its insertion point, whichever is nearer.</summary>
    public static double Distance(FixturePoint f, Vec p)
    {
        // For box (0,0)–(24,12) and point (30,6) the box distance is 6; an insertion point at
        // (28,6) makes the result 2. The insertion point may lie outside the box.
        double dx = Math.Max(0.0, Math.Max(f.Min.X - p.X, p.X - f.Max.X));
        double dy = Math.Max(0.0, Math.Max(f.Min.Y - p.Y, p.Y - f.Max.Y));
        return Math.Min(Math.Sqrt(dx * dx + dy * dy), (f.At - p).Length);
    }
}
