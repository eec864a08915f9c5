/*
 * Draws the world overlay, the HUD and each player, shuts the game down, and runs three scripted
 * network checks that play real matches. DrawAfterWorld, DrawGameHud and DrawPlayer read the
 * shared _state snapshot and _playerId to decide what this viewer sees. Sprites that must stay
 * hidden from this viewer go to a RefractionSnow collector instead of being drawn. DrawPlayer
 * queues DrawPlayerEffects on the front layer. QuitCleanly and _ExitTree stop audio and release
 * resources. Each check joins a room, feeds input, waits on polled conditions, quits cleanly when
 * every round passes, and on any exception logs it, disconnects and quits with exit code 1.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Fia;

public partial class Main : Node2D
{
    /// <summary>
    /// Draws the snowball samples, the training visuals, the local aim marker and the pre-game or
    /// post-game banner, in that order, so later layers cover earlier ones.
    /// </summary>
    private void DrawAfterWorld(Node2D canvas, RefractionSnow refraction)
    {
        void DrawText(Vector2 at, string text, int size, Color tint) => canvas.DrawString(ThemeDB.FallbackFont, at, text, fontSize: size, modulate: tint);
        foreach (SnowView b in _snow.Samples(_snowSprite, _weapons.Sprite))
        {
            // Skips kind 14 samples in action 1 when the owner's team differs from the viewer's
            // team. If the owner is missing but the viewer is present, the teams compare as null
            // against a number, so the sample is skipped. If both are missing, null equals null
            // and the sample is drawn.
            if (b.kind == 14 && b.action == 1 && _state.players.FirstOrDefault(p => p.id == b.owner)?.team != _state.players.FirstOrDefault(p => p.id == _playerId)?.team) continue;
            Vector2 p = Origin + new Vector2(b.x, b.y);
            // Prefers the weapon sprite for the sample's kind and falls back to the plain snow
            // sprite; when neither exists, or action is negative, the circle fallback below is
            // used.
            LegacySprite s = _weapons.Sprite(b.kind) ?? _snowSprite;
            if (s != null && b.action >= 0)
            {
                if (b.kind == 6)
                {
                    // A missing viewer gets team -1, which matches no owner team, so kind 6 shots
                    // then always go to refraction.
                    int viewerTeam = _state.players.FirstOrDefault(q => q.id == _playerId)?.team ?? -1;
                    // Same-team kind 6 shots are drawn at 0.46875 opacity; shots from other teams
                    // are only handed to the refraction collector.
                    if (_state.players.FirstOrDefault(q => q.id == b.owner)?.team == viewerTeam) _characters.DrawSnow(canvas, s, b, p, 0.46875f);
                    else refraction.Add(s, b, p);
                }
                else _characters.DrawSnow(canvas, s, b, p);
            }
            else
            {
                // Fallback snowball: a bluish shadow offset by (2,3) with radius 7 under a white
                // disc of radius 6.
                canvas.DrawCircle(p + new Vector2(2, 3), 7, new Color("9eb9ca"));
                canvas.DrawCircle(p, 6, Colors.White);
            }
        }
        TrainingState training = _state.training;
        if (training != null)
        {
            // Training visuals, hazards and targets are drawn only while _state.training is set;
            // hazards reuse the snow sprite with their own action and frame.
            _trainingVisual.Draw(canvas, training, Origin, _elapsed);
            foreach (TrainingHazard h in training.hazards)
            {
                Vector2 p = Origin + new Vector2(h.x, h.y);
                _snowSprite?.DrawFrame(canvas, h.action, h.frame, p);
            }
            foreach (TrainingTarget t in training.targets) _weapons.DrawTrainingIce(canvas, t, Origin + new Vector2(t.x, t.y));
        }
        PlayerView me = _state.players.FirstOrDefault(p => p.id == _playerId);
        if (me is not null && _state.phase == "playing")
        {
            // The aim origin is 28 px above the player, using the entry in _positions when there
            // is one and the snapshot's x,y otherwise.
            Vector2 point = Origin + _positions.GetValueOrDefault(me.id, new Vector2(me.x, me.y)) + new Vector2(0, -28);
            Vector2 aimPoint = point + _aim * 40;
            if (_aimSprite != null)
            {
                // Frame length depends on _controls.Speed: 80, 50 or 20 ms for indices 0 to 2, and
                // any other index throws. Example: Speed 1 and _elapsed 0.23 s give 0.23/0.05 =
                // 4.6, so frame 4, wrapped by the action's frame count.
                double frameSeconds = new[] { 80, 50, 20 }[_controls.Speed] / 1000d;
                // Pin selects aim action 1, otherwise action 0.
                int action = _controls.Pin ? 1 : 0;
                _aimSprite.DrawFrame(canvas, action, (int)(_elapsed / frameSeconds) % _aimSprite.Actions[action].Frames.Length, aimPoint);
            }
            else
            {
                // Without an aim sprite, a ring of radius 5 at the aim point and a line from 20 px
                // out stand in for it.
                canvas.DrawArc(aimPoint, 5, 0, Mathf.Tau, 16, Blue, 2, false);
                canvas.DrawLine(point + _aim * 20, aimPoint, Blue);
            }
        }
        // The banner shows only outside play, when there is no result and no training, so it
        // covers the waiting and finished phases of normal matches.
        if (_state.phase != "playing" && _state.result is null && _state.training is null)
        {
            Rect2 box = new(290, 365, 540, 122);
            canvas.DrawRect(box, new Color(.03f, .07f, .13f, .93f));
            // In the finished phase, a negative winnerTeam means a draw; otherwise the team is
            // shown 1-based, so winnerTeam 0 reads TEAM 1 WINS.
            string heading = _state.phase == "finished" ? _state.winnerTeam < 0 ? "DRAW" : $"TEAM {_state.winnerTeam + 1} WINS" : "THE SNOWFIELD IS READY";
            DrawText(new Vector2(325, 410), heading, 24, Ink);
            DrawText(new Vector2(325, 444), _state.phase == "finished" ? "Waiting room: change teams, prepare and play again." : "Open another client and connect to the same server.", 16, Muted);
        }
    }

    /// <summary>
    /// Fills the 176 px left sidebar with title, remaining time, control mode and speed, inventory
    /// and the player's upgrade levels.
    /// </summary>
    private void DrawGameHud(Node2D canvas, RefractionSnow refraction)
    {
        void DrawText(Vector2 at, string text, int size, Color tint) => canvas.DrawString(ThemeDB.FallbackFont, at, text, fontSize: size, modulate: tint);
        canvas.DrawRect(new Rect2(0, 0, 176, 800), new Color("101c2b"));
        DrawText(new Vector2(16, 32), "FINAL ICE AGE", 18, Ink);
        // More than 10,000,000 remaining ticks is shown as no time limit. Otherwise seconds =
        // ticks / tickRate, with tickRate floored at 1 and the result clamped at 0. Example: 1800
        // ticks at 60 gives 30.
        DrawText(new Vector2(16, 64), _state.remainingTicks > 10000000 ? "시간 제한 없음" : $"남은 시간 {Math.Max(0, _state.remainingTicks / Math.Max(1, _state.tickRate))}초", 15, Ink);
        // Speed is shown 1-based.
        DrawText(new Vector2(16, 93), $"{_controls.Mode} · {_controls.Speed + 1}", 13, Blue);
        _items.DrawInventory(canvas, _state.players.FirstOrDefault(p => p.id == _playerId), _state.tickRate, !_settingsOpen);
        // The level lines are hidden while settings are open; the same flag is passed to
        // DrawInventory.
        if (!_settingsOpen)
        {
            PlayerView me = _state.players.FirstOrDefault(p => p.id == _playerId);
            if (me is not null)
            {
                DrawText(new Vector2(16, 482), $"이동 {me.moveLevel}  채취 {me.pickLevel}", 13, Muted);
                DrawText(new Vector2(16, 506), $"크기 {me.snowLevel}  사거리 {me.rangeLevel}", 13, Muted);
                DrawText(new Vector2(16, 530), $"탄속 {me.snowSpeedLevel}", 13, Muted);
            }
        }
    }

    /// <summary>
    /// Draws one player's shadow, local ring and body, then defers name, gauges and item effects to
    /// the front layer so they sit above other world drawing.
    /// </summary>
    private void DrawPlayer(Node2D canvas, RefractionSnow refraction, PlayerView p)
    {
        bool invisible = p.invisibleTicks > 0;
        // An invisible player counts as a hidden enemy only when their team differs from the
        // viewer's; a missing viewer gets team -1.
        bool hiddenEnemy = invisible && p.team != (_state.players.FirstOrDefault(v => v.id == _playerId)?.team ?? -1);
        Vector2 pos = Origin + _positions.GetValueOrDefault(p.id, new Vector2(p.x, p.y));
        // Team index is clamped to 0..7 before indexing the team colour table.
        Color color = LobbyPanel.TeamColors[Math.Clamp(p.team, 0, 7)];
        if (!hiddenEnemy) canvas.DrawCircle(pos + new Vector2(3, 5), 17, new Color(.1f, .2f, .3f, .15f));
        if (p.id == _playerId) canvas.DrawArc(pos, 23, 0, Mathf.Tau, 32, new Color("ffffff"), 2, true);
        LegacySprite sprite = _characters.Sprite(p.characterId) ?? _sprite;
        // A sprite is drawn when the player has a live action, or when an entry in _animations can
        // supply one while action is negative.
        bool drawn = sprite != null && (p.action >= 0 || _animations.ContainsKey(p.id));
        // Shock flashes for 120 ticks after shockTick, on for 3 ticks and off for 3. Example: 7
        // ticks later gives 7/3 = 2, even, so shocked; 10 ticks gives 3, odd, so not.
        bool shocked = p.shockTick >= 0 && _state.tick - p.shockTick < 120 && ((_state.tick - p.shockTick) / 3) % 2 == 0;
        if (drawn)
        {
            if (p.action >= 0)
            {
                int action = p.action;
                int frame = p.frame;
                // For the local player, when playing, not frozen and with action below 8, the pose
                // comes from client prediction rather than the server.
                if (p.id == _playerId && !p.frozen && p.action < 8 && _state.phase == "playing")
                {
                    // Moving adds 4 to the facing. A bot keeps the server's facing as action % 4;
                    // a human uses the control facing. Standing still also resets the frame to 0.
                    action = (_prediction.Moved ? 4 : 0) + (_bot ? p.action % 4 : _controls.Facing);
                    if (!_prediction.Moved) frame = 0;
                }
                // Hidden enemies are never drawn directly; only their action and frame go to the
                // refraction collector.
                if (hiddenEnemy) refraction.Add(sprite, new() { action = action, frame = frame }, pos);
                else _characters.DrawCharacter(canvas, sprite, p.characterId, p.team, action, frame, pos, shocked, invisible ? .46875f : 1);
            }
            else
            {
                (int action, double since) = _animations[p.id];
                // With a negative action, the frame is computed from the stored animation start
                // time, and FrameIndex also gets whether hp is above 0.
                _characters.DrawCharacter(canvas, sprite, p.characterId, p.team, action, sprite.FrameIndex(action, since, p.hp > 0), pos, shocked);
            }
        }
        else
        {
            // Without a sprite, the body is a team-coloured disc, muted at 0 hp, with a small
            // white disc pushed 7 px along the aim direction.
            canvas.DrawCircle(pos, 16, p.hp > 0 ? color : Muted);
            canvas.DrawCircle(pos + new Vector2(p.aimX, p.aimY) * 7, 6, Colors.White);
        }
        ((WorldDrawLayer)canvas).Front(front => DrawPlayerEffects(front, p, pos, drawn, color, hiddenEnemy));
    }

    /// <summary>
    /// Item, character, ice and reward effects are drawn even for hidden enemies, with rewards told
    /// about the hiding; labels and gauges below are skipped for them.
    /// </summary>
    private void DrawPlayerEffects(Node2D canvas, PlayerView p, Vector2 pos, bool drawn, Color color, bool hiddenEnemy)
    {
        void Text(Vector2 at, string text, int size, Color tint) => canvas.DrawString(ThemeDB.FallbackFont, at, text, fontSize: size, modulate: tint);
        _items.DrawEffects(canvas, pos, p, _state);
        _characters.DrawEffect(canvas, pos, p, _state);
        _weapons.DrawIce(canvas, p, pos);
        _items.DrawRewards(canvas, pos, p, _state, hiddenEnemy);
        if (hiddenEnemy) return;
        if (p.slowed) Text(pos + new Vector2(-25, 32), "SLOWED", 11, new Color("75502d"));
        // The name sits higher for drawn sprites, -76, and higher still with an active combo,
        // -112; the fallback disc uses -32.
        Text(pos + new Vector2(-30, drawn ? (p.combo > 0 ? -112 : -76) : -32), $"{p.name} T{p.team + 1}", 13, new Color("233b54"));
        if (p.action >= 0)
        {
            _characterGauge.Draw(canvas, p, pos);
        }
        // With a negative action, hp pips are drawn, one per max hp, 10 px apart starting at -10.
        // The count uses the player's maxHp when positive, else the match value. Filled pips are
        // those below the current hp.
        if (p.action < 0) for (int i = 0; i < (p.maxHp > 0 ? p.maxHp : _state.maxHp); i++) canvas.DrawCircle(pos + new Vector2(-10 + i * 10, drawn ? (p.combo > 0 ? -102 : -66) : -22), 3, i < p.hp ? color.Darkened(.3f) : new Color("91a4b4"));
    }

    public override void _Notification(int what)
    {
        // A window close request starts the shutdown without awaiting it, so the notification
        // returns at once.
        if (what == NotificationWMCloseRequest) _ = QuitCleanly(false);
    }

    /// <summary>
    /// _shuttingDown makes repeat calls return early. The optional 0.5 s wait lets a final sound
    /// play, and the 0.15 s wait after stopping audio comes before the tree quits.
    /// </summary>
    private async Task QuitCleanly(bool finishSound = false)
    {
        if (_shuttingDown) return;
        _shuttingDown = true;
        if (finishSound) await ToSignal(GetTree().CreateTimer(.5), SceneTreeTimer.SignalName.Timeout);
        _audio.StopMusic();
        _audio.Reset();
        await ToSignal(GetTree().CreateTimer(.15), SceneTreeTimer.SignalName.Timeout);
        GetTree().Quit();
    }

    /// <summary>
    /// Runs on leaving the tree: marks _exiting, silences audio, disposes sprites and helpers, then
    /// disconnects. The fields using ?. may be null; the other helpers are assumed set.
    /// </summary>
    public override void _ExitTree()
    {
        _exiting = true;
        _audio.StopMusic();
        _audio.Reset();
        _mapVisual?.Dispose();
        _sprite?.Dispose();
        _snowSprite?.Dispose();
        _aimSprite?.Dispose();
        _trainingVisual?.Dispose();
        _characterGauge?.Dispose();
        _weapons.Dispose();
        _items.Dispose();
        _characters.Dispose();
        _network.Disconnect();
    }

    /// <summary>
    /// Plays two rounds, combo then gem, with 3 players in the room. Each round picks up item kind
    /// 9, equips it, fires every shot, checks the reward, finishes, rematches and checks the reset.
    /// </summary>
    private async Task VerifyRewardsNetwork()
    {
        try
        {
            await Connect("join", _joinRoom, "Rewards verification", "");
            await RewardsUntil(() => _state.players.Length == 3, "join");
            foreach (string mode in new[] { "combo", "gem" })
            {
                await _network.Prepare(true);
                await RewardsUntil(() => _state.phase == "playing", "start");
                await RewardsUntil(() => _state.items.Any(i => i.kind == 9), "fixture");
                // The combo round expects 3 pickups stacked in one slot; the gem round expects 1.
                int count = mode == "combo" ? 3 : 1;
                // RewardsInput's x is held at 1 to walk onto the fixture and reset to 0 to
                // stop.
                await RewardsInput(false, 1f);
                await RewardsUntil(() => RewardsSelf().inventory.Any(s => s.kind == 9 && s.count == count), "pickup");
                await RewardsInput(false, 0f);
                // One use per stacked count moves the whole stack into the equipped slot.
                int slot = Array.FindIndex(RewardsSelf().inventory, s => s.kind == 9);
                for (int i = 0; i < count; i++) await UseInventory(slot);
                await RewardsUntil(() => RewardsSelf().equipped.count == count, "equip");
                for (int i = 0; i < count; i++)
                {
                    // Each shot is press, wait for a firing action (8 or above), release. The next
                    // wait requires the equipped count to drop by one, so with count 3 the first
                    // shot waits for 2, then 1, then 0.
                    await RewardsInput(true, 0); await RewardsUntil(() => RewardsSelf().action >= 8, "shoot start"); await RewardsInput(false, 0);
                    await RewardsUntil(() => RewardsSelf().equipped.count == count - i - 1 && RewardsSelf().action < 8, "shoot done");
                }
                if (mode == "combo")
                {
                    // A combo of 2 is expected after the three shots; the next wait requires it to
                    // expire back to 0 before the round can finish.
                    await RewardsUntil(() => RewardsSelf().combo == 2, "combo");
                    await Shot("combo");
                    await RewardsUntil(() => RewardsSelf().combo == 0, "combo expiry");
                }
                else
                {
                    await RewardsUntil(() => _state.items.Any(i => i.kind == 15), "drop");
                    // Walking onto the dropped kind 15 item must raise gemMoney to 10 before input
                    // stops.
                    await Shot("gem-drop"); await RewardsInput(false, 1f); await RewardsUntil(() => RewardsSelf().gemMoney == 10, "gem award");
                    await RewardsInput(false, 0f); await Shot("gem-collected");
                }
                await RewardsUntil(() => _state.phase == "finished", "finish");
                await Shot(mode + "-results");
                await _network.Rematch();
                await RewardsUntil(() => _state.phase == "waiting", "reset");
                // After the rematch, gems and combo must both be back at 0, or the check throws.
                if (RewardsSelf().gems != 0 || RewardsSelf().combo != 0) throw new Exception("Reward reset");
                GD.Print("PASS Godot rewards " + mode + ": pickup, fire, rendering, results, reset");
            }
            await QuitCleanly(false);
        }
        catch (Exception error) { GD.PushError(error.ToString()); await _network.Disconnect(); GetTree().Quit(1); }
    }

    /// <summary>
    /// Tests kinds 9, 8, 10 and 11 in turn: pick up 2, equip, return with the Shift slot, re-equip,
    /// then fire with no snow. It checks the blast, saves a screenshot and checks the effect on
    /// both other players and the reset.
    /// </summary>
    private async Task VerifySpecialNetwork()
    {
        try
        {
            await Connect("join", _joinRoom, "Special verification", "");
            await SpecialUntil(() => _state.players.Length == 3, "join");
            foreach (int kind in new[] { 9, 8, 10, 11 })
            {
                await _network.Prepare(true);
                await SpecialUntil(() => _state.phase == "playing", "start");
                await SpecialUntil(() => _state.items.Any(i => i.kind == kind), "fixture ready");
                await SpecialInput(false, 1f);
                await SpecialUntil(() => SpecialSelf().inventory.Any(s => s.kind == kind && s.count == 2), "pickup");
                await SpecialInput(false, 0f); await Wait(.1);
                int slot = Array.FindIndex(SpecialSelf().inventory, s => s.kind == kind);
                await UseInventory(slot);
                await SpecialUntil(() => SpecialSelf().equipped.count == 1, "equip");
                await UseInventory(InventoryControls.Slot(Key.Shift));
                await SpecialUntil(() => SpecialSelf().equipped.count == 0, "return");
                await UseInventory(slot); await SpecialUntil(() => SpecialSelf().equipped.count == 1, "reequip");
                // Ammo must be 0 here, so the special item fires on its own without loaded snow.
                SpecialRequire(SpecialSelf().ammo == 0, "no snow");
                // Firing waits until no player is marked safe.
                await SpecialUntil(() => _state.players.All(p => !p.safe), "safety");
                await SpecialInput(true, 0);
                // The blast must show in the client's own samples at frame 2 or later; kinds 10
                // and 11 also wait for a lock loop or an ice shell.
                await SpecialUntil(() => _snow.Samples(_snowSprite, _weapons.Sprite).Any(b => b.kind == kind && b.action == 1 && b.frame >= 2), "rendered blast");
                if (kind == 10) await SpecialUntil(() => _snow.Samples(_snowSprite, _weapons.Sprite).Any(b => b.kind == 10 && b.action == 2), "lock loop");
                if (kind == 11) await SpecialUntil(() => _state.players.Any(p => p.frozen && p.iceAction == 1), "ice shell");
                // Waiting for FramePostDraw makes the captured image contain a frame drawn after
                // the blast condition was met.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using (Image image = GetViewport().GetTexture().GetImage())
                {
                    string capture = ProjectSettings.GlobalizePath($"res://../artifacts/special/{kind}.png");
                    SpecialRequire(image.SavePng(capture) == Error.Ok, "capture");
                    GD.Print("FIA_SPECIAL_CAPTURE " + capture);
                }
                await SpecialInput(false, 0);
                // Required effect on every other player: kind 9 hp 4, kind 10 slowed, kind 11
                // frozen, kind 8 shocked with moveLevel 0.
                await SpecialUntil(() => _state.players.Where(p => p.id != _playerId).All(p =>
                    kind == 9 ? p.hp == 4 : kind == 10 ? p.slowed : kind == 11 ? p.frozen : p.shockTick >= 0 && p.moveLevel == 0), "area effect");
                SpecialRequire(SpecialSelf().ammo == 0 && SpecialSelf().equipped.count == 0, "consumption");
                // Tells damage from level reset apart: after kind 9 the others keep moveLevel 1,
                // after other kinds they keep hp 5.
                SpecialRequire(_state.players.Where(p => p.id != _playerId).All(p => kind == 9 ? p.moveLevel == 1 : p.hp == 5), "damage/reset distinction");
                await SpecialUntil(() => _state.phase == "finished", "finished");
                await _network.Rematch();
                await SpecialUntil(() => _state.phase == "waiting", "waiting");
                // After the rematch, inventory counts must be zero and no shock, freeze or slow
                // may remain on anyone.
                SpecialRequire(SpecialSelf().inventory.All(s => s.count == 0) && _state.players.All(p => p.shockTick == -1 && !p.frozen && !p.slowed), "round reset");
                GD.Print($"PASS Godot special kind={kind}: pickup, equip/Shift, independent shot, rendered blast, two targets, reset");
            }
            await QuitCleanly(false);
        }
        catch (Exception error) { GD.PushError(error.ToString()); await _network.Disconnect(); GetTree().Quit(1); }
    }

    /// <summary>
    /// Tests kinds 14, 6 and 5. Kind 5 is used directly and must not be consumed twice while
    /// active; kinds 14 and 6 go through equip, Shift return, firing, impact and damage checks.
    /// </summary>
    private async Task VerifyStealthNetwork()
    {
        try
        {
            await Connect("join", _joinRoom, "Stealth verification", "");
            await StealthUntil(() => _state.players.Length == 3, "join");
            foreach (int kind in new[] { 14, 6, 5 })
            {
                await _network.Prepare(true);
                await StealthUntil(() => _state.phase == "playing", "start");
                await StealthUntil(() => _state.items.Any(i => i.kind == kind), "fixture");
                await StealthInput(false, 1f);
                await StealthUntil(() => StealthSelf().inventory.Any(s => s.kind == kind && s.count == 2), "pickup");
                await StealthInput(false, 0f); await Wait(.1);
                int slot = Array.FindIndex(StealthSelf().inventory, s => s.kind == kind);
                await UseInventory(slot);
                if (kind == 5)
                {
                    await StealthUntil(() => StealthSelf().invisibleTicks > 0, "invisibility active");
                    await Shot("invisible-self");
                    await UseInventory(slot); await Wait(.2);
                    // Of the 2 picked up, a second use while invisible must leave 1 in the slot.
                    if (StealthSelf().inventory[slot].count != 1) throw new Exception("Active invisibility consumed twice");
                    await StealthUntil(() => StealthSelf().invisibleTicks == 0, "expiry");
                    await Shot("invisible-expired");
                    await StealthUntil(() => _state.phase == "finished", "finish");
                    await _network.Rematch();
                    await StealthUntil(() => _state.phase == "waiting", "reset");
                    if (_state.players.Any(p => p.invisibleTicks != 0)) throw new Exception("Invisibility reset");
                    GD.Print("PASS Godot stealth kind=5: inventory, duplicate denial, expiry, reset");
                }
                else
                {
                    await StealthUntil(() => StealthSelf().equipped.count == 1, "equip");
                    await UseInventory(InventoryControls.Slot(Key.Shift));
                    await StealthUntil(() => StealthSelf().equipped.count == 0, "return");
                    await UseInventory(slot);
                    await StealthUntil(() => StealthSelf().equipped.count == 1, "reequip");
                    if (kind == 6)
                    {
                        // Kind 6 first needs a snow pickup, ammo 1, and that pickup action must
                        // end, below 8, before the real shot.
                        await StealthInput(true, 0);
                        await StealthUntil(() => StealthSelf().ammo == 1, "snow");
                        await StealthInput(false, 0);
                        await StealthUntil(() => StealthSelf().action < 8, "pickup complete");
                    }
                    await StealthUntil(() => _state.players.All(p => !p.safe), "safety");
                    await StealthInput(true, 0);
                    if (kind == 14)
                    {
                        // The owner must still see the buried kind 14 sample, since DrawAfterWorld
                        // hides it only from other teams.
                        await StealthUntil(() => _snow.Samples(_snowSprite, _weapons.Sprite).Any(b => b.kind == 14 && b.action == 1), "buried owner view");
                        await Shot("trap-buried");
                    }
                    else
                    {
                        // An even action on a kind 6 sample marks the flight pose the friendly
                        // view draws semi-transparent.
                        await StealthUntil(() => _snow.Samples(_snowSprite, _weapons.Sprite).Any(b => b.kind == 6 && b.action % 2 == 0), "friendly refraction flight");
                        await Shot("refraction-friendly");
                    }
                    await StealthInput(false, 0);
                    await StealthUntil(() => _state.impacts.Any(e => e.kind == kind), "impact");
                    if (kind == 14)
                    {
                        await StealthUntil(() => _snow.Samples(_snowSprite, _weapons.Sprite).Any(b => b.kind == 14 && b.action == 3), "trap blast");
                        await Shot("trap-burst");
                    }
                    // Some other player must drop to hp 4; ammo and equipped must then both be 0.
                    await StealthUntil(() => _state.players.Any(p => p.id != _playerId && p.hp == 4), "damage");
                    if (StealthSelf().ammo != 0 || StealthSelf().equipped.count != 0) throw new Exception("Stealth consumption");
                    await StealthUntil(() => _state.phase == "finished", "finish");
                    await _network.Rematch();
                    await StealthUntil(() => _state.phase == "waiting", "reset");
                    // After the rematch, no snowballs or impacts may remain.
                    if (_state.snowballs.Length != 0 || _state.impacts.Length != 0) throw new Exception("Stealth reset");
                    GD.Print($"PASS Godot stealth kind={kind}: inventory, Shift, original animation, damage, reset");
                }
            }
            await QuitCleanly(false);
        }
        catch (Exception error) { GD.PushError(error.ToString()); await _network.Disconnect(); GetTree().Quit(1); }
    }
}
