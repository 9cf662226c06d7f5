// Stand-in for the Godot 4 engine (GodotSharp 4.4.1 API): value types, names, variants and enums
// that src/ uses, with the real names and signatures and plain behaviour. Not the engine.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Godot
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => new(0f, 0f);
        public static Vector2 One => new(1f, 1f);

        public Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

        public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
        public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
        public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
        public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
        public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
        public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public struct Vector2I
    {
        public int X;
        public int Y;

        public Vector2I(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
        public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
        public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new(0f, 0f, 0f);
        public static Vector3 One => new(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    }

    public struct Rect2
    {
        public Vector2 Position;
        public Vector2 Size;

        public Rect2(Vector2 position, Vector2 size)
        {
            Position = position;
            Size = size;
        }

        public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height))
        {
        }

        public Vector2 End => Position + Size;

        public bool HasPoint(Vector2 point) =>
            point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
    }

    public struct Rect2I
    {
        public Vector2I Position;
        public Vector2I Size;

        public Rect2I(int x, int y, int width, int height)
        {
            Position = new Vector2I(x, y);
            Size = new Vector2I(width, height);
        }
    }

    public struct Color
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public Color(Color c, float a) : this(c.R, c.G, c.B, a)
        {
        }

        /// <summary>HTML notation: "#rrggbb" or "#rrggbbaa".</summary>
        public Color(string code)
        {
            // Only six- or eight-digit hex codes, with an optional leading '#', are read here. A
            // three- or four-digit shorthand or a colour name is not understood, unlike Godot's
            // constructor, which accepts both.
            var hex = code.TrimStart('#');
            float Channel(int index) => int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f;
            R = Channel(0);
            G = Channel(1);
            B = Channel(2);
            A = hex.Length >= 8 ? Channel(3) : 1f;
        }
    }

    public static class Colors
    {
        public static Color White => new(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public const float Tau = MathF.Tau;

        public static float Sin(float s) => MathF.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static float Abs(float s) => MathF.Abs(s);
        public static float Pow(float x, float y) => MathF.Pow(x, y);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static bool IsZeroApprox(float s) => MathF.Abs(s) < 1e-06f;
        public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _name;

        public StringName(string name)
        {
            _name = name ?? "";
        }

        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from?._name;
        public static bool operator ==(StringName left, StringName right) => left?._name == right?._name;
        public static bool operator !=(StringName left, StringName right) => !(left == right);

        public bool Equals(StringName other) => other is not null && other._name == _name;
        public override bool Equals(object obj) => obj is StringName other && Equals(other);
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
    }

    public sealed class NodePath
    {
        private readonly string _path;

        public NodePath(string path)
        {
            _path = path ?? "";
        }

        public static implicit operator NodePath(string from) => new(from);
        public override string ToString() => _path;
    }

    /// <summary>
    /// Holds a bool, a whole number, a real number or a string, the kinds src/ stores.
    /// </summary>
    public readonly struct Variant
    {
        private readonly object _value;

        private Variant(object value)
        {
            _value = value;
        }

        public object Obj => _value;

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new((long)from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(float from) => new((double)from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static explicit operator bool(Variant from) => from.AsBool();

        public bool AsBool() => _value is bool value ? value : Convert.ToBoolean(_value ?? false, CultureInfo.InvariantCulture);
        public int AsInt32() => Convert.ToInt32(_value ?? 0, CultureInfo.InvariantCulture);
        public string AsString() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptPathAttribute : Attribute
    {
        /// <summary>
        /// The path argument is discarded here, whereas Godot's attribute keeps it in a Path
        /// property.
        /// </summary>
        public ScriptPathAttribute(string path)
        {
        }
    }

    public enum Error : long
    {
        Ok = 0,
        Failed = 1,
        FileNotFound = 7,
        ParseError = 43
    }

    public enum HorizontalAlignment : long
    {
        Left,
        Center,
        Right,
        Fill
    }

    public enum VerticalAlignment : long
    {
        Top,
        Center,
        Bottom,
        Fill
    }

    public enum MouseButton : long
    {
        None = 0,
        Left = 1
    }

    public enum Key : long
    {
        None = 0,
        Space = 32,
        G = 71,
        Enter = 4194309,
        KpEnter = 4194310,
        F2 = 4194333,
        F3 = 4194334,
        F4 = 4194335
    }
}

namespace Godot.Collections
{
    public sealed class Array<T>
    {
        private readonly List<T> _items;

        public Array(IEnumerable<T> items)
        {
            _items = new List<T>(items);
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    }
}
