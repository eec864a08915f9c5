using Godot;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fia;
public static class ExportVerification
{
    public static void Run()
    {
        using var document = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/export-manifest.json"));
        int checkedFiles = 0, decoded = 0;
        foreach (var expected in document.RootElement.GetProperty("files").EnumerateObject())
        {
            string resourcePath = "res://assets/" + expected.Name;
            if (!FileAccess.FileExists(resourcePath)) throw new InvalidOperationException("Missing export asset: " + resourcePath);
            // Convert.ToHexString returns uppercase, so lowering it lets the ordinal comparison
            // below match lowercase manifest digests.
            string actual = Convert.ToHexString(SHA256.HashData(FileAccess.GetFileAsBytes(resourcePath))).ToLowerInvariant();
            if (actual != expected.Value.GetString()) throw new InvalidOperationException("Export asset hash mismatch: " + resourcePath);
            // The loaded image is disposed at once; only the decode count is kept.
            if (resourcePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) { using var image = LegacyImage.LoadPng(resourcePath); decoded++; }
            checkedFiles++;
        }
        // Without this, an empty "files" object would still print PASS with zero files.
        if (checkedFiles == 0) throw new InvalidOperationException("Empty export manifest");
        GD.Print($"PASS FIA_EXPORT_ASSETS files={checkedFiles} pngDecoded={decoded} protocol={Protocol.Version}");
    }
}
