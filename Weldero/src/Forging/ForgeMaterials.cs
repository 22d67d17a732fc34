/*
 * Works out where a forge roll's materials come from and takes them. The player's inventory is
 * used first, then nearby chests from nearest to farthest. The constructor takes a chest snapshot,
 * keeps only the allowed containers and sorts them. Available totals what could be spent, and Plan
 * builds a Payment of per-stack debits without changing anything. Payment.Apply checks the chests
 * and stacks again before it subtracts, so Plan must run before Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weldero.Compatibility;
using UnityEngine;

namespace Weldero.Forging;

internal sealed class ForgeMaterials
{
    private readonly Player player;
    private readonly ForgeChestSnapshot nearby;
    private readonly IReadOnlyList<ForgeChestSource> sources;
    private readonly string station;
    internal bool UsesChests => nearby.Enabled;
    internal string Hint => UsesChests ? "Inventory + accessible nearby chests" : "Materials in your inventory";

    internal ForgeMaterials(Player player, IReadOnlyCollection<Container>? allowed = null)
    {
        this.player = player;
        nearby = ForgeChestInterop.Snapshot(player);
        // Empty when there is no current station; the "&& current" test uses Unity's object truth
        // check to skip a destroyed station.
        station = player.GetCurrentCraftingStation() is { } current && current ? Utils.GetPrefabName(current.gameObject) : "";
        // Squared distance sorts nearest first, and ties fall back to an ordinal comparison of the
        // ZDO id so the order stays stable.
        sources = nearby.Sources
            .Where(s => allowed is null || allowed.Contains(s.Container))
            .OrderBy(s => (s.Container.transform.position - player.transform.position).sqrMagnitude)
            .ThenBy(s => s.Container.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), StringComparer.Ordinal)
            .ToArray();
    }

    internal int Available(string prefab)
    {
        long total = ForgeRules.MaterialItems(player.GetInventory(), prefab).Sum(i => (long)i.m_stack);
        foreach (ForgeChestSource c in sources) total += ChestAvailable(c, prefab);
        // The sum is kept in a long and clamped so many large stacks cannot overflow int.
        return (int)Math.Min(int.MaxValue, total);
    }

    private int ChestAvailable(ForgeChestSource source, string prefab)
    {
        if (!ForgeChestInterop.Allows(source, prefab, station)) return 0;
        long total = ForgeRules.MaterialItems(source.Inventory, prefab).Sum(i => (long)i.m_stack);
        // Keeps one matching item in the chest: with 5 items of the same shared name the cap is 4,
        // and with 1 it is 0.
        if (nearby.LeaveOne)
        {
            GameObject? pf = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData? template = pf is null ? null : pf.GetComponent<ItemDrop>()?.m_itemData;
            long sameNameAmount = source.Inventory.GetAllItems()
                .Where(i => i.m_shared.m_name == template?.m_shared.m_name)
                .Sum(i => (long)i.m_stack);
            total = Math.Min(total, Math.Max(0L, sameNameAmount - 1L));
        }
        return (int)Math.Min(int.MaxValue, total);
    }

    internal Payment Plan(IEnumerable<ForgeIngredient> materials)
    {
        Payment payment = new();
        foreach (ForgeIngredient item in ForgeRules.Combine(materials))
        {
            int remaining = item.Amount;
            // Combine has merged the ingredient list, and a zero or negative amount aborts the
            // whole plan.
            if (remaining <= 0) throw new InvalidOperationException("Invalid forge material amount.");
            // Chests only cover what the inventory lacks, each capped by ChestAvailable. Example:
            // for 10 needed, with 6 in the inventory and chests allowing 3 and 5, the plan takes
            // 6, then 3, then 1.
            Take(player.GetInventory(), null, item.Prefab, item.Amount, ref remaining, payment);
            foreach (ForgeChestSource source in sources)
            {
                if (remaining == 0) break;
                int limit = ChestAvailable(source, item.Prefab);
                if (limit > 0) Take(source.Inventory, source, item.Prefab, Math.Min(limit, remaining), ref remaining, payment);
            }
            // Throwing here discards the partial Payment; no stack has been changed yet.
            if (remaining != 0) throw new InvalidOperationException(UsesChests ? "Missing materials. Check your inventory and accessible nearby chests, then recover or cancel." : "Missing materials. Put them in your inventory, then recover or cancel.");
        }
        return payment;
    }

    /// <summary>
    /// Takes up to the limit from each matching stack, stopping when the limit or the remaining
    /// amount hits zero, and lists each chest in Sources once.
    /// </summary>
    private static void Take(Inventory inventory, ForgeChestSource? source, string prefab, int limit, ref int remaining, Payment payment)
    {
        foreach (ItemDrop.ItemData item in ForgeRules.MaterialItems(inventory, prefab))
        {
            int amount = Math.Min(limit, item.m_stack);
            if (amount <= 0) continue;
            payment.Debits.Add(new Debit { Inventory = inventory, Item = item, Amount = amount });
            if (source is not null && !payment.Sources.Any(s => s.Container == source.Container)) payment.Sources.Add(source);
            remaining -= amount;
            limit -= amount;
            if (limit == 0) break;
            if (remaining == 0) break;
        }
    }

    internal sealed class Debit { internal Inventory Inventory = null!; internal ItemDrop.ItemData Item = null!; internal int Amount; }
    internal sealed class Payment
    {
        internal readonly List<Debit> Debits = [];
        internal readonly List<ForgeChestSource> Sources = [];
        internal Container[] Containers => Sources.Select(s => s.Container).ToArray();
        internal void Apply()
        {
            foreach (ForgeChestSource source in Sources)
            {
                if (!ForgeChestInterop.ValidateSource(Player.m_localPlayer, source, true)) throw new InvalidOperationException("A nearby chest is no longer available. Recover or cancel this unpaid roll.");
            }
            // Every debit is checked before any subtraction, so a stale item or a shrunken stack
            // fails without touching the inventories.
            foreach (Debit debit in Debits)
            {
                if (!debit.Inventory.GetAllItems().Contains(debit.Item) || debit.Item.m_stack < debit.Amount) throw new InvalidOperationException("Materials changed before payment. Recover or cancel this unpaid roll.");
            }
            foreach (Debit debit in Debits)
            {
                debit.Item.m_stack -= debit.Amount;
                // An emptied stack is removed from the inventory's item list.
                if (debit.Item.m_stack == 0) debit.Inventory.GetAllItems().Remove(debit.Item);
            }
        }
    }
}
