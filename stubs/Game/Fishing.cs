// Stand-in for the game's fishing: the water and its species, the rod, the bait, bites and the catch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using UnityEngine;

/// <summary>The water the player fishes in: which species bite here.</summary>
public class Water : MonoBehaviour
{
    public static Water Instance;
    public List<byte> SpeciesIds = new List<byte>();

    private void Awake() { Instance = this; }

    /// <summary>Spawns a creature of this species at the point, as the server does (through GameInfo.GetSpawnable,
    /// Instantiate and ServerManager.Spawn). Null for an unknown id.</summary>
    public static Item Spawn(byte id, Vector3 at, bool fromDynamite = false)
    {
        Item prefab = GameInfo.GetSpawnable(id);
        if (prefab == null) return null;
        Item item = Instantiate(prefab, at, Quaternion.identity);
        item.gameObject.SetActive(true);
        Creature c = item.Creature;
        if (c != null) c.FromDynamite = fromDynamite;
        InstanceFinder.ServerManager.Spawn(item.gameObject);
        return item;
    }
}

/// <summary>The lure at the end of the line. The server hangs the fish that bites on it.</summary>
public class Bait : MonoBehaviour
{
    public Item ServerItemOnBait { get; private set; }
    public FishingRod Rod;

    /// <summary>A bite: a fish of a species from the water is spawned, put on the bait and tied to it.
    /// Nothing bites while a fish is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryFindFish()
    {
        Water w = Water.Instance;
        if (ServerItemOnBait != null || Rod == null || w == null || w.SpeciesIds.Count == 0) return;
        Item fish = Water.Spawn(w.SpeciesIds[GameInfo.Rng.Next(w.SpeciesIds.Count)], transform.position);
        if (fish == null) return;
        ServerItemOnBait = fish;
        fish.AttachToBait(Rod);
        GameLog.Say("a " + fish.GetName() + " bites");
    }

    /// <summary>The bait is cast anew, out in front of the rod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Launch() { transform.position = Rod.transform.position + Rod.transform.forward * 8f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { Release(); }

    /// <summary>Lets go of the fish on the bait and returns it.</summary>
    internal Item Release()
    {
        Item fish = ServerItemOnBait;
        ServerItemOnBait = null;
        if (fish != null) fish.SetAttachedRod(null);
        return fish;
    }
}

/// <summary>The fishing part of a rod item: casts its bait, reels in, resets the line.</summary>
public class FishingRod : MonoBehaviour
{
    [NonSerialized] private Bait _bait;
    public Bait Bait => _bait;

    /// <summary>Throws the bait out: it is made the first time, and the line is reset before every later cast.</summary>
    public void Cast()
    {
        if (_bait == null) { _bait = new GameObject("Bait").AddComponent<Bait>(); _bait.Rod = this; }
        else ResetLine();
        _bait.Launch();
    }

    /// <summary>Detaches what hangs on the line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetLine() { if (_bait != null) _bait.Release(); }

    /// <summary>Kills the fish on the bait and lands it with the catcher.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReelIn(Player catcher)
    {
        Item fish = _bait != null ? _bait.Release() : null;
        if (fish == null) { GameLog.Say("nothing on the line"); return; }
        Creature c = fish.Creature;
        if (c != null) c.TakeDamage(Math.Max(1, c._hp.Value));
        ServerCatchFish(fish, catcher);
    }

    /// <summary>Puts the catch into the first free unlocked slot of the catcher's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerCatchFish(Item fish, Player catcher)
    {
        PlayerInventory inv = catcher.Inventory;
        for (int i = 0; i < inv.GetTotalSlots(); i++)
            if (inv._items[(byte)i] == null) { inv.AddItem((byte)i, fish); return; }
        GameLog.Say("no free slot for the " + fish.GetName() + ", so it is left behind");
    }
}
