/*
 * Builds and runs one puzzle level in which shelves hold stacked layers of fruit ids, and the
 * level is cleared once every fruit is gone, mostly by forming same-type triples on shelf fronts.
 * Create seeds a random generator, and Build lays out the shelf layers, deals a pool of triples
 * into them, breaks up accidental starting triples and chains some shelves. Each player action
 * (TryMove, UseHammer, ShuffleVisible, UseMasterKey) edits shelf fronts and then calls Resolve,
 * which clears front triples, updates score, time and chains, and uncovers the next layer of
 * emptied shelves. Actions that succeed store their result in LastOutcome, and Tick drives the
 * countdown in timed levels.
 */
using System;
using System.Collections.Generic;

public class GameLevelState
{
    /// <summary>
    /// Fruit ids are dealt in this order: a level with N fruit types uses the first N entries, so
    /// fruitTypes must not exceed the eight entries here.
    /// </summary>
    public static readonly int[] FruitOrder = { 1, 2, 4, 6, 11, 5, 8, 10 };

    /// <summary>
    /// Address of one dealing slot, given as shelf, layer and slot indexes; only Build uses it
    /// while assigning fruit.
    /// </summary>
    private struct SlotRef
    {
        public readonly int Shelf;
        public readonly int Layer;
        public readonly int Slot;

        public SlotRef(int shelf, int layer, int slot)
        {
            Shelf = shelf;
            Layer = layer;
            Slot = slot;
        }
    }

    public LevelDefinition Definition { get; private set; }
    public List<ShelfState> Shelves { get; private set; }
    public int MovesLeft { get; private set; }
    public float TimeLeft { get; private set; }
    public int Score { get; private set; }
    public int Served { get; private set; }
    public GameMoveOutcome LastOutcome { get; private set; } = new GameMoveOutcome();

    public bool Timed => Definition != null && Definition.Timed;
    public bool Chained => Definition != null && Definition.Chained;
    public int TotalFruits => Definition == null ? 0 : Definition.TotalFruits;
    /// <summary>
    /// A level counts as cleared only when no fruit remains in any layer. The out-of-moves and
    /// out-of-time checks exclude a cleared level, so a win on the last move or the last second is
    /// not also a loss.
    /// </summary>
    public bool IsCleared => RemainingFruits <= 0;
    public bool IsOutOfMoves => MovesLeft <= 0 && !IsCleared;
    public bool IsOutOfTime => Timed && TimeLeft <= 0f && !IsCleared;
    public float TimeLimit => Definition == null ? 0f : Definition.TimeLimit;

    /// <summary>
    /// Counts fruit in every layer of every shelf, hidden layers included, by summing list sizes on
    /// each call.
    /// </summary>
    public int RemainingFruits
    {
        get
        {
            var count = 0;
            for (var i = 0; i < Shelves.Count; i++)
            for (var layer = 0; layer < Shelves[i].Layers.Count; layer++)
                count += Shelves[i].Layers[layer].Count;
            return count;
        }
    }

    public int SealedShelves
    {
        get
        {
            var count = 0;
            for (var i = 0; i < Shelves.Count; i++) if (Shelves[i].IsSealed) count++;
            return count;
        }
    }

    /// <summary>
    /// Sums chain counts over all shelves and treats any negative count as zero.
    /// </summary>
    public int TotalChains
    {
        get
        {
            var count = 0;
            for (var i = 0; i < Shelves.Count; i++) count += UnityEngine.Mathf.Max(0, Shelves[i].SealChains);
            return count;
        }
    }

    /// <summary>
    /// A seed of 0 draws a fresh seed from a new Guid's hash, so each call differs. Any other seed
    /// reproduces the same layout for the same definition.
    /// </summary>
    public static GameLevelState Create(LevelDefinition definition, int seed = 0)
    {
        var state = new GameLevelState { Definition = definition };
        var random = seed == 0 ? new System.Random(Guid.NewGuid().GetHashCode()) : new System.Random(seed);
        state.Build(random);
        return state;
    }

    private void Build(System.Random random)
    {
        var total = Definition.totalShelves;
        Shelves = new List<ShelfState>(total);
        for (var i = 0; i < total; i++) Shelves.Add(new ShelfState());

        // Picks which shelves get hidden layers. After the shelf indices are shuffled, the first
        // tripleShelves of them get two extra layers and the next doubleShelves get one. If the
        // two counts together exceed the shelf count, extras stop at the last shelf.
        var extraLayers = new int[total];
        var order = new List<int>();
        for (var i = 0; i < total; i++) order.Add(i);
        Shuffle(order, random);
        var at = 0;
        for (var i = 0; i < Definition.tripleShelves && at < total; i++, at++) extraLayers[order[at]] = 2;
        for (var i = 0; i < Definition.doubleShelves && at < total; i++, at++) extraLayers[order[at]] = 1;

        // Every front row starts with three slots, then a few random shelves are shortened to
        // leave room to move. An emptySlots of 3 or less gives one shelf two slots and one shelf
        // one slot (three gaps). Larger values give two shelves two slots and two shelves one slot
        // (six gaps).
        var frontCounts = new int[total];
        for (var i = 0; i < total; i++) frontCounts[i] = 3;
        var shortened = new List<int>();
        for (var i = 0; i < total; i++) shortened.Add(i);
        Shuffle(shortened, random);
        if (Definition.emptySlots <= 3)
        {
            frontCounts[shortened[0]] = 2;
            frontCounts[shortened[1]] = 1;
        }
        else
        {
            frontCounts[shortened[0]] = 2; frontCounts[shortened[1]] = 2; frontCounts[shortened[2]] = 1; frontCounts[shortened[3]] = 1;
        }

        // The capacity passed to each list is only a size hint; the dealing loop below does the
        // actual filling.
        for (var shelfIndex = 0; shelfIndex < total; shelfIndex++)
        {
            var shelf = Shelves[shelfIndex];
            shelf.Layers.Add(new List<int>(frontCounts[shelfIndex]));
            for (var layer = 0; layer < extraLayers[shelfIndex]; layer++) shelf.Layers.Add(new List<int>(3));
        }

        // Slots are listed shelf by shelf and layer by layer, and dealing fills them in that
        // order. Example: 9 shelves with no extra layers and three gaps give 27 - 3 = 24 slots,
        // which matches the 8 sets (24 fruits) of the first classic level.
        var movableSlots = new List<SlotRef>();
        var pileSlots = new List<SlotRef>();
        for (var shelfIndex = 0; shelfIndex < total; shelfIndex++)
        {
            var shelf = Shelves[shelfIndex];
            for (var layer = 0; layer < shelf.Layers.Count; layer++)
            {
                var limit = layer == 0 ? frontCounts[shelfIndex] : 3;
                for (var slot = 0; slot < limit; slot++)
                {
                    var reference = new SlotRef(shelfIndex, layer, slot);
                    pileSlots.Add(reference);
                    if (layer == 0) movableSlots.Add(reference);
                }
            }
        }

        // Builds the fruit pool. The first fruitTypes entries of FruitOrder are the allowed types.
        // Set k uses type k while k is below the type count, so every type appears once before
        // later sets pick types at random. Each set adds three copies, which keeps the pool a
        // multiple of three.
        var fruits = new List<int>(Definition.TotalFruits);
        var selected = new int[Definition.fruitTypes];
        for (var i = 0; i < selected.Length; i++) selected[i] = FruitOrder[i];
        for (var set = 0; set < Definition.sets; set++)
        {
            var fruit = set < selected.Length ? selected[set] : selected[random.Next(selected.Length)];
            fruits.Add(fruit); fruits.Add(fruit); fruits.Add(fruit);
        }
        Shuffle(fruits, random);
        // A definition whose slot layout does not match sets * 3 is only logged. Dealing then
        // stops at the shorter of the two lists, leaving either slots empty or fruit undealt.
        if (fruits.Count != pileSlots.Count)
            UnityEngine.Debug.LogWarning("[GameLevel] Fruit pool and slot count differ: " + fruits.Count + " vs " + pileSlots.Count);

        var assignable = UnityEngine.Mathf.Min(fruits.Count, pileSlots.Count);
        for (var i = 0; i < assignable; i++)
        {
            var location = pileSlots[i];
            var layer = Shelves[location.Shelf].Layers[location.Layer];
            var fruit = fruits[i];
            // Avoids dealing a third identical fruit onto two matching ones by swapping in the
            // first later pool entry of a different type. If every later entry is the same type,
            // the fruit is placed anyway and FixInitialMatches handles the result.
            if (layer.Count >= 2 && layer[layer.Count - 1] == fruit && layer[layer.Count - 2] == fruit)
            {
                for (var swapIndex = i + 1; swapIndex < assignable; swapIndex++)
                {
                    if (fruits[swapIndex] == fruit) continue;
                    var replacement = fruits[swapIndex];
                    fruits[swapIndex] = fruit;
                    fruits[i] = replacement;
                    fruit = replacement;
                    break;
                }
            }
            layer.Add(fruit);
        }

        // Starting triples left by dealing are broken before seals are picked. After that, moves
        // and time are loaded from the definition, and score, served count and last outcome start
        // empty.
        FixInitialMatches(random);
        AssignSeals(random, frontCounts);
        MovesLeft = Definition.moves;
        TimeLeft = Definition.TimeLimit;
        Score = 0;
        Served = 0;
        LastOutcome = new GameMoveOutcome();
    }

    /// <summary>
    /// Chains apply only in chained levels with a positive seal count, and only to shelves whose
    /// front row was dealt full with three slots. At most seals shelves are picked at random, and
    /// each starts with sealChains chains.
    /// </summary>
    private void AssignSeals(System.Random random, int[] frontCounts)
    {
        if (!Definition.Chained || Definition.seals <= 0) return;
        var candidates = new List<int>();
        for (var i = 0; i < Shelves.Count; i++)
            if (frontCounts[i] == 3 && Shelves[i].Front.Count == 3) candidates.Add(i);
        Shuffle(candidates, random);
        var count = UnityEngine.Mathf.Min(Definition.seals, candidates.Count);
        for (var i = 0; i < count; i++) Shelves[candidates[i]].SealChains = Definition.sealChains;
    }

    /// <summary>
    /// Sweeps every layer of every shelf for a three-of-a-kind and breaks each one it finds. A swap
    /// can create a new triple elsewhere, so sweeps repeat until one changes nothing, up to 240
    /// sweeps.
    /// </summary>
    private void FixInitialMatches(System.Random random)
    {
        for (var attempt = 0; attempt < 240; attempt++)
        {
            var changed = false;
            for (var shelfIndex = 0; shelfIndex < Shelves.Count; shelfIndex++)
            {
                var shelf = Shelves[shelfIndex];
                for (var layer = 0; layer < shelf.Layers.Count; layer++)
                {
                    var bucket = shelf.Layers[layer];
                    if (bucket.Count == 3 && bucket[0] == bucket[1] && bucket[1] == bucket[2] && TryBreakTriple(shelfIndex, layer, random))
                        changed = true;
                }
            }
            if (!changed) break;
        }
    }

    /// <summary>
    /// Swaps one copy of the triple's fruit with a different fruit from another layer, placing the
    /// different fruit at a random position in the triple. Pass 0 skips targets that already hold
    /// two of the fruit, since the swap would make them a new triple; pass 1 accepts any different
    /// fruit. Returns false only when no other layer holds a different fruit.
    /// </summary>
    private bool TryBreakTriple(int shelfIndex, int layer, System.Random random)
    {
        var triple = Shelves[shelfIndex].Layers[layer];
        var fruit = triple[0];
        for (var pass = 0; pass < 2; pass++)
        {
            for (var targetShelf = 0; targetShelf < Shelves.Count; targetShelf++)
            {
                var shelf = Shelves[targetShelf];
                for (var targetLayer = 0; targetLayer < shelf.Layers.Count; targetLayer++)
                {
                    if (targetShelf == shelfIndex && targetLayer == layer) continue;
                    var bucket = shelf.Layers[targetLayer];
                    for (var slot = 0; slot < bucket.Count; slot++)
                    {
                        var different = bucket[slot];
                        if (different == fruit) continue;
                        if (pass == 0)
                        {
                            var count = 0;
                            for (var check = 0; check < bucket.Count; check++) if (check != slot && bucket[check] == fruit) count++;
                            if (count >= 2) continue;
                        }
                        bucket[slot] = fruit;
                        triple[random.Next(3)] = different;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Moves the front fruit at fromSlot of one shelf to another shelf's front. An out-of-range
    /// shelf or slot, the same shelf, or a chained shelf rejects the move without costing a move or
    /// changing LastOutcome. Only the chained case sets a message.
    /// </summary>
    public GameMoveOutcome TryMove(int fromShelf, int fromSlot, int toShelf, int toSlot = -1)
    {
        var outcome = new GameMoveOutcome();
        if (fromShelf < 0 || fromShelf >= Shelves.Count || toShelf < 0 || toShelf >= Shelves.Count) return outcome;
        if (fromShelf == toShelf) return outcome;
        var source = Shelves[fromShelf];
        var target = Shelves[toShelf];
        if (source.IsSealed || target.IsSealed) { outcome.Message = "game.banner.shelf_chained"; return outcome; }
        if (fromSlot < 0 || fromSlot >= source.Front.Count) return outcome;
        // When the target is full and toSlot lies past its end, the drop is redirected to slot 0,
        // so the fruit swaps with the first fruit there.
        if (target.Front.Count >= 3 && toSlot >= target.Front.Count) toSlot = 0;
        var fruit = source.Front[fromSlot];
        // There are three cases. A valid toSlot swaps the two fruits in place. Otherwise, a target
        // with room receives the fruit at its end and the source shrinks. Otherwise (a full target
        // with a negative toSlot), the fruit swaps with slot 0. Example: source [A,B] and target
        // [C,D] with toSlot -1 give source [B] and target [C,D,A].
        if (toSlot >= 0 && toSlot < target.Front.Count)
        {
            var replaced = target.Front[toSlot];
            target.Front[toSlot] = fruit;
            source.Front[fromSlot] = replaced;
        }
        else if (target.Front.Count < 3)
        {
            source.Front.RemoveAt(fromSlot);
            target.Front.Add(fruit);
        }
        else
        {
            var targetSlot = toSlot < 0 ? 0 : toSlot;
            var replaced = target.Front[targetSlot];
            target.Front[targetSlot] = fruit;
            source.Front[fromSlot] = replaced;
        }
        // Each successful move costs one move, never going below zero, and scores 2 before triples
        // are resolved.
        MovesLeft = UnityEngine.Mathf.Max(0, MovesLeft - 1);
        Score += 2;
        outcome.Success = true;
        Resolve(outcome);
        LastOutcome = outcome;
        return outcome;
    }

    /// <summary>
    /// Removes the first front fruit of an unchained, non-empty shelf. It costs no move, scores 5
    /// and reports the removed fruit in RemovedFruit.
    /// </summary>
    public GameMoveOutcome UseHammer(int shelfIndex)
    {
        var outcome = new GameMoveOutcome();
        if (shelfIndex < 0 || shelfIndex >= Shelves.Count) return outcome;
        var shelf = Shelves[shelfIndex];
        if (shelf.IsSealed) { outcome.Message = "game.banner.shelf_chained"; return outcome; }
        if (shelf.Front.Count <= 0) { outcome.Message = "game.banner.shelf_empty"; return outcome; }
        outcome.RemovedFruit = shelf.Front[0];
        shelf.Front.RemoveAt(0);
        Score += 5;
        outcome.Success = true;
        Resolve(outcome);
        LastOutcome = outcome;
        return outcome;
    }

    /// <summary>
    /// Pools the front fruit of every unchained shelf, shuffles it with the caller's generator and
    /// deals it back so each shelf keeps its front size; chained shelves are untouched. Triples
    /// made by the deal are broken before Resolve runs, and no move is spent.
    /// </summary>
    public GameMoveOutcome ShuffleVisible(System.Random random)
    {
        var outcome = new GameMoveOutcome();
        var fruits = new List<int>();
        for (var i = 0; i < Shelves.Count; i++) if (!Shelves[i].IsSealed) fruits.AddRange(Shelves[i].Front);
        Shuffle(fruits, random);
        var at = 0;
        for (var i = 0; i < Shelves.Count; i++)
        {
            if (Shelves[i].IsSealed) continue;
            var front = Shelves[i].Front;
            var count = front.Count;
            front.Clear();
            for (var slot = 0; slot < count; slot++) front.Add(fruits[at++]);
        }
        FixVisibleMatches(random);
        outcome.Success = true;
        Resolve(outcome);
        LastOutcome = outcome;
        return outcome;
    }

    /// <summary>
    /// Each pass finds the first full unchained front of one type and swaps one copy with the first
    /// differing fruit on another unchained shelf, so it fixes at most one triple. Passes repeat
    /// until none is found or 60 have run. A swap can form a triple on the target shelf, which a
    /// later pass then breaks.
    /// </summary>
    private void FixVisibleMatches(System.Random random)
    {
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var changed = false;
            for (var i = 0; i < Shelves.Count; i++)
            {
                if (Shelves[i].IsSealed) continue;
                var bucket = Shelves[i].Front;
                if (bucket.Count != 3 || bucket[0] != bucket[1] || bucket[1] != bucket[2]) continue;
                for (var j = 0; j < Shelves.Count && !changed; j++)
                {
                    if (i == j || Shelves[j].IsSealed) continue;
                    var target = Shelves[j].Front;
                    for (var slot = 0; slot < target.Count; slot++)
                    {
                        if (target[slot] == bucket[0]) continue;
                        var different = target[slot];
                        target[slot] = bucket[0];
                        bucket[random.Next(3)] = different;
                        changed = true;
                        break;
                    }
                }
                if (changed) break;
            }
            if (!changed) break;
        }
    }

    /// <summary>
    /// The first chained shelf, if any, is fully unchained. Only when no shelf is chained does the
    /// first shelf with front fruit have its front emptied, which adds no score or served count.
    /// Each branch runs Resolve so an emptied front reveals the next layer. The out message is a
    /// locale key.
    /// </summary>
    public bool UseMasterKey(out string message)
    {
        for (var i = 0; i < Shelves.Count; i++)
        {
            if (!Shelves[i].IsSealed) continue;
            Shelves[i].SealChains = 0;
            var outcome = new GameMoveOutcome();
            Resolve(outcome);
            LastOutcome = outcome;
            message = "game.banner.chain_broken";
            return true;
        }
        for (var i = 0; i < Shelves.Count; i++)
        {
            if (Shelves[i].Front.Count <= 0) continue;
            Shelves[i].Front.Clear();
            var outcome = new GameMoveOutcome();
            Resolve(outcome);
            LastOutcome = outcome;
            message = "game.banner.shelf_cleared";
            return true;
        }
        message = "game.banner.nothing_to_unlock";
        return false;
    }

    /// <summary>
    /// Negative amounts subtract, and the result is clamped at zero.
    /// </summary>
    public void AddMoves(int amount)
    {
        MovesLeft = UnityEngine.Mathf.Max(0, MovesLeft + amount);
    }

    /// <summary>
    /// Counts down only in timed, uncleared levels. Negative deltas are ignored and time stops at
    /// zero. Returns true on every tick while time stays at zero.
    /// </summary>
    public bool Tick(float deltaTime)
    {
        if (!Timed || IsCleared) return false;
        TimeLeft = UnityEngine.Mathf.Max(0f, TimeLeft - UnityEngine.Mathf.Max(0f, deltaTime));
        return TimeLeft <= 0f;
    }

    /// <summary>
    /// Tallies fruit ids. With the default allLayers of true, every layer is counted, hidden ones
    /// included; passing false counts only layer 0 of each shelf.
    /// </summary>
    public Dictionary<int, int> CountVisibleTypes(bool allLayers = true)
    {
        var counts = new Dictionary<int, int>();
        for (var shelfIndex = 0; shelfIndex < Shelves.Count; shelfIndex++)
        {
            var shelf = Shelves[shelfIndex];
            var limit = allLayers ? shelf.Layers.Count : 1;
            for (var layerIndex = 0; layerIndex < limit; layerIndex++)
            {
                var layer = shelf.Layers[layerIndex];
                for (var slot = 0; slot < layer.Count; slot++)
                {
                    var fruit = layer[slot];
                    if (!counts.ContainsKey(fruit)) counts[fruit] = 0;
                    counts[fruit]++;
                }
            }
        }
        return counts;
    }

    /// <summary>
    /// Repeats until a pass changes nothing, up to 40 passes. A pass clears each full front of one
    /// type, giving 100 points, one served and, in timed levels, 2 more seconds capped at the
    /// limit. In chained levels each clear removes one chain from every chained shelf and counts
    /// shelves that reach zero. Then every shelf with an empty front and a deeper layer drops
    /// Layers[0], and the uncovered layer may complete a triple on the next pass.
    /// </summary>
    private void Resolve(GameMoveOutcome outcome)
    {
        var guard = 0;
        var resolving = true;
        while (resolving && guard++ < 40)
        {
            resolving = false;
            for (var i = 0; i < Shelves.Count; i++)
            {
                var front = Shelves[i].Front;
                if (front.Count != 3 || front[0] != front[1] || front[1] != front[2]) continue;
                front.Clear();
                Served++;
                Score += 100;
                outcome.ClearedSets++;
                if (Timed) TimeLeft = UnityEngine.Mathf.Min(TimeLimit, TimeLeft + 2f);
                if (Chained)
                {
                    for (var j = 0; j < Shelves.Count; j++)
                    {
                        if (Shelves[j].SealChains <= 0) continue;
                        Shelves[j].SealChains -= 1;
                        if (Shelves[j].SealChains == 0) outcome.UnlockedShelves++;
                    }
                }
                resolving = true;
            }
            for (var i = 0; i < Shelves.Count; i++)
            {
                var shelf = Shelves[i];
                if (shelf.Front.Count > 0 || shelf.Layers.Count <= 1) continue;
                shelf.Layers.RemoveAt(0);
                outcome.RevealedLayers++;
                resolving = true;
            }
        }
    }

    /// <summary>
    /// Fisher–Yates shuffle in place: each position, working back from the end, swaps with a random
    /// position at or before it.
    /// </summary>
    private static void Shuffle<T>(IList<T> list, System.Random random)
    {
        for (var i = list.Count - 1; i > 0; i--)
        {
            var swapIndex = random.Next(i + 1);
            var temp = list[i];
            list[i] = list[swapIndex];
            list[swapIndex] = temp;
        }
    }
}
