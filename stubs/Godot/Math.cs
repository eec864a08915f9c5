// Engine stand-in (not Godot): the math value types of Godot's C# API that the game computes with.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public float Angle() => MathF.Atan2(Y, X);
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float LengthSquared() => X * X + Y * Y;
    public float DistanceTo(Vector2 to) => (to - this).Length();
    public float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : this / l; }
    public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public Vector2 LimitLength(float length = 1) { float l = Length(); return l > 0 && l > length ? this / l * length : this; }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
    public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
    public override bool Equals(object? o) => o is Vector2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
}

public struct Rect2
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;
}

public struct Rect2I
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public Rect2I(int x, int y, int width, int height) { Position = new(x, y); Size = new(width, height); }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    /// <summary>Hex code "rgb", "rgba", "rrggbb" or "rrggbbaa", with or without '#'.</summary>
    public Color(string code)
    {
        string h = code.TrimStart('#');
        if (h.Length is 3 or 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => $"{c}{c}"));
        // Named colors such as "red" end here with an ArgumentException, whereas Godot's string
        // constructor also accepts color names.
        if (h.Length is not (6 or 8)) throw new ArgumentException("Invalid color code: " + code);
        float Part(int i) => int.Parse(h.AsSpan(i * 2, 2), NumberStyles.HexNumber) / 255f;
        R = Part(0); G = Part(1); B = Part(2); A = h.Length == 8 ? Part(3) : 1;
    }
    public Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
    public static bool operator !=(Color a, Color b) => !(a == b);
    public override string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public static class Mathf
{
    public const float Pi = MathF.PI, Tau = MathF.Tau;
    public static float Abs(float s) => MathF.Abs(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float DegToRad(float deg) => deg * Pi / 180;
    public static float RadToDeg(float rad) => rad * 180 / Pi;
    public static float Exp(float s) => MathF.Exp(s);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Sign(float s) => Math.Sign(s);
}
