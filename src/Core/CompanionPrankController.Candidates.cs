/*
 * Finds throwable prank items around the companion and resolves which character a prank should
 * target. ResolvePrankTarget turns an empty or self-referring specifier into the local character
 * and hands any other text to ItemInspector.ResolveTargetCharacter, returning a display label as
 * well. ScanNearbyGroundCandidates gathers loose ground items and unpicked FakeItem spawns within
 * ScanRadiusMeters. It classifies each one through ClassifyItem and returns them sorted by
 * priority, then distance. FilterCandidatesByPreference narrows that sorted list by a free-text
 * preference and keeps the incoming order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PeakCompanion.Core
{
    public sealed partial class CompanionPrankController
    {
        private Character ResolvePrankTarget(Character local, string targetSpecifier, out string label)
        {
            // A null specifier becomes empty here, so it takes the self branch below instead of
            // failing.
            string t = (targetSpecifier ?? string.Empty).Trim();
            // The English words compare case-insensitively, while the two Chinese tokens must
            // match exactly.
            if (string.IsNullOrEmpty(t) ||
                t.Equals("player", System.StringComparison.OrdinalIgnoreCase) ||
                t.Equals("self", System.StringComparison.OrdinalIgnoreCase) ||
                t.Equals("local", System.StringComparison.OrdinalIgnoreCase) ||
                t == "玩家" || t == "我")
            {
                label = "玩家";
                return local;
            }

            string err;
            // The error text is discarded; only a non-null character counts as success.
            Character ch = ItemInspector.ResolveTargetCharacter(t, out err);
            if (ch != null)
            {
                string nm = !string.IsNullOrWhiteSpace(ch.characterName) ? ch.characterName.Trim() : "队友";
                // A name that resolves to the local character still gets the same label as the
                // self branch, so callers see one label for the player either way.
                label = ch.IsLocal ? "玩家" : $"队友「{nm}」";
                return ch;
            }

            // On failure the label carries the trimmed specifier, so the caller can report what
            // was not found; the null return is the failure signal.
            label = t;
            return null;
        }

        private List<PrankItemCandidate> ScanNearbyGroundCandidates(bool includeChaotic, IReadOnlyList<Item> preloadedItems = null)
        {
            var list = new List<PrankItemCandidate>();
            // A caller may pass its own snapshot of items; otherwise the global Item.ALL_ITEMS
            // list is scanned.
            var items = preloadedItems ?? Item.ALL_ITEMS;
            if (items == null)
            {
                return list;
            }

            Vector3 center = transform.position;
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                // Only active ground items that allow interaction and carry a photonView pass this
                // gate.
                if (it == null || !it.gameObject.activeInHierarchy || it.itemState != ItemState.Ground ||
                    it.blockInteraction || it.photonView == null)
                {
                    continue;
                }

                if (IsItemStuckToBody(it))
                {
                    continue;
                }

                // Distance is the straight 3D distance from this controller's transform, not a
                // horizontal one.
                float distance = Vector3.Distance(center, it.transform.position);
                if (distance > ScanRadiusMeters)
                {
                    continue;
                }

                // A "skip" tier always drops the item, and a "chaotic" tier is kept only when
                // includeChaotic is set.
                ClassifyItem(it, out string displayName, out string kind, out string tier, out int basePri);
                if (tier == "skip")
                {
                    continue;
                }

                if (tier == "chaotic" && !includeChaotic)
                {
                    continue;
                }

                list.Add(new PrankItemCandidate
                {
                    Item = it,
                    SourceFakeItem = null,
                    DisplayName = displayName,
                    Kind = kind,
                    Tier = tier,
                    Distance = distance,
                    Priority = basePri
                });
            }

            // 扫描未被玩家捡起的野生物品雪堆：FakeItem 底座
            try
            {
                // Any exception in this fake-item scan is swallowed, so the ground items collected
                // above are still sorted and returned.
                IReadOnlyList<FakeItem> fakeItems = null;
                FakeItemManager mgr = FakeItemManager.Instance;
                if (mgr != null && FakeItemManagerAllItemsField != null)
                {
                    // The manager's list is read through a reflected field. If the manager or
                    // field is missing, or the value is not an IReadOnlyList<FakeItem>, the
                    // scene-wide search below is used.
                    fakeItems = FakeItemManagerAllItemsField.GetValue(mgr) as IReadOnlyList<FakeItem>;
                }
                if (fakeItems == null)
                {
                    fakeItems = UnityEngine.Object.FindObjectsByType<FakeItem>(FindObjectsSortMode.None);
                }

                if (fakeItems != null && fakeItems.Count > 0)
                {
                    for (int i = 0; i < fakeItems.Count; i++)
                    {
                        FakeItem fi = fakeItems[i];
                        if (fi == null || fi.pickedUp || !fi.gameObject.activeInHierarchy || fi.index < 0 || fi.realItemPrefab == null)
                        {
                            continue;
                        }

                        float distance = Vector3.Distance(center, fi.transform.position);
                        if (distance > ScanRadiusMeters)
                        {
                            continue;
                        }

                        // Classification uses the real prefab behind the fake item, because the
                        // FakeItem itself is not an Item.
                        ClassifyItem(fi.realItemPrefab, out string protoName, out string kind, out string tier, out int basePri);
                        if (tier == "skip")
                        {
                            continue;
                        }
                        if (tier == "chaotic" && !includeChaotic)
                        {
                            continue;
                        }

                        string displayName;
                        int finalPriority;
                        // Snowball sources get a fixed localized name and priority 95, whatever
                        // their base priority.
                        if (kind == "snowball")
                        {
                            displayName = PeakCompanion.UI.Loc.T("雪堆(雪球)", "Snow Pile (Snowball)");
                            finalPriority = 95;
                        }
                        else
                        {
                            string baseName = !string.IsNullOrWhiteSpace(fi.itemName) ? fi.itemName.Trim() : protoName;
                            displayName = PeakCompanion.UI.Loc.F("野生{0}({1})", "Wild {0} ({1})", baseName, protoName);
                            // Other wild items lose 5 points but never drop below 70: base 90
                            // becomes 85, and base 60 becomes 70.
                            finalPriority = Mathf.Max(70, basePri - 5);
                        }

                        list.Add(new PrankItemCandidate
                        {
                            Item = null,
                            SourceFakeItem = fi,
                            DisplayName = displayName,
                            Kind = kind,
                            Tier = tier,
                            Distance = distance,
                            Priority = finalPriority
                        });
                    }
                }
            }
            catch { }

            // Sorting is by descending priority, with ties broken by nearest first. A 95 at 8 m
            // comes before a 90 at 2 m, and of two 90s the one at 2 m comes first.
            list.Sort((a, b) =>
            {
                int cmp = b.Priority.CompareTo(a.Priority);
                if (cmp == 0)
                {
                    return a.Distance.CompareTo(b.Distance);
                }

                return cmp;
            });

            return list;
        }

        private static List<PrankItemCandidate> FilterCandidatesByPreference(List<PrankItemCandidate> candidates, string preference)
        {
            List<PrankItemCandidate> res = new List<PrankItemCandidate>();
            if (candidates == null || candidates.Count == 0)
            {
                return res;
            }

            // The preference is trimmed and lower-cased, and an empty one returns a copy of every
            // candidate.
            string p = (preference ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(p))
            {
                res.AddRange(candidates);
                return res;
            }

            string kindMatch = null;
            // A pile request restricts matches to candidates whose IsSourcePile is set.
            bool wantsPile = p.Contains("雪堆") || p.Contains("snowpile") || p.Contains("snow pile");

            // Keyword groups are checked in order and the first hit wins. Matching is by
            // substring, so "snow pile" also sets the snowball kind, and any text containing "bee"
            // maps to beehive.
            if (p.Contains("雪") || p.Contains("snow")) kindMatch = "snowball";
            else if (p.Contains("飞盘") || p.Contains("飞碟") || p.Contains("frisbee") || p.Contains("disc")) kindMatch = "frisbee";
            else if (p.Contains("篮球") || p.Contains("basketball")) kindMatch = "basketball";
            else if (p.Contains("仙人") || p.Contains("刺") || p.Contains("cactus")) kindMatch = "cactus";
            else if (p.Contains("蝎") || p.Contains("scorp")) kindMatch = "scorpion";
            else if (p.Contains("蜂") || p.Contains("bee") || p.Contains("hive")) kindMatch = "beehive";
            else if (p.Contains("炸") || p.Contains("爆") || p.Contains("dynamite")) kindMatch = "dynamite";
            else if (p.Contains("蕉") || p.Contains("banana")) kindMatch = "banana";
            else if (p.Contains("椰") || p.Contains("coco")) kindMatch = "coconut";

            for (int i = 0; i < candidates.Count; i++)
            {
                PrankItemCandidate cand = candidates[i];
                if (wantsPile && !cand.IsSourcePile) continue;

                // A candidate is kept if its Kind equals the keyword kind, or if the raw
                // preference appears in its display name, prototype name or fake item name.
                if (kindMatch != null && cand.Kind == kindMatch)
                {
                    res.Add(cand);
                    continue;
                }
                if (cand.DisplayName.IndexOf(p, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (cand.PrototypeItem != null && cand.PrototypeItem.name.IndexOf(p, System.StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (cand.SourceFakeItem != null && !string.IsNullOrWhiteSpace(cand.SourceFakeItem.itemName) && cand.SourceFakeItem.itemName.IndexOf(p, System.StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    res.Add(cand);
                }
            }

            // When a pile was asked for but none matched, every snowball candidate is returned
            // instead, pile or not.
            if (res.Count == 0 && wantsPile)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (candidates[i].Kind == "snowball") res.Add(candidates[i]);
                }
            }
            return res;
        }
    }
}
