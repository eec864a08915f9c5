/*
 * Runs an exhaustive check of team recoloring and portrait generation. It throws on the first
 * failure and prints a summary only after every check passes. Every 16-bit RGB565 value is passed
 * through TeamPalette.Recolor for each loaded palette. It then builds eight team portraits for
 * each of nine characters from the forest map.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fia;

public static class TeamPaletteVerification {
  public static void Run() {
    var palettes = TeamPalette.Load();
    var pixels = new byte[65536 * 4];
    for (var value = 0; value < 65536; value++) {
      var offset = value * 4;
      // Each channel is widened to 8 bits by shifting it left and refilling the low bits with the
      // channel's own top bits, so red 31 becomes 248|7 = 255 and 0 stays 0.
      pixels[offset] = (byte)(((value >> 11) << 3) | (value >> 13));
      pixels[offset + 1] = (byte)((((value >> 5) & 0x3F) << 2) | ((value >> 9) & 3));
      pixels[offset + 2] = (byte)(((value & 0x1F) << 3) | ((value & 0x1F) >> 2));
      // Values divisible by 257, such as 0 and 65535, get alpha 0, so transparent input is covered
      // too.
      pixels[offset + 3] = (byte)(value % 257 == 0 ? 0 : 255);
    }
    foreach (var palette in palettes) {
      var updated = (byte[])pixels.Clone();
      TeamPalette.Recolor(updated, palette);
      for (var value = 0; value < 65536; value++) {
        var offset = value * 4;
        var index = value >> 8 & 0xF8;
        // A pixel should take palette[index] only if it is opaque and its red-derived index equals
        // the AND of its blue and green bytes. Any other pixel keeps its own value. For 0x8410 all
        // three give 0x80, so it maps to palette[128].
        var expected = pixels[offset + 3] != 0 && index == ((value << 3) & 0xFF & (value >> 3 & 0xF8)) ? palette[index] : value;
        Check(updated[offset]==((expected>>11)<<3|expected>>13)&&updated[offset+1]==(((expected>>5)&0x3F)<<2|((expected>>9)&3))&&updated[offset+2]==((expected&0x1F)<<3|((expected&0x1F)>>2))&&updated[offset+3]==pixels[offset+3],"RGB565/alpha mismatch");
      }
    }
    using var document = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/forest/map.json"));
    var map = document.RootElement.GetProperty("map").Deserialize<ArenaMap>()!;
    using var visuals = new CharacterVisual(); visuals.Load(map);
    for (var id = 0; id < 9; id++) {
      // Each portrait's raw image bytes are hashed with SHA-256, and all eight team hashes must
      // differ.
      Check(Enumerable.Range(0, 8).Select(team => { using var image = visuals.Portrait(id,team).GetImage(); return Convert.ToHexString(SHA256.HashData(image.GetData())); }).Distinct().Count()==8,"Eight distinct team portraits for character "+id);
      Check(visuals.Portrait(id,0)==visuals.Portrait(id,0),"Portrait cache");
    }
    GD.Print("PASS all 65536 RGB565 values x 8 source palettes, transparency/non-palette preservation, 9 characters x 8 distinct team portraits, cache reuse");
  }
  internal static void Check(bool ok,string message){if(!ok)throw new Exception(message);}
}
