/*
 * Runs a self-test of the audio layer and exits the game with code 0 on success or 1 on the first
 * failure. It first feeds hand-built snapshots to one SoundCursor and checks how many sounds each
 * read returns. It then round-trips volume and mute through a throwaway settings file and loads
 * the training map to count decoded clips. Finally it routes the effects bus into a capture bus to
 * measure real mixer output at full, half and muted volume.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Fia;

public static class AudioVerification
{
    /// <summary>
    /// Any failed check throws, which the catch in Run turns into an error log and exit code 1, so
    /// the label of the first failing check is the one reported.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    public static async Task Run(Node owner, GameAudio audio)
    {
        try
        {
            // The reads share one cursor in sequence, so each expected count depends on the reads
            // before it. The expectations are that a first read yields nothing, a repeated id
            // counts once, a snapshot whose tick is not newer is ignored, and only sounds of the
            // snapshot's round pass.
            var cursor = new SoundCursor();
            Check(cursor.Read(Snap(1, Sound(1)), "me").Length == 0, "join history");
            Check(cursor.Read(Snap(2, Sound(1), Sound(2), Sound(2), Sound(3)), "me").Length == 2, "burst/duplicate");
            Check(cursor.Read(Snap(2, Sound(3)), "me").Length == 0, "repeat snapshot");
            Check(cursor.Read(Snap(1, Sound(4)), "me").Length == 0, "old snapshot");
            Check(cursor.Read(Snap(3, Sound(4, 3, 1, "other", true), Sound(5, 3)), "me").Length == 1, "private feedback");
            Check(cursor.Read(new() { tick = 4, round = 2, sounds = [Sound(6, 4), Sound(7, 4, 2)] }, "me").Single().id == 7, "round filter");
            // After Reset the first snapshot is again treated as history. A sound stamped at tick
            // 6 seen at tick 200 is expected to be dropped, while a sound at the current tick is
            // returned once and not replayed on the next tick.
            cursor.Reset();
            Check(cursor.Read(Snap(5, Sound(8, 5)), "me").Length == 0, "reconnect history");
            Check(cursor.Read(Snap(200, Sound(9, 6)), "me").Length == 0, "expired event");
            Check(cursor.Read(Snap(201, Sound(10, 201)), "me").Length == 1, "consume while muted");
            Check(cursor.Read(Snap(202, Sound(10, 201)), "me").Length == 0, "no backlog after unmute");

            // A fresh GUID path keeps the test from reading or overwriting a real settings file.
            var settings = "user://audio-test-" + Guid.NewGuid() + ".cfg";
            audio.Initialize(true, settings);
            audio.SetVolume(.37f);
            audio.SetMuted(true);
            // A second instance initialized from the same file must report the saved 0.37 volume
            // and the mute, which shows the values were persisted and not just held in memory.
            var restored = new GameAudio();
            owner.AddChild(restored);
            try
            {
                restored.Initialize(true, settings);
                Check(Math.Abs(restored.Volume - .37f) < .001f && restored.Muted, "saved settings restore");
            }
            finally
            {
                restored.QueueFree();
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(settings));
            }
            audio.SetMuted(false);
            audio.SetVolume(.6f);

            // The map sits under a "map" property, so only that subtree is deserialized into
            // ArenaMap.
            using var data = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/training/map.json"));
            var map = JsonSerializer.Deserialize<ArenaMap>(data.RootElement.GetProperty("map").GetRawText());
            audio.Load(map);
            Check(audio.ClipCount == 26, "26 WAV decoders");

            var master = AudioServer.GetBusIndex("Master");
            var previous = AudioServer.IsBusMute(master);
            // Muting Master keeps the test silent, and the capture effect sits on its own bus
            // ahead of Master, so it still sees the signal.
            AudioServer.SetBusMute(master, true);
            AudioServer.AddBus();
            var monitor = AudioServer.BusCount - 1;
            AudioServer.SetBusName(monitor, "FiaAudioTest");
            // Moving the bus shifts indices, so its index is looked up again by name.
            AudioServer.MoveBus(monitor, 1);
            monitor = AudioServer.GetBusIndex("FiaAudioTest");
            var sfx = AudioServer.GetBusIndex(GameAudio.Bus);
            AudioServer.SetBusSend(sfx, "FiaAudioTest");
            AudioEffectCapture capture = new() { BufferLength = 1 };
            AudioServer.AddBusEffect(monitor, capture);
            try
            {
                // Stops leftover playback, applies the settings and lets them settle before
                // clearing stale frames. It then plays one shot and returns the peak absolute
                // sample over both channels after 0.3 s, or 0 if nothing was captured.
                async Task<float> Measure(float volume, bool muted)
                {
                    audio.Stop();
                    audio.SetVolume(volume);
                    audio.SetMuted(muted);
                    await owner.ToSignal(owner.GetTree().CreateTimer(.15), SceneTreeTimer.SignalName.Timeout);
                    capture.ClearBuffer();
                    audio.Play("shoot");
                    await owner.ToSignal(owner.GetTree().CreateTimer(.30), SceneTreeTimer.SignalName.Timeout);
                    var buffer = capture.GetBuffer(capture.GetFramesAvailable());
                    return buffer.Length == 0 ? 0 : buffer.Max(value => Math.Max(Math.Abs(value.X), Math.Abs(value.Y)));
                }
                var full = await Measure(1, false);
                var half = await Measure(.5f, false);
                var muted = await Measure(1, true);
                Check(full > .001f, $"nonzero mixer: {full}");
                // Half volume is expected to scale amplitude linearly: with full = 0.8, half must
                // fall between 0.28 and 0.52.
                Check(half > 0 && half < full * .65f && half > full * .35f, $"volume fader: {full}/{half}");
                Check(muted < .00001f, "mute mixer");
                GD.Print($"PASS audio cursor, 26 WAV decode, digital mixer full={full} half={half} muted={muted}");
            }
            finally
            {
                // Restores the bus routing and the Master mute even when a check has thrown.
                audio.Stop();
                AudioServer.SetBusSend(sfx, "Master");
                AudioServer.RemoveBus(monitor);
                AudioServer.SetBusMute(master, previous);
            }
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(settings));

            owner.GetTree().Quit();
        }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            owner.GetTree().Quit(1);
        }
    }

    /// <summary>
    /// Builds a test sound event of kind "shoot" owned by "me", at tick 1 and round 1 unless
    /// overridden.
    /// </summary>
    internal static SoundEvent Sound(long id, int tick = 1, int round = 1, string player = "me", bool local = false) => new()
    {
        id = id,
        tick = tick,
        round = round,
        playerId = player,
        localOnly = local,
        kind = "shoot"
    };

    /// <summary>
    /// Snapshots built here are always round 1, which is why the round-filter check builds its own.
    /// </summary>
    internal static Snapshot Snap(int tick, params SoundEvent[] events) => new() { tick = tick, round = 1, sounds = events };
}
