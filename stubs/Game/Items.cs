// Stand-in for the game's items: Item, creatures (fish, birds, bosses), weapons with their upgrade ladders, saved items and skins.
using System;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>Anything that can be held, caught, stored or sold.</summary>
public class Item : NetworkBehaviour
{
    public byte ItemID;
    public string DisplayName = "Item";
    public int DefaultWorth;
    public byte SkinIndex;
    public float Cookness, BettingMultiplier = 1f, KillScoreMultiplier = 1f;
    public SyncVar<float> _syncedRandomWeight = new SyncVar<float>(1f);
    private FixedJoint _jointToBait;
    /// <summary>Set by LoadFromSave, so spawning keeps the saved values.</summary>
    protected bool _fromSave;

    public FishingRod AttachedRod { get; private set; }
    public Creature Creature => GetComponent<Creature>();
    public FishingRod FishingRod => GetComponent<FishingRod>();
    public Weapon Weapon => GetComponent<Weapon>();
    public Melee Melee => GetComponent<Melee>();

    /// <summary>The base worth times the weight.</summary>
    public int TotalWorth { [MethodImpl(MethodImplOptions.NoInlining)] get { return (int)(DefaultWorth * _syncedRandomWeight.Value); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() { return DisplayName; }

    public void SetSyncedHolder(Player holder, bool held) { }

    /// <summary>Null lets go of the line: the joint to the bait goes.</summary>
    public void SetAttachedRod(FishingRod rod)
    {
        AttachedRod = rod;
        if (rod == null && _jointToBait != null) { Destroy(_jointToBait); _jointToBait = null; }
    }

    /// <summary>Ties the item to the rod's bait through a joint anchored at the bait.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToBait(FishingRod rod)
    {
        SetAttachedRod(rod);
        if (_jointToBait == null) _jointToBait = gameObject.AddComponent<FixedJoint>();
        _jointToBait.connectedAnchor = Vector3.zero;
        if (rod.Bait != null) transform.position = rod.Bait.transform.position;
    }

    /// <summary>Takes every value from the saved form (the reverse of SaveManager.ItemToSavedItem).</summary>
    public void LoadFromSave(SavedItem s)
    {
        _fromSave = true;
        ItemID = s.ItemID; SkinIndex = s.SkinIndex; _syncedRandomWeight.Value = s.Weight;
        Cookness = s.Cookness; BettingMultiplier = s.BettingMultiplier; KillScoreMultiplier = s.KillScoreMultiplier;
        Creature c = Creature;
        if (c != null && s.IsDripCreature) c.SetDrip();
        Melee m = Melee;
        if (m != null) m.SharpnessIndex = s.Sharpness;
        Attachments a = Weapon != null ? Weapon.Attachments : null;
        if (a != null)
        {
            a._syncedBulletIndex.Value = s.AmmoType; a.Sight = s.Sight; a.BarrelAttachment = s.BarrelAttachment;
            a.ExtendedMag = s.ExtendedMag; a.LaserSight = s.LaserSight;
        }
    }
}

/// <summary>A living thing: a fish, an eel, a bird or a boss. The server rolls its weight when it spawns.</summary>
public class Creature : Item
{
    public SyncVar<int> _hp = new SyncVar<int>(0);
    public int BaseHp = 10, Heal = 10, Fullness = 20;
    public float MinWeight = 0.5f, MaxWeight = 2f;
    /// <summary>FixedWeight: a species whose weight is always 1.0.</summary>
    public bool FixedWeight, IsBoss, FromDynamite;
    private bool _killOnSpawn;

    public bool IsDead { get; private set; }
    public bool IsDrip { get; private set; }
    public float RandomizedWeight => _syncedRandomWeight.Value;
    public int MaxHp { [MethodImpl(MethodImplOptions.NoInlining)] get { return BaseHp; } }
    public int HealAmount { [MethodImpl(MethodImplOptions.NoInlining)] get { return Heal; } }
    public int FullnessAmount { [MethodImpl(MethodImplOptions.NoInlining)] get { return Fullness; } }

    /// <summary>The game's weight roll, uniform in [MinWeight, MaxWeight] or exactly 1.0 for a FixedWeight species;
    /// an item loaded from a save keeps its weight. Then full health, or none for a catch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
        if (!_fromSave) _syncedRandomWeight.Value = FixedWeight ? 1f : MinWeight + (float)GameInfo.Rng.NextDouble() * (MaxWeight - MinWeight);
        _hp.Value = _killOnSpawn ? 0 : MaxHp;
    }

    /// <summary>The creature appears on this machine (host and joiners alike).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { base.OnStartClient(); }

    public void TakeDamage(int damage)
    {
        if (IsDead) return;
        _hp.Value = Math.Max(0, _hp.Value - damage);
        if (_hp.Value > 0) return;
        IsDead = true;
        GameLog.Say(GetName() + " died");
    }

    /// <summary>The creature arrives dead: a catch, not a live animal.</summary>
    public void ServerKillOnSpawn() { _killOnSpawn = true; IsDead = true; _hp.Value = 0; }

    public void SetDrip() { IsDrip = true; }
}

public class Bird : Creature { }
public class Albatross : Bird { }

/// <summary>An item as a save file keeps it.</summary>
public class SavedItem
{
    public bool Exists { get; set; }
    public byte InventorySlot { get; set; }
    public byte ItemID { get; set; }
    public byte SkinIndex { get; set; }
    public byte Sharpness { get; set; }
    public byte Sight { get; set; }
    public byte BarrelAttachment { get; set; }
    public byte AmmoType { get; set; }
    public float Weight { get; set; } = 1f;
    public float Cookness { get; set; }
    public float BettingMultiplier { get; set; } = 1f;
    public float KillScoreMultiplier { get; set; } = 1f;
    public bool IsDripCreature { get; set; }
    public bool ExtendedMag { get; set; }
    public bool LaserSight { get; set; }
}

[Serializable] public class BulletUpgrade { public int Damage; public int Cost; }
[Serializable] public class SharpnessUpgrade { public int Damage; public int Cost; }

/// <summary>A gun.</summary>
public class Weapon : MonoBehaviour
{
    public Attachments Attachments => GetComponent<Attachments>();
}

/// <summary>A gun's upgrades: the bullet ladder (index 0 is the gun as bought) and its attachments.</summary>
public class Attachments : MonoBehaviour
{
    private BulletUpgrade[] _bulletUpgrades =
    {
        new BulletUpgrade { Damage = 10 }, new BulletUpgrade { Damage = 15, Cost = 200 }, new BulletUpgrade { Damage = 22, Cost = 600 },
        new BulletUpgrade { Damage = 30, Cost = 1500 }, new BulletUpgrade { Damage = 40, Cost = 4000 },
    };
    public SyncVar<int> _syncedBulletIndex = new SyncVar<int>(0);
    public byte Sight, BarrelAttachment;
    public bool ExtendedMag, LaserSight;

    public int Damage => _bulletUpgrades[Mathf.Clamp(_syncedBulletIndex.Value, 0, _bulletUpgrades.Length - 1)].Damage;

    /// <summary>The next tier, or null past maxIndex or the top of the ladder.</summary>
    public BulletUpgrade GetNextBulletUpgrade(int maxIndex)
    {
        int next = _syncedBulletIndex.Value + 1;
        return next <= maxIndex && next < _bulletUpgrades.Length ? _bulletUpgrades[next] : null;
    }

    public void UpgradeBullets() { if (GetNextBulletUpgrade(int.MaxValue) != null) _syncedBulletIndex.Value++; }

    /// <summary>The weapon is created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

/// <summary>A melee weapon and its sharpness ladder (index 0 is the blade as bought).</summary>
public class Melee : MonoBehaviour
{
    private SharpnessUpgrade[] _sharpnessUpgrades =
    {
        new SharpnessUpgrade { Damage = 8 }, new SharpnessUpgrade { Damage = 12, Cost = 150 }, new SharpnessUpgrade { Damage = 18, Cost = 500 },
        new SharpnessUpgrade { Damage = 25, Cost = 1200 },
    };
    public int SharpnessIndex;

    public SharpnessUpgrade GetCurSharpness() { return SharpnessIndex >= 0 && SharpnessIndex < _sharpnessUpgrades.Length ? _sharpnessUpgrades[SharpnessIndex] : null; }

    /// <summary>The next tier, or null past maxIndex or the top of the ladder.</summary>
    public SharpnessUpgrade GetNextSharpnessUpgrade(int maxIndex)
    {
        int next = SharpnessIndex + 1;
        return next <= maxIndex && next < _sharpnessUpgrades.Length ? _sharpnessUpgrades[next] : null;
    }

    public void UpgradeSharpness() { if (GetNextSharpnessUpgrade(int.MaxValue) != null) SharpnessIndex++; }

    /// <summary>The weapon is created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public enum Rarity { COMMON, UNCOMMON, RARE, EPIC, LEGENDARY }
public enum SkinNoise { NONE }
public enum SkinAffects { INVENTORY }

/// <summary>A colour scheme for an item. Only what ShaderManager draws is kept: the colour offset (read as a hue),
/// metal and gloss.</summary>
public class ItemSkin
{
    public string Name;
    public Vector2 ColorOffset;
    public float Metallic, Smoothness;

    public ItemSkin(string name, Rarity rarity, bool isCustom, bool isRainbow, SkinNoise noise, SkinAffects affects, Vector2 colorOffset,
        Vector2 v2, Vector2 v3, float f1, float f2, float f3, Vector2 v4, float metallic, float smoothness, float f4, float f5)
    {
        Name = name; ColorOffset = colorOffset;
        Metallic = metallic; Smoothness = smoothness;
    }

    /// <summary>The fully saturated colour at hue ColorOffset.x (0..1, wrapping).</summary>
    public Color Color
    {
        get
        {
            float h = (ColorOffset.x - (float)Math.Floor(ColorOffset.x)) * 6f;
            return new Color(Mathf.Clamp01(Math.Abs(h - 3f) - 1f), Mathf.Clamp01(2f - Math.Abs(h - 2f)), Mathf.Clamp01(2f - Math.Abs(h - 4f)));
        }
    }
}

public static class ShaderManager
{
    /// <summary>Puts the skin on the renderer's own material: its colour on "_Color", its metal and gloss.</summary>
    public static void ApplyItemSkin(ItemSkin skin, Renderer renderer, bool flag)
    {
        Material m = renderer.material;
        m.SetColor("_Color", skin.Color);
        m.SetFloat("_Metallic", skin.Metallic);
        m.SetFloat("_Glossiness", skin.Smoothness);
    }
}
