using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitTools.Core.Styles
{
    /// <summary>
    /// The standard type a non-standard type is proposed to.
    /// </summary>
    public sealed class StyleProposal
    {
        /// <summary>The standard type proposed, or the type itself when it is standard: null when nothing is worth proposing.</summary>
        public StandardType Target { get; set; }
        /// <summary>How the proposal was reached, for the settings file and the dialog.</summary>
        public ProposalRule Rule { get; set; }
        /// <summary>
        /// How close the match is, in percent: 100 for a standard type, an exact name, the
        /// same properties or a saved mapping; for <see cref="ProposalRule.Closest"/> how
        /// alike the two types are; 0 when there is no candidate.
        /// </summary>
        public double Score { get; set; }

        /// <summary>
        /// A short, human reading of the match, for the tooltip and the dialog.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
        /// <summary>Other standard types that match as well, in name order.</summary>
        public List<string> Ties { get; } = new List<string>();
    }

    /// <summary>
    /// Proposing the standard type a non-standard type maps to, by name and properties.
    /// </summary>
    public static class StyleMatcher
    {
        /// <summary>The standard's own types they can map to, alphabetical.</summary>
        public static List<StandardType> Candidates(StyleType type, StyleStandard standard)
        {
            // Blank-named standard types are never targets; case-insensitive name order makes the
            // first of any match list the first by name.
            return standard.Types
                .Where(t => t.FamilyKey == type.FamilyKey && t.Name.Trim().Length > 0)
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The proposal: the saved mapping before anything else, then an exact name match
        /// ignoring "(2)", "Copy" and word order, then the same properties under another
        /// name — a copy might only have been renamed — then the closest share of the
        /// properties.
        /// </summary>
        /// <remarks>
        /// The name test sorts the words before it compares them, so "Note Bold" and
        /// "Bold Note" are one name.
        /// </remarks>
        public static StyleProposal Propose(StyleType type, StyleStandard standard, bool metric = false)
        {
            // A type the standard already holds returns here, before any saved mapping is looked
            // at.
            var own = standard.Find(type.FamilyKey, type.Name);
            if (own != null)
            {
                return new StyleProposal { Target = own, Rule = ProposalRule.IsStandard, Score = 100, Reason = "Standard type" };
            }
            var candidates = Candidates(type, standard);
            var saved = standard.MappingFor(type.FamilyKey, type.Name);
            if (saved != null)
            {
                // Leave as is carries no target and a score of 0.
                if (saved.LeaveAsIs)
                {
                    return new StyleProposal { Rule = ProposalRule.SavedLeaveAsIs, Reason = "Saved in the standard: leave as is" };
                }
                // A saved target counts only when it is still a candidate of the same family;
                // otherwise the name and property rules run as if nothing were saved.
                var to = candidates.FirstOrDefault(c => string.Equals(c.Name, saved.To, StringComparison.OrdinalIgnoreCase));
                if (to != null)
                {
                    return new StyleProposal { Target = to, Rule = ProposalRule.SavedMapping, Score = 100, Reason = "Saved mapping in the standard" };
                }
            }
            // Saved leave-as-is answers have already returned, so this is reached only without
            // one.
            if (candidates.Count == 0)
            {
                return new StyleProposal { Rule = ProposalRule.NoCandidate, Reason = "No standard " + StyleText.KindTitle(type.Kind, type.DimensionStyle).ToLowerInvariant() + " type: add one to the standard, or leave as is" };
            }
            // Names match ignoring duplicate markers, quote marks and word order, as
            // StyleNames.Normalize describes.
            var named = candidates.Where(c => StyleNames.Same(c.Name, type.Name)).ToList();
            if (named.Count > 0)
            {
                return WithTies(new StyleProposal
                {
                    Target = named[0],
                    Rule = ProposalRule.SameName,
                    Score = 100,
                    Reason = "Same name (ignoring \"Copy\" and word order)"
                }, named);
            }
            // When the standard lacks properties of this family, there is nothing to
            // compare them against: only the name counts.
            var listed = standard.NotInStandard(type.FamilyKey);
            // With properties missing from the standard, neither a property match nor a closeness
            // score is tried.
            if (listed.Count > 0)
            {
                var why = string.Join(" and ", listed) + (listed.Count == 1 ? " is" : " are") + " not in this standard";
                // A type whose name differs from a standard one only by a number at the
                // end maps to it.
                var stem = StyleNames.WithoutNumberAtEnd(type.Name);
                // "Detail 1" is cut to "Detail" and then compared under the same rule as above;
                // such a match scores 0, since no properties were compared.
                var byName = candidates.Where(c => StyleNames.Same(c.Name, stem)).ToList();
                if (byName.Count > 0)
                {
                    return WithTies(new StyleProposal
                    {
                        Target = byName[0],
                        Rule = ProposalRule.Closest,
                        Score = 0,
                        Reason = "Same name apart from the number at the end (" + why + ", so only the name is compared)"
                    }, byName);
                }
                return new StyleProposal { Rule = ProposalRule.NoCandidate, Reason = "No standard type has this name, and " + why + " to compare: pick a target or leave as is" };
            }
            // Every property the standard type sets must agree; its unset ones are ignored.
            var same = candidates.Where(c => StyleFingerprint.Matches(type.Kind, c.Properties, type.Properties)).ToList();
            if (same.Count > 0)
            {
                return WithTies(new StyleProposal
                {
                    Target = same[0],
                    Rule = ProposalRule.SameProperties,
                    Score = 100,
                    Reason = "Same properties, different name"
                }, same);
            }
            // Never empty: a standard without candidates returned above.
            var scored = candidates
                .Select(c => new { Type = c, Score = StyleFingerprint.Similarity(type.Kind, c.Properties, type.Properties), Gap = SizeGap(c.Properties, type.Properties) })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Gap)
                .ThenBy(x => x.Type.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Best score first, then the nearest size, then name order: any type as close
            // on both counts is named as a tie.
            var best = scored[0];
            var proposal = new StyleProposal
            {
                Target = best.Type,
                Rule = ProposalRule.Closest,
                Score = best.Score
            };
            var differs = StyleFingerprint.Differences(type.Kind, best.Type.Properties, type.Properties, metric);
            // Trimmed and case-insensitive, with an unset standard font counting as the same, as
            // in the score.
            var sameFont = best.Type.Properties.Font == null
                || string.Equals((best.Type.Properties.Font ?? string.Empty).Trim(), (type.Properties.Font ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            // The score is written whole: 87.4 reads "87%".
            proposal.Reason = "Closest (" + best.Score.ToString("0", CultureInfo.InvariantCulture) + "%): "
                + (sameFont ? "same font" : "other font")
                + (differs.Count > 0 ? "; differs in " + string.Join(", ", differs) : string.Empty);
            // The list is sorted by score, then size gap, then name, so ties within 0.001 points
            // and the same size gap are named in name order.
            foreach (var alike in scored.Skip(1).Where(x => Math.Abs(x.Score - best.Score) < 0.001 && Math.Abs(x.Gap - best.Gap) < 1E-09))
            {
                proposal.Ties.Add(alike.Type.Name);
            }
            if (proposal.Ties.Count > 0)
            {
                proposal.Reason += "; as close: " + string.Join(", ", proposal.Ties);
            }
            return proposal;
        }

        /// <summary>The size distance between two properties: 1 when either has no size.</summary>
        private static double SizeGap(StyleProperties a, StyleProperties b)
        {
            // The 1-foot gap puts a pair lacking a size after any pair whose sizes are both known
            // and under a foot apart.
            return a.SizeFeet.HasValue && b.SizeFeet.HasValue ? Math.Abs(a.SizeFeet.Value - b.SizeFeet.Value) : 1;
        }

        /// <summary>Records the other types a match is tied with.</summary>
        private static StyleProposal WithTies(StyleProposal proposal, List<StandardType> matches)
        {
            // The first match is the target; the rest are ties.
            foreach (var tied in matches.Skip(1))
            {
                proposal.Ties.Add(tied.Name);
            }
            if (proposal.Ties.Count > 0)
            {
                proposal.Reason += "; also matches " + string.Join(", ", proposal.Ties) + " (picked by name order)";
            }
            return proposal;
        }
    }
}
