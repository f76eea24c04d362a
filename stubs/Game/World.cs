// Stand-in for the game's world: money, saves, the server object, chat, main menu, islands and their shop stalls,
// the end of the game, the catalogue of spawnable items, and the menu and pause flags.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The game's own log lines, on standard output.</summary>
internal static class GameLog
{
    internal static void Say(string s) { Console.Out.WriteLine("[game] " + s); }
    internal static string Money(int n) { return n.ToString("N0", CultureInfo.InvariantCulture); }
}

public enum Currency { Dollars, Doubloons }

/// <summary>The shared wallet, one balance per currency.</summary>
public class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance { get; private set; }
    public SyncVar<int> _money = new SyncVar<int>(0), _doubloons = new SyncVar<int>(0);

    private void Awake() { Instance = this; }

    public static int Money => Instance._money.Value;
    public static int Balance(Currency currency) { return Wallet(currency).Value; }
    public static bool CanAfford(int amount, Currency currency = Currency.Dollars) { return Balance(currency) >= amount; }

    public static void RemoveMoney(int amount, Player player, Currency currency = Currency.Dollars) { Change(-amount, currency); }

    /// <summary>Adds with plain int arithmetic, so a large enough payout wraps round.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddMoney(int amount, Player player, Currency currency = Currency.Dollars) { Change(amount, currency); }

    private static SyncVar<int> Wallet(Currency c) { return c == Currency.Dollars ? Instance._money : Instance._doubloons; }

    private static void Change(int delta, Currency c)
    {
        SyncVar<int> w = Wallet(c);
        w.Value = unchecked(w.Value + delta);
        GameLog.Say("money " + (delta < 0 ? "" : "+") + GameLog.Money(delta) + " " + c + ", now " + GameLog.Money(w.Value));
    }
}

/// <summary>The saves: a small file per save under persistentDataPath/Saves, and the steps that load and write them.</summary>
public class SaveManager
{
    public class ServerSaveObject
    {
        public string Name = "";
        public bool HasFinishedGame;
        public int SpawnedIsland, MaxIsland;
        public float Playtime;
    }

    public static ServerSaveObject CurServerSave;
    public static readonly List<ServerSaveObject> AllServers = new List<ServerSaveObject>();

    private static string Folder => Application.persistentDataPath + "/Saves";

    /// <summary>Reads every save in the folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadAllServers()
    {
        AllServers.Clear();
        if (!Directory.Exists(Folder)) return;
        foreach (string file in Directory.GetFiles(Folder, "*.save"))
        {
            var s = new ServerSaveObject();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                if (k == "name") s.Name = v;
                else if (k == "finished") s.HasFinishedGame = v == "1";
                else if (k == "island") s.SpawnedIsland = int.Parse(v, CultureInfo.InvariantCulture);
                else if (k == "maxIsland") s.MaxIsland = int.Parse(v, CultureInfo.InvariantCulture);
                else if (k == "playtime") s.Playtime = float.Parse(v, CultureInfo.InvariantCulture);
            }
            AllServers.Add(s);
        }
        GameLog.Say(AllServers.Count + " save(s) found");
    }

    /// <summary>Opens the save of that name (a new one if there is none): it becomes CurServerSave, the main menu
    /// closes, the server starts (Server.OnStartServer) and the world is loaded (OnServerLoaded).</summary>
    public static void LoadServer(string name)
    {
        CurServerSave = AllServers.Find(s => s.Name == name);
        if (CurServerSave == null) { CurServerSave = new ServerSaveObject { Name = name }; AllServers.Add(CurServerSave); }
        if (CanvasManager.Current != null) CanvasManager.Current.HideMainMenu();
        MainMenuManager.IsInMenu = false;
        Server server = Server.Instance;
        if (server != null && !server.IsSpawned) InstanceFinder.ServerManager.Spawn(server.gameObject);
        else if (server != null && InstanceFinder.IsServerStarted) server.OnStartServer();
        OnServerLoaded();
    }

    /// <summary>A world has finished loading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnServerLoaded() { GameLog.Say("world '" + CurServerSave.Name + "' loaded"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer()
    {
        ServerSaveObject s = CurServerSave;
        if (s == null) return;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Folder + "/" + s.Name + ".save", string.Format(CultureInfo.InvariantCulture,
            "name={0}\nfinished={1}\nisland={2}\nmaxIsland={3}\nplaytime={4}\n", s.Name, s.HasFinishedGame ? 1 : 0, s.SpawnedIsland, s.MaxIsland, s.Playtime));
        GameLog.Say("saved '" + s.Name + "'");
    }

    /// <summary>Describes an item fully, as the save file keeps it (the reverse of Item.LoadFromSave).</summary>
    private static SavedItem ItemToSavedItem(byte slot, Item item)
    {
        var s = new SavedItem
        {
            Exists = true, InventorySlot = slot, ItemID = item.ItemID, SkinIndex = item.SkinIndex, Weight = item._syncedRandomWeight.Value,
            Cookness = item.Cookness, BettingMultiplier = item.BettingMultiplier, KillScoreMultiplier = item.KillScoreMultiplier,
        };
        Creature c = item.Creature;
        if (c != null) s.IsDripCreature = c.IsDrip;
        Melee m = item.Melee;
        if (m != null) s.Sharpness = (byte)m.SharpnessIndex;
        Attachments a = item.Weapon != null ? item.Weapon.Attachments : null;
        if (a != null)
        {
            s.AmmoType = (byte)a._syncedBulletIndex.Value; s.Sight = a.Sight; s.BarrelAttachment = a.BarrelAttachment;
            s.ExtendedMag = a.ExtendedMag; s.LaserSight = a.LaserSight;
        }
        return s;
    }
}

/// <summary>The game's server object: it starts with a save, counts the playtime and takes the players' requests.</summary>
public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake() { Instance = this; }

    private void Update() { if (IsServerInitialized && SaveManager.CurServerSave != null) SaveManager.CurServerSave.Playtime += Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() { GameLog.Say("server started"); }

    /// <summary>Buys bait of one of the game's codes (0-9) for cost dollars. On a joiner it is a request to the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyBait(Player player, byte code, int cost)
    {
        if (!InstanceFinder.IsServerStarted) { Console.Out.WriteLine("[net] to host: BuyBait(code=" + code + ", cost=" + cost + ")"); return; }
        if (code > 9) { GameLog.Say("no bait with code " + code); return; }
        if (!MoneyManager.CanAfford(cost)) { GameLog.Say("cannot afford bait " + code + " for $" + GameLog.Money(cost)); return; }
        MoneyManager.RemoveMoney(cost, player);
        GameLog.Say("bought bait " + code + " for $" + GameLog.Money(cost));
    }
}

/// <summary>Chat: a message sent goes to every peer, and each peer shows it.</summary>
public class OnlineChatManager : MonoBehaviour
{
    public static OnlineChatManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    /// <summary>The local player sends chat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendLocalChat(string text) { SendChatMessage(Player.LocalPlayer != null ? Player.LocalPlayer.Id : 0UL, text); }

    public void SendChatMessage(ulong senderId, string message)
    {
        foreach (OnlineChatManager peer in FindObjectsByType<OnlineChatManager>(FindObjectsInactive.Include)) peer.ReceiveChatMessage(senderId, message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveChatMessage(ulong senderId, string message)
    {
        string sender = "player " + senderId;
        foreach (Player p in FindObjectsByType<Player>(FindObjectsInactive.Include)) if (p.Id == senderId) sender = p.name;
        Console.Out.WriteLine("[chat] " + sender + ": " + message);
    }
}

/// <summary>The main menu canvas: the roots of its buttons, and the Discord button.</summary>
public class CanvasManager : MonoBehaviour
{
    private static CanvasManager _instance;
    private List<GameObject> _allMainMenuButtons = new List<GameObject>();
    private GameObject _discordButton;

    internal static CanvasManager Current => _instance;
    public List<GameObject> MainMenuButtons => _allMainMenuButtons;
    public GameObject DiscordButton { get { return _discordButton; } set { _discordButton = value; } }

    private void Awake() { _instance = this; }

    /// <summary>The main menu shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMainMenu() { MainMenuManager.IsInMenu = true; SetShown(true); }

    public void HideMainMenu() { MainMenuManager.IsInMenu = false; SetShown(false); }

    private void SetShown(bool on) { foreach (GameObject g in _allMainMenuButtons) if (g != null) g.SetActive(on); }
}

/// <summary>An island. When it starts it is the current island, and the save records it.</summary>
public class Island : MonoBehaviour
{
    public static Island CurIsland;
    public static float IslandSize = 60f;
    public int Index;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        CurIsland = this;
        OnlineIslandManager.CurIsland = Index;
        SaveManager.ServerSaveObject s = SaveManager.CurServerSave;
        if (s != null) { s.SpawnedIsland = Index; s.MaxIsland = Math.Max(s.MaxIsland, Index); }
        GameLog.Say("island " + Index + " started");
    }
}

public static class OnlineIslandManager { public static int CurIsland; }

/// <summary>A shop stall: the player uses its interaction collider and pays; its goods come out at the drop point.</summary>
public class Purchasable : MonoBehaviour
{
    protected Collider _interactCollider;
    protected Transform _dropPoint;
    protected GameObject[] _models;
    public int Cost;

    /// <summary>Wires the stall's parts, as the scene does.</summary>
    public void Setup(Collider interact, Transform drop, params GameObject[] models) { _interactCollider = interact; _dropPoint = drop; _models = models; }

    public virtual string GetPrompt() { return "Buy for $" + GameLog.Money(Cost); }

    /// <summary>The player uses the stall.</summary>
    public virtual void Interact(Player player) { if (Pay(player, Cost)) GameLog.Say("bought from " + name); }

    protected static bool Pay(Player player, int cost)
    {
        if (!MoneyManager.CanAfford(cost)) { GameLog.Say("cannot afford $" + GameLog.Money(cost)); return false; }
        MoneyManager.RemoveMoney(cost, player);
        return true;
    }

    /// <summary>The attachments of the gun in the player's hand, or null.</summary>
    protected static Attachments HeldGun(Player player)
    {
        Item held = player.Holding.HeldItem;
        return held != null && held.Weapon != null ? held.Weapon.Attachments : null;
    }
}

public class BaitPurchasable : Purchasable
{
    public byte Code;
    public override string GetPrompt() { return "Bait " + Code + " ($" + GameLog.Money(Cost) + ")"; }
    public override void Interact(Player player) { Server.Instance.BuyBait(player, Code, Cost); }
}

/// <summary>Unlocks one more hotbar slot, up to nine.</summary>
public class SlotPurchasable : Purchasable
{
    public override void Interact(Player player)
    {
        PlayerInventory inv = player.Inventory;
        if (inv.UnlockedSlots >= 9) { GameLog.Say("every slot is unlocked"); return; }
        if (Pay(player, Cost)) GameLog.Say("slot " + ++inv.UnlockedSlots + " unlocked");
    }
}

/// <summary>Sells the held gun its next bullet tier, up to ladder index MaxIndex.</summary>
public class BulletPurchasable : Purchasable
{
    public int MaxIndex = 3;

    public override void Interact(Player player)
    {
        Attachments a = HeldGun(player);
        BulletUpgrade next = a != null ? a.GetNextBulletUpgrade(MaxIndex) : null;
        if (next == null) { GameLog.Say(a == null ? "hold a gun to buy bullets" : "this stall has no better bullets"); return; }
        if (!Pay(player, next.Cost)) return;
        a.UpgradeBullets();
        GameLog.Say("bullets upgraded to tier " + a._syncedBulletIndex.Value + ", damage " + a.Damage);
    }
}

/// <summary>Sells the held melee weapon its next sharpness tier, up to ladder index MaxIndex.</summary>
public class SharpnessPurchasable : Purchasable
{
    public int MaxIndex = 2;

    public override void Interact(Player player)
    {
        Item held = player.Holding.HeldItem;
        Melee m = held != null ? held.Melee : null;
        SharpnessUpgrade next = m != null ? m.GetNextSharpnessUpgrade(MaxIndex) : null;
        if (next == null) { GameLog.Say(m == null ? "hold a melee weapon to sharpen it" : "this stall cannot sharpen it further"); return; }
        if (!Pay(player, next.Cost)) return;
        m.UpgradeSharpness();
        GameLog.Say("sharpened to tier " + m.SharpnessIndex + ", damage " + next.Damage);
    }
}

/// <summary>Fits a laser sight to the held gun.</summary>
public class AttachmentPurchasable : Purchasable
{
    public override void Interact(Player player)
    {
        Attachments a = HeldGun(player);
        if (a == null || a.LaserSight) { GameLog.Say(a == null ? "hold a gun to fit an attachment" : "the gun has a laser sight already"); return; }
        if (!Pay(player, Cost)) return;
        a.LaserSight = true;
        GameLog.Say("laser sight fitted");
    }
}

/// <summary>The highlight drawn round something that can be used.</summary>
public class Outline : MonoBehaviour
{
}

/// <summary>The end of the game, kept on the current save.</summary>
public class EndGameManager
{
    public static EndGameManager Instance { get; } = new EndGameManager();
    public bool HasFinishedGame => SaveManager.CurServerSave != null && SaveManager.CurServerSave.HasFinishedGame;

    public void FinishGame()
    {
        if (SaveManager.CurServerSave != null) SaveManager.CurServerSave.HasFinishedGame = true;
        GameLog.Say("the game is finished");
    }
}

/// <summary>The catalogue of spawnable items by ItemID, the player's input and the world seed.</summary>
public static class GameInfo
{
    private static readonly Dictionary<byte, Item> _spawnables = new Dictionary<byte, Item>();
    private static int _seed;
    internal static System.Random Rng = new System.Random();
    public static PlayerInput Input;

    /// <summary>Setting the seed restarts the game's random rolls from it.</summary>
    public static int Seed { get { return _seed; } set { _seed = value; Rng = new System.Random(value); } }

    public static Item GetSpawnable(byte id) { Item i; return _spawnables.TryGetValue(id, out i) ? i : null; }
    public static void RegisterSpawnable(Item prefab) { _spawnables[prefab.ItemID] = prefab; }
}

public static class MainMenuManager { public static bool IsInMenu = true; }
public static class PauseManager { public static bool IsPaused; }
