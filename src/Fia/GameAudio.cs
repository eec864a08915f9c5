/*
 * Plays sound effects and looping background music through two Godot buses, `FiaSfx` and
 * `FiaMusic`, each with its own volume and mute setting kept in one ConfigFile. Initialize must
 * run first. It creates the effects bus and 24 pooled players, reads the saved settings, then sets
 * up the music bus and player. Load checks and decodes a map's WAV manifest into clips keyed by
 * name, and Receive plays the events a cursor reads from each snapshot. Save always writes all
 * four settings together. The UI builders return panels wired straight to the setters.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Fia;

public partial class GameAudio : Node
{
    public const string Bus = "FiaSfx";
    /// <summary>
    /// Replaced by the path passed to Initialize, and used by both the load and the save paths.
    /// </summary>
    private string _settingsPath = "user://audio.cfg";
    /// <summary>
    /// Filled by Load and disposed on the next Load or on exit, so players must let go of a clip
    /// before it is freed.
    /// </summary>
    private readonly Dictionary<string, AudioStreamWav> _clips = new();
    /// <summary>
    /// A fixed pool created in Initialize. Its size caps how many effects can overlap.
    /// </summary>
    private readonly List<AudioStreamPlayer> _voices = new();
    private readonly SoundCursor _cursor = new();
    /// <summary>
    /// Picks which busy voice to take over when none is idle. It is taken modulo the pool size.
    /// </summary>
    private int _replace;
    public float Volume { get; private set; } = .6f;
    public bool Muted { get; private set; }
    public int ClipCount => _clips.Count;
    /// <summary>
    /// When false, Initialize skips reading settings and Save does nothing.
    /// </summary>
    private bool _persist = true;
    public const string MusicBus = "FiaMusic";
    private AudioStreamPlayer _music;
    private AudioStreamOggVorbis _musicClip;
    public float MusicVolume { get; private set; } = .4f;
    public bool MusicMuted { get; private set; }
    /// <summary>
    /// Kept by BuildMusicControls so LayoutMusicControls can move the same widgets later.
    /// </summary>
    private Control _musicControls;
    private HSlider _musicSlider;
    private CheckButton _musicMute;
    private bool _musicCompact;
    public void Initialize(bool persist = true,
        string settingsPath = "user://audio.cfg")
    {
        _persist = persist;
        _settingsPath = settingsPath;
        // The bus is added only when none with this name exists. A new bus gets the last index,
        // which is the index that gets renamed.
        if (AudioServer.GetBusIndex(Bus) < 0)
        {
            AudioServer.AddBus();
            AudioServer.SetBusName(AudioServer.BusCount - 1, Bus);
        }
        for (var i = 0; i < 24; i++)
        {
            AudioStreamPlayer p = new() { Bus = Bus };
            AddChild(p); _voices.Add(p);
        }
        if (persist)
        {
            using var c = new ConfigFile();
            if (c.Load(_settingsPath) == Error.Ok)
            {
                // The default is 0.6 when the key is missing. The type check below ignores a value
                // of another type, such as a string, so the property keeps its default.
                Variant saved = c.GetValue("effects", "volume", .6f);
                Variant mutedValue = c.GetValue("effects", "muted", false);
                if (saved.VariantType is Variant.Type.Float
                    or Variant.Type.Int)
                {
                    float value = saved.AsSingle();
                    // Non-finite values are ignored, and others are clamped: 1.5 becomes 1 and
                    // -0.2 becomes 0.
                    if (float.IsFinite(value)) Volume = Mathf.Clamp(value, 0, 1);
                }
                if (mutedValue.VariantType == Variant.Type.Bool)
                    Muted = mutedValue.AsBool();
            }
        }
        // Music setup reads the same file on its own, and ApplyMusic runs inside it before the
        // effects bus is applied.
        InitializeMusic(persist);
        Apply();
    }
    public void SetVolume(float value)
    {
        // NaN or infinity is dropped without applying or saving.
        if (!float.IsFinite(value)) return;
        Volume = Mathf.Clamp(value, 0, 1); Apply(); Save();
    }
    /// <summary>
    /// Muting stops every voice and clears its stream. Unmuting does not resume them.
    /// </summary>
    public void SetMuted(bool value) { Muted = value; if (value) Stop(); Apply(); Save(); }
    private void Apply()
    {
        // The bus index is looked up by name on each call rather than cached.
        int bus = AudioServer.GetBusIndex(Bus);
        AudioServer.SetBusVolumeLinear(bus, Volume);
        AudioServer.SetBusMute(bus, Muted);
    }
    private void Save()
    {
        if (!_persist) return;
        using var c = new ConfigFile();
        // A fresh ConfigFile replaces the whole file, so both sections must be written every time
        // or the other group's settings are lost.
        c.SetValue("effects", "volume", Volume); c.SetValue("effects", "muted", Muted);
        c.SetValue("music", "volume", MusicVolume);
        c.SetValue("music", "muted", MusicMuted);
        if (c.Save(_settingsPath) != Error.Ok) GD.PushWarning("Could not save audio settings.");
    }
    public Control BuildControls()
    {
        Control panel = new() { Position = new Vector2(914, 544), Size = new Vector2(142, 136) };
        Label l = new() { Text = $"SOUND {Volume * 100:0}%" }; panel.AddChild(l);
        HSlider s = new()
        {
            Position = new Vector2(0, 34), Size = new Vector2(142, 26),
            MinValue = 0, MaxValue = 100, Step = 1, Value = Volume * 100, FocusMode = Control.FocusModeEnum.None
        };
        panel.AddChild(s);
        // The slider works in whole percent, so 45 becomes a volume of 0.45. The label shows the
        // slider value, not the clamped property.
        s.ValueChanged += v => { SetVolume((float)v / 100); l.Text = $"SOUND {v:0}%"; };
        CheckButton m = new()
        {
            Position = new Vector2(0, 72), Size = new Vector2(142, 36), Text = "Mute",
            ButtonPressed = Muted, FocusMode = Control.FocusModeEnum.None
        };
        panel.AddChild(m); m.Toggled += SetMuted;
        return panel;
    }
    public void Load(ArenaMap map)
    {
        // Reset stops and detaches every voice before the clips are disposed, so no player keeps a
        // freed stream.
        Reset(); foreach (var c in _clips.Values) c.Dispose(); _clips.Clear();
        string[] expected = ["trap_hide", "freeze_burst", "lock_burst", "bomb_burst", "shock_burst", "snow_burst", "pick", "shoot", "hit", "death", "item_pick", "heal", "shield_on", "shield_block", "inventory_use", "inventory_error", "fullup", "hit_0", "hit_1", "hit_2", "hit_3", "hit_4", "hit_5", "hit_6", "hit_7", "hit_8"];
        // With legacy gameplay, the manifest must hold exactly these 26 keys, each once. Equal
        // counts plus one match per key rule out any extra key. Maps without gameplay load
        // whatever sounds they list.
        if (map.legacy?.gameplay is not null
            && (map.legacy.sounds.Length != expected.Length || !expected.All(k => map.legacy.sounds.Count(s => s.key == k) == 1)))
            throw new InvalidOperationException("Missing sound manifest. Regenerate assets.");
        foreach (SoundAsset a in map.legacy?.sounds ?? [])
        {
            // The file name is limited to lowercase letters, digits and underscores plus `.wav`,
            // so it cannot name a path outside the audio folder. A repeated key is rejected. Clips
            // added before any throw stay loaded.
            if (!Regex.IsMatch(a.file, "^[a-z_0-9]+\\.wav$") || _clips.ContainsKey(a.key)) throw new InvalidOperationException("Invalid audio manifest.");
            byte[] bytes = FileAccess.GetFileAsBytes("res://assets/legacy/audio/" + a.file);
            // The hex digest is compared ignoring case, so lowercase checksums in the manifest
            // match.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(a.sha256, System.StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Audio differs from server. Regenerate assets.");
            AudioStreamWav s = DecodePcm(bytes);
            if (s is null || s.GetLength() <= 0) throw new InvalidOperationException("Unable to decode sound: " + a.key);
            _clips.Add(a.key, s);
        }
    }
    public static AudioStreamWav DecodePcm(byte[] bytes)
    {
        uint U32(int p) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(p, 4));
        ushort U16(int p) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(p, 2));
        string Tag(int p) => Encoding.ASCII.GetString(bytes, p, 4);
        // The RIFF size field must be exactly the file length minus the 8-byte header. A 1000-byte
        // file needs 992.
        if (bytes.Length < 12 || Tag(0) != "RIFF" || Tag(8) != "WAVE" || (int)U32(4) != bytes.Length - 8)
            throw new InvalidOperationException("Invalid WAV container.");
        int format = -1, data = -1, length = 0;
        // Each chunk has a 4-byte tag, a 4-byte size, then the payload, with one pad byte when the
        // size is odd. Chunks of any other tag are skipped.
        for (var at = 12; at < bytes.Length;)
        {
            if (at > bytes.Length - 8) throw new InvalidOperationException("Truncated WAV chunk.");
            uint size = U32(at + 4);
            // The size is compared as unsigned, so a value beyond int range is rejected before it
            // is cast.
            if (size > (uint)(bytes.Length - at - 8)) throw new InvalidOperationException("Truncated WAV data.");
            if (Tag(at) == "fmt ")
            {
                if (size < 16 || format >= 0) throw new InvalidOperationException("Invalid PCM format.");
                format = at + 8;
            }
            if (Tag(at) == "data") { if (data >= 0) throw new InvalidOperationException("Duplicate PCM data."); data = at + 8; length = (int)size; }
            // A chunk at 12 with size 17 moves the cursor to 12 + 8 + 17 + 1 = 38. The checked
            // addition throws on overflow instead of wrapping.
            at = checked(at + 8 + (int)size + (int)(size % 2));
        }
        // These read the fmt fields: tag 1 (PCM), 2 channels, 44100 Hz, 4-byte block align and 16
        // bits. A data length divisible by 4 holds only whole stereo frames.
        if (format < 0 || data < 0 || U16(format) != 1 || U16(format + 2) != 2
            || U16(format + 14) != 16 || U16(format + 12) != 4
            || U32(format + 4) != 44100 || length == 0 || length % 4 != 0)
            throw new InvalidOperationException("Expected original stereo 44.1kHz 16-bit PCM.");
        return new()
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits, Stereo = true, MixRate = 44100,
            LoopMode = AudioStreamWav.LoopModeEnum.Disabled,
            Data = bytes.AsSpan(data, length).ToArray()
        };
    }
    public void Receive(Snapshot s, string me)
    {
        foreach (SoundEvent e in _cursor.Read(s, me))
        {
            bool played = Play(e.kind);
            // The command-line arguments are checked again for every event. The trace prints even
            // when nothing played.
            if (OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--bot=") || a == "--audio-trace"))
                GD.Print($"FIA_SOUND id={e.id} kind={e.kind} tick={e.tick} played={played}");
        }
    }
    public bool Play(string key)
    {
        // Returns false when muted, at zero volume or for an unknown key, without touching any
        // voice.
        if (Muted || Volume <= 0 || !_clips.TryGetValue(key, out AudioStreamWav clip)) return false;
        // The first idle voice is used. When all 24 are busy, one is taken in turn: with the
        // counter at 25, voice 1 is used.
        AudioStreamPlayer player = _voices.FirstOrDefault(v => !v.Playing) ?? _voices[_replace++ % _voices.Count];
        player.Stop();
        player.Stream = clip;
        player.Play();
        return true;
    }
    public void Stop()
    {
        // Clearing the streams drops each voice's reference to its clip.
        foreach (AudioStreamPlayer p in _voices) { p.Stop(); p.Stream = null; }
    }
    public void Reset()
    {
        Stop(); _cursor.Reset();
    }
    /// <summary>
    /// Players are detached from their streams before each stream is disposed.
    /// </summary>
    public override void _ExitTree()
    {
        StopMusic();
        if (_music is not null) _music.Stream = null;
        _musicClip?.Dispose(); _musicClip = null;
        Reset();
        foreach (AudioStreamWav clip in _clips.Values) clip.Dispose();
        _clips.Clear();
    }
    private void InitializeMusic(bool persist)
    {
        if (AudioServer.GetBusIndex(MusicBus) < 0)
        {
            AudioServer.AddBus();
            AudioServer.SetBusName(AudioServer.BusCount - 1, MusicBus);
        }
        // A single player on the music bus. StartMusic throws until this exists.
        _music = new AudioStreamPlayer { Name = "MainMusic", Bus = MusicBus };
        AddChild(_music);
        if (persist)
        {
            using var config = new ConfigFile();
            if (config.Load(_settingsPath) == Error.Ok)
            {
                // Same validation as the effects settings, with a default of 0.4.
                Variant saved = config.GetValue("music", "volume", .4f);
                Variant mutedValue = config.GetValue("music", "muted", false);
                if (saved.VariantType is Variant.Type.Float or Variant.Type.Int)
                {
                    float volume = saved.AsSingle();
                    if (float.IsFinite(volume)) MusicVolume = Mathf.Clamp(volume, 0, 1);
                }
                if (mutedValue.VariantType == Variant.Type.Bool)
                    MusicMuted = mutedValue.AsBool();
            }
        }
        ApplyMusic();
    }
    public void StartMusic()
    {
        if (_music is null) throw new InvalidOperationException("Initialize audio before playing music.");
        // Returns early while a playback exists, so repeated calls do not restart the track.
        if (_music.HasStreamPlayback()) return;
        // The track is decoded once and reused by later calls.
        if (_musicClip is null)
        {
            if (!FileAccess.FileExists("res://assets/legacy/music/manifest.json")
                || !FileAccess.FileExists("res://assets/legacy/music/main.ogg"))
                throw new InvalidOperationException("Main music missing. Run node tools/legacy-music.mjs <Package>.");
            using var manifest = System.Text.Json.JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/music/manifest.json"));
            System.Text.Json.JsonElement root = manifest.RootElement;
            // GetProperty throws when a key is absent, so a manifest missing any of these fields
            // also fails here.
            if (root.GetProperty("version").GetInt32() != 1 || root.GetProperty("file").GetString() != "main.ogg")
                throw new InvalidOperationException("Invalid music manifest.");
            byte[] bytes = FileAccess.GetFileAsBytes("res://assets/legacy/music/main.ogg");
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(root.GetProperty("sha256").GetString(), System.StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Main music checksum differs. Regenerate music assets.");
            _musicClip = AudioStreamOggVorbis.LoadFromBuffer(bytes);
            if (_musicClip is null || _musicClip.GetLength() <= 0)
                throw new InvalidOperationException("Unable to decode main music.");
            // The track loops from its very start.
            _musicClip.Loop = true;
            _musicClip.LoopOffset = 0;
        }
        _music.Stream = _musicClip;
        _music.Play();
        // Applied after Play so a saved mute pauses the new playback at once.
        ApplyMusic();
    }
    /// <summary>
    /// Does nothing before Initialize has created the player.
    /// </summary>
    public void StopMusic() => _music?.Stop();
    public void SetMusicVolume(float value)
    {
        if (!float.IsFinite(value)) return;
        MusicVolume = Mathf.Clamp(value, 0, 1);
        ApplyMusic(); Save();
    }
    public void SetMusicMuted(bool value)
    {
        // Unlike the effects, muting music only pauses it, through ApplyMusic.
        MusicMuted = value;
        ApplyMusic(); Save();
    }
    private void ApplyMusic()
    {
        int bus = AudioServer.GetBusIndex(MusicBus);
        AudioServer.SetBusVolumeLinear(bus, MusicVolume);
        AudioServer.SetBusMute(bus, MusicMuted);
        // Pausing instead of stopping lets unmuting resume at the same position.
        if (_music is not null) _music.StreamPaused = MusicMuted;
    }
    public Control BuildMusicControls()
    {
        Control panel = new()
        {
            Position = new Vector2(64, 735), Size = new Vector2(770, 34),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        Label label = new() { Position = new Vector2(0, 6), Text = $"MUSIC {MusicVolume * 100:0}%" };
        panel.AddChild(label);
        HSlider slider = new()
        {
            Position = new Vector2(120, 4), Size = new Vector2(200, 26),
            MinValue = 0, MaxValue = 100, Step = 1, Value = MusicVolume * 100,
            FocusMode = Control.FocusModeEnum.None
        };
        panel.AddChild(slider);
        slider.ValueChanged += value =>
        {
            SetMusicVolume((float)value / 100);
            label.Text = $"MUSIC {value:0}%";
        };
        CheckButton mute = new()
        {
            Position = new Vector2(340, 0), Size = new Vector2(142, 34),
            Text = "Mute music", ButtonPressed = MusicMuted,
            FocusMode = Control.FocusModeEnum.None
        };
        panel.AddChild(mute);
        mute.Toggled += SetMusicMuted;
        // Building again replaces these references, so only the newest panel is laid out.
        _musicControls = panel;
        _musicSlider = slider;
        _musicMute = mute;
        _musicCompact = false;
        return panel;
    }
    public void LayoutMusicControls(bool compact)
    {
        // Does nothing before the panel is built or when the layout is already the one asked for.
        if (_musicControls is null || _musicCompact == compact) return;
        _musicCompact = compact;
        // Compact stacks the widgets in the same 142 by 136 box shape as the effects panel.
        // Otherwise they sit in one wide row. The label is not moved.
        _musicControls.Position = compact
            ? new Vector2(64, 544) : new Vector2(64, 735);
        _musicControls.Size = compact
            ? new Vector2(142, 136) : new Vector2(770, 34);
        _musicSlider.Position = compact
            ? new Vector2(0, 34) : new Vector2(120, 4);
        _musicSlider.Size = compact ? new Vector2(142, 26) : new Vector2(200, 26);
        _musicMute.Position = compact
            ? new Vector2(0, 72) : new Vector2(340, 0);
    }
}
