/*
 * Drives the training user interface end to end as an automated check, pressing buttons, waiting
 * on network state and taking screenshots at each step. It first pages through the guide and
 * reaches the hall and training menu, then runs four courses in turn. Each course connects, starts
 * from the briefing, plays, retries and exits back to the hall. Any exception ends the run with
 * exit code 3, while a full pass quits with code 0.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fia;
using Godot;

public partial class Main
{
    async Task VerifyTrainingNetwork()
    {
        try
        {
            _entry.ShowStage("guide");
            await Shot("01-guide");
            // The guide's single rich text label must fit within 400 pixels of width before paging
            // starts.
            SelectionRequire(Descendants(_entry).OfType<RichTextLabel>().Single().Size.X <= 400f, "guide text bounds");
            // Six presses of the next button move the guide from page 1 to page 7, so the check
            // after the loop expects "7/7". Each page's content height is checked against the
            // label so no page clips.
            for (var page = 0; page < 6; page++)
            {
                PressButton(_entry, "다음");
                // Waiting one process frame lets the label lay out the new page before its content
                // height is read.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var label = Descendants(_entry).OfType<RichTextLabel>().Single();
                SelectionRequire(label.GetContentHeight() <= label.Size.Y, "guide page clipping");
            }
            SelectionRequire(Descendants(_entry).OfType<Label>().Any(l => l.Text.Contains("7/7")), "guide last page");
            await Shot("guide-last-page");
            PressButton(_entry, "이전");
            SelectionRequire(Descendants(_entry).OfType<Label>().Any(l => l.Text.Contains("6/7")), "guide previous page");
            PressButton(_entry, "건너뛰기 / 홀로");
            SelectionRequire(_entry.Stage == "hall", "guide skip to hall");
            PressButton(_entry, "훈련장");
            SelectionRequire(_entry.Stage == "training-select", "hall training menu");
            await Shot("02-selection");
            foreach (var course in new[] { "tutorial", "angle", "timing", "dodge" })
            {
                // The state and sequence counters are reset for each course, so values left from
                // the previous course cannot satisfy the waits below.
                _state = new(); _sequence = 0; _itemSequence = 0; _trainingRound = -1;
                _trainingSession = true; _connecting = true;
                // The finally block clears the connecting flag even when the training connection
                // throws.
                try
                {
                    await _network.ConnectTraining(_server.Text, course);
                    _entry.ShowStage("rooms");
                }
                finally { _connecting = false; }
                // This waits until the server has sent training data, because the later checks
                // read it.
                await WaitForTraining(() => _state.training != null);
                SelectionRequire(_state.players.Length == 1, "single player");
                SelectionRequire(_state.training.status == "briefing", "briefing");
                await Shot(course + "-briefing");
                await VerifyStableSoundControls(course + " briefing");
                PressButton(_trainingPanel, "시작");
                await WaitForTraining(() => _state.phase == "playing");
                await VerifyStableSoundControls(course + " active");
                if (course == "tutorial")
                {
                    SelectionRequire(!_state.training.autoAmmo, "intro supply stays normal");
                    await WaitForGaugeSnow(0);
                    // Up to 500 inputs are sent at about one every sixtieth of a second, and the
                    // loop stops early once the status leaves "active". The sequence number rises
                    // by one for each input sent.
                    for (var frame = 0; frame < 500 && _state.training.status == "active"; frame++)
                    {
                        await _network.Input(_sequence++, 0f, 1f, 0f, 1f, false);
                        await ToSignal(GetTree().CreateTimer(1.0 / 60.0), SceneTreeTimer.SignalName.Timeout);
                    }
                    await WaitForTraining(() => _state.training.status == "passed");
                    await Shot("03-movement-passed");
                    PressButton(_trainingPanel, "다음 단계");
                    // Pressing the next stage button must move the tutorial to stage 1, where the
                    // same start and play steps repeat with the last input flag set to true.
                    await WaitForTraining(() => _state.training.stage == 1);
                    PressButton(_trainingPanel, "시작");
                    await WaitForTraining(() => _state.phase == "playing");
                    for (var frame = 0; frame < 500 && _state.training.status == "active"; frame++)
                    {
                        await _network.Input(_sequence++, 0f, 0f, 0f, 1f, true);
                        await ToSignal(GetTree().CreateTimer(1.0 / 60.0), SceneTreeTimer.SignalName.Timeout);
                    }
                    await WaitForTraining(() => _state.training.status == "passed");
                    await WaitForGaugeSnow(1);
                    await Shot("04-pick-passed");
                }
                else
                {
                    // Courses other than the tutorial must report automatic ammunition and show a
                    // gauge value of 3 before the two shots.
                    SelectionRequire(_state.training.autoAmmo, "training automatic supply flag");
                    await WaitForGaugeSnow(3);
                    await ShootOnce(); await ShootOnce();
                    // The dodge course is ready once hazards exist, and the other courses are
                    // ready once targets exist.
                    await WaitForTraining(() => course == "dodge" ? _state.training.hazards.Length != 0 : _state.training.targets.Length != 0);
                    await Shot(course + "-active");
                    await RenderDrawings(course);
                    GD.Print("PASS training ammunition HUD and two ordinary Space shots without pickup: " + course);
                }
                PressButton(_trainingPanel, "다시 하기");
                await WaitForTraining(() => _state.training.status == "briefing");
                // A retry must return to the briefing with the score reset to zero.
                SelectionRequire(_state.training.score == 0, "retry score reset");
                await VerifyStableSoundControls(course + " retry briefing");
                PressButton(_trainingPanel, "훈련 종료");
                // Ending training must both drop the network connection and return the entry
                // screen to the hall, so the next course starts from a clean state.
                await WaitForTraining(() => !_network.Connected && _entry.Stage == "hall");
            }
            GD.Print("PASS Godot training: guide pages/skip/reentry, selection, four maps, actual movement/pickup/next, NPC/hazard rendering, retry/exit");
            GetTree().Quit(0);
        }
        catch (Exception ex)
        {
            // Every failure from the steps above lands here, and the process exits with code 3 so
            // an outside runner can tell it apart from a pass.
            GD.PushError("TRAINING VERIFY: " + ex);
            GetTree().Quit(3);
        }
    }
}
