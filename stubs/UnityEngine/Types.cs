// Stand-in for the Unity engine (the host program, not rebuilt): value types and the asset classes
// (textures, sprites, text assets); only the members that the project's code and the tests call.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The value types hold only their numbers, and the asset classes keep whatever size, rect or
    /// text their creator sets; no pixel data is stored.
    /// </summary>
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);

        public static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        public static Vector2 operator *(Vector2 a, float d)
        {
            return new Vector2(a.x * d, a.y * d);
        }

        public static bool operator ==(Vector2 a, Vector2 b)
        {
            // Compares exactly, where Unity's Vector2 equality also treats nearly equal vectors as
            // equal.
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vector2 a, Vector2 b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Vector2 v && this == v;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    /// <summary>
    /// 128 bits parsed from hex; a short or empty string is padded with zeros.
    /// </summary>
    public struct Hash128
    {
        private readonly ulong _high;
        private readonly ulong _low;

        private Hash128(ulong high, ulong low)
        {
            _high = high;
            _low = low;
        }

        public static Hash128 Parse(string hashString)
        {
            var hex = (hashString ?? "").PadRight(32, '0');
            return new Hash128(Convert.ToUInt64(hex.Substring(0, 16), 16), Convert.ToUInt64(hex.Substring(16, 16), 16));
        }

        public override string ToString()
        {
            return _high.ToString("x16") + _low.ToString("x16");
        }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; internal set; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public sealed class RectTransform
    {
        public Vector2 anchorMax;
        public Vector2 anchorMin;
        public Vector2 sizeDelta;
    }
}
