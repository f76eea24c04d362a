// The host's part, as BepInEx and the game would play it: a small world built from the stand-ins, the plug-in
// loaded from HtfExpanded.dll by file, and the command language that the README lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HtfExample
{
    /// <summary>
    /// One running game with the plug-in in it. Every Host resets the engine and the game's statics and loads
    /// the plug-in into a new load context, so each starts with fresh plug-in statics.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// The usage text is printed for an unknown command and for "load" without a name. Each
        /// name here matches a case in Do.
        /// </summary>
        const string Usage = "commands: chat TEXT | fish [N] [hold] | hold SLOT | eat | hit N | kill SCORE | use luck|ascension | buy STALL"
            + " | money N [Dollars|Doubloons] | finish | menu | load NAME | save | key NAME | click TEXT [#N] | frames N | wait SECONDS"
            + " | screen | look | recv TEXT | quit";
        /// <summary>Island 0's centre: its built-in stand spots lie about 7 m from here.</summary>
        static readonly Vector3 Centre = new Vector3(-200f, 0f, 592f);

        /// <summary>Print what a command prints as it goes, besides returning it.</summary>
        public bool Echo;
        /// <summary>What was printed while the plug-in loaded and the first world was built.</summary>
        public string StartLog { get; private set; }
        public Assembly Plugin { get; private set; }
        public CanvasManager Menu { get; private set; }
        public Water Water { get; private set; }
        public Island Island { get; private set; }
        public Player Player { get; private set; }
        /// <summary>The first rod in the player's pockets.</summary>
        public FishingRod Rod
        {
            // Scans the inventory's item values in their enumeration order and returns the first
            // rod found. Once the world is unloaded, Player is null and so the rod is too.
            get { return Player == null ? null : Player.Inventory._items.Values.Where(i => i != null && i.FishingRod != null).Select(i => i.FishingRod).FirstOrDefault(); }
        }
        public Item Gun { get; private set; }
        public Item Sword { get; private set; }
        /// <summary>The game's stalls by name: bait1..bait3, slot, bullet, sharpness, attachment.</summary>
        public readonly Dictionary<string, Purchasable> Stalls = new Dictionary<string, Purchasable>();

        /// <summary>
        /// Set once by the constructor. BuildWorld uses it to give the local player id 1 on a
        /// client and id 0 on the host.
        /// </summary>
        readonly bool _client;
        /// <summary>
        /// The root that all spawnable templates hang under. Unload keeps every Item whose root is
        /// this object.
        /// </summary>
        GameObject _prefabs;
        Mesh _cube;
        Material _stallMat, _fishMat;

        /// <summary>Resolves nothing itself, so the stand-ins and Harmony come from the default context.</summary>
        sealed class PluginContext : AssemblyLoadContext
        {
            /// <summary>
            /// Returning null makes the runtime fall back to the default context, so the plug-in
            /// sees the same copies of the engine, game and Harmony types as this host does.
            /// </summary>
            protected override Assembly Load(AssemblyName name) { return null; }
        }

        /// <summary>
        /// Everything the constructor prints is kept in StartLog instead of being shown. Echo is
        /// still false at this point, so Capture does not pass it on.
        /// </summary>
        public Host(string dataDir, string saveName = "World 1", bool client = false)
        {
            _client = client;
            StartLog = Capture(() =>
            {
                // The static state is cleared before anything else, so a Host made after another
                // one does not inherit its player, island, saves or input.
                ResetGame();
                Directory.CreateDirectory(dataDir);
                StubEngine.DataFolder = Path.GetFullPath(dataDir);
                if (client) InstanceFinder.StartClient(); else InstanceFinder.StartServer();
                string dll = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "HtfExpanded.dll");
                // Each copy gets a module id of its own: Harmony finds patch methods again by module id,
                // and two copies with the same one could be mixed up between Hosts in one process.
                Plugin = new PluginContext().LoadFromStream(new MemoryStream(NewModuleId(File.ReadAllBytes(dll))));
                // The plug-in's entry type is the first type carrying the BepInPlugin attribute.
                // First throws if the DLL has none.
                Type main = Plugin.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin), false));
                // The plug-in is created as a component on a GameObject, so its Unity lifecycle
                // runs as the frames are stepped.
                new GameObject("BepInEx_Manager").AddComponent(main);
                BuildGame();
                // The title menu is shown and three frames are stepped before the save loads, so
                // the plug-in gets to run while the menu is up.
                Menu.ShowMainMenu();
                StubEngine.Steps(3);
                Load(saveName);
            });
        }

        static byte[] NewModuleId(byte[] dll)
        {
            using (var pe = new PEReader(new MemoryStream(dll)))
            {
                MetadataReader md = pe.GetMetadataReader();
                // The Mvid handle's heap offset is its 1-based index into the GUID heap, where
                // each entry takes 16 bytes.
                int index = MetadataTokens.GetHeapOffset(md.GetModuleDefinition().Mvid);
                // The byte position is metadata start + GUID heap start + (index − 1) × 16. For
                // example, index 1 is the first 16 bytes of the GUID heap.
                int at = pe.PEHeaders.MetadataStartOffset + md.GetHeapMetadataOffset(HeapIndex.Guid) + (index - 1) * 16;
                // Writes a fresh GUID straight into the loaded bytes over the old module id. The
                // same patched array is returned.
                Guid.NewGuid().ToByteArray().CopyTo(dll, at);
                return dll;
            }
        }

        public void Dispose()
        {
            // Removes every Harmony patch registered under the mod's id. The reset that follows
            // leaves the statics as a new Host expects to find them.
            new HarmonyLib.Harmony(HtfExpanded.ModInfo.Guid).UnpatchAll(HtfExpanded.ModInfo.Guid);
            ResetGame();
        }

        /// <summary>The engine and the game's statics as at start-up.</summary>
        static void ResetGame()
        {
            StubEngine.Reset();
            InstanceFinder.Stop();
            Player.LocalPlayer = null;
            Water.Instance = null;
            Island.CurIsland = null;
            // Island size goes back to 60 here along with the other statics, so each Host starts
            // from the same values.
            Island.IslandSize = 60f;
            OnlineIslandManager.CurIsland = 0;
            SaveManager.CurServerSave = null;
            // The list of known servers is emptied, so LoadAllServers in Load builds it again from
            // the data folder.
            SaveManager.AllServers.Clear();
            MainMenuManager.IsInMenu = true;
            PauseManager.IsPaused = false;
            GameInfo.Input = null;
        }

        // ---- the world ---------------------------------------------------------------------

        /// <summary>What lives for the whole session: camera, main menu, server, wallet, chat, the spawnable prefabs and the water.</summary>
        void BuildGame()
        {
            _cube = new Mesh { name = "Cube" };
            var v = new Vector3[8];
            // Bits 0, 1 and 2 of i choose ±0.5 on x, y and z. For example, i = 5 (binary 101)
            // gives (0.5, −0.5, 0.5). The eight corners form a unit cube centred on the origin.
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            _cube.vertices = v;
            // Twelve triangles, two for each of the cube's six faces, make 36 indices into the
            // eight corners.
            _cube.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            _stallMat = new Material(Shader.Find("Standard")) { name = "Stall" };
            // The game's item shader: mutation skins apply only where _Color_Offset is.
            _fishMat = new Material(new Shader("ItemSkin", "_Color", "_MainTex", "_Color_Offset", "_Metallic", "_Glossiness")) { name = "Fish" };
            // Starts the skin offset at 0 on the shared fish material that every creature model
            // uses.
            _fishMat.SetFloat("_Color_Offset", 0f);
            // Creates a font asset named "Game Font" and registers no reference to it, so code
            // that looks fonts up by that name has one to find.
            ScriptableObject.CreateInstance<TMP_FontAsset>().name = "Game Font";

            // The camera sits 4 m up and 10 m back from the island centre, looking at island 0.
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = Centre + new Vector3(0f, 4f, -10f);
            Menu = BuildMenu();
            new GameObject("Server").AddComponent<Server>();
            MoneyManager money = new GameObject("MoneyManager").AddComponent<MoneyManager>();
            // Starting balances are $300,000 and 2,000 doubloons. The wallet is then spawned
            // through the server manager like a networked object.
            money._money.Value = 300000;
            money._doubloons.Value = 2000;
            InstanceFinder.ServerManager.Spawn(money.gameObject);
            new GameObject("Chat").AddComponent<OnlineChatManager>();

            _prefabs = new GameObject("Prefabs");
            // Prefabs are parked 1000 m below the world. Their children inherit that offset, so
            // templates never show among the live objects.
            _prefabs.transform.position = new Vector3(0f, -1000f, 0f);
            // Item ids 1, 2 and 3 are the rod, the pistol and the cutlass. BuildWorld's Give calls
            // hand these ids out to slots 0, 1 and 2.
            Prefab<Item>(1, "Fishing Rod", 50).gameObject.AddComponent<FishingRod>();
            GameObject gun = Prefab<Item>(2, "Pistol", 300).gameObject;
            gun.AddComponent<Weapon>();
            gun.AddComponent<Attachments>();
            Prefab<Item>(3, "Cutlass", 200).gameObject.AddComponent<Melee>();

            Water = new GameObject("Water").AddComponent<Water>();
            // The game's own weights stay under the plug-in's first variant tier.
            Fish<Creature>(10, "Cod", 40, 20, 0.6f, 1.2f);
            Fish<Creature>(11, "Eel", 60, 30, 0.5f, 1.2f);
            Fish<Bird>(12, "Gull", 25, 10, 0.6f, 1.1f);
            // The kraken is the only boss among the species. Its weight range is fixed at exactly
            // 1.
            Fish<Creature>(13, "Kraken", 2000, 400, 1f, 1f).IsBoss = true;
            // The sunfish is flagged to keep a fixed weight instead of one rolled between its
            // minimum and maximum.
            Fish<Creature>(14, "Sunfish", 80, 25, 1f, 1f).FixedWeight = true;
        }

        /// <summary>A title page holding a column of three buttons and a Discord button, on an overlay canvas.</summary>
        CanvasManager BuildMenu()
        {
            var go = new GameObject("Main Menu Canvas", typeof(RectTransform), typeof(Canvas));
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasManager cm = go.AddComponent<CanvasManager>();
            // The page's anchors run from (0,0) to (1,1) with a zero size delta, so it stretches
            // over the whole canvas.
            RectTransform page = Rect("Title Page", go.transform, Vector2.zero, Vector2.zero);
            page.anchorMin = Vector2.zero;
            page.anchorMax = Vector2.one;
            RectTransform column = Rect("Buttons", page, new Vector2(320f, 400f), Vector2.zero);
            string[] labels = { "Play", "Options", "Quit" };
            // Buttons are 70 units apart, going downward: Play at y 120, Options at 50, Quit at
            // −20.
            for (int i = 0; i < labels.Length; i++) MenuButton(column, labels[i], new Vector2(0f, 120f - 70f * i));
            cm.DiscordButton = MenuButton(page, "Discord", new Vector2(800f, -450f));
            // Only the title page is registered as a main-menu object. The Discord button is
            // referenced on its own.
            cm.MainMenuButtons.Add(page.gameObject);
            return cm;
        }

        GameObject MenuButton(Transform parent, string label, Vector2 at)
        {
            // Every button is 300 × 60. The label text stretches to fill it through its anchors.
            RectTransform rt = Rect(label + " Button", parent, new Vector2(300f, 60f), at);
            rt.gameObject.AddComponent<Image>();
            rt.gameObject.AddComponent<Button>();
            RectTransform text = Rect("Text", rt, Vector2.zero, Vector2.zero);
            text.anchorMin = Vector2.zero;
            text.anchorMax = Vector2.one;
            text.gameObject.AddComponent<TextMeshProUGUI>().text = label;
            return rt.gameObject;
        }

        static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 at)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local layout values instead of preserving the world
            // position, so the size and position set next are relative to the parent.
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = size;
            rt.anchoredPosition = at;
            return rt;
        }

        /// <summary>A spawnable item, registered with the game. Prefabs stay active, far below the world.</summary>
        T Prefab<T>(byte id, string name, int worth) where T : Item
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs.transform, false);
            T item = go.AddComponent<T>();
            item.ItemID = id;
            item.DisplayName = name;
            item.DefaultWorth = worth;
            // Registering the template lets GameInfo.GetSpawnable find it by id later. Give relies
            // on that to clone items for the player.
            GameInfo.RegisterSpawnable(item);
            return item;
        }

        T Fish<T>(byte id, string name, int worth, int hp, float min, float max) where T : Creature
        {
            T c = Prefab<T>(id, name, worth);
            c.BaseHp = hp;
            c.MinWeight = min;
            c.MaxWeight = max;
            // Every species shares the same 0.3 × 0.4 × 0.8 box model and the fish material.
            Model(c.transform, _fishMat, new Vector3(0.3f, 0.4f, 0.8f));
            // Adding the id lets the water offer this species. Only creatures made through Fish
            // are added.
            Water.SpeciesIds.Add(id);
            return c;
        }

        GameObject Model(Transform parent, Material mat, Vector3 size)
        {
            var go = new GameObject("Model");
            go.transform.SetParent(parent, false);
            // The model is raised by half its height so its base rests on the parent's origin
            // instead of sinking halfway into it.
            go.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>What a world load brings: island 0 with its ground and shop row, and the local player with his gear.</summary>
        void BuildWorld()
        {
            var island = new GameObject("Island 0");
            island.transform.position = Centre;
            // Kept so Unload can destroy the island and everything under it, stalls included.
            Island = island.AddComponent<Island>();
            var ground = new GameObject("Ground");
            ground.transform.SetParent(island.transform, false);
            ground.transform.localPosition = new Vector3(0f, 1f, 0f);
            // At 140 m square, the ground reaches 70 m from the centre in each direction, which
            // covers the stand spots about 7 m out.
            ground.AddComponent<BoxCollider>().size = new Vector3(140f, 2f, 140f);   // top at y 2, under every island-0 spot
            var shop = new GameObject("Shop");
            shop.transform.SetParent(island.transform, false);

            // Clears the stall table so a reload does not keep entries pointing at stalls that
            // were destroyed.
            Stalls.Clear();
            // The row starts 8 m west of the centre and is 6 m south of it. The seven stalls land
            // at x −208, −206.5, −205, −203.5, −202, −200.5 and −199.
            float x = Centre.x - 8f;
            // The three bait stalls cost 100, 200 and 300, with codes 0, 1 and 2.
            for (int i = 0; i < 3; i++) Stall<BaitPurchasable>(shop, "bait" + (i + 1), ref x, 100 * (i + 1)).Code = (byte)i;
            Stall<SlotPurchasable>(shop, "slot", ref x, 1000);
            // Each stall sells up to its weapon ladder's last vanilla index (the gun has 5 tiers, the blade 4).
            Stall<BulletPurchasable>(shop, "bullet", ref x, 0).MaxIndex = 4;
            Stall<SharpnessPurchasable>(shop, "sharpness", ref x, 0).MaxIndex = 3;
            Stall<AttachmentPurchasable>(shop, "attachment", ref x, 750);

            var body = new GameObject("Player");
            body.transform.position = Centre + new Vector3(0f, 2f, 0f);
            Player = body.AddComponent<Player>();
            // The host's player has id 0. This matches the sender id that "recv" passes to the
            // chat.
            Player.Id = _client ? 1UL : 0UL;
            body.AddComponent<PlayerInventory>();
            body.AddComponent<PlayerHolding>();
            body.AddComponent<PlayerVitals>();
            body.AddComponent<PlayerKillScore>();
            var input = body.AddComponent<PlayerInput>();
            // A fresh action asset is built with only the Player map's Jump, Interact and
            // Inventory bindings. It is then published as the game's input.
            input.actions = ScriptableObject.CreateInstance<InputActionAsset>();
            InputActionMap map = input.actions.AddActionMap(new InputActionMap("Player"));
            map.AddAction("Jump", "<Keyboard>/space");
            map.AddAction("Interact", "<Keyboard>/e");
            map.AddAction("Inventory", "<Keyboard>/tab");
            GameInfo.Input = input;
            // The rod goes in slot 0, the pistol in slot 1 and the cutlass in slot 2. "hold 1" to
            // "hold 3" select them.
            Give(0, 1);
            Gun = Give(1, 2);
            Sword = Give(2, 3);
        }

        /// <summary>A stall 1.5 m along the row: interaction collider, drop point and model.</summary>
        T Stall<T>(GameObject shop, string name, ref float x, int cost) where T : Purchasable
        {
            // The GameObject is named from the type, for example BaitPurchasable becomes "Bait
            // Stall".
            var go = new GameObject(typeof(T).Name.Replace("Purchasable", " Stall"));
            go.transform.SetParent(shop.transform, false);
            // The stall is placed in world space at the current x and at ground height 2, the top
            // of the ground collider. Then x moves on by 1.5 m for the next stall.
            go.transform.position = new Vector3(x, 2f, Centre.z - 6f);
            x += 1.5f;
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 1f, 0f);
            col.size = new Vector3(1.2f, 2f, 1.2f);
            // The collider is a trigger, so it marks the interaction area without blocking
            // anything.
            col.isTrigger = true;
            var drop = new GameObject("Drop Point").transform;
            drop.SetParent(go.transform, false);
            drop.localPosition = new Vector3(0f, 1.2f, 0.8f);
            GameObject model = Model(go.transform, _stallMat, new Vector3(1.2f, 2f, 1.2f));
            T p = go.AddComponent<T>();
            // Setup receives the collider, drop point and model before the cost is set. The stall
            // is then stored under its short name for "buy".
            p.Setup(col, drop, model);
            p.Cost = cost;
            Stalls[name] = p;
            return p;
        }

        Item Give(byte slot, byte id)
        {
            // The chosen template is cloned at the player's position and spawned on the server
            // before going into the inventory.
            Item item = UnityEngine.Object.Instantiate(GameInfo.GetSpawnable(id), Player.transform.position, Quaternion.identity);
            InstanceFinder.ServerManager.Spawn(item.gameObject);
            Player.Inventory.AddItem(slot, item);
            return item;
        }

        /// <summary>Takes the world down, as leaving it for the title screen does.</summary>
        void Unload()
        {
            // The search includes inactive items too, so items held out of sight are also
            // destroyed.
            foreach (Item i in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Include))
                if (i && i.transform.root != _prefabs.transform) UnityEngine.Object.DestroyImmediate(i.gameObject);
            foreach (Bait b in UnityEngine.Object.FindObjectsByType<Bait>(FindObjectsInactive.Include)) UnityEngine.Object.DestroyImmediate(b.gameObject);
            if (Island) UnityEngine.Object.DestroyImmediate(Island.gameObject);
            if (Player) UnityEngine.Object.DestroyImmediate(Player.gameObject);
            // Clears the references so Me reports that no world is loaded and Rod returns null.
            Island = null; Player = null; Gun = null; Sword = null;
            Stalls.Clear();
        }

        /// <summary>The game's way in: every save is listed, the named one opened (server start, world loaded), then the island stands up.</summary>
        void Load(string name)
        {
            // The current world is cleared first, so loading again never leaves two players or two
            // islands.
            Unload();
            // The world, player included, is built before the save is read, so the player already
            // exists when the save is applied.
            BuildWorld();
            SaveManager.LoadAllServers();
            SaveManager.LoadServer(name);
            // Steps 90 frames, which is 1.5 s at the 60 frames a second that "wait" assumes.
            StubEngine.Steps(90);
        }

        // ---- commands ----------------------------------------------------------------------

        /// <summary>Runs one command, steps the frames after it and returns what was printed meanwhile.</summary>
        public string Run(string commandLine)
        {
            return Capture(() =>
            {
                // Any exception a command throws is printed as "[host] Type: message" instead of
                // ending the session. Only commands that return true get the three extra frames.
                try { if (Do(commandLine.Trim())) StubEngine.Steps(3); }
                catch (Exception e) { Say(e.GetType().Name + ": " + e.Message); }
            });
        }

        /// <summary>False when the command stepped its own frames, or only read.</summary>
        bool Do(string line)
        {
            if (line.Length == 0) return false;
            // Splits at the first space. For example, "money 500 doubloons" gives cmd "money",
            // rest "500 doubloons" and a = ["500", "doubloons"].
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "chat": OnlineChatManager.Instance.SendLocalChat(rest); return true;
                case "recv":
                    OnlineChatManager.Instance.ReceiveChatMessage(0UL, Regex.Replace(rest, @"\\u([0-9A-Fa-f]{4})",
                        m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToString()));
                    return true;
                // With no count, one bite is taken. "fish 3 hold" takes three bites and leaves the
                // fish on the line.
                case "fish": Fish(a.Length > 0 ? Int(a[0]) : 1, a.Length > 1 && a[1] == "hold"); return false;
                case "hold":
                {
                    PlayerInventory inv = Me().Inventory;
                    // Slots are numbered from 1 for the user and from 0 in the inventory.
                    byte slot = (byte)(Int(rest) - 1);
                    // The slot is only changed when it differs, so holding the current slot again
                    // does not trigger a switch.
                    if (inv.CurSlot != slot) inv.SetCurSlot(slot);
                    Item held = Player.Holding.HeldItem;
                    Say("holding " + (held != null ? held.GetName() : "nothing") + " (slot " + (slot + 1) + ")");
                    return true;
                }
                case "eat":
                {
                    Item held = Me().Holding.HeldItem;
                    if (held == null || held.Creature == null) Say("hold a creature to eat it");
                    else Player.Vitals.Eat(held.Creature);
                    return true;
                }
                case "hit":
                {
                    Me();
                    // Damages the first creature OnLine returns, which is the one the bait holds
                    // when there is one.
                    Creature f = OnLine().FirstOrDefault();
                    if (f == null) { Say("nothing on the line"); return true; }
                    f.TakeDamage(Int(rest));
                    Say(f.GetName() + " has " + f._hp.Value + "/" + f.MaxHp + " hp");
                    return true;
                }
                case "kill":
                {
                    PlayerKillScore ks = Me().GetComponent<PlayerKillScore>();
                    // The score shown before is recorded, so the message can report how much the
                    // popup counted during the next 60 frames (one second).
                    float target = float.Parse(rest, CultureInfo.InvariantCulture), before = ks.ShownScore;
                    ks.SetTargetScore(target);
                    StubEngine.Steps(60);
                    Say("kill score popup: counted " + (ks.ShownScore - before).ToString("0", CultureInfo.InvariantCulture) + " in 1 s, shows "
                        + ks.ShownScore.ToString("0", CultureInfo.InvariantCulture) + " of " + rest);
                    return false;
                }
                case "use":
                {
                    Player p = Me();
                    // Matches plug-in stands by type name without regard to case: "luck" finds
                    // LuckPurchasable and "ascension" finds AscensionPurchasable.
                    Purchasable stand = Stands().FirstOrDefault(s => s.GetType().Name.Equals(rest + "Purchasable", StringComparison.OrdinalIgnoreCase));
                    if (stand == null) { Say("no " + rest + " stand is standing"); return true; }
                    stand.Interact(p);
                    // Three frames are stepped before the prompt is read, so the stand's text
                    // reflects the purchase. The command then returns false because it has stepped
                    // its own frames.
                    StubEngine.Steps(3);
                    Say("the stand now reads: " + stand.GetPrompt());
                    return false;
                }
                case "buy":
                {
                    Player p = Me();
                    // Matches the first stall key, in the dictionary's order, that starts with the
                    // lower-cased text. "buy bait" picks one of the bait stalls. With no text, or
                    // no match, the stall names are listed.
                    Purchasable stall = rest.Length == 0 ? null : Stalls.Where(s => s.Key.StartsWith(rest.ToLowerInvariant())).Select(s => s.Value).FirstOrDefault();
                    if (stall == null) Say("stalls: " + string.Join(", ", Stalls.Keys));
                    else stall.Interact(p);
                    return true;
                }
                case "money":
                {
                    Player p = Me();
                    int n = Int(a[0]);
                    // The currency name is parsed without regard to case and defaults to Dollars.
                    // A negative amount removes that much instead of adding it.
                    Currency c = a.Length > 1 ? Enum.Parse<Currency>(a[1], true) : Currency.Dollars;
                    if (n < 0) MoneyManager.RemoveMoney(-n, p, c);
                    else MoneyManager.AddMoney(n, p, c);
                    return true;
                }
                case "finish": EndGameManager.Instance.FinishGame(); return true;
                // After this, Player is null, so commands that call Me report that no world is
                // loaded until "load" runs.
                case "menu": Unload(); Menu.ShowMainMenu(); return true;
                case "load":
                    if (rest.Length == 0) { Say(Usage); return false; }
                    Load(rest);
                    return false;
                case "save": SaveManager.SaveServer(); return true;
                // The key name is parsed into the input system's Key enum without regard to case,
                // for example "key escape".
                case "key": StubInput.Press(Enum.Parse<Key>(rest, true)); return true;
                case "click": Click(rest); return true;
                case "frames": StubEngine.Steps(Int(rest)); return false;
                // Seconds become frames at 60 a second, rounded up. For example, 0.5 gives 30
                // frames and 0.01 gives 1.
                case "wait": StubEngine.Steps((int)Math.Ceiling(float.Parse(rest, CultureInfo.InvariantCulture) * 60f)); return false;
                // Writes straight to Console.Out, so Capture records the screen lines as well.
                case "screen": foreach (string l in StubScreen.Lines) Console.Out.WriteLine("[screen] " + l); return false;
                case "look": Look(); return false;
                // Does nothing here. Program stops reading when it sees "quit" and never passes it
                // to Run.
                case "quit": return false;
                default: Say(Usage); return false;
            }
        }

        /// <summary>Casts (unless fish are still held on the line), lets n bites happen, and reels in unless told to hold.</summary>
        void Fish(int bites, bool hold)
        {
            Player p = Me();
            FishingRod rod = Rod;
            if (rod == null) { Say("no rod in the pockets"); return; }
            // Casts only when the line is empty, so further "fish … hold" calls add bites to the
            // fish already hooked.
            if (!OnLine().Any()) { rod.Cast(); StubEngine.Steps(5); }
            // Each bite asks the rod's bait to try for a fish, then runs five frames.
            for (int i = 0; i < bites; i++) { rod.Bait.TryFindFish(); StubEngine.Steps(5); }
            if (hold) Say(OnLine().Count() + " fish on the line");
            else { rod.ReelIn(p); StubEngine.Steps(5); }
        }

        /// <summary>A uGUI text when one shows it, else the IMGUI button with that label.</summary>
        void Click(string text)
        {
            // "click TEXT #N" picks the Nth of several with the same text.
            int nth = 1, at = text.LastIndexOf(" #");
            // "click Play #2" becomes text "Play" with nth 2. When the suffix is not a number,
            // TryParse leaves nth at 0, so it is reset to 1 and the text is kept whole.
            if (at > 0 && int.TryParse(text.Substring(at + 2), out nth)) text = text.Substring(0, at); else nth = 1;
            // A uGUI element is tried first. The IMGUI button is tried only when no such element
            // takes the click.
            if (StubScreen.ClickUi(text, nth)) return;
            // The IMGUI button is clicked only when some drawn screen line contains the text.
            // Otherwise the miss is reported.
            if (StubScreen.Lines.Any(l => l.Contains(text))) StubScreen.ClickButton(text, nth);
            else Say("nothing on screen reads '" + text + "'");
        }

        void Look()
        {
            // Inactive stands are listed too and marked "(hidden)", since Stands includes inactive
            // objects.
            foreach (Purchasable s in Stands())
                Say("stand " + s.GetType().Name + " at " + s.transform.position.ToString("0.0") + (s.gameObject.activeInHierarchy ? "" : " (hidden)")
                    + ": " + s.GetPrompt());
            if (!Stands().Any()) Say("no mod stand is standing");
            if (Player == null) { Say("no world is loaded"); return; }
            Item held = Player.Holding.HeldItem;
            Say("held: " + (held == null ? "nothing" : Describe(held)));
            // Each creature on the line is listed in the order OnLine gives, with its hp and the
            // state of its health bar.
            foreach (Creature f in OnLine()) Say("on the line: " + Describe(f) + ", hp " + f._hp.Value + "/" + f.MaxHp + ", " + Bar(f));
            Say("money $" + MoneyManager.Balance(Currency.Dollars).ToString("N0", CultureInfo.InvariantCulture)
                + ", " + MoneyManager.Balance(Currency.Doubloons).ToString("N0", CultureInfo.InvariantCulture) + " doubloons");
        }

        static string Describe(Item i)
        {
            // The weight is the synced random roll. "Drawn at" is the x of the local scale, which
            // shows the size it is rendered at.
            return i.GetName() + ": weight " + i._syncedRandomWeight.Value.ToString("0.00", CultureInfo.InvariantCulture)
                + ", worth $" + i.TotalWorth.ToString("N0", CultureInfo.InvariantCulture)
                + ", drawn at " + i.transform.localScale.x.ToString("0.00", CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>The fish's health bar as drawn: its canvas shown or not, and how full the fill is.</summary>
        static string Bar(Creature f)
        {
            // The health bar component is found by its type name. Its private _canvas field is
            // then read by reflection.
            MonoBehaviour bar = f.GetComponents<MonoBehaviour>().FirstOrDefault(m => m.GetType().Name == "FishHealthBar");
            var canvas = bar == null ? null : bar.GetType().GetField("_canvas", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bar) as Canvas;
            if (canvas == null) return "no health bar";
            var fill = canvas.transform.Find("Fill") as RectTransform;
            // The fill's right anchor gives the fraction. For example, anchorMax.x 0.35 reads
            // "health bar 35% full". A disabled canvas reads as hidden.
            return !canvas.enabled ? "health bar hidden" : "health bar " + (fill.anchorMax.x * 100f).ToString("0", CultureInfo.InvariantCulture) + "% full";
        }

        /// <summary>The plug-in's stands: Purchasables that the game's assembly does not define.</summary>
        static IEnumerable<Purchasable> Stands()
        {
            // Includes inactive objects, and keeps only types defined outside the game's assembly,
            // which leaves the plug-in's stands.
            return UnityEngine.Object.FindObjectsByType<Purchasable>(FindObjectsInactive.Include).Where(p => p.GetType().Assembly != typeof(Purchasable).Assembly);
        }

        /// <summary>The creatures hanging on the rod: the one the bait holds first.</summary>
        IEnumerable<Creature> OnLine()
        {
            FishingRod rod = Rod;
            if (rod == null) return Enumerable.Empty<Creature>();
            // The item the bait currently holds is kept, so it can be put first.
            Item gate = rod.Bait != null ? rod.Bait.ServerItemOnBait : null;
            // Only active creatures attached to this rod count. OrderBy is stable, so the rest
            // keep the order in which they were found.
            return UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude)
                .Where(c => c.AttachedRod == rod).OrderBy(c => c == gate ? 0 : 1);
        }

        Player Me()
        {
            // Commands that need a world call this. The exception becomes the printed message in
            // Run.
            if (Player == null) throw new InvalidOperationException("no world is loaded (load NAME)");
            return Player;
        }

        /// <summary>
        /// Integers are parsed with the invariant culture, so input is read the same way under any
        /// locale.
        /// </summary>
        static int Int(string s) { return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture); }

        static void Say(string s) { Console.Out.WriteLine("[host] " + s); }

        // ---- output ------------------------------------------------------------------------

        /// <summary>Runs the action with Console.Out caught (and passed on when Echo is set); returns the text.</summary>
        string Capture(Action action)
        {
            // The previous writer is kept and restored in the finally block, even if the action
            // throws. Nested captures each put back the writer that came before them.
            TextWriter prev = Console.Out;
            var caught = new StringWriter();
            // Echo is read once when capture begins. Output is passed on to the previous writer
            // only when Echo was set at that moment.
            Console.SetOut(new Tee(caught, Echo ? prev : null));
            try { action(); }
            finally { Console.SetOut(prev); }
            return caught.ToString();
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter _a, _b;
            public Tee(TextWriter a, TextWriter b) { _a = a; _b = b; }
            /// <summary>
            /// Reports UTF-8 nominally. The text itself goes unchanged to the two inner writers.
            /// </summary>
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char c) { _a.Write(c); if (_b != null) _b.Write(c); }
            public override void Write(string s) { _a.Write(s); if (_b != null) _b.Write(s); }
            /// <summary>
            /// A character array is forwarded as one string, so both targets receive the same text
            /// in a single write.
            /// </summary>
            public override void Write(char[] buf, int i, int n) { Write(new string(buf, i, n)); }
        }
    }
}
