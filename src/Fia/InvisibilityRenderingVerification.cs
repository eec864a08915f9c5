/*
 * Renders a character sprite normally, at ally alpha and as an enemy refraction effect over
 * checkerboard panels, then checks the captured viewport pixels. _Ready loads the sprite, builds a
 * team-tinted texture and starts Verify. _Draw paints the panels, and it also registers paint
 * callbacks on two draw layers, one for the effect and one for a wall rectangle. Verify waits for
 * a rendered frame and reads pixels at the same panel centres that _Draw used. It saves a PNG and
 * exits with code 0 on success, or with code 1 on any exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Godot;

namespace Fia;

public partial class InvisibilityRenderingVerification : Node2D
{
    private LegacySprite? _character;
    private Texture2D? _team;
    /// <summary>
    /// The two layers are added as children in this order, so their paint goes on top of this
    /// node's own _Draw output.
    /// </summary>
    private readonly WorldDrawLayer _effect = new(), _wall = new();

    public override void _Ready()
    {
        _character = LegacySprite.Load("res://assets/legacy/characters/0");
        _team = TeamPalette.Texture(_character.Actions[1].Frames[0], TeamPalette.Load()[2]);
        AddChild(_effect); AddChild(_wall);
        // The task is discarded because Verify catches every exception itself and ends the
        // process.
        _ = Verify();
    }

    public override void _Draw()
    {
        if (_character == null)
            return;
        DrawRect(new Rect2(0, 0, 1120, 800), new("102030"));
        DrawString(ThemeDB.FallbackFont, new(65, 110), "Character transparency / foreground occlusion", fontSize: 26);
        string[] labels = {"Background", "Normal", "Ally: 15/32 alpha", "Enemy: refraction"};
        // Panel centres are at x = 140, 400, 660 and 920. Panel 0 gets no sprite, so Verify uses
        // it as the reference background.
        for (int c = 0; c < 4; c++)
        {
            Vector2 b = new(140 + c * 260, 320);
            for (int y = -64; y < 64; y += 8)
                for (int x = -64; x < 64; x += 8)
                    DrawRect(new(b + new Vector2(x, y), new(8, 8)), (x + y) / 8 % 2 == 0 ? new("459bb7") : new("d3bc86"));
            DrawString(ThemeDB.FallbackFont, b + new Vector2(-80, 105), labels[c], fontSize: 16);
            var frame = _character.Actions[1].Frames[0];
            if (c == 1 || c == 2)
                DrawTexture(_team!, b + frame.Offset, new(1, 1, 1, c == 1 ? 1f : 15f / 32));
        }
        _effect.SetPaint((_, effect) =>
        {
            effect.Add(_character, new SnowView { action = 1, frame = 0 }, new(920, 320));
            _effect.Front(front => front.DrawRect(new(912, 280, 16, 8), new("32ef70")));
        });
        _wall.SetPaint((canvas, _) => canvas.DrawRect(new(900, 300, 40, 20), new("ef4269")));
    }

    private async Task Verify()
    {
        try
        {
            QueueRedraw();
            await ToSignal(GetTree().CreateTimer(.5), SceneTreeTimer.SignalName.Timeout);
            // Waiting for FramePostDraw makes sure the viewport texture holds a finished frame.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            using var image = GetViewport().GetTexture().GetImage();
            // Sums the absolute RGB differences. For example, pure red against black gives 1.
            double Distance(Color c, Color bg) => Mathf.Abs(c.R - bg.R) + Mathf.Abs(c.G - bg.G) + Mathf.Abs(c.B - bg.B);
            double normal = 0, alpha = 0;
            int changed = 0;
            for (int y = -64; y < 64; y++)
                for (int x = -64; x < 64; x++)
                {
                    var bg = image.GetPixel(140 + x, 320 + y);
                    normal += Distance(image.GetPixel(400 + x, 320 + y), bg);
                    alpha += Distance(image.GetPixel(660 + x, 320 + y), bg);
                    // Only the area above the wall (y < -20) is counted. The 16x8 front rectangle
                    // at 912..928, 280..288 is left out, so only refracted pixels count.
                    if (y < -20 && (x < -8 || x >= 8 || y < -40 || y >= -32) && Distance(image.GetPixel(920 + x, 320 + y), bg) > .01)
                        changed++;
                }
            // An ally alpha of 15/32 is about 0.47, so its total difference must fall between 35%
            // and 65% of the normal one.
            if (normal <= 0 || alpha < normal * .35 || alpha > normal * .65 || changed < 5)
                throw new($"Refraction pixels normal={normal} alpha={alpha} refracted={changed}");
            // The wall pixels must still match the ef4269 fill. This shows that the wall hides the
            // character.
            for (int y = 300; y < 320; y++)
                for (int x = 900; x < 940; x++)
                    if (Mathf.Abs(image.GetPixel(x, y).R - .9372549f) > .01 || Mathf.Abs(image.GetPixel(x, y).G - .25882354f) > .01)
                        throw new("Foreground occlusion failed");
            // The front rectangle must keep its 32ef70 fill on top of the sprite effect.
            for (int y = 280; y < 288; y++)
                for (int x = 912; x < 928; x++)
                    if (Mathf.Abs(image.GetPixel(x, y).G - .9372549f) > .01 || Mathf.Abs(image.GetPixel(x, y).R - .19607843f) > .01)
                        throw new("Front effect order failed");
            if (image.SavePng(ProjectSettings.GlobalizePath("res://../artifacts/stealth/invisibility-rendering.png")) != Error.Ok)
                throw new("Capture failed");
            GD.Print($"PASS character invisibility renderer: normal={normal:F2}, alpha={alpha:F2}, refracted pixels={changed}");
            GetTree().Quit();
        }
        catch (Exception e) { GD.PushError(e.ToString()); GetTree().Quit(1); }
    }

    public override void _ExitTree() { _team?.Dispose(); _character?.Dispose(); }
}
