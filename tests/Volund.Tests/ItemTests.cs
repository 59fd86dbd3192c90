/*
 * Tests item records and growth credit on one host that owns its local player. Each test calls
 * Start for a fresh plug-in and player and sends OnDestroy in its finally block. Records are
 * registered through Items.Session, captured from a given item, then committed. The tests check
 * the stored text, fixed stats, the owner check on a chest owned elsewhere, the single handover of
 * an equip completion, and growth credit on a plant.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Volund.Game;
using Volund.Registry;
using Xunit;

namespace Volund.Tests;

/// <summary>Items and growth: item records, owner-checked edits, timed equip completion, growth credit.</summary>
[Collection("plug-in")]
public class ItemTests
{
    /// <summary>The plug-in started as a client and the host in a world with a local player it owns.</summary>
    private static VolundPlugin Start(out Player player)
    {
        Application.isBatchMode = false;
        var plugin = PluginHost.Start();
        ZNet.SetServer(server: true, dedicated: false, new World("Items", "seed", 1));
        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
        // The player's ZDO is owned by this machine's UID, so its items count as owned here,
        // unlike the chest's below.
        player = Owned<Player>("Player", ZNet.GetUID());
        player.SetLocalPlayer();
        return plugin;
    }

    private static T Owned<T>(string name, long owner) where T : Component
    {
        var go = new GameObject(name, typeof(ZNetView), typeof(T));
        ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, name.GetStableHashCode());
        // The owner is set on the ZDO before the view is bound to it.
        zdo.SetOwner(owner);
        go.GetComponent<ZNetView>().SetZDO(zdo);
        return go.GetComponent<T>();
    }

    /// <summary>
    /// The drop prefab is named "SwordIron", the name SetFixedStats matches below; the base weight
    /// is 1.
    /// </summary>
    private static ItemDrop.ItemData Sword() => new()
    {
        m_dropPrefab = new GameObject("SwordIron"),
        m_shared = { m_name = "Iron sword", m_itemType = ItemDrop.ItemData.SharedData.ItemType.OneHandedWeapon, m_weight = 1f }
    };

    [Fact]
    public void ARecordIsWrittenAndReadBackWithFixedStatsAndAForeignChestRefusesTheEdit()
    {
        var plugin = Start(out Player player);
        try
        {
            // Registering with the number 2 gives the record handle used by Capture, Read and
            // SetFixedStats.
            Assert.Equal(ItemResult.Ok, Items.Session.Register(new Source("tests", "rune"), 2, out ItemRecord rune));
            ItemDrop.ItemData sword = Sword();
            player.GetInventory().AddItem(sword);
            // Capture takes a snapshot of the record on this item, and Commit then writes the
            // value under a new Guid.
            Items.Capture(rune, sword, out ItemRef snapshot);
            Assert.Equal(ItemResult.Ok, Items.Session.Commit(Guid.NewGuid(), snapshot, "blue"));
            Assert.Equal(ItemResult.Ok, Items.Read(rune, sword, out string value));
            Assert.Equal("blue", value);
            // The stored text is the registered number, a colon and the value: 2 and "blue" give
            // "2:blue", kept under "volund.item/" and the source's two parts.
            Assert.Equal("2:blue", sword.m_customData["volund.item/tests/rune"]);

            // Fixed stats for SwordIron raise the weight from 1 to 2.5 and set the armor to 7.
            Assert.Equal(ItemResult.Ok, Items.Session.SetFixedStats(rune, "SwordIron", 2.5f, 7f));
            Assert.Equal(2.5f, sword.GetWeight());
            Assert.Equal(7f, sword.GetArmor(1, 0f));

            var chest = Owned<Container>("Chest", owner: 4242);
            chest.m_inventory = new Inventory("Chest", 2, 2);
            ItemDrop.ItemData theirs = Sword();
            chest.m_inventory.AddItem(theirs);
            // Capture is given the chest, whose ZDO is owned by 4242 and not by this machine.
            Items.Capture(rune, theirs, out ItemRef foreign, chest);
            // The commit is refused as ForeignOwner and writes nothing to the item.
            Assert.Equal(ItemResult.ForeignOwner, Items.Session.Commit(Guid.NewGuid(), foreign, "red"));
            Assert.Empty(theirs.m_customData);
        }
        finally { PluginHost.Send(plugin, "OnDestroy"); }
    }

    [Fact]
    public void AQueuedEquipIsHandedToTheCallerOnceAtCompletionAndNotDuringAnOutage()
    {
        var plugin = Start(out Player player);
        try
        {
            ItemDrop.ItemData sword = Sword();
            // The equip callback captures action and taken. action is set after each queueing and
            // before the queue runs, so the callback checks the action that is queued now.
            object action = null;
            bool? taken = null;
            Items.Session.Register(new Source("tests", "rune"), 1, out ItemRecord rune,
                equip: (_, _) => { taken = Items.TakeEquipCompletion(player, sword, action); return true; });
            player.GetInventory().AddItem(sword);
            Items.Capture(rune, sword, out ItemRef snapshot);
            Items.Session.Commit(Guid.NewGuid(), snapshot, "blue");

            // Outages are started before Inject can simulate equip completion being down.
            TestOutages.Start(new[] { TestOutages.Argument }, headless: false);
            using (TestOutages.Inject(new Source("tests", "outage"), "equip-completion", "simulated"))
            {
                player.QueueEquipAction(sword, 0.5f);
                action = player.m_actionQueue[0];
                // Under the outage the callback still runs, but the take returns false, so taken
                // is false rather than null.
                player.UpdateActionQueue(1f);
            }
            Assert.False(taken);
            // The sword is unequipped and queued again for a completion without the outage.
            player.UnequipItem(sword);
            player.QueueEquipAction(sword, 0.5f);
            action = player.m_actionQueue[0];
            player.UpdateActionQueue(1f);
            Assert.True(taken);
            Assert.True(sword.m_equipped);
            // A second take of the same action returns false, so the completion is handed over
            // once.
            Assert.False(Items.TakeEquipCompletion(player, sword, action));
        }
        finally { PluginHost.Send(plugin, "OnDestroy"); }
    }

    [Fact]
    public void GrowthCreditAddsToAPlantsAgeOnlyUpwardAndOnlyOnItsOwner()
    {
        var plugin = Start(out _);
        try
        {
            var plant = Owned<Plant>("Sapling", ZNet.GetUID());
            ZNet.instance.SetNetTime(1000);
            // The first reading is taken while the clock stands at 1000.
            plant.TimeSincePlanted();
            ZNet.instance.SetNetTime(1100);
            var view = plant.GetComponent<ZNetView>();
            Assert.True(Growth.TrySetCredit(view, 30f));
            // At 1100, 100 s have passed since that reading, and the 30 s credit gives 130.
            Assert.Equal(130.0, plant.TimeSincePlanted(), 3);
            // 20 is below the credit of 30 already set, so it is refused.
            Assert.False(Growth.TrySetCredit(view, 20f));
            // A plant owned by 4242 refuses credit from this machine.
            Assert.False(Growth.TrySetCredit(Owned<Plant>("Sapling", 4242).GetComponent<ZNetView>(), 50f));
        }
        finally { PluginHost.Send(plugin, "OnDestroy"); }
    }
}
