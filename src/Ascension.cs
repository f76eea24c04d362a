  using System;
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
      //  ASCENSION.
      //  The endless layer after the game has been finished on a save. Each
      //  level is bought with game money and costs more than the last. Every
      //  level multiplies creature health and fish value and adds luck.
      // ------------------------------------------------------------------
      public static class Ascension
      {
          // 0 = base game; tier reached by buying.
          private static int _level = 0;

          /// <summary>The current tier. Never below 0.</summary>
          public static int Level
          {
              get { return _level; }
              set { _level = Mathf.Max(0, value); }
          }

          /// <summary>Creature health multiplier: Cfg.AscensionHpGrowth ^ level, capped at 1e9.</summary>
          public static float HpMultiplier()
          {
              Cfg.EnsureLoaded();
              if (_level <= 0) return 1f;
              // With a growth of 1.1 and level 10 this is about 2.59; the cap keeps the float cast
              // finite at very high tiers.
              double m = Math.Pow(Cfg.AscensionHpGrowth, _level);
              return m > 1.0e9 ? 1.0e9f : (float)m;
          }

          /// <summary>Fish value multiplier: Cfg.AscensionValueGrowth ^ level, capped at 1e9.</summary>
          public static float ValueMultiplier()
          {
              Cfg.EnsureLoaded();
              if (_level <= 0) return 1f;
              // Same curve as health but with its own growth factor, so value and health can rise
              // at different rates.
              double m = Math.Pow(Cfg.AscensionValueGrowth, _level);
              return m > 1.0e9 ? 1.0e9f : (float)m;
          }

          /// <summary>Luck added at every roll while ascended. Returns 0 below tier 1.</summary>
          public static int LuckBonus()
          {
              Cfg.EnsureLoaded();
              // Linear, not compounding: with a bonus of 5 per level, tier 4 adds 20 luck.
              return _level * Cfg.AscensionLuckBonus;
          }

          /// <summary>HP INCLUDING ascension. At tier 0 the passed figure stays.</summary>
          public static int ScaleHp(int baseHp)
          {
              try
              {
                  // Zero or negative health is passed through untouched so a dead or placeholder
                  // figure is never scaled.
                  if (_level <= 0 || baseHp <= 0) return baseHp;
                  double v = (double)baseHp * HpMultiplier();
                  // The product is computed in double so the overflow check happens before the int
                  // cast, not after it wraps.
                  if (v >= int.MaxValue) return int.MaxValue;
                  return (int)v;
              }
              catch (Exception ex) { Log.Ex("Ascension.ScaleHp", ex); return baseHp; }
          }

          /// <summary>How many levels exist. Cfg.AscensionMaxLevel when set; otherwise the
          /// number of levels the escalating cost curve gives before it leaves int range
          /// (at most 200).</summary>
          public static int MaxLevel
          {
              get
              {
                  Cfg.EnsureLoaded();
                  if (Cfg.AscensionMaxLevel > 0) return Cfg.AscensionMaxLevel;
                  int levels = 0;
                  double cost = Cfg.AscensionBaseCost;
                  // Counts how many times the cost can grow and still fit in an int. With base
                  // 1000 and growth 2 the loop stops after 20 steps, since 1000 * 2^21 exceeds int
                  // range.
                  while (levels < 200 && cost * Cfg.AscensionCostGrowth <= int.MaxValue)
                  {
                      cost *= Cfg.AscensionCostGrowth;
                      levels++;
                  }
                  return levels;
              }
          }

          /// <summary>True once at the top tier. Buying does nothing and stops advertising a price.</summary>
          public static bool AtMaxLevel
          {
              get { return _level >= MaxLevel; }
          }

          /// <summary>Cost of the NEXT level. -1 when there is no next level, or when its cost
          /// no longer fits in an int.</summary>
          public static int CostForNextLevel()
          {
              Cfg.EnsureLoaded();
              if (AtMaxLevel) return -1;
              double cost = Cfg.AscensionBaseCost * Math.Pow(Cfg.AscensionCostGrowth, _level);
              // This guard still matters when a configured max level sets a ceiling above what the
              // cost curve can price.
              if (cost >= int.MaxValue) return -1;
              return (int)cost;
          }

          /// <summary>True once the local player has completed the game on this save.</summary>
          public static bool Unlocked
          {
              get
              {
                  try
                  {
                      // Both sources, decided by the ending.
                      if (EndGameManager.Instance != null && EndGameManager.Instance.HasFinishedGame)
                          return true;
                      var save = SaveManager.CurServerSave;
                      // Any failure reading either source is treated as locked, so buying is
                      // refused rather than allowed.
                      return save != null && save.HasFinishedGame;
                  }
                  catch { return false; }
              }
          }

          /// <summary>Buy the next level for the buyer. Returns false, and leaves everything as
          /// it was, when a precondition is not met or the money is not there - so a failed
          /// purchase never charges.</summary>
          public static bool TryBuy(Player buyer)
          {
              try
              {
                  Cfg.EnsureLoaded();
                  if (!Cfg.EnableAscension)
                  {
                      Log.Info("ascension purchase refused: disabled in the config");
                      return false;
                  }
                  if (!Unlocked)
                  {
                      Log.Info("ascension purchase refused: the game has not been finished on this save yet");
                      return false;
                  }
                  int cost = CostForNextLevel();
                  if (cost < 0)
                  {
                      Log.Info("ascension purchase refused: already at the top tier (" + MaxLevel + ")");
                      return false;
                  }
                  if (!MoneyManager.CanAfford(cost))
                  {
                      Log.Info("ascension purchase refused: cannot afford $" + cost);
                      return false;
                  }

                  // Money is taken only after every check has passed, so a refused purchase never
                  // charges.
                  MoneyManager.RemoveMoney(cost, buyer);
                  // Goes through the setter so the level stays at or above zero.
                  Level = _level + 1;
                  // Persist the new level immediately, not only at the next save or quit.
                  Luck.SaveForCurrentSave();
                  // Clients receive the new tier after the save has been written.
                  Net.BroadcastState();
                  Log.Info("ascension purchased, now tier " + _level
                      + " (creature health x" + HpMultiplier().ToString("0.#")
                      + ", fish value x" + ValueMultiplier().ToString("0.#")
                      + ", +" + LuckBonus() + " luck)");
                  return true;
              }
              catch (Exception ex) { Log.Ex("Ascension.TryBuy", ex); return false; }
          }
      }
  }
