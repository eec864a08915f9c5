// Engine stand-in (not Godot): audio buses, streams and players; playback positions run on the clock, nothing is mixed.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public static class AudioServer
{
    sealed class Bus
    {
        public string Name = "New Bus", Send = "Master";
        public float VolumeLinear = 1;
        public bool Mute;
        public readonly List<AudioEffect> Effects = [];
    }
    static readonly List<Bus> Buses = [new() { Name = "Master", Send = "" }];

    public static int BusCount => Buses.Count;
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName);
    public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, new());
    /// <summary>The master bus (index 0) stays.</summary>
    public static void RemoveBus(int index) { if (index > 0 && index < Buses.Count) Buses.RemoveAt(index); }
    public static void MoveBus(int index, int toIndex)
    {
        if (index < 1 || index >= Buses.Count) return;
        var bus = Buses[index];
        Buses.RemoveAt(index);
        Buses.Insert(Math.Clamp(toIndex, 1, Buses.Count), bus);
    }
    public static void SetBusName(int busIdx, string name) => Buses[busIdx].Name = name;
    public static void SetBusVolumeLinear(int busIdx, float volumeLinear) => Buses[busIdx].VolumeLinear = volumeLinear;
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    public static bool IsBusMute(int busIdx) => Buses[busIdx].Mute;
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx].Send = send;
    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1) =>
        Buses[busIdx].Effects.Insert(atPosition < 0 ? Buses[busIdx].Effects.Count : atPosition, effect);
}

public class AudioEffect : GodotObject { }

/// <summary>There is no mixer, so nothing is ever captured.</summary>
public class AudioEffectCapture : AudioEffect
{
    public float BufferLength { get; set; } = 0.1f;
    public int GetFramesAvailable() => 0;
    public Vector2[] GetBuffer(int frames) => [];
    public void ClearBuffer() { }
}

public class AudioStream : GodotObject
{
    public virtual double GetLength() => 0;
    internal virtual bool Loops => false;
    internal virtual double LoopStart => 0;
}

public class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits, Format16Bits, ImaAdpcm, Qoa }
    public enum LoopModeEnum : long { Disabled, Forward, Pingpong, Backward }
    public byte[] Data { get; set; } = [];
    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    /// <summary>
    /// LoopMode is only stored: a WAV stream never reports Loops here, so a player stops at its
    /// length, whereas Godot loops a WAV whose LoopMode is not Disabled.
    /// </summary>
    public LoopModeEnum LoopMode { get; set; }
    /// <summary>Seconds of 8- or 16-bit PCM in Data.</summary>
    public override double GetLength() => Data.Length / (double)((Format == FormatEnum.Format8Bits ? 1 : 2) * (Stereo ? 2 : 1)) / MixRate;
}

public class AudioStreamOggVorbis : AudioStream
{
    double _length;
    public bool Loop { get; set; }
    public double LoopOffset { get; set; }
    public override double GetLength() => _length;
    internal override bool Loops => Loop;
    internal override double LoopStart => LoopOffset;

    /// <summary>Reads the Ogg Vorbis headers for the length; null when the data is not Ogg Vorbis.</summary>
    public static AudioStreamOggVorbis LoadFromBuffer(byte[] streamData)
    {
        try
        {
            using var reader = new NVorbis.VorbisReader(new MemoryStream(streamData), true);
            return new() { _length = reader.TotalTime.TotalSeconds };
        }
        catch (Exception e) { GD.PushError("Error decoding Ogg Vorbis: " + e.Message); return null!; }
    }
}

/// <summary>Plays nothing audible; its position advances in real time while playing and wraps when the stream loops.</summary>
public class AudioStreamPlayer : Node
{
    AudioStream? _stream;
    bool _active, _paused;
    double _from, _since;
    static double Now => Time.Clock.Elapsed.TotalSeconds;

    public AudioStream Stream { get => _stream!; set { Stop(); _stream = value; } }
    public StringName Bus { get; set; } = "Master";
    public bool Playing => Position() >= 0 && _active && !_paused;
    public bool StreamPaused
    {
        get => _paused;
        set { if (value == _paused) return; _from = Position(); _since = Now; _paused = value; }
    }
    public bool HasStreamPlayback() => Position() >= 0 && _active;
    public float GetPlaybackPosition() => (float)Position();

    public void Play(float fromPosition = 0)
    {
        if (_stream == null) return;
        if (!IsInsideTree()) { GD.PushError("Playback can only happen when a node is inside the scene tree."); return; }
        (_active, _from, _since) = (true, fromPosition, Now);
    }
    public void Seek(float toPosition) { if (_active) (_from, _since) = (toPosition, Now); }
    public void Stop() => _active = false;

    /// <summary>The position now; a stream that does not loop ends at its length.</summary>
    double Position()
    {
        if (!_active || _stream == null) return 0;
        double position = _paused ? _from : _from + Now - _since, length = _stream.GetLength();
        if (position < length) return position;
        // Reaching the end only clears _active, and this stub emits no finished signal; Godot's
        // AudioStreamPlayer emits one when a non-looping stream ends.
        if (!_stream.Loops) { _active = false; return 0; }
        double start = Math.Clamp(_stream.LoopStart, 0, length);
        return length - start <= 0 ? start : start + (position - start) % (length - start);
    }
}
