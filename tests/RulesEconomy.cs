using System;
using System.IO;
using HtfExpanded;
using UnityEngine;
using Xunit;

namespace HtfExpanded.Tests
{
    /// <summary>The config upgrade, prices, money, commands and the chat payloads.</summary>
    public class RulesEconomy
    {
        public RulesEconomy() { TestEnv.Fresh(); }

        const string Marker = "\u2063HTFX|";

        [Fact]
        public void CfgUpgradeResetsPlainKeysAndOldDefaultsButKeepsOwnValues()
        {
            string old = "# old\nConfigVersion=19\nLuckMaxLevel=60\nLuckCostGrowth=1.3\nLuckBaseCost=500\nAscensionHpGrowth=2\n"
                + "FishScaleExponent=0.33330\nFishScaleMax=4\nScaleBossFish=false\nEnableExtraHooks=True\nHookCount=3\n"
                + "GunCostGrowth=1.5\nUnknown=1\n";
            string path = TestEnv.Write(Cfg.Path, old);
            File.WriteAllText(path + ".v19.bak", "an earlier backup");
            Cfg.EnsureLoaded();

            Assert.Equal(125, Cfg.LuckMaxLevel);          // a plain key at 22
            Assert.Equal(1.05f, Cfg.LuckCostGrowth);      // plain key at 20
            Assert.Equal(500, Cfg.LuckBaseCost);          // steps 19 and before are not after 19
            Assert.Equal(2f, Cfg.AscensionHpGrowth);
            Assert.Equal(0.5f, Cfg.FishScaleExponent);    // held the old default, as a number
            Assert.True(Cfg.ScaleBossFish);               // held the old default, in another case
            Assert.False(Cfg.EnableExtraHooks);
            Assert.Equal(4f, Cfg.FishScaleMax);           // own values kept
            Assert.Equal(3, Cfg.HookCount);
            Assert.Equal(1.5f, Cfg.GunCostGrowth);
            Assert.Equal(File.ReadAllText(path + ".v19.bak"), old.Replace("\n", Environment.NewLine));
            string now = File.ReadAllText(path);
            Assert.Contains("ConfigVersion=" + Cfg.Version, now);
            Assert.Contains("FishScaleMax=4" + Environment.NewLine, now);
            Assert.DoesNotContain("Unknown=", now);
            Assert.Contains(TestEnv.Logged, l => l.Contains("moved for FishScaleMax, HookCount but you had changed them"));

            // A file without the marker counts as version 1, so every step applies.
            TestEnv.ReloadCfg();
            TestEnv.Write(Cfg.Path, "ExtraGunTiers=5\nGunCostGrowth=1.75\n");
            Cfg.EnsureLoaded();
            Assert.Equal(-1, Cfg.ExtraGunTiers);
            Assert.Equal(1.75f, Cfg.GunCostGrowth);
            Assert.True(File.Exists(path + ".v1.bak"));
        }

        [Fact]
        public void CfgDowngradeKeepsEveryValueAndCurrentFileIsLeftAlone()
        {
            string path = TestEnv.Write(Cfg.Path, "ConfigVersion=40\nLuckMaxLevel=60\nFishScaleExponent=0.3333\nFoo=bar\n");
            Cfg.EnsureLoaded();
            Assert.Equal(60, Cfg.LuckMaxLevel);
            Assert.Equal(0.3333f, Cfg.FishScaleExponent);
            Assert.True(File.Exists(path + ".v40.bak"));
            Assert.Contains("ConfigVersion=" + Cfg.Version, File.ReadAllText(path));

            TestEnv.Fresh();
            string text = "ConfigVersion=" + Cfg.Version + "\nLuckMaxLevel=60\nMutation.2.Weight=7  # Gorged\nFoo=bar\n";
            path = TestEnv.Write(Cfg.Path, text);
            Cfg.EnsureLoaded();
            Assert.Equal(60, Cfg.LuckMaxLevel);
            Assert.Equal(7f, Mutations.All[1].Weight);       // the note after the number is passed over
            Assert.Equal(text.Replace("\n", Environment.NewLine), File.ReadAllText(path));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path), "*.bak"));
        }

        [Fact]
        public void LuckPriceCurveCapAndPurchaseInDoubloons()
        {
            Cfg.LuckBaseCost = 100; Cfg.LuckCostGrowth = 1.5f; Cfg.LuckCostStepInterval = 4;
            Cfg.LuckCostEarlyLevels = 3; Cfg.LuckCostLateMultiplier = 5f; Cfg.LuckMaxLevel = 6;
            int[] want = { 100, 150, 225, 1687, 5062, 7593, -1 };   // late x5 from 3, x2 from 4, the cap at 6
            for (int l = 0; l < want.Length; l++) { Luck.Level = l; Assert.Equal(want[l], Luck.CostForNextLevel()); }

            Luck.Level = 99; Assert.Equal(6, Luck.Level);
            Luck.Level = -3; Assert.Equal(0, Luck.Level);
            Luck.Level = 3; Ascension.Level = 1; Cfg.AscensionLuckBonus = 4;
            Assert.Equal(6, Luck.EffectiveLevel);
            Ascension.Level = 0;
            Luck.Level = 5; Cfg.LuckBaseCost = 2000000000;
            Assert.Equal(int.MaxValue, Luck.CostForNextLevel());
            Cfg.LuckBaseCost = 100;

            MoneyManager mm = TestEnv.Wallet(true);
            mm._money.Value = 10000; mm._doubloons.Value = 150;
            Luck.Level = 0;
            Assert.True(Luck.TryBuy(null));
            Assert.Equal(1, Luck.Level);
            Assert.Equal(50, mm._doubloons.Value);
            Assert.Equal(10000, mm._money.Value);
            Assert.False(Luck.TryBuy(null));                 // 150 due, 50 held
            Assert.Equal(1, Luck.Level);
            Assert.Equal(50, mm._doubloons.Value);
            mm._doubloons.Value = 1000000; Luck.Level = 6;
            Assert.False(Luck.TryBuy(null));
            Assert.Equal(1000000, mm._doubloons.Value);
        }

        [Fact]
        public void AscensionPriceTopTierAndPurchase()
        {
            Cfg.AscensionBaseCost = 1000; Cfg.AscensionCostGrowth = 1.5f; Cfg.AscensionMaxLevel = 4;
            Assert.Equal(1000, Ascension.CostForNextLevel());
            Ascension.Level = 3; Assert.Equal(3375, Ascension.CostForNextLevel());
            Ascension.Level = 4; Assert.True(Ascension.AtMaxLevel); Assert.Equal(-1, Ascension.CostForNextLevel());
            Ascension.Level = -5; Assert.Equal(0, Ascension.Level);

            // With no configured top, the top is how many tiers the price curve fits in an int.
            Cfg.AscensionBaseCost = 250000; Cfg.AscensionMaxLevel = 0;
            Cfg.AscensionCostGrowth = 1.43f; Assert.Equal(25, Ascension.MaxLevel);
            Cfg.AscensionCostGrowth = 1.15f; Assert.Equal(64, Ascension.MaxLevel);
            Cfg.AscensionCostGrowth = 1.43f; Cfg.AscensionMaxLevel = 100;
            Ascension.Level = 25; Assert.InRange(Ascension.CostForNextLevel(), 1900000000, int.MaxValue - 1);
            Ascension.Level = 26; Assert.Equal(-1, Ascension.CostForNextLevel());

            Cfg.AscensionBaseCost = 1000; Cfg.AscensionCostGrowth = 1.5f; Ascension.Level = 0;
            MoneyManager mm = TestEnv.Wallet(true);
            mm._money.Value = 1200; mm._doubloons.Value = 5000;
            SaveManager.CurServerSave = new SaveManager.ServerSaveObject();
            Assert.False(Ascension.TryBuy(null));            // the game is not finished yet
            SaveManager.CurServerSave.HasFinishedGame = true;
            Cfg.EnableAscension = false;
            Assert.False(Ascension.TryBuy(null));
            Cfg.EnableAscension = true;
            Assert.True(Ascension.TryBuy(null));
            Assert.Equal(1, Ascension.Level);
            Assert.Equal(200, mm._money.Value);
            Assert.Equal(5000, mm._doubloons.Value);
            Assert.False(Ascension.TryBuy(null));            // 1500 due
            Assert.Equal(200, mm._money.Value);
        }

        [Fact]
        public void MoneyCreditIsClippedAtTheLimitAndAWrappedBalanceRepaired()
        {
            MoneyManager mm = TestEnv.Wallet(true);
            mm._money.Value = int.MaxValue - 647;
            Assert.Equal(500, Money.ClampCredit(500));
            Assert.Equal(647, Money.ClampCredit(1000));
            Assert.Equal(-1000, Money.ClampCredit(-1000));    // a charge is never clipped
            Cfg.PreventMoneyOverflow = false;
            Assert.Equal(1000, Money.ClampCredit(1000));
            mm._money.Value = -5;
            Money.RepairIfWrapped();
            Assert.Equal(-5, mm._money.Value);
            Cfg.PreventMoneyOverflow = true;
            Money.RepairIfWrapped();
            Assert.Equal(int.MaxValue, mm._money.Value);
            mm._money.Value = -5;
            Assert.Equal(0, Money.ClampCredit(10));           // repaired first, then there is no room
            Assert.Equal(int.MaxValue, mm._money.Value);
            mm._money.Value = 100;
            Money.RepairIfWrapped();
            Assert.Equal(100, mm._money.Value);

            // Only the host may write the balance.
            MoneyManager joiner = TestEnv.Wallet(false);
            joiner._money.Value = -5;
            Money.RepairIfWrapped();
            Assert.Equal(-5, joiner._money.Value);
        }

        [Fact]
        public void CommandsParseNumbersAliasesAndLeaveOtherTextAlone()
        {
            foreach (string s in new[] { null, "", "   ", "/", "hello there", "/unknown 5", "/lucky 5" })
                Assert.False(Commands.Handle(s));

            SaveManager.CurServerSave = new SaveManager.ServerSaveObject { Name = "W" };
            Assert.True(Commands.Handle("/luck  5"));
            Assert.Equal(5, Luck.Level);
            Assert.Contains("luck=5", File.ReadAllText(Luck.ModFolder + "/W.luck.dat"));
            Assert.True(Commands.Handle("  LUCK 7 "));
            Assert.Equal(7, Luck.Level);
            Assert.True(Commands.Handle("/luck abc"));
            Assert.True(Commands.Handle("/luck"));
            Assert.Equal(7, Luck.Level);
            Assert.True(Commands.Handle("/luck 999"));
            Assert.Equal(Cfg.LuckMaxLevel, Luck.Level);
            Assert.True(Commands.Handle("/ascend 3"));
            Assert.Equal(3, Ascension.Level);
            Assert.True(Commands.Handle("/ascension 4"));
            Assert.Equal(4, Ascension.Level);
            foreach (string s in new[] { "/storage", "/backpack", "/catches", "/stats", "/htfx" })
                Assert.True(Commands.Handle(s));

            Cfg.HookCount = 4;
            Assert.True(Commands.Handle("/htfxreload"));
            Assert.Contains("HookCount=4", File.ReadAllText(Cfg.Path));
        }

        [Fact]
        public void ChatPayloadsSetStateOnAClientAndAreOnlyHiddenOnTheServer()
        {
            Assert.True(Net.InterceptChat(0, Marker + "luck=7;asc=2"));
            Assert.Equal(7, Luck.Level);
            Assert.Equal(2, Ascension.Level);
            Assert.True(Net.InterceptChat(0, Marker + "luck=x;=9;junk;asc=3"));
            Assert.Equal(7, Luck.Level);
            Assert.Equal(3, Ascension.Level);
            Assert.True(Net.InterceptChat(0, Marker + "luck=999;asc=-4"));
            Assert.Equal(Cfg.LuckMaxLevel, Luck.Level);
            Assert.Equal(0, Ascension.Level);

            Backpack.Items.Add(new StoredItem { Weight = 2.5f, Worth = 40, Label = "Cod" });
            string page = Backpack.EncodePage(0, Net.StoragePageSize);
            Backpack.Items.Clear();
            Assert.True(Net.InterceptChat(0, Marker + "stor=" + page));
            Assert.Equal(1, Backpack.RemoteCount);
            Assert.Equal("Cod", Backpack.RemoteItems[0].Label);

            Luck.Level = 1;
            Assert.False(Net.InterceptChat(0, null));
            Assert.False(Net.InterceptChat(0, "luck=9"));
            Assert.False(Net.InterceptChat(0, "HTFX|luck=9"));
            Assert.Equal(1, Luck.Level);

            TestEnv.StartHost();
            Assert.True(Net.InterceptChat(0, Marker + "luck=9;asc=9"));
            Assert.Equal(1, Luck.Level);
            Assert.Equal(0, Ascension.Level);
        }
    }
}
