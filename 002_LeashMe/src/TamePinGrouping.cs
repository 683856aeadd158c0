/*
 * Builds pin groups from tamed animals in two passes. First, each previous group is re-formed as
 * the largest same-species cliques whose members are all within LeaveDistance. Then, for each
 * species, those inherited groups merge, absorb unassigned animals, split by age where needed, and
 * new single-age cliques form from what is left. Every kept or formed group is a set of mutually
 * adjacent animals, not a chain. Ordinal id sorting at each step makes the same input yield the
 * same groups.
 */
using System.Collections.Generic;
using System.Linq;

namespace LeashMe;

/// Clusters tamed animals into pins. Animals of one species share a pin when they are all
/// within JoinDistance of one another; animals that shared a previous group stay together
/// within LeaveDistance. A group holding at least MinimumSize young and MinimumSize adult
/// animals is split by age. Pure logic: no game or Unity types beyond coordinates.
internal static class TamePinGrouping
{
    internal const int MinimumSize = 3;
    internal const float JoinDistance = 15f;
    internal const float LeaveDistance = 20f;

    internal sealed class Animal
    {
        public string Id;
        public string Species;
        public bool Young;
        public float X;
        public float Z;
    }

    public static List<List<Animal>> Build(
        IEnumerable<Animal> animals,
        IEnumerable<IEnumerable<string>> previous)
    {
        // Sorting by id fixes the order the greedy steps below visit animals in. ToDictionary
        // requires unique ids and throws on a duplicate.
        var list = animals.OrderBy(a => a.Id, System.StringComparer.Ordinal).ToList();
        var byId = list.ToDictionary(a => a.Id);
        var groups = new List<List<Animal>>();
        // Previous groups are visited in order of their sorted, joined ids, so the outcome does
        // not depend on the caller's ordering.
        foreach (var previousGroup in previous.OrderBy(g => string.Join("|", g.OrderBy(id => id, System.StringComparer.Ordinal)), System.StringComparer.Ordinal))
        {
            // Ids of absent animals are dropped, so an old group with fewer than MinimumSize
            // survivors, or with survivors spread beyond LeaveDistance, yields no inherited group.
            var members = previousGroup.Where(byId.ContainsKey)
                .Select(id => byId[id]).OrderBy(a => a.Id, System.StringComparer.Ordinal).ToList();
            foreach (var species in members.GroupBy(a => a.Species))
                ExtractGroups(species.ToList(), groups, (a, b) => Near(a, b, LeaveDistance));
        }
        // Animals not in any re-formed group get no entry and are judged at JoinDistance.
        var previousGroupOf = new Dictionary<string, int>();
        for (int g = 0; g < groups.Count; g++)
            foreach (var a in groups[g]) previousGroupOf[a.Id] = g;
        // Two animals get the 20-unit LeaveDistance only if both sit in the same re-formed group.
        // Otherwise they need 15, even when each belongs to a different inherited group. Example:
        // inherited mates 18 apart stay together, while a newcomer 18 away is not joined.
        bool Adjacent(Animal a, Animal b) => a.Species == b.Species
            && Near(a, b, previousGroupOf.TryGetValue(a.Id, out var oa) && previousGroupOf.TryGetValue(b.Id, out var ob) && oa == ob
                ? LeaveDistance
                : JoinDistance);
        var result = new List<List<Animal>>();
        foreach (var species in list.GroupBy(a => a.Species))
        {
            // Each re-formed group is non-empty and single-species, so its first member gives the
            // species.
            var inherited = groups.Where(g => g[0].Species == species.Key).ToList();
            var assigned = new HashSet<Animal>(inherited.SelectMany(g => g));
            var remaining = species.Where(a => !assigned.Contains(a)).ToList();

            MergeFitting(inherited, Adjacent);
            // Larger groups pick first, so an animal fitting two groups goes to the bigger one.
            foreach (var group in StableOrder(inherited))
                AddFitting(group, remaining, _ => true, Adjacent);

            // A group with at least 3 young and 3 adults becomes one group per age. For example, 3
            // young and 4 adults make two pins, while 2 young and 5 adults stay one.
            var inheritedSplit = inherited.SelectMany<List<Animal>, List<Animal>>(g =>
            {
                if (g.Count(a => a.Young) < MinimumSize || g.Count(a => !a.Young) < MinimumSize)
                    return new[] { g };
                return g.GroupBy(a => a.Young).Select(age => age.ToList());
            }).ToList();
            // Form new groups of a single age first...
            foreach (var young in new[] { false, true })
            {
                // Adults are grouped before young because the loop visits false first.
                var ageRemaining = remaining.Where(a => a.Young == young).ToList();
                var ageGroups = new List<List<Animal>>();
                ExtractGroups(ageRemaining, ageGroups, Adjacent);
                foreach (var group in ageGroups)
                {
                    inheritedSplit.Add(group);
                    remaining.RemoveAll(group.Contains);
                }
            }
            // ...then let existing groups take the rest where that does not call for an age split.
            foreach (var group in StableOrder(inheritedSplit))
                AddFitting(group, remaining, a => !WouldSeparateAges(group, a), Adjacent);
            // Animals still unplaced may now form mixed-age groups of at least MinimumSize.
            ExtractGroups(remaining, inheritedSplit, Adjacent);

            result.AddRange(inheritedSplit);
            // Animals left over get a pin of their own.
            result.AddRange(remaining.Select(a => new List<Animal> { a }));
        }
        // Sorting members puts each group's smallest id first, which then orders the groups.
        foreach (var group in result) group.Sort((a, b) => System.StringComparer.Ordinal.Compare(a.Id, b.Id));
        return result.OrderBy(g => g[0].Id, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// ToList snapshots the order, so the source list can be changed while iterating.
    /// </summary>
    private static IEnumerable<List<Animal>> StableOrder(IEnumerable<List<Animal>> groups) =>
        groups.OrderByDescending(g => g.Count).ThenBy(g => g.OrderBy(a => a.Id, System.StringComparer.Ordinal).First().Id, System.StringComparer.Ordinal).ToList();

    /// <summary>
    /// Counts ages as if the addition had joined. For example, 2 young and 3 adults plus a young
    /// gives 3 and 3, so that animal is refused.
    /// </summary>
    private static bool WouldSeparateAges(List<Animal> group, Animal addition)
    {
        int youngCount = group.Count(a => a.Young) + (addition.Young ? 1 : 0);
        int adultCount = group.Count(a => !a.Young) + (!addition.Young ? 1 : 0);
        return youngCount >= MinimumSize && adultCount >= MinimumSize;
    }

    /// <summary>
    /// Repeatedly merges the fully compatible pair with the largest combined size; on a tie, the
    /// strict comparison keeps the first pair in StableOrder. Each merge removes one group, so the
    /// loop ends.
    /// </summary>
    private static void MergeFitting(List<List<Animal>> groups, System.Func<Animal, Animal, bool> compatible)
    {
        while (true)
        {
            var ordered = StableOrder(groups).ToList();
            List<Animal> into = null, from = null;
            for (int i = 0; i < ordered.Count; i++)
                for (int j = i + 1; j < ordered.Count; j++)
                    if ((into == null || ordered[i].Count + ordered[j].Count > into.Count + from.Count)
                        && ordered[i].All(a => ordered[j].All(b => compatible(a, b))))
                    { into = ordered[i]; from = ordered[j]; }
            if (into == null) return;
            into.AddRange(from);
            groups.Remove(from);
        }
    }

    /// <summary>
    /// Iterates a copy so removal is safe. Each candidate is checked against the growing group,
    /// including animals just added.
    /// </summary>
    private static void AddFitting(List<Animal> group, List<Animal> remaining,
        System.Func<Animal, bool> eligible, System.Func<Animal, Animal, bool> compatible)
    {
        foreach (var animal in remaining.ToList())
            if (eligible(animal) && group.All(member => compatible(animal, member)))
            {
                group.Add(animal);
                remaining.Remove(animal);
            }
    }

    private static bool Near(Animal a, Animal b, float distance)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        // Compares squared distances, inclusive of the boundary. Offsets of 9 and 12 give 225,
        // exactly 15 squared, so those animals are near.
        return dx * dx + dz * dz <= distance * distance;
    }

    /// <summary>
    /// Stops when fewer than MinimumSize animals remain or the largest clique is smaller than that.
    /// Unplaced animals stay in remaining for the caller.
    /// </summary>
    private static void ExtractGroups(List<Animal> remaining, List<List<Animal>> groups,
        System.Func<Animal, Animal, bool> compatible)
    {
        while (remaining.Count >= MinimumSize)
        {
            var group = LargestClique(remaining, compatible);
            if (group.Count < MinimumSize) break;
            groups.Add(group);
            remaining.RemoveAll(group.Contains);
        }
    }

    private static List<Animal> LargestClique(List<Animal> animals, System.Func<Animal, Animal, bool> compatible)
    {
        // Exact maximum-clique search. Ordering by id keeps the choice among equal cliques deterministic.
        var ordered = animals.OrderBy(a => a.Id, System.StringComparer.Ordinal).ToList();
        var adjacent = new bool[ordered.Count, ordered.Count];
        bool complete = true;
        for (int i = 0; i < ordered.Count; i++)
            for (int j = 0; j < i; j++)
                complete &= adjacent[j, i] = adjacent[i, j] = compatible(ordered[i], ordered[j]);
        // A fully compatible set, including an empty or one-animal set, is its own clique and
        // skips the search.
        if (complete) return ordered;
        var best = new List<int>();
        var chosen = new List<int>();
        // Branch and bound: candidates are greedily coloured into independent sets. A member's
        // colour number caps the size of any clique among it and the members before it.
        void Search(List<int> candidates)
        {
            var members = new List<int>();
            var colorOfMember = new List<int>();
            var current = candidates.ToList();
            int used = 0;
            // Each pass takes an independent set in current's order, so members ends up in
            // non-decreasing colour order.
            while (current.Count > 0)
            {
                used++;
                var colorClass = new List<int>();
                foreach (var animal in current.ToList())
                    if (!colorClass.Any(a => adjacent[a, animal]))
                    {
                        colorClass.Add(animal);
                        members.Add(animal);
                        colorOfMember.Add(used);
                        current.Remove(animal);
                    }
            }
            for (int index = members.Count - 1; index >= 0; index--)
            {
                // Colours only fall going backwards, so once this bound fails no earlier member
                // can beat best and the level returns.
                if (chosen.Count + colorOfMember[index] <= best.Count) return;
                int animal = members[index];
                chosen.Add(animal);
                // Only earlier members are candidates, so each clique is explored once, from its
                // last-listed vertex.
                var next = members.Take(index).Where(a => adjacent[a, animal]).ToList();
                if (next.Count == 0)
                {
                    // Chosen is copied because it keeps changing as the search backtracks.
                    if (chosen.Count > best.Count) best = chosen.ToList();
                }
                else Search(next);
                chosen.RemoveAt(chosen.Count - 1);
            }
        }
        Search(Enumerable.Range(0, ordered.Count).ToList());
        // Sorting the indices returns the clique in id order.
        return best.OrderBy(i => i).Select(i => ordered[i]).ToList();
    }
}
