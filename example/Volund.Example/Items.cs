// Host example, item and growth jobs: item records, fixed stats, owner-checked edits, timed equip
// completion and growth credit through the public Api, one line per job.
using System;
using System.Collections.Generic;
using UnityEngine;
using Volund;
using Volund.Game;

internal static class ItemJobs
{
    private static ItemDrop.ItemData Sword()
    {
        var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject("SwordIron") };
        item.m_shared.m_name = "Iron sword";
        item.m_shared.m_itemType = ItemDrop.ItemData.SharedData.ItemType.OneHandedWeapon;
        item.m_shared.m_weight = 1f;
        item.m_shared.m_armor = 1f;
        return item;
    }

    /// <summary>A networked object of the given component owned by the peer uid.</summary>
    private static T Owned<T>(string name, long owner) where T : Component
    {
        var go = new GameObject(name, typeof(ZNetView), typeof(T));
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, name.GetStableHashCode());
        zdo.SetOwner(owner);
        go.GetComponent<ZNetView>().SetZDO(zdo);
        return go.GetComponent<T>();
    }

    internal static void Run(Action<string> send)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            Console.WriteLine("items: no local player on a dedicated server; item and growth jobs run on a client");
            return;
        }
        if (!player.GetComponent<ZNetView>().IsValid())
            player.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode()));

        // Job 37: an item record written, read back, weight and armour overridden, events seen.
        var events = new List<string>();
        ItemDrop.ItemData sword = Sword();
        object queued = null;
        string taken = "not asked";
        ItemResult registered = Items.Session.Register(new Source("example.items", "rune"), 1, out ItemRecord rune,
            equip: (value, slot) => { taken = Items.TakeEquipCompletion(player, sword, queued).ToString(); return true; },
            events: e => events.Add(e.Kind + " " + e.Value + " " + e.Slot));
        player.GetInventory().AddItem(sword);
        Items.Capture(rune, sword, out ItemRef snapshot);
        ItemResult written = Items.Session.Commit(Guid.NewGuid(), snapshot, "blue");
        Items.Read(rune, sword, out string read);
        Console.WriteLine($"items: register {registered}, commit {written}, read back \"{read}\", stored {sword.m_customData["volund.item/example.items/rune"]}");
        ItemResult fixedStats = Items.Session.SetFixedStats(rune, "SwordIron", 2.5f, 7f);
        Console.WriteLine($"items: fixed stats {fixedStats}: weight {sword.GetWeight()} (own 1), armour {sword.GetArmor(1, 0f)} (own 1)");

        var chest = Owned<Container>("Chest", owner: 4242);
        chest.m_inventory = new Inventory("Chest", 4, 2);
        ItemDrop.ItemData theirs = Sword();
        chest.m_inventory.AddItem(theirs);
        Items.Capture(rune, theirs, out ItemRef foreign, chest);
        Console.WriteLine($"items: commit to a chest owned by peer 4242: {Items.Session.Commit(Guid.NewGuid(), foreign, "red")}");

        send("Update");
        player.EquipItem(sword);
        send("Update");
        Items.Capture(rune, sword, out ItemRef worn);
        ItemResult edit = new EquipmentEdit(new[] { worn }, new[] { "gold" }).Commit();
        Items.Read(rune, sword, out read);
        Console.WriteLine($"items: events [{string.Join("; ", events)}]; equipment edit {edit}, now \"{read}\"");

        // Job 38: a queued equip handed to the caller while the host completes it.
        player.UnequipItem(sword);
        taken = "not asked";
        player.QueueEquipAction(sword, 0.5f);
        queued = player.m_actionQueue[0];
        player.UpdateActionQueue(0.2f);
        string early = taken;
        player.UpdateActionQueue(0.4f);
        Console.WriteLine($"equip-completion: before the delay {early}; at completion taken {taken} equipped {sword.m_equipped}; a later take {Items.TakeEquipCompletion(player, sword, queued)}");

        // Job 39: growth credit added to a plant's age, owner only and only upward.
        var plant = Owned<Plant>("Sapling", ZNet.GetUID());
        ZNet.instance.SetNetTime(1000);
        plant.TimeSincePlanted();
        ZNet.instance.SetNetTime(1100);
        double age = plant.TimeSincePlanted();
        var view = plant.GetComponent<ZNetView>();
        bool set = Growth.TrySetCredit(view, 30f);
        bool lower = Growth.TrySetCredit(view, 20f);
        var theirPlant = Owned<Plant>("Sapling", 4242);
        Console.WriteLine($"growth: age {age} s, credit 30 {set} -> age {plant.TimeSincePlanted()} s; credit 20 {lower}; on a plant owned by peer 4242 {Growth.TrySetCredit(theirPlant.GetComponent<ZNetView>(), 50f)}");
        var calf = Owned<Growup>("Calf", ZNet.GetUID());
        calf.GrowUpdate();
        ZNet.instance.SetNetTime(1120);
        calf.GrowUpdate();
        bool before = calf.IsGrown();
        Growth.TrySetCredit(calf.GetComponent<ZNetView>(), 70f);
        calf.GrowUpdate();
        Console.WriteLine($"growth: a calf with 60 s grow time at 20 s: grown {before}; with 70 s credit grown {calf.IsGrown()}");
    }
}
