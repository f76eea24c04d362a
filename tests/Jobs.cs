using System;
using System.IO;
using System.Linq;
using HtfExample;
using UnityEngine;
using Xunit;
using static HtfExpanded.Tests.JobsHost;

namespace HtfExpanded.Tests
{
    /// <summary>
    /// One test per job of the plug-in, driven through the example's Host: the plug-in loaded by file,
    /// its patches on the game stand-in, and the host's commands.
    /// </summary>
    public class Jobs
    {
        [Fact]
        public void StartWritesDefaultConfigAndPatches()
        {
            using (Host h = Start())
            {
                string cfg = File.ReadAllText(Cfg.Path);
                Assert.Contains("ConfigVersion=" + Cfg.Version, cfg);
                Assert.Contains("EnableDebugMenu=False", cfg);
                Assert.Matches(@"patched (\d+) of \1 game methods", h.StartLog);
                Assert.Contains("storage panel ready", h.StartLog);
            }
        }

        [Fact]
        public void ChatCommandsAreHandledAndSwallowed()
        {
            using (Host h = Start())
            {
                string luck = h.Run("chat /luck 7");
                Assert.Contains("luck is level 7", luck);
                Assert.DoesNotContain("[chat]", luck);
                Assert.Contains("| luck 7 |", h.Run("chat /htfx"));
                Assert.Contains("[chat] Player: hello", h.Run("chat hello"));
            }
        }

        [Fact]
        public void PerSaveDataFollowsSaveAndLoad()
        {
            // No mutation or pickup, so the catch cannot grant luck of its own.
            using (Host h = Start("EnableMutations=False", "EnablePickups=False"))
            {
                Only(h, Cod);
                h.Run("chat /luck 12");
                h.Run("fish");
                foreach (string f in Directory.GetFiles(Luck.ModFolder, "World 1.*")) File.Delete(f);
                h.Run("save");
                Assert.True(File.Exists(Luck.ModFolder + "/World 1.luck.dat") && File.Exists(Luck.ModFolder + "/World 1.catches.dat"));
                h.Run("load World 2");
                Assert.Contains("luck is level 0", h.Run("chat /luck"));
                Assert.Contains("0 this save", h.Run("chat /catches"));
                h.Run("load World 1");
                Assert.Contains("luck is level 12", h.Run("chat /luck"));
                Assert.Contains("1 this save", h.Run("chat /catches"));
            }
        }

        [Fact]
        public void LuckyCharmStandSellsLuckForDoubloons()
        {
            using (Host h = Start())
            {
                Assert.NotNull(Stand("LuckPurchasable"));
                string o = h.Run("use luck");
                Assert.Contains("luck purchased, now level 1", o);
                Assert.Contains("luck 1/125", o);
                Assert.Equal(1750, MoneyManager.Balance(Currency.Doubloons));
            }
        }

        [Fact]
        public void AscensionStandAppearsAfterTheEndAndSellsTiers()
        {
            using (Host h = Start("EnableMutations=False"))
            {
                Assert.Null(Stand("AscensionPurchasable"));
                h.Run("finish");
                h.Run("save");
                h.Run("load World 1");
                Assert.NotNull(Stand("AscensionPurchasable"));
                Assert.Contains("now tier 1", h.Run("use ascension"));
                Assert.Equal(300000 - 250000, MoneyManager.Money);
                Assert.Equal(6, h.Player.Inventory.GetTotalSlots());   // a pocket a tier
                Only(h, Cod);
                h.Run("fish 1 hold");
                Creature c = OnLine(h).Single();
                Assert.Equal((int)(c.BaseHp * (double)1.45f), c.MaxHp);   // AscensionHpGrowth 1.45 a tier
            }
        }

        [Fact]
        public void VariantRolledAtSpawnSetsWeightNameAndWorth()
        {
            using (Host h = Start("Variant.1.Chance=0", "Variant.2.Chance=0", "Variant.3.Chance=0", "Variant.4.Chance=0",
                "Variant.5.Chance=1", "EnableMutations=False", "EnablePickups=False"))
            {
                Only(h, Cod);
                h.Run("fish");
                Item fish = Caught(h);
                float w = fish._syncedRandomWeight.Value;
                Assert.InRange(w, 10f, 21f);
                Assert.Contains("Mythic", fish.GetName());
                Assert.Equal(25 * (int)(fish.DefaultWorth * w), fish.TotalWorth);
            }
        }

        [Fact]
        public void MutationNamesPricesAndFeeds()
        {
            // Every fish mutates, into Gorged (value x1.1, heal x1.3, fullness x1.6) or Venomous (poisons the eater),
            // chosen here through the debug menu's "force a mutation" buttons.
            string[] cfg = Enumerable.Range(1, 10).Select(i => "Mutation." + i + ".Weight=" + (i == 2 || i == 3 ? 1 : 0))
                .Concat(new[] { "MutationChanceBase=1", "EnablePickups=False", "EnableVariants=False", "EnableDebugMenu=True" }).ToArray();
            using (Host h = Start(cfg))
            {
                Only(h, Cod);
                h.Run("fish");
                h.Run("hold 4");
                h.Run("key F1");
                h.Run("click Fish");
                h.Run("click Gorged #2");
                Item fish = Caught(h);
                Assert.Contains("Gorged", fish.GetName());
                Assert.Equal(13, ((Creature)fish).HealAmount);
                Assert.Equal((int)((int)(fish.DefaultWorth * fish._syncedRandomWeight.Value) * (double)1.1f), fish.TotalWorth);
                h.Run("eat");
                Assert.Equal(50 + 32, h.Player.Vitals._syncedFullness.Value);   // the Cod feeds 20
                h.Run("fish");
                h.Run("hold 4");
                h.Run("click Venomous #2");
                Assert.Contains("poisoned", h.Run("eat"));
                Assert.True(h.Player.Vitals._syncedPoison.Value > 0);
            }
        }

        [Fact]
        public void PickupReplacesTheCatchAndGivesLuck()
        {
            using (Host h = Start("PickupChanceBase=1", "Pickup.1.Weight=1", "Pickup.2.Weight=0", "Pickup.3.Weight=0",
                "Pickup.4.Weight=0", "Pickup.5.Weight=0"))
            {
                Assert.Contains("caught a Lucky Coin, +1 luck", h.Run("fish"));
                Assert.Equal("Lucky Coin", Caught(h).GetName());
                Assert.Equal(500, Caught(h).TotalWorth);
                Assert.Contains("luck is level 1", h.Run("chat /luck"));
            }
        }

        [Fact]
        public void ExtraHooksHoldSeveralFish()
        {
            using (Host h = Start("EnableExtraHooks=True", "HookCount=3"))
            {
                Assert.Contains("3 fish on the line", h.Run("fish 3 hold"));
                Assert.Equal(3, OnLine(h).Select(c => c.GetComponent<FixedJoint>().connectedAnchor).Distinct().Count());
                h.Run("fish 0");
                Assert.Empty(OnLine(h));
            }
        }

        [Fact]
        public void FishIsDrawnToItsWeight()
        {
            using (Host h = Start("Variant.1.Chance=0", "Variant.2.Chance=0", "Variant.3.Chance=1", "EnablePickups=False"))
            {
                Only(h, Cod);
                h.Run("fish 1 hold");
                Creature c = OnLine(h).Single();
                float w = c._syncedRandomWeight.Value;
                Assert.True(w >= 2.5f);
                Assert.InRange(c.transform.localScale.x, Math.Sqrt(w) - 0.01, Math.Sqrt(w) + 0.01);   // weight ^ FishScaleExponent 0.5
            }
        }

        [Fact]
        public void HealthBarDrainsWithTheFish()
        {
            using (Host h = Start())
            {
                Only(h, Cod);
                h.Run("fish 1 hold");
                h.Run("hit 5");
                string look = h.Run("look");
                float hp = Num(look, @"hp (\d+)/"), max = Num(look, @"hp \d+/(\d+)");
                Assert.True(hp < max);
                Assert.Equal(Math.Round(100 * hp / max), Num(look, @"health bar (\d+)% full"));
            }
        }

        [Fact]
        public void StorageDepositsWithdrawsAndShowsTheHostsPageToAJoiner()
        {
            using (Host h = Start())
            {
                h.Run("key V");
                h.Run("click Cutlass");
                Assert.Null(h.Player.Inventory._items[2]);
                Assert.True(Shows("1 / 30"));
                h.Run("click Cutlass");
                Assert.Equal("Cutlass", h.Player.Inventory._items[2].GetName());
                Assert.True(Shows("0 / 30"));
            }
            using (Host j = new Host(NewDir(), "World 1", client: true))
            {
                j.Run(@"recv \u2063HTFX|stor=0~2~30~0|1.5|75|Plump Cod~1|1|40|Eel");
                j.Run("key V");
                Assert.True(Shows("Plump Cod") && Shows("1.50x   $75") && Shows("2 / 30"));
                Assert.Contains("BuyBait(code=205, cost=1)", j.Run("click Eel"));
                j.Run("click Trophies");
                Assert.Contains("BuyBait(code=203, cost=0)", j.Run("click Storage"));   // back on page 1, asked for again
            }
            using (Host b = new Host(NewDir(), "no/such"))   // the storage file can't be written under this name
            {
                b.Run("key V");
                b.Run("click Cutlass");
                Assert.Equal("Cutlass", b.Player.Inventory._items[2].GetName());
            }
        }

        [Fact]
        public void CatchesAreCountedAndShownAsTrophies()
        {
            using (Host h = Start("EnablePickups=False"))
            {
                Only(h, Cod);
                Assert.Contains("[new best]", h.Run("fish"));
                h.Run("fish");
                h.Run("key F2");
                var lines = StubScreen.Lines.ToList();
                Assert.Contains("Cod", lines);
                Assert.Equal("2", lines[lines.IndexOf("Caught this save") + 1]);
                Assert.True(File.Exists(Luck.ModFolder + "/lifetime.catches.dat"));

                // Written when the tier list was one shorter: read at its own width.
                File.WriteAllText(Luck.ModFolder + "/Old.catches.dat", "Cod=0|3|2|0|0|0|1.1|1.3|0|0|0\n");
                h.Run("load Old");
                Assert.True(Shows("3   best 1.100x") && Shows("2   best 1.300x"));
            }
        }

        [Fact]
        public void DebugMenuOpensAndHandsOutMoney()
        {
            using (Host h = Start("EnableDebugMenu=True"))
            {
                h.Run("key F1");
                Assert.True(Shows("(debug)"));
                h.Run("click Money & Luck");
                h.Run("click +1M");
                Assert.Equal(1300000, MoneyManager.Money);
            }
        }

        [Fact]
        public void SettingsPanelFromTheMainMenuSavesTheConfig()
        {
            using (Host h = Start())
            {
                h.Run("menu");
                h.Run("click " + ModInfo.Name);
                Assert.True(Shows("Settings"));
                h.Run("click Off #2");   // Debug menu, the second setting that is off
                Assert.Contains("settings saved", h.Run("click Save"));
                Assert.Contains("EnableDebugMenu=True", File.ReadAllText(Cfg.Path));
                h.Run("load World 1");   // the next game takes it up
                h.Run("key F1");
                Assert.True(Shows("(debug)"));
            }
        }

        [Fact]
        public void KillScoreCountsFasterForBigScores()
        {
            using (Host h = Start())
            {
                // The popup counts 200 a second by itself; the cap scales that by log(score) / log(500).
                float counted = Num(h.Run("kill 1000000"), @"counted (\d+) in 1 s");
                double want = 200 * Math.Log(1e6) / Math.Log(500);
                Assert.InRange(counted, want - 2, want + 2);
            }
        }

        [Fact]
        public void MoneyStopsAtTheCeilingInsteadOfWrapping()
        {
            using (Host h = Start())
            {
                Assert.Contains("trimmed", h.Run("money 2147483000"));
                Assert.Equal(int.MaxValue, MoneyManager.Money);
            }
        }

        [Fact]
        public void CustomModelDressesTheLuckStand()
        {
            string dir = NewDir();
            StubEngine.DataFolder = dir;
            string models = Assets.ModelDir;
            Directory.CreateDirectory(models);
            File.WriteAllText(models + "/luckstand.obj", "mtllib luckstand.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nusemtl wood\nf 1/1 2/2 3/3 4/4\n");
            File.WriteAllText(models + "/luckstand.mtl", "newmtl wood\nmap_Kd wood.png\n");
            File.WriteAllBytes(models + "/wood.png", Png(4, 2));
            using (Host h = new Host(dir))
            {
                MeshRenderer r = Stand("LuckPurchasable").GetComponentsInChildren<MeshRenderer>().Single(m => m.enabled);
                Assert.Equal("HTFX_Model_luckstand", r.name);
                Assert.Equal(6, r.GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).Length);
                Assert.Equal(4, r.sharedMaterials[0].GetTexture("_MainTex").width);
            }
        }

        /// <summary>A PNG's signature and IHDR, which is all the size reader looks at.</summary>
        static byte[] Png(int w, int h)
        {
            var b = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
            b[19] = (byte)w; b[23] = (byte)h;
            return b;
        }

        [Fact]
        public void StandGoesToTheSpotSavedInStandspots()
        {
            string dir = NewDir();
            StubEngine.DataFolder = dir;
            Directory.CreateDirectory(Luck.ModFolder);
            File.WriteAllText(Spots.Path, "luck 0 -196 2 588 90 by the shop\n");
            using (Host h = new Host(dir))
            {
                Transform t = Stand("LuckPurchasable").transform;
                Assert.True(Vector3.Distance(new Vector3(-196f, 2f, 588f), t.position) < 0.01f, t.position.ToString());
                Assert.Equal(90f, t.eulerAngles.y, 1);
            }
        }

        [Fact]
        public void StallsSellPastTheVanillaTop()
        {
            using (Host h = Start())
            {
                h.Run("hold 2");
                for (int i = 0; i < 6; i++) h.Run("buy bullet");
                Attachments a = h.Gun.GetComponent<Attachments>();
                Assert.Equal(6, a._syncedBulletIndex.Value);
                Assert.True(a.Damage > 40);
                h.Run("hold 3");
                for (int i = 0; i < 5; i++) h.Run("buy sharpness");
                Assert.Equal(5, h.Sword.GetComponent<Melee>().SharpnessIndex);
            }
        }
    }
}
