using System;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Fia;

/// <summary>
/// A converted legacy sprite: a folder holding sprite.json (version, sourceHash, actions with
/// durationMs and frames of PNG file and offset) and the frame PNGs.
/// </summary>
public sealed class LegacySprite : IDisposable
{
    public sealed class Frame
    {
        public Texture2D Texture { get; init; }
        /// <summary>Where the frame's top-left corner sits relative to the sprite's anchor.</summary>
        public Vector2 Offset { get; init; }
    }

    public sealed class Action
    {
        public string Name { get; init; } = "";
        public int DurationMs { get; init; }
        public Frame[] Frames { get; init; } = [];
    }

    public string SourceHash { get; private init; } = "";
    public Action[] Actions { get; private set; } = [];
    public int FrameCount => Actions.Sum(a => a.Frames.Length);

    /// <summary>
    /// Null when the folder holds no sprite.json; throws when it does but the sprite is invalid.
    /// </summary>
    public static LegacySprite Load(string path)
    {
        string manifest = path + "/sprite.json";
        if (!FileAccess.FileExists(manifest)) return null;
        using var document = JsonDocument.Parse(FileAccess.GetFileAsString(manifest));
        var root = document.RootElement;
        if (root.GetProperty("version").GetInt32() != 1) throw new InvalidOperationException("Unsupported sprite version: " + path);
        var sprite = new LegacySprite { SourceHash = root.GetProperty("sourceHash").GetString() ?? "" };
        try
        {
            sprite.Actions = root.GetProperty("actions").EnumerateArray().Select(action => new Action
            {
                Name = action.GetProperty("name").GetString() ?? "",
                DurationMs = action.GetProperty("durationMs").GetInt32(),
                Frames = action.GetProperty("frames").EnumerateArray().Select(frame =>
                {
                    using var image = LegacyImage.LoadPng(path + "/" + frame.GetProperty("file").GetString());
                    return new Frame { Texture = ImageTexture.CreateFromImage(image),
                        Offset = new Vector2(frame.GetProperty("x").GetSingle(), frame.GetProperty("y").GetSingle()) };
                }).ToArray()
            }).ToArray();
            if (sprite.Actions.Length == 0 || sprite.Actions.Any(a => a.Frames.Length == 0 || a.DurationMs <= 0))
                throw new InvalidOperationException("Invalid sprite actions: " + path);
            return sprite;
        }
        catch { sprite.Dispose(); throw; }
    }

    /// <summary>-1 when no action has this name.</summary>
    public int FindAction(string name) => Array.FindIndex(Actions, a => a.Name == name);

    /// <summary>
    /// The frame shown after the given time: looping wraps around, otherwise the last frame holds.
    /// </summary>
    public int FrameIndex(int action, double seconds, bool loop = true)
    {
        var a = Actions[action];
        int index = (int)(Math.Max(0, seconds) * 1000 / a.DurationMs);
        return loop ? index % a.Frames.Length : Math.Min(index, a.Frames.Length - 1);
    }

    public void Draw(Node2D canvas, int action, double seconds, Vector2 at, float opacity = 1, bool loop = true)
    {
        var frame = Actions[action].Frames[FrameIndex(action, seconds, loop)];
        canvas.DrawTexture(frame.Texture, at + frame.Offset, new Color(1, 1, 1, opacity));
    }

    /// <summary>Indices outside the sprite draw nothing.</summary>
    public void DrawFrame(Node2D canvas, int action, int frame, Vector2 at)
    {
        if (action < 0 || action >= Actions.Length || frame < 0 || frame >= Actions[action].Frames.Length) return;
        var f = Actions[action].Frames[frame];
        canvas.DrawTexture(f.Texture, at + f.Offset);
    }

    public void Dispose()
    {
        foreach (var frame in Actions.SelectMany(a => a.Frames)) frame.Texture?.Dispose();
    }
}
