/*
 * Renders a snowball sprite four ways over a checkerboard: background only, opaque, at 15/32
 * alpha, and through a screen-refraction shader. It then checks the captured viewport pixels to
 * confirm each way changed the picture as expected. RefractionSnow keeps a list of frames and
 * draws them with a canvas shader that shifts the screen texture sideways by an amount read from
 * the sprite's blue channel. RefractionVerification owns one RefractionSnow as a child and refills
 * it on every redraw. Its async check waits for a rendered frame, compares pixel regions, saves a
 * PNG and quits with exit code 0 or 1.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace Fia;

public partial class RefractionSnow : Node2D
{
    public int Count => _frames.Count;
    private ShaderMaterial? _material;
    /// <summary>
    /// Each entry pairs one frame with the point it is drawn at; the frame's own offset is added
    /// only at draw time.
    /// </summary>
    private readonly System.Collections.Generic.List<(LegacySprite.Frame Frame, Vector2 At)> _frames = new();
    public override void _Ready()
    {
        // The shader rounds the blue channel of this texel and of the texel to its right to 0..31.
        // Their difference is a horizontal shift in texels, clamped to the texture width, and the
        // screen is sampled that far over, scaled by world_scale, keeping the sprite's alpha.
        // Example: 16 here and 19 to the right shift the sample 3 pixels right.
        _material = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code="""

shader_type canvas_item;
render_mode unshaded;
uniform sampler2D background : hint_screen_texture, repeat_disable, filter_nearest;
uniform float world_scale=1.0;
void fragment(){
    vec4 pixel=texture(TEXTURE,UV);
    vec2 next_uv=vec2(min(UV.x+TEXTURE_PIXEL_SIZE.x,1.0-TEXTURE_PIXEL_SIZE.x*0.5),UV.y);
    float delta=floor(texture(TEXTURE,next_uv).b*31.0+0.5)-floor(pixel.b*31.0+0.5);
    float x=UV.x/TEXTURE_PIXEL_SIZE.x-0.5;
    float displaced=clamp(x+delta,0.0,1.0/TEXTURE_PIXEL_SIZE.x-1.0);
    COLOR=vec4(texture(background,SCREEN_UV+vec2(displaced-x,0.0)*SCREEN_PIXEL_SIZE*world_scale).rgb,pixel.a);
}
"""
            }
        };
        Material = _material;
    }
    public void Clear()
    {
        _frames.Clear();
        QueueRedraw();
    }
    public void Add(LegacySprite sprite, SnowView ball, Vector2 at)
    {
        var frames = sprite.Actions[ball.action].Frames;
        // An out-of-range frame number sticks to the first or last frame, e.g. frame 7 of a
        // 4-frame action draws frame 3; an action with no frames makes Math.Clamp throw because
        // max falls below min.
        _frames.Add((frames[Math.Clamp(ball.frame, 0, frames.Length - 1)], at));
        QueueRedraw();
    }
    public override void _Draw()
    {
        // The screen-pixel offset is multiplied by the node's global X scale so the shift grows
        // with zoom.
        _material?.SetShaderParameter("world_scale", GlobalScale.X);
        foreach (var item in _frames)
            DrawTexture(item.Frame.Texture, item.At + item.Frame.Offset);
    }
    public override void _ExitTree()
    {
        // The shader is read before the material is disposed so both objects created in _Ready get
        // released.
        var shader = _material?.Shader;
        _material?.Dispose();
        shader?.Dispose();
    }
}

public partial class RefractionVerification : Node2D
{
    private readonly RefractionSnow _effect = new();
    private LegacySprite? _snow;
    public override void _Ready()
    {
        _snow = LegacySprite.Load("res://assets/legacy/snowball");
        // As a child it draws after this node, so the refracted snowball lands on top of the
        // fourth checkerboard.
        AddChild(_effect, false, InternalMode.Disabled);
        // The task is discarded; Verify catches its own exceptions and ends the program either
        // way.
        _ = Verify();
    }
    public override void _Draw()
    {
        if (_snow == null) return;
        DrawRect(new Rect2(0,0,1120,800), new Color("102030"));
        DrawString(ThemeDB.FallbackFont, new Vector2(65, 110), "Original snow / team alpha / enemy refraction", HorizontalAlignment.Left, -1, 26);
        string[] labels = { "Background", "Normal", "Ally: 15/32 alpha", "Enemy: refraction" };
        for (int cell = 0; cell < 4; ++cell)
        {
            var at = new Vector2(140 + cell * 260, 320);
            // Sixteen by sixteen squares of 8 pixels fill a 128-pixel block centred on the cell;
            // the alternating colours give the refraction visible edges to displace.
            for (int y = -64; y < 64; y += 8)
                for (int x = -64; x < 64; x += 8)
                    DrawRect(new Rect2(at + new Vector2(x,y), new Vector2(8,8)), ((x + y) / 8) % 2 == 0 ? new Color("459bb7") : new Color("d3bc86"));
            DrawString(ThemeDB.FallbackFont, at + new Vector2(-80,105), labels[cell], HorizontalAlignment.Left, -1, 16);
            var frame = _snow.Actions[8].Frames[0];
            // Cell 0 stays bare as the reference, and cell 3 is drawn only by the child effect.
            if (cell == 1 || cell == 2) DrawTexture(frame.Texture, at + frame.Offset, new Color(1,1,1,cell == 1 ? 1 : .46875f));
        }
        // Cleared first so repeated redraws keep exactly one refracted sprite instead of stacking
        // copies.
        _effect.Clear();
        _effect.Add(_snow, new SnowView { kind = 6, action = 8, frame = 0 }, new Vector2(920, 320));
    }
    private async Task Verify()
    {
        try
        {
            QueueRedraw();
            // The timer lets loading and the first draws settle, and FramePostDraw ensures the
            // captured image holds a finished frame.
            await ToSignal(GetTree().CreateTimer(.5), SceneTreeTimer.SignalName.Timeout);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            using var image = GetViewport().GetTexture().GetImage();
            double baseline = 0, fullAlpha = 0; int changed = 0;
            // Each offset in the 128 by 128 block is compared against the same offset in the
            // background cell using the summed RGB difference.
            for (int y = -64; y < 64; ++y) for (int x = -64; x < 64; ++x)
            {
                var bg = image.GetPixel(140 + x, 320 + y);
                double Distance(Color c) => Math.Abs(c.R-bg.R)+Math.Abs(c.G-bg.G)+Math.Abs(c.B-bg.B);
                baseline += Distance(image.GetPixel(400 + x, 320 + y));
                fullAlpha += Distance(image.GetPixel(660 + x, 320 + y));
                if (Distance(image.GetPixel(920 + x, 320 + y)) > .01) ++changed;
            }
            // At 15/32 alpha the blended cell should differ from the background by about 0.47 of
            // the opaque difference, so 0.35 to 0.65 is accepted. A zero baseline means the sprite
            // never drew, and fewer than 5 changed pixels means the refraction moved nothing.
            if (baseline <= 0 || fullAlpha < baseline * .35 || fullAlpha > baseline * .65 || changed < 5)
                throw new Exception($"Refraction pixels normal={baseline} alpha={fullAlpha} refracted={changed}");
            Error saved = image.SavePng(ProjectSettings.GlobalizePath("res://../artifacts/stealth/rendering.png"));
            if (saved != Error.Ok) throw new Exception("Capture failed");
            GD.Print($"PASS refraction renderer: normal={baseline:F2}, alpha={fullAlpha:F2}, refracted pixels={changed}");
            // Exit code 0 marks a pass; the catch below quits with 1 after logging the exception.
            GetTree().Quit();
        }
        catch (Exception ex) { GD.PushError(ex.ToString()); GetTree().Quit(1); }
    }
    public override void _ExitTree() => _snow?.Dispose();
}
