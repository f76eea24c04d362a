  /*
   * Keeps a per-save store of items beside the hotbar. Deposit turns a hotbar item into the game's
   * SavedItem through the reflected SaveManager.ItemToSavedItem, copies that into a flat
   * StoredItem, appends it to the shared static Items list, writes the whole list to a
   * pipe-separated text file, and only then removes and despawns the live item. Withdraw runs the
   * same path backwards. Both are refused unless Net.IsServer is true. LoadForCurrentSave must run
   * once a save is active: it sets the remembered save name that SaveNow falls back to. For
   * viewers, the host encodes one page of Items as a '~'-separated string, which ApplyRemotePage
   * parses into RemoteItems and the Remote* counters.
   */
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Globalization;
  using System.Reflection;
  using HarmonyLib;
  using BepInEx;
  using UnityEngine;
  using UnityEngine.UI;
  using UnityEngine.InputSystem;
  using UnityEngine.InputSystem.UI;
  using FishNet;
  using FishNet.Connection;
  using FishNet.Managing;
  using FishNet.Managing.Server;
  using FishNet.Object;
  using FishNet.Serializing;
  using FishNet.Transporting;
  using FishNet.Transporting.Multipass;
  using FishNet.Transporting.Tugboat;
  using TMPro;

  namespace HtfExpanded
  {
      // ------------------------------------------------------------------
      //  BACKPACK - extra storage space beside the hotbar.
      //
      //  Capacity comes from the config and grows with each ascension level.
      //  Items are kept per save in a file in the mod folder. Only the host
      //  moves items in and out; joiners see the contents a page at a time.
      //
      //  An item is described with the game's own SaveManager.ItemToSavedItem
      //  when it is put away, and rebuilt when taken out:
      //  GameInfo.GetSpawnable -> Instantiate -> Item.LoadFromSave -> Spawn ->
      //  PlayerInventory.AddItem, which fires the normal "Obtained new item"
      //  toast and owner sync.
      // ------------------------------------------------------------------
      public sealed class StoredItem
      {
          /// <summary>
          /// These fields mirror SavedItem one for one. FromSaved copies them in and ToSaved copies
          /// them back, and WriteFile and ReadFile store them by position. A new field has to be
          /// added in all four places.
          /// </summary>
          public byte  ItemID;
          /// <summary>
          /// A default of 1 matches the fallback ReadFile uses when the weight text cannot be
          /// parsed.
          /// </summary>
          public float Weight = 1f;
          public float Cookness;
          public float BettingMultiplier;
          public float KillScoreMultiplier;
          public bool  IsDripCreature;
          public byte  SkinIndex;
          public byte  Sharpness;
          public byte  Sight;
          public byte  BarrelAttachment;
          public byte  AmmoType;
          public bool  ExtendedMag;
          public bool  LaserSight;

          /// <summary>How big this catch is. Derived from the weight rather than stored,
          /// so a save written before tiers existed shows the right tier too.</summary>
          public int Tier
          {
              // Any exception from Variants.TierForWeight gives tier 0, so one odd weight cannot
              // break a listing.
              get { try { return Variants.TierForWeight(Weight); } catch { return 0; } }
          }

          /// <summary>Display name ONLY. The game identifies an item by ItemID.</summary>
          public string Label = "?";
          /// <summary>
          /// Worth is the item's TotalWorth captured at deposit time and is never recomputed.
          /// Summary and remote pages therefore show the value as it was when stored.
          /// </summary>
          public int    Worth;
      }

      /// <summary>
      /// All state is static and shared by every caller: the host's Items list, the remembered save
      /// name, the remote page mirror and the cached reflection handles.
      /// </summary>
      public static class Backpack
      {
          // Reflection handles, cached.
          private static MethodInfo _toSavedItem;
          /// <summary>
          /// Each handle is looked up by name on first use. A handle that is not found stays null,
          /// so the lookup is tried again on the next call.
          /// </summary>
          private static MethodInfo _getTotalSlots;
          private static FieldInfo  _playerField;
          /// <summary>
          /// Makes the missing-serialiser warning in Describe appear only once per session, however
          /// many deposits are attempted.
          /// </summary>
          private static bool       _reflectionWarned;

          /// <summary>
          /// EntrySep splits the header from the entries in a remote page. FieldSep splits the
          /// fields both in a file line and in a page entry, so labels are scrubbed of both before
          /// they are written.
          /// </summary>
          private const char EntrySep = '~';
          private const char FieldSep = '|';

          // ------------------------------------------------------------------
          //  Capacity
          // ------------------------------------------------------------------

          public static int Capacity()
          {
              // Each call reloads nothing new but makes sure the config is loaded. When storage is
              // switched off, capacity is 0, so IsFull is true even for an empty store.
              Cfg.EnsureLoaded();
              if (!Cfg.EnableBackpack) return 0;
              // Ascension RAISES storage: upgrading the fish also
              // upgrades how many of them you can carry.
              int fromAscension = Mathf.Max(0, Ascension.Level) * Mathf.Max(0, Cfg.BackpackSlotsPerAscension);
              // Negative config values count as 0, and the total is clamped to BackpackMaxSlots.
              // Example: 10 base slots, 2 per level and tier 3 give 10 + 6 = 16, which becomes 12
              // if the maximum is 12.
              return Mathf.Clamp(Cfg.BackpackSlots + fromAscension, 0, Cfg.BackpackMaxSlots);
          }

          /// <summary>
          /// If capacity drops below the stored count, items are kept, IsFull stays true and only
          /// Withdraw can lower the count.
          /// </summary>
          public static bool IsFull { get { return Items.Count >= Capacity(); } }

          // ------------------------------------------------------------------
          //  Hotbar access.
          // ------------------------------------------------------------------

          public static int HotbarSlots(PlayerInventory inv)
          {
              try
              {
                  // A null inventory, or a game without GetTotalSlots, reports 0 slots.
                  // FirstFreeHotbarSlot then finds nothing and DepositAll loops zero times.
                  if (inv == null) return 0;
                  if (_getTotalSlots == null)
                      _getTotalSlots = typeof(PlayerInventory).GetMethod("GetTotalSlots",
                          BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                  return _getTotalSlots == null ? 0 : (int)_getTotalSlots.Invoke(inv, null);
              }
              catch (Exception ex) { Log.Ex("Backpack.HotbarSlots", ex); return 0; }
          }

          public static Player PlayerOf(PlayerInventory inv)
          {
              try
              {
                  if (inv == null) return null;
                  // The private _player field is tried first, because it names the owning player
                  // directly.
                  if (_playerField == null)
                      _playerField = typeof(PlayerInventory).GetField("_player",
                          BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                  if (_playerField != null)
                  {
                      var p = _playerField.GetValue(inv) as Player;
                      if (p != null) return p;
                  }
                  // If the field is missing or null, the Player component on this object or a
                  // parent is used instead.
                  return inv.GetComponentInParent<Player>();
              }
              catch (Exception ex) { Log.Ex("Backpack.PlayerOf", ex); return null; }
          }

          /// <summary>The item in hotbar slot (0-based), or null when the slot is empty.</summary>
          public static Item HotbarItem(PlayerInventory inv, int slot)
          {
              try
              {
                  // _items is keyed by byte, so slots outside 0-255 cannot exist and are answered
                  // with null without a lookup.
                  if (inv == null || slot < 0 || slot > 255) return null;
                  Item item;
                  return inv._items.TryGetValue((byte)slot, out item) ? item : null;
              }
              catch { return null; }
          }
          /// <summary>
          /// Returns the lowest empty slot index, or -1 when every slot is filled or the slot count
          /// is 0.
          /// </summary>
          public static int FirstFreeHotbarSlot(PlayerInventory inv)
          {
              int n = HotbarSlots(inv);
              for (int i = 0; i < n; i++) if (HotbarItem(inv, i) == null) return i;
              return -1;
          }

          // ------------------------------------------------------------------
          //  Describing an item, in both directions.
          //
          //  SAVE (hotbar -> store): SaveManager.ItemToSavedItem is the game's own
          //  serialiser - it is what writes the items into the save file.
          //  RESTORE (store -> hotbar): the prefab is instantiated and given the
          //  SavedItem through Item.LoadFromSave.
          // ------------------------------------------------------------------

          private static SavedItem Describe(Item item, byte slot)
          {
              try
              {
                  // The lookup matches the exact (byte, Item) signature, so an overload with other
                  // parameters is not picked up.
                  if (_toSavedItem == null)
                      _toSavedItem = typeof(SaveManager).GetMethod("ItemToSavedItem",
                          BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                          null, new Type[] { typeof(byte), typeof(Item) }, null);
                  // Without the serialiser, Describe always returns null. Deposit and SpawnIdOf
                  // then refuse, while Withdraw still works because it uses LoadFromSave.
                  if (_toSavedItem == null)
                  {
                      if (!_reflectionWarned)
                      {
                          _reflectionWarned = true;
                          Log.Warn("storage is read-only on this build of the game: SaveManager.ItemToSavedItem is not there, so an item cannot be described without risking losing part of it. Taking things out still works.");
                      }
                      return null;
                  }
                  // The cast with 'as' gives null if the call returns something other than a
                  // SavedItem, and callers treat that as "cannot describe".
                  return _toSavedItem.Invoke(null, new object[] { slot, item }) as SavedItem;
              }
              catch (Exception ex) { Log.Ex("Backpack.Describe", ex); return null; }
          }

          /// <summary>The item's spawn id WITHOUT mutating it, as the game's own
          /// serialiser writes it. Null when the item cannot be described.</summary>
          public static byte? SpawnIdOf(Item item)
          {
              try
              {
                  // Slot 0 is only a placeholder for the serialiser; just ItemID is read from the
                  // result.
                  SavedItem s = Describe(item, 0);
                  return s == null ? (byte?)null : s.ItemID;
              }
              catch (Exception ex) { Log.Ex("Backpack.SpawnIdOf", ex); return null; }
          }

          /// <summary>
          /// SavedItem carries no name or worth, so both are read from the live item. A null item
          /// or a throwing getter gives "?" and 0.
          /// </summary>
          private static StoredItem FromSaved(SavedItem s, Item live)
          {
              var r = new StoredItem();
              r.ItemID             = s.ItemID;
              r.Weight             = s.Weight;
              r.Cookness           = s.Cookness;
              r.BettingMultiplier  = s.BettingMultiplier;
              r.KillScoreMultiplier= s.KillScoreMultiplier;
              r.IsDripCreature     = s.IsDripCreature;
              r.SkinIndex          = s.SkinIndex;
              r.Sharpness          = s.Sharpness;
              r.Sight              = s.Sight;
              r.BarrelAttachment   = s.BarrelAttachment;
              r.AmmoType           = s.AmmoType;
              r.ExtendedMag        = s.ExtendedMag;
              r.LaserSight         = s.LaserSight;
              try { r.Label = live != null ? live.GetName() : "?"; }  catch { r.Label = "?"; }
              try { r.Worth = live != null ? live.TotalWorth : 0; }    catch { r.Worth = 0; }
              if (string.IsNullOrEmpty(r.Label)) r.Label = "?";
              return r;
          }

          /// <summary>
          /// Exists is set, and InventorySlot is set to the target hotbar slot, so LoadFromSave
          /// receives a record shaped like one read from a save file.
          /// </summary>
          private static SavedItem ToSaved(StoredItem r, byte slot)
          {
              var s = new SavedItem();
              s.Exists = true;
              s.InventorySlot              = slot;
              s.ItemID                     = r.ItemID;
              s.Weight                     = r.Weight;
              s.Cookness                   = r.Cookness;
              s.BettingMultiplier          = r.BettingMultiplier;
              s.KillScoreMultiplier        = r.KillScoreMultiplier;
              s.IsDripCreature             = r.IsDripCreature;
              s.SkinIndex                  = r.SkinIndex;
              s.Sharpness                  = r.Sharpness;
              s.Sight                      = r.Sight;
              s.BarrelAttachment           = r.BarrelAttachment;
              s.AmmoType                   = r.AmmoType;
              s.ExtendedMag                = r.ExtendedMag;
              s.LaserSight                 = r.LaserSight;
              return s;
          }

          // ------------------------------------------------------------------
          //  Core operations
          // ------------------------------------------------------------------
          /// <summary>PUT AWAY. Moves the item out of a hotbar slot and into the store.
          ///
          /// Order matters, and is chosen to fail safely rather than FAST.
          ///   1. describe it (reversible - nothing has changed yet)
          ///   2. store it and SAVE
          ///   3. ONLY THEN RemoveItem + Despawn
          /// A crash between 2 and 3 leaves the item somewhere rather than nowhere.</summary>
          public static bool Deposit(PlayerInventory inv, int slot, out string why)
          {
              why = "";
              try
              {
                  // The checks run from cheapest to most involved, and each one sets 'why' for the
                  // caller's message.
                  Cfg.EnsureLoaded();
                  if (!Cfg.EnableBackpack) { why = "Storage is switched off in the config."; return false; }
                  if (!Net.IsServer)       { why = "Only the host can move things in and out of storage."; return false; }
                  if (inv == null)         { why = "No inventory."; return false; }

                  // Fullness is checked before the item is described, so a full store never calls
                  // the serialiser.
                  if (IsFull) { why = "Storage is full (" + Items.Count + "/" + Capacity() + ")."; return false; }

                  Item item = HotbarItem(inv, slot);
                  if (item == null) { why = "That slot is empty."; return false; }

                  // The item in hand is not put away.
                  Item holding = null;
                  // Reading SyncedCurItem is guarded; if it throws, holding stays null and no item
                  // counts as held.
                  try { holding = inv.SyncedCurItem; } catch { }
                  if (ReferenceEquals(holding, item))
                  {
                      why = "You are holding that - press its number again to put it away first.";
                      return false;
                  }

                  // The cast is lossless here, because HotbarItem has already returned null for
                  // any slot outside 0-255.
                  var saved = Describe(item, (byte)slot);
                  if (saved == null)
                  {
                      why = "This build of the game will not let the mod describe that item safely, so it was left alone.";
                      return false;
                  }

                  StoredItem stored = FromSaved(saved, item);
                  Items.Add(stored);
                  // The file is written before the item leaves the hotbar. If saving fails the
                  // entry is taken back out and the item stays where it was.
                  if (!SaveNow())                  // (2)
                  {
                      // The entry was appended just before, so removing the last element restores
                      // the list exactly.
                      Items.RemoveAt(Items.Count - 1);
                      why = "Could not write the storage file - see the log.";
                      return false;
                  }

                  // RemoveItem runs before the despawn, so the inventory no longer refers to the
                  // item when its object goes away.
                  inv.RemoveItem(item);            // (3)
                  DespawnItem(item);
                  Log.Info("stored " + stored.Label + " at " + stored.Weight.ToString("0.000")
                           + "x (" + Items.Count + "/" + Capacity() + ")");
                  return true;
              }
              catch (Exception ex) { Log.Ex("Backpack.Deposit", ex); why = "Something went wrong storing that - see the log."; return false; }
          }

          /// <summary>Stows EVERYTHING the player is carrying except the item in hand. Stops at
          /// the first thing that cannot be stored (storage full) and reports how many went in.</summary>
          public static int DepositAll(PlayerInventory inv, out string why)
          {
              why = "";
              int done = 0;
              try
              {
                  // Count the slots once up front; Deposit() changes the hotbar while we loop.
                  int total = HotbarSlots(inv);
                  // The held item is read once, so the same item is skipped on every pass through
                  // the loop.
                  Item holding = null;
                  try { holding = inv.SyncedCurItem; } catch { }
                  // Slots are indexed by number, and a deposit only empties the slot just handled,
                  // so later indexes still refer to the same items.
                  for (int s = 0; s < total; s++)
                  {
                      Item item = HotbarItem(inv, s);
                      if (item == null || (holding != null && ReferenceEquals(item, holding)))
                          continue;
                      string w;
                      // The loop stops at the first refusal and hands back its reason; items
                      // already stored stay stored.
                      if (Deposit(inv, s, out w)) done++;
                      else { why = w; break; }
                  }
                  // Nothing deposited and no reason given means every slot was empty or held the
                  // item in hand.
                  if (done == 0 && why.Length == 0) why = "Nothing to stow.";
              }
              catch (Exception ex) { Log.Ex("Backpack.DepositAll", ex); why = "Something went wrong - see the log."; }
              return done;
          }

          private static void DespawnItem(Item item)
          {
              try
              {
                  if (item == null) return;
                  GameObject go = item.gameObject;
                  ServerManager sm = InstanceFinder.ServerManager;
                  // With a ServerManager the object is despawned across the network; otherwise it
                  // is only destroyed locally.
                  if (sm != null) sm.Despawn(go);
                  else UnityEngine.Object.Destroy(go);
              }
              catch (Exception ex) { Log.Ex("Backpack.DespawnItem", ex); }
          }

          /// <summary>TAKE OUT. Rebuilds the stored item, places it in the first free
          /// hotbar slot and removes it from the store. The rebuilt item is given
          /// exactly the values that were stored.</summary>
          public static bool Withdraw(PlayerInventory inv, int index, out string why)
          {
              why = "";
              try
              {
                  Cfg.EnsureLoaded();
                  // All checks and the slot search come before any object is created, so a refusal
                  // leaves nothing behind.
                  if (!Net.IsServer) { why = "Only the host can move things in and out of storage."; return false; }
                  if (inv == null)   { why = "No inventory."; return false; }
                  // The index refers to the host's Items list, in the order the items were
                  // deposited.
                  if (index < 0 || index >= Items.Count) { why = "Nothing there."; return false; }

                  int free = FirstFreeHotbarSlot(inv);
                  if (free < 0) { why = "No free inventory slot - drop or sell something first."; return false; }

                  StoredItem stored = Items[index];
                  // The prototype is looked up by the stored spawn id. An id the game no longer
                  // knows leaves the entry in storage.
                  Item proto = GameInfo.GetSpawnable(stored.ItemID);
                  if (proto == null) { why = "The game does not have that item any more (id " + stored.ItemID + ")."; return false; }

                  Player player = PlayerOf(inv);
                  // The item is instantiated at the player's position, or at the world origin when
                  // there is no player or transform.
                  Vector3 where = (player != null && player.Transform != null)
                      ? player.Transform.position : Vector3.zero;

                  Item rebuilt = UnityEngine.Object.Instantiate(proto, where, Quaternion.identity);
                  if (rebuilt == null) { why = "Could not create that item."; return false; }

                  // The holder is set on the fresh instance before its saved values are loaded and
                  // before it is spawned.
                  if (player != null) rebuilt.SetSyncedHolder(player, true);

                  // The saved record names the free slot found above, the same slot later passed
                  // to AddItem.
                  rebuilt.LoadFromSave(ToSaved(stored, (byte)free));

                  // A stored catch comes back as a catch, not as a live creature.
                  Creature creature = null;
                  try { creature = rebuilt.Creature; } catch { }
                  if (creature != null)
                  {
                      Log.Info("withdraw " + stored.Label + ": stored " + stored.Weight.ToString("0.000")
                               + "x, after LoadFromSave " + creature.RandomizedWeight.ToString("0.000") + "x");
                      // A rebuilt creature is killed as it spawns so it arrives as a caught fish,
                      // and the drip flag is applied again.
                      creature.ServerKillOnSpawn();
                      if (stored.IsDripCreature) creature.SetDrip();
                  }

                  ServerManager sm = InstanceFinder.ServerManager;
                  // Without a server the new instance is destroyed, and the stored entry stays
                  // where it was.
                  if (sm == null) { UnityEngine.Object.Destroy(rebuilt.gameObject); why = "The server is not running."; return false; }
                  // The item is spawned on the network before AddItem hands it to the inventory.
                  sm.Spawn(rebuilt.gameObject);

                  if (creature != null)
                      Log.Info("withdraw " + stored.Label + ": after spawn " + creature.RandomizedWeight.ToString("0.000") + "x");

                  // AddItem is the game's own route: it checks the slot, sets it,
                  // fires OnItemAdded (the "Obtained item" toast) and syncs the owner.
                  inv.AddItem((byte)free, rebuilt);

                  // The entry is removed only once the item is in the hotbar, and the file is then
                  // rewritten without it.
                  Items.RemoveAt(index);
                  SaveNow();

                  Log.Info("took " + stored.Label + " out of storage into slot " + (free + 1) + " ("
                           + Items.Count + "/" + Capacity() + ")");
                  return true;
              }
              catch (Exception ex) { Log.Ex("Backpack.Withdraw", ex); why = "Something went wrong taking that out - see the log."; return false; }
          }

          // ------------------------------------------------------------------
          //  Persistence: one file per save in the mod folder.
          // ------------------------------------------------------------------

          private static string ModFolder
          {
              // The storage files sit in the same folder that Luck uses for its own per-save data.
              get { return Luck.ModFolder; }
          }

          private static string PathFor(string saveName)
          {
              // Example: a save named "Lake" maps to ModFolder/Lake.backpack.dat.
              return ModFolder + "/" + saveName + ".backpack.dat";
          }

          private static string CurrentSaveName()
          {
              try
              {
                  var save = SaveManager.CurServerSave;
                  // Gives an empty string when there is no save, the save has no name, or reading
                  // it throws.
                  return (save != null && !string.IsNullOrEmpty(save.Name)) ? save.Name : "";
              }
              catch { return ""; }
          }

          public static void LoadForCurrentSave()
          {
              try
              {
                  Cfg.EnsureLoaded();
                  _saveName = CurrentSaveName();
                  // The list is cleared first, so items from a previously loaded save never carry
                  // over. Without a save name, or without a file, the store starts empty.
                  Items.Clear();
                  if (string.IsNullOrEmpty(_saveName)) return;
                  string path = PathFor(_saveName);
                  if (File.Exists(path)) ReadFile(path);
                  Log.Info("storage: " + Items.Count + " item(s) held for save '" + _saveName
                           + "' (capacity " + Capacity() + ")");
              }
              catch (Exception ex) { Log.Ex("Backpack.LoadForCurrentSave", ex); }
          }

          public static bool SaveNow()
          {
              try
              {
                  // The live save name comes first; the name remembered at load is used when none
                  // is available right now.
                  string name = CurrentSaveName();
                  if (string.IsNullOrEmpty(name)) name = _saveName;
                  // With no name at all nothing is written and the call reports success, so
                  // callers go ahead as if saved.
                  if (string.IsNullOrEmpty(name)) return true;
                  Directory.CreateDirectory(ModFolder);
                  WriteFile(PathFor(name));
                  return true;
              }
              catch (Exception ex) { Log.Ex("Backpack.SaveNow", ex); return false; }
          }

          /// <summary>
          /// Writes a comment line, a "v=1" line, then one line per item with 15 FieldSep-separated
          /// fields in the order ReadFile expects. Example:
          /// 12|1.25|0|0|0|0|3|0|0|0|0|0|0|450|Trout.
          /// </summary>
          private static void WriteFile(string path)
          {
              var sb = new System.Text.StringBuilder();
              sb.AppendLine("# How To Fish - Extended storage. Safe to delete: you lose what is in it, nothing else.");
              sb.AppendLine("v=1");
              foreach (StoredItem r in Items)
              {
                  // Floats use the invariant culture with up to five decimals, so a comma-decimal
                  // locale cannot produce a file that ReadFile misreads.
                  sb.Append(r.ItemID).Append(FieldSep)
                    .Append(r.Weight.ToString("0.#####", CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(r.Cookness.ToString("0.#####", CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(r.BettingMultiplier.ToString("0.#####", CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(r.KillScoreMultiplier.ToString("0.#####", CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(r.IsDripCreature ? 1 : 0).Append(FieldSep)
                    .Append(r.SkinIndex).Append(FieldSep)
                    .Append(r.Sharpness).Append(FieldSep)
                    .Append(r.Sight).Append(FieldSep)
                    .Append(r.BarrelAttachment).Append(FieldSep)
                    .Append(r.AmmoType).Append(FieldSep)
                    .Append(r.ExtendedMag ? 1 : 0).Append(FieldSep)
                    .Append(r.LaserSight ? 1 : 0).Append(FieldSep)
                    .Append(r.Worth.ToString(CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(Sanitise(r.Label))
                    .AppendLine();
              }
              // The whole file is replaced on every save, so it always holds the current list in
              // full.
              File.WriteAllText(path, sb.ToString());
          }

          private static string Sanitise(string s)
          {
              if (string.IsNullOrEmpty(s)) return "?";
              // The label is the last field. Pipes become slashes and line breaks become spaces,
              // so one entry stays on one line and splits correctly.
              return s.Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();
          }

          private static void ReadFile(string path)
          {
              foreach (string raw in File.ReadAllLines(path))
              {
                  string line = raw.Trim();
                  // Blank lines, '#' comments and the version line are skipped.
                  if (line.Length == 0 || line[0] == '#' || line.StartsWith("v=", StringComparison.Ordinal))
                      continue;
                  // Splitting into at most 15 parts keeps any leftover pipe inside the label.
                  // Lines with fewer than 14 fields are ignored, and a 14-field line gets the "?"
                  // label.
                  string[] f = line.Split(new char[] { FieldSep }, 15);
                  if (f.Length < 14) continue;
                  // Each line is parsed inside its own try, so one bad line is logged and skipped
                  // while the rest still load.
                  try
                  {
                      var r = new StoredItem();
                      // Byte fields are clamped to 0-255 before the cast. For example, 300 becomes
                      // 255 instead of wrapping around to 44.
                      r.ItemID              = (byte)Mathf.Clamp(ParseInt(f[0]), 0, 255);
                      r.Weight              = ParseFloat(f[1], 1f);
                      r.Cookness            = ParseFloat(f[2], 0f);
                      r.BettingMultiplier   = ParseFloat(f[3], 0f);
                      r.KillScoreMultiplier = ParseFloat(f[4], 0f);
                      r.IsDripCreature      = ParseInt(f[5]) != 0;
                      r.SkinIndex           = (byte)Mathf.Clamp(ParseInt(f[6]), 0, 255);
                      r.Sharpness           = (byte)Mathf.Clamp(ParseInt(f[7]), 0, 255);
                      r.Sight               = (byte)Mathf.Clamp(ParseInt(f[8]), 0, 255);
                      r.BarrelAttachment    = (byte)Mathf.Clamp(ParseInt(f[9]), 0, 255);
                      r.AmmoType            = (byte)Mathf.Clamp(ParseInt(f[10]), 0, 255);
                      r.ExtendedMag         = ParseInt(f[11]) != 0;
                      r.LaserSight          = ParseInt(f[12]) != 0;
                      r.Worth               = ParseInt(f[13]);
                      r.Label               = (f.Length > 14 && f[14].Trim().Length > 0) ? f[14].Trim() : "?";
                      Items.Add(r);
                  }
                  catch (Exception ex) { Log.Ex("Backpack.ReadFile line", ex); }
              }
          }

          private static int ParseInt(string s)
          {
              int v;
              // Unparseable text reads as 0, which makes a boolean field false and a byte field 0.
              return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
          }

          private static float ParseFloat(string s, float fallback)
          {
              float v;
              // The caller picks the fallback: 1 for weight, 0 for the other floats.
              return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
          }

          // ------------------------------------------------------------------
          //  Remote view: the host sends a page of its storage to a viewer.
          // ------------------------------------------------------------------

          public static int RemotePage { get; private set; }
          /// <summary>
          /// RemoteCount and RemoteCapacity are the host's totals, not the size of the current
          /// page, so a viewer can show "n/cap" from a partial page.
          /// </summary>
          public static int RemoteCount { get; private set; }
          public static int RemoteCapacity { get; private set; }

          private static string Wire(string s)
          {
              if (string.IsNullOrEmpty(s)) return "?";
              // Besides the two separators, ';' and '=' are replaced as well, so a label cannot
              // contain any of these four characters once sent.
              return s.Replace('~', '-').Replace('|', '/').Replace(';', ',').Replace('=', '-').Trim();
          }

          /// <summary>
          /// The format is "page~count~capacity" followed by one "~index|weight|worth|label" per
          /// entry on the page. Example: page 1 with 5 per page and 7 items sends indexes 5 and 6
          /// only.
          /// </summary>
          public static string EncodePage(int page, int perPage)
          {
              var sb = new System.Text.StringBuilder();
              int cap = Capacity();
              sb.Append(page).Append(EntrySep).Append(Items.Count).Append(EntrySep).Append(cap);
              // A negative page starts at index 0. A page past the end sends only the three header
              // numbers.
              int first = Mathf.Max(0, page * perPage);
              for (int i = first; i < Items.Count && i < first + perPage; i++)
              {
                  StoredItem r = Items[i];
                  sb.Append(EntrySep).Append(i).Append(FieldSep)
                    .Append(r.Weight.ToString("0.###", CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(r.Worth.ToString(CultureInfo.InvariantCulture)).Append(FieldSep)
                    .Append(Wire(r.Label));
              }
              return sb.ToString();
          }

          public static void ApplyRemotePage(string payload)
          {
              try
              {
                  if (string.IsNullOrEmpty(payload)) return;
                  string[] parts = payload.Split(EntrySep);
                  // Fewer than three parts means the header is incomplete, and the previous page
                  // is kept.
                  if (parts.Length < 3) return;
                  int page = ParseInt(parts[0]);
                  int count = ParseInt(parts[1]);
                  int cap = ParseInt(parts[2]);
                  var items = new List<StoredItem>();
                  for (int i = 3; i < parts.Length; i++)
                  {
                      // The index field f[0] is not read back. Viewer entries keep the default
                      // ItemID of 0 and only show weight, worth and label.
                      string[] f = parts[i].Split(new char[] { FieldSep }, 4);
                      if (f.Length < 4) continue;
                      var r = new StoredItem();
                      r.Weight = ParseFloat(f[1], 1f);
                      r.Worth  = ParseInt(f[2]);
                      r.Label  = f[3].Trim().Length > 0 ? f[3].Trim() : "?";
                      items.Add(r);
                  }
                  // The mirror is replaced only after the whole payload has parsed, so an
                  // exception partway through leaves the old page in place.
                  RemotePage = Mathf.Max(0, page);
                  RemoteCount = Mathf.Max(0, count);
                  RemoteCapacity = Mathf.Max(0, cap);
                  RemoteItems.Clear();
                  RemoteItems.AddRange(items);
              }
              catch (Exception ex) { Log.Ex("Backpack.ApplyRemotePage", ex); }
          }

          public static string Summary()
          {
              try
              {
                  Cfg.EnsureLoaded();
                  // The sum uses a long, so many large int worths cannot overflow the total.
                  long worth = 0L;
                  foreach (StoredItem r in Items) worth += r.Worth;
                  return "storage: " + Items.Count + "/" + Capacity() + " item(s), worth about $"
                         + worth.ToString("N0") + " when stored";
              }
              catch (Exception ex) { return "storage unavailable: " + ex.Message; }
          }

          /// <summary>
          /// The host's store, in deposit order. Withdraw and EncodePage use positions in this
          /// list.
          /// </summary>
          public static readonly List<StoredItem> Items = new List<StoredItem>();
          /// <summary>
          /// The save name remembered at the last load, used by SaveNow when the live name is
          /// empty.
          /// </summary>
          private static string _saveName = "";
          /// <summary>
          /// The viewer-side copy of the last page received; it is empty until ApplyRemotePage
          /// succeeds.
          /// </summary>
          public static readonly List<StoredItem> RemoteItems = new List<StoredItem>();
      }
  }
