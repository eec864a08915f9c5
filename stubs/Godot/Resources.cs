// Engine stand-in (not Godot): images, textures, fonts, styles, shaders, files and project paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BigGustave;

namespace Godot;

/// <summary>Pixels in RGBA8, four bytes a pixel, rows top to bottom.</summary>
public class Image : GodotObject
{
    public enum Format : long { Rgba8 = 5 }
    int _width, _height;
    byte[] _data = [];

    internal static Image Blank(int width, int height) => new() { _width = width, _height = height, _data = new byte[width * height * 4] };
    internal Image Copy() => new() { _width = _width, _height = _height, _data = (byte[])_data.Clone() };

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        // The format and useMipmaps arguments are ignored, so data must be exactly width × height
        // × 4 RGBA8 bytes, whereas Godot reads it in the given format.
        if (data.Length != width * height * 4) throw new ArgumentException($"Expected {width * height * 4} bytes of RGBA8 data, got {data.Length}.");
        return new() { _width = width, _height = height, _data = (byte[])data.Clone() };
    }
    public bool IsEmpty() => _width == 0 || _height == 0;
    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public byte[] GetData() => (byte[])_data.Clone();
    /// <summary>
    /// This is empty, so pixels stay RGBA8 whatever format is asked for, while Godot converts the
    /// data.
    /// </summary>
    public void Convert(Format format) { }
    public Color GetPixel(int x, int y)
    {
        // There is no bounds check: an x past the width reads from the next row, where Godot
        // reports an error and returns a blank color.
        int i = (y * _width + x) * 4;
        return new(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f);
    }
    public Image GetRegion(Rect2I region)
    {
        var image = Blank(region.Size.X, region.Size.Y);
        for (int y = 0; y < region.Size.Y; y++)
            Buffer.BlockCopy(_data, ((region.Position.Y + y) * _width + region.Position.X) * 4, image._data, y * region.Size.X * 4, region.Size.X * 4);
        return image;
    }

    public Error LoadPngFromBuffer(byte[] buffer)
    {
        Png png;
        try { png = Png.Open(buffer); }
        catch (Exception e) { GD.PushError("Error loading PNG: " + e.Message); return Error.FileCorrupt; }
        _width = png.Width; _height = png.Height; _data = new byte[_width * _height * 4];
        // Every PNG is stored as RGBA8, and images without alpha get 255 opacity, whereas Godot
        // keeps such images in an RGB format.
        for (int y = 0, i = 0; y < _height; y++)
            for (int x = 0; x < _width; x++, i += 4)
            {
                var p = png.GetPixel(x, y);
                (_data[i], _data[i + 1], _data[i + 2], _data[i + 3]) = (p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
            }
        return Error.Ok;
    }

    public Error SavePng(string path)
    {
        // BigGustave 1.0.6 reads these "BGRA" bytes in RGBA order.
        try { File.WriteAllBytes(ProjectSettings.GlobalizePath(path), PngBuilder.FromBgra32Pixels(_data, _width, _height, true).Save()); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { GD.PushError($"Can't save PNG at path: '{path}'."); return Error.CantCreate; }
    }
}

public class Texture2D : GodotObject
{
    internal Image Pixels = Image.Blank(0, 0);
    public int GetWidth() => Pixels.GetWidth();
    public int GetHeight() => Pixels.GetHeight();
    public Vector2 GetSize() => new(GetWidth(), GetHeight());
    /// <summary>A copy of the texture's pixels.</summary>
    public Image GetImage() => Pixels.Copy();
}

public class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image) => new() { Pixels = image.Copy() };
}

/// <summary>What the viewport shows: nothing is rendered, so a blank image of its size.</summary>
public class ViewportTexture : Texture2D
{
    internal ViewportTexture(int width, int height) => Pixels = Image.Blank(width, height);
}

public class Font : GodotObject
{
    /// <summary>An estimate: 0.6 em a character, 1.2 em a line.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => new(text.Length * fontSize * 0.6f, fontSize * 1.2f);
}

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}

public class StyleBox : GodotObject { }
public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
}

public class Shader : GodotObject { public string Code { get; set; } = ""; }
public class Material : GodotObject { }
public class ShaderMaterial : Material
{
    public Shader? Shader { get; set; }
    /// <summary>
    /// This is empty, so the value is dropped, unlike Godot, which stores it on the material for
    /// the shader.
    /// </summary>
    public void SetShaderParameter(StringName param, Variant value) { }
}

/// <summary>res:// is the project folder (--path), user:// the project's user data folder.</summary>
public static class ProjectSettings
{
    internal static string ResRoot = Directory.GetCurrentDirectory();
    /// <summary>
    /// This always uses the Linux data-folder layout with a fixed project folder name, whereas
    /// Godot picks the platform's folder and takes the name from the project settings.
    /// </summary>
    static readonly string UserRoot = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data ? data
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"), "godot", "app_userdata", "Fia");

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.GetFullPath(Path.Combine(ResRoot, path[6..]));
        if (!path.StartsWith("user://")) return path;
        Directory.CreateDirectory(UserRoot);
        return Path.GetFullPath(Path.Combine(UserRoot, path[7..]));
    }
}

public static class FileAccess
{
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    public static byte[] GetFileAsBytes(string path) => Read(path, File.ReadAllBytes) ?? [];
    public static string GetFileAsString(string path) => Read(path, File.ReadAllText) ?? "";

    static T? Read<T>(string path, Func<string, T> read) where T : class
    {
        try { return read(ProjectSettings.GlobalizePath(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { GD.PushError($"Can't open file from path '{path}'."); return null; }
    }
}

public static class DirAccess
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.CantCreate; }
    }

    public static Error RemoveAbsolute(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(full)) File.Delete(full);
            else if (Directory.Exists(full)) Directory.Delete(full);
            else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.Failed; }
    }
}

/// <summary>
/// Sections of key = value lines in a plain text file: "[section]", then "key=value" with the value
/// true/false, an integer, a float (always with '.' or an exponent) or a JSON string.
/// </summary>
public class ConfigFile : GodotObject
{
    readonly Dictionary<string, Dictionary<string, Variant>> _sections = [];

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = [];
        values[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : @default;

    public Error Load(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (string line in File.ReadAllLines(full).Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) return Error.FileCorrupt;
            string text = line[(eq + 1)..];
            Variant value = text is "true" or "false" ? text == "true" : text.StartsWith('"') ? JsonSerializer.Deserialize<string>(text)!
                : long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? (Variant)l : double.Parse(text, CultureInfo.InvariantCulture);
            SetValue(section, line[..eq], value);
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, values) in _sections)
        {
            text.Append('[').Append(section).Append("]\n");
            foreach (var (key, value) in values) text.Append(key).Append('=').Append(Format(value)).Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString()); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    /// <summary>
    /// Types other than bool, int, float and string are saved as their text inside a JSON string,
    /// so Load gives them back as strings, unlike Godot, which restores the original type.
    /// </summary>
    static string Format(Variant value) => value.VariantType switch
    {
        Variant.Type.Bool or Variant.Type.Int => value.AsString(),
        Variant.Type.Float => value.AsDouble().ToString("R", CultureInfo.InvariantCulture) is var f && long.TryParse(f, out _) ? f + ".0" : f,
        _ => JsonSerializer.Serialize(value.AsString()),
    };
}
