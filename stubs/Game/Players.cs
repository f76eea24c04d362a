// Stand-in for the game's player: inventory (hotbar), what is held, vitals and eating, the camera's mouse toggle, the kill score popup.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>A player. The first one made is the local player (the one this machine controls).</summary>
public class Player : MonoBehaviour
{
    public static Player LocalPlayer;
    public ulong Id;

    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public PlayerHolding Holding => GetComponent<PlayerHolding>();
    public PlayerVitals Vitals => GetComponent<PlayerVitals>();
    public Transform Transform => transform;

    private void Awake() { if (LocalPlayer == null) LocalPlayer = this; }
}

/// <summary>The hotbar: nine slots, of which the first UnlockedSlots can be used, and the slot in hand.
/// Add it after the Player on the same object.</summary>
public class PlayerInventory : MonoBehaviour
{
    public const byte NoSlot = 255;
    public Dictionary<byte, Item> _items = NewSlots();
    private Player _player;
    public int UnlockedSlots = 5;
    public byte CurSlot = NoSlot;

    private static Dictionary<byte, Item> NewSlots()
    {
        var slots = new Dictionary<byte, Item>();
        for (byte i = 0; i < 9; i++) slots[i] = null;
        return slots;
    }

    private void Awake() { _player = GetComponent<Player>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetTotalSlots() { return UnlockedSlots; }

    /// <summary>The item in hand, or null.</summary>
    public Item SyncedCurItem { get { Item i; return _items.TryGetValue(CurSlot, out i) ? i : null; } }

    /// <summary>Takes the slot in hand, or puts it away when it is in hand already.</summary>
    public void SetCurSlot(byte slot) { CurSlot = CurSlot == slot ? NoSlot : slot; }

    public void AddItem(byte slot, Item item)
    {
        Item had;
        if (!_items.TryGetValue(slot, out had) || had != null) { GameLog.Say("slot " + slot + " is not free"); return; }
        _items[slot] = item;
        item.SetSyncedHolder(_player, true);
        GameLog.Say("obtained " + item.GetName());
    }

    public void RemoveItem(Item item)
    {
        foreach (byte k in new List<byte>(_items.Keys)) if (ReferenceEquals(_items[k], item)) _items[k] = null;
        item.SetSyncedHolder(null, false);
    }
}

/// <summary>What the player has in hand: the inventory's current slot.</summary>
public class PlayerHolding : MonoBehaviour
{
    public Item HeldItem { get { PlayerInventory inv = GetComponent<PlayerInventory>(); return inv != null ? inv.SyncedCurItem : null; } }
}

/// <summary>Health, fullness and the poison and fire effects, each 0..100.</summary>
public class PlayerVitals : MonoBehaviour
{
    public SyncVar<int> _syncedHealth = new SyncVar<int>(100), _syncedFullness = new SyncVar<int>(50);
    public SyncVar<int> _syncedPoison = new SyncVar<int>(0), _syncedFire = new SyncVar<int>(0);

    public void ApplyNewPoison() { _syncedPoison.Value = 10; GameLog.Say(name + " is poisoned"); }
    public void ApplyNewFire() { _syncedFire.Value = 5; GameLog.Say(name + " is on fire"); }

    public void TakeDamage(int damage, Vector3 at, Vector3 dir, bool flag)
    {
        _syncedHealth.Value = Math.Max(0, _syncedHealth.Value - damage);
        GameLog.Say(name + " takes " + damage + " damage, health " + _syncedHealth.Value);
    }

    /// <summary>Heals by the creature's HealAmount and feeds by its FullnessAmount (up to 100); the creature is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Eat(Creature c)
    {
        _syncedHealth.Value = Math.Min(100, _syncedHealth.Value + c.HealAmount);
        _syncedFullness.Value = Math.Min(100, _syncedFullness.Value + c.FullnessAmount);
        PlayerInventory inv = GetComponent<PlayerInventory>();
        if (inv != null) inv.RemoveItem(c);
        GameLog.Say(name + " ate " + c.GetName() + ": health " + _syncedHealth.Value + ", fullness " + _syncedFullness.Value);
        Destroy(c.gameObject);
    }
}

public static class PlayerCamera
{
    /// <summary>Frees the mouse for a menu, or locks it back to the camera.</summary>
    public static void ToggleMouse(bool show)
    {
        Cursor.visible = show;
        Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

/// <summary>The kill score popup: the shown score counts up to the target at _animateScoreSpeed per second.</summary>
public class PlayerKillScore : MonoBehaviour
{
    private float _animateScoreSpeed = 200f, _targetScore, _shownScore;
    public float ShownScore => _shownScore;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetScore(float score) { _targetScore = score; }

    private void Update() { _shownScore = Math.Min(_targetScore, _shownScore + _animateScoreSpeed * Time.deltaTime); }
}
