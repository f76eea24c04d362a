  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Reflection;
  using System.IO.Compression;
  using FishNet;
  using FishNet.Connection;
  using FishNet.Managing;
  using FishNet.Managing.Server;
  using FishNet.Object;
  using FishNet.Serializing;
  using FishNet.Transporting;
  using FishNet.Transporting.Multipass;
  using FishNet.Transporting.Tugboat;
  using HarmonyLib;
  using BepInEx;
  using UnityEngine;
  using UnityEngine.UI;
  using TMPro;
  namespace HtfExpanded
  {
      // ------------------------------------------------------------------
      //  ASSETS.
      //  Model textures and text assets. They ship INSIDE the DLL and are also
      //  read from disk when present, so re-authoring one needs no rebuild.
      //  Lookup is ordered, and the first hit wins:
      //
      //      <config dir>/HowToFishExpanded/models/<relative path>
      //      <game folder>/models/<relative path>
      //      <mod folder>/models/<relative path>
      //      the copy built into the mod
      // ------------------------------------------------------------------
      public static class Assets
      {
          /// <summary>
          /// Embedded resource names use dots for folders, so "fish/a.png" becomes
          /// "HtfExpanded.Assets.fish.a.png".
          /// </summary>
          private const string ResourcePrefix = "HtfExpanded.Assets.";

          private static string[] _searchDirs;

          public static string ModelDir
          {
              get { return Cfg.Dir + "/HowToFishExpanded/models"; }
          }

          /// <summary>Every directory searched, in order, for a given relative path.</summary>
          public static string[] SearchDirs
          {
              get
              {
                  // Built once and cached; changes to the folders after the first call are not
                  // picked up.
                  if (_searchDirs != null) return _searchDirs;
                  var dirs = new List<string>();
                  // Each source is tried on its own, so a failure in one still leaves the others
                  // in the list.
                  try { dirs.Add(ModelDir); }
                  catch { }
                  try
                  {
                      // The game's folder: Application.dataPath is the data folder and the
                      // game root is its parent.
                      var parent = Directory.GetParent(Application.dataPath);
                      if (parent != null) dirs.Add(parent.FullName + "/models");
                  }
                  catch { }
                  try
                  {
                      // Location can be empty when the assembly was loaded from bytes, so the mod
                      // folder is skipped in that case.
                      string loc = Assembly.GetExecutingAssembly().Location;
                      if (!string.IsNullOrEmpty(loc))
                      {
                          string dir = Path.GetDirectoryName(loc);
                          if (!string.IsNullOrEmpty(dir)) dirs.Add(dir + "/models");
                      }
                  }
                  catch { }
                  _searchDirs = dirs.ToArray();
                  return _searchDirs;
              }
          }

          /// <summary>Where the last successful read came from. Useful in a log line.</summary>
          public static string LastSource { get { return _lastSource; } }

          // ----------------------------------------------------------------

          public static void EnsureDir()
          {
              try
              {
                  if (!Directory.Exists(ModelDir)) Directory.CreateDirectory(ModelDir);
              }
              catch (Exception ex) { Log.Ex("Assets.EnsureDir", ex); }
          }

          /// <summary>Bytes of an asset, decompressed. Returns null when there is
          /// no such asset, so a caller can keep whatever it had before.
          /// A loose raw file is used as-is; otherwise a loose <name>.gz is expanded;
          /// otherwise the copy shipped inside the DLL, raw or gzipped.</summary>
          public static byte[] Read(string relative)
          {
              byte[] direct = FromDisk(relative);
              // A raw file in any search directory beats a .gz in any directory, because all
              // directories are checked for the raw name first.
              byte[] raw = direct ?? Inflate(FromDisk(relative + ".gz"));
              if (raw != null) return raw;

              byte[] bundled = FromResource(relative) ?? Inflate(FromResource(relative + ".gz"));
              // Disk reads set _lastSource inside FromDisk; only the bundled path sets it here.
              if (bundled != null) _lastSource = "the copy built into the mod";
              return bundled;
          }

          /// <summary>Bytes of a text asset (a .json catalogue), or null when it is missing.
          /// The same disk-then-bundled lookup Read() uses, decoded as UTF-8.</summary>
          public static string ReadText(string relative)
          {
              byte[] bytes = Read(relative);
              if (bytes == null) return null;
              // UTF-8 without a BOM preamble; a leading BOM in the file is kept as a character in
              // the text.
              try { return new System.Text.UTF8Encoding(false).GetString(bytes); }
              catch (Exception ex) { Log.Ex("Assets.ReadText(" + relative + ")", ex); return null; }
          }

          /// <summary>True when an asset can actually be produced for this path.</summary>
          public static bool Exists(string relative)
          {
              // Performs a full read and decompression just to answer yes or no.
              return Read(relative) != null;
          }

          /// <summary>True when the copy built into the mod holds this asset.</summary>
          public static bool IsEmbedded(string relative)
          {
              return FromResource(relative) != null || FromResource(relative + ".gz") != null;
          }

          private static byte[] FromDisk(string relative)
          {
              foreach (string dir in SearchDirs)
              {
                  try
                  {
                      string path = dir + "/" + relative;
                      if (!File.Exists(path)) continue;
                      // Set before the read, so a failed read still leaves this directory recorded
                      // as the source.
                      _lastSource = dir;
                      return File.ReadAllBytes(path);
                  }
                  catch (Exception ex) { Log.Ex("Assets.FromDisk(" + relative + ")", ex); }
              }
              return null;
          }

          private static byte[] FromResource(string relative)
          {
              try
              {
                  string name = ResourcePrefix + relative.Replace('/', '.');
                  using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                  {
                      if (stream == null) return null;
                      var buffer = new byte[stream.Length];
                      int readTotal = 0;
                      while (readTotal < buffer.Length)
                      {
                          int n = stream.Read(buffer, readTotal, buffer.Length - readTotal);
                          // Stops early on a short stream; the rest of the buffer stays
                          // zero-filled.
                          if (n <= 0) break;
                          readTotal += n;
                      }
                      return buffer;
                  }
              }
              catch (Exception ex) { Log.Ex("Assets.FromResource(" + relative + ")", ex); return null; }
          }

          private static byte[] Inflate(byte[] compressed)
          {
              if (compressed == null) return null;
              try
              {
                  using (var src = new MemoryStream(compressed))
                  using (var gz = new GZipStream(src, CompressionMode.Decompress))
                  using (var dst = new MemoryStream())
                  {
                      var buf = new byte[16 * 1024];
                      int n;
                      while ((n = gz.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                      return dst.ToArray();
                  }
              }
              catch (Exception ex) { Log.Warn("could not decompress an asset: " + ex.Message); return null; }
          }

          private static string _lastSource = "";

          /// <summary>Decodes a PNG into a Texture2D, or returns null. Point filtering
          /// when Cfg.ModelPointFilter is set, bilinear otherwise.</summary>
          public static Texture2D LoadTexture(string relative)
          {
              byte[] bytes = Read(relative);
              if (bytes == null) return null;
              try
              {
                  // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG.
                  var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                  // Passing false keeps the texture readable, so pixels can still be accessed
                  // after loading.
                  if (!ImageConversion.LoadImage(tex, bytes, false))
                  {
                      // The rejected texture is destroyed so it does not linger as an orphaned
                      // object.
                      UnityEngine.Object.Destroy(tex);
                      Log.Warn("'" + relative + "' is not an image the game can read");
                      return null;
                  }
                  tex.name = relative;
                  tex.filterMode = Cfg.ModelPointFilter ? FilterMode.Point : FilterMode.Bilinear;
                  tex.wrapMode = TextureWrapMode.Repeat;
                  // Rebuilds mipmaps for the loaded image and keeps CPU access to the pixels.
                  tex.Apply(true, false);   // updateMipmaps, DON'T make it unreadable
                  return tex;
              }
              catch (Exception ex) { Log.Ex("Assets.LoadTexture(" + relative + ")", ex); return null; }
          }
      }
  }
