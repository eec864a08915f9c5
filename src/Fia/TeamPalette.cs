/*
 * Loads eight 256-entry 16-bit team palettes from a JSON asset, rejecting it unless its version is
 * 1 and the SHA-256 of the raw palettes text matches the stored hex hash. Recolor rewrites
 * matching RGBA pixels in place from a palette, and Texture converts a frame's image to RGBA8,
 * recolors its bytes and wraps them in a new texture.
 */
using System;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Text.Json;using Godot;
namespace Fia;
public static class TeamPalette
{
    public static int[][] Load()
    {
        if(!FileAccess.FileExists("res://assets/legacy/team-palettes/palettes.json")) throw new InvalidOperationException("Team palettes missing. Run node tools/legacy-team-palettes.mjs <Package>.");
        using var doc=JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/legacy/team-palettes/palettes.json"));
        var root=doc.RootElement; var raw=root.GetProperty("palettes"); if(root.GetProperty("version").GetInt32()!=1 || !Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.GetRawText()))).Equals(root.GetProperty("sha256").GetString(),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Team palette checksum differs. Regenerate team palettes.");
        var values=JsonSerializer.Deserialize<int[][]>(raw)!; if(values.Length!=8||values.Any(t=>t is null||t.Length!=256||t.Any(v=>v<0||v>ushort.MaxValue))) throw new InvalidOperationException("Invalid team palette table");
        return values;
    }
    public static void Recolor(byte[] rgba,int[] palette)
    {
        for(int i=0;i<rgba.Length;i+=4)
        {
            if(rgba[i+3]==0) continue;
            // Converted legacy frames may retain low bits here, so only the
            // top five bits of each channel are compared.
            int r=rgba[i]&0xF8,g=rgba[i+1]&0xF8,b=rgba[i+2]&0xF8;
            // Only pixels whose masked red equals blue AND green, such as any gray, are recolored;
            // that red, a multiple of 8 from 0 to 248, is the palette index.
            if(r!=(b&g)) continue;
            // Entries are RGB565: each field is shifted to the top of its byte and its high bits
            // are copied into the low bits, so 0xFFFF gives 255, 255, 255.
            int c=palette[r]; rgba[i]=(byte)(((c>>11)<<3)|(c>>13)); rgba[i+1]=(byte)((((c>>5)&63)<<2)|((c>>9)&3)); rgba[i+2]=(byte)(((c&31)<<3)|((c&31)>>2));
        }
    }
    public static Texture2D Texture(LegacySprite.Frame frame,int[] palette)
    {
        using var image=frame.Texture.GetImage(); image.Convert(Image.Format.Rgba8); var data=image.GetData(); Recolor(data,palette);
        using var recolored=Image.CreateFromData(image.GetWidth(),image.GetHeight(),false,Image.Format.Rgba8,data); return ImageTexture.CreateFromImage(recolored);
    }
}
