/*
 * Self-test for GameAudio music that ends the process with exit code 0 on success and 1 on the
 * first failed check. It writes a temporary settings file that holds only effects keys and checks
 * that they still load, that music uses its defaults, and that the two settings persist
 * separately. Next it checks playback: start while muted, repeated start, map load and effects
 * reset, mute and unmute, and looping at the track end. It then checks the built music controls.
 * Finally it sends the music bus into a temporary capture bus to measure peak levels at full, half
 * and muted volume. The finally block restores master mute and the music bus send, removes the
 * capture bus and deletes the temporary file.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Fia;

public static class MusicVerification
{
    /// <summary>
    /// Failures surface as exceptions, which Run catches to exit with code 1.
    /// </summary>
    static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    async static Task Wait(Node owner, double seconds) =>
        await owner.ToSignal(owner.GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    /// <summary>
    /// Stops the music, applies volume and mute, waits for the mixer to settle, and clears the
    /// capture buffer. It then restarts and seeks to 15 s, waits 0.45 s, and returns the largest
    /// absolute sample over both channels, or 0 if nothing was captured.
    /// </summary>
    async static Task<float> Level(Node owner, GameAudio audio, AudioEffectCapture capture,
        float volume, bool muted)
    {
        audio.StopMusic();
        audio.SetMusicVolume(volume);
        audio.SetMusicMuted(muted);
        await Wait(owner, 0.15);
        capture.ClearBuffer();
        audio.StartMusic();
        var player = audio.GetNode<AudioStreamPlayer>("MainMusic");
        player.Seek(15);
        await Wait(owner, 0.45);
        var frames = capture.GetBuffer(capture.GetFramesAvailable());
        return frames.Length == 0 ? 0 : frames.Max(frame => Math.Max(Math.Abs(frame.X), Math.Abs(frame.Y)));
    }

    async public static Task Run(Node owner, GameAudio audio)
    {
        // A fresh GUID per run keeps the settings file unique.
        string settings = "user://music-test-" + Guid.NewGuid() + ".cfg";
        int master = AudioServer.GetBusIndex("Master");
        bool previousMute = AudioServer.IsBusMute(master);
        int monitor = -1;
        try
        {
            // Keeps the test silent; the previous state is restored in finally.
            AudioServer.SetBusMute(master, true);
            using (var config = new ConfigFile())
            {
                config.SetValue("effects", "volume", 0.27f);
                config.SetValue("effects", "muted", true);
                config.Save(settings);
            }
            audio.Initialize(true, settings);
            // The file only has effects keys, so these must load as SFX settings while music falls
            // back to 0.4 unmuted.
            Check(Math.Abs(audio.Volume - 0.27f) < .001f && audio.Muted, "old SFX settings preserved");
            Check(Math.Abs(audio.MusicVolume - .4f) < .001f && !audio.MusicMuted, "music defaults");
            audio.SetMusicVolume(.31f); audio.SetMusicMuted(true); audio.SetVolume(.52f);
            // A second instance reading the same file proves the three setter calls were saved.
            var restored = new GameAudio();
            owner.AddChild(restored);
            restored.Initialize(true, settings);
            Check(Math.Abs(restored.Volume - .52f) < .001f && restored.Muted &&
                Math.Abs(restored.MusicVolume - .31f) < .001f && restored.MusicMuted, "independent settings persisted");
            owner.RemoveChild(restored);
            restored.Free();

            audio.StartMusic();
            var player = audio.GetNode<AudioStreamPlayer>("MainMusic");
            await Wait(owner, .1);
            Check(player.HasStreamPlayback() && player.StreamPaused, "start muted retains paused playback");
            audio.SetMusicMuted(false); audio.SetMusicVolume(1);
            player.Seek(10);
            await Wait(owner, .2);
            // Taken after seeking and playing; a later position that is greater shows the music
            // was not restarted.
            double position = player.GetPlaybackPosition();
            audio.StartMusic(); audio.Reset();
            using (var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/training/map.json")))
                audio.Load(JsonSerializer.Deserialize<ArenaMap>(doc.RootElement.GetProperty("map").GetRawText()));
            await Wait(owner, .15);
            Check(player.Playing && player.GetPlaybackPosition() > position, "repeat start/map load/SFX reset preserves music");
            audio.SetMusicMuted(true);
            await Wait(owner, .15);
            position = player.GetPlaybackPosition();
            audio.StartMusic();
            await Wait(owner, .2);
            // The position may drift by at most 0.05 s while muted.
            Check(Math.Abs(player.GetPlaybackPosition() - position) < .05, "mute pauses music without rewinding");
            audio.SetMusicMuted(false); await Wait(owner, .15);
            Check(player.GetPlaybackPosition() > position, "unmute resumes");
            audio.SetMuted(false); audio.Play("shoot"); audio.SetMuted(true);
            Check(player.Playing && !player.StreamPaused, "effects mute does not stop music");
            var stream = (AudioStreamOggVorbis)player.Stream;
            Check(stream.Loop && stream.GetLength() > 1, "decoded looping Ogg");
            // Starts 0.12 s before the end; after 0.5 s a position under 1 s means it wrapped.
            player.Play((float)(stream.GetLength() - .12));
            await Wait(owner, .5);
            Check(player.Playing && player.GetPlaybackPosition() < 1, "end of track loops to beginning");

            var controls = audio.BuildMusicControls();
            owner.AddChild(controls);
            var slider = controls.GetChildren().OfType<HSlider>().Single();
            var mute = controls.GetChildren().OfType<CheckButton>().Single();
            // A slider value of 45 must become a music volume of 0.45.
            slider.Value = 45; mute.ButtonPressed = true;
            Check(Math.Abs(audio.MusicVolume - .45f) < .001f && audio.MusicMuted, "music UI callbacks");
            Check(slider.FocusMode == Control.FocusModeEnum.None && mute.FocusMode == Control.FocusModeEnum.None,
                "music controls do not take gameplay focus");
            mute.ButtonPressed = false;

            // The new bus is appended, renamed and moved to index 1, then looked up again by name
            // because the move changes its index.
            AudioServer.AddBus(); monitor = AudioServer.BusCount - 1;
            AudioServer.SetBusName(monitor, "FiaMusicTest");
            AudioServer.MoveBus(monitor, 1);
            monitor = AudioServer.GetBusIndex("FiaMusicTest");
            // Routing music into the monitor bus lets the capture see only music output.
            AudioServer.SetBusSend(AudioServer.GetBusIndex(GameAudio.MusicBus), "FiaMusicTest");
            using var capture = new AudioEffectCapture { BufferLength = 1 };
            AudioServer.AddBusEffect(monitor, capture);
            float full = await Level(owner, audio, capture, 1, false);
            float half = await Level(owner, audio, capture, .5f, false);
            float muted = await Level(owner, audio, capture, 1, true);
            Check(full > .001f, $"music mixer is silent: {full}");
            // The half-volume peak must fall between 30% and 70% of full: full 0.8 needs half
            // within 0.24 to 0.56.
            Check(half > full * .3f && half < full * .7f, $"music volume fader: {full}/{half}");
            Check(muted < .00001f, "music mute output");
            audio.StopMusic();
            Check(!player.Playing, "music shutdown");
            GD.Print($"PASS main Ogg {stream.GetLength():F2}s, loop, no restart on map/reset, " +
                $"settings migration, separate SFX/music, focus-free UI, mixer full={full} half={half} muted={muted}");
        }
        catch (Exception error)
        {
            GD.PushError(error.ToString());
            owner.GetTree().Quit(1);
            // Skips the success exit; finally still runs first.
            return;
        }
        finally
        {
            audio.StopMusic(); audio.Reset();
            int music = AudioServer.GetBusIndex(GameAudio.MusicBus);
            // Sends music back to Master, replacing the temporary route.
            if (music >= 0) AudioServer.SetBusSend(music, "Master");
            if (monitor >= 0) AudioServer.RemoveBus(monitor);
            AudioServer.SetBusMute(master, previousMute);
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(settings));
        }
        // A short wait before quitting with success.
        await Wait(owner, .15);
        owner.GetTree().Quit(0);
    }
}
