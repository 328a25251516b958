// Stand-in for Unity's math types (UnityEngine.CoreModule): only what src/, example/ and the physics stand-in call.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        /// <summary>
        /// A zero vector gives NaN components here, unlike Unity, which returns the zero vector
        /// when the magnitude is tiny.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);

        public float this[int index]
        {
            // Any index other than 0 or 1 reads or writes z in this stub, unlike Unity, which
            // throws IndexOutOfRangeException.
            get { return index == 0 ? x : index == 1 ? y : z; }
            set { if (index == 0) { x = value; } else if (index == 1) { y = value; } else { z = value; } }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + string.Join(", ", new[] { x, y, z }.Select(v => v.ToString(format, CultureInfo.InvariantCulture))) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Degrees; Unity turns about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Turn(new Vector3(0f, 1f, 0f), y) * Turn(new Vector3(1f, 0f, 0f), x) * Turn(new Vector3(0f, 0f, 1f), z);

        private static Quaternion Turn(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360d;
            Vector3 part = axis * (float)Math.Sin(half);
            return new Quaternion(part.x, part.y, part.z, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // v + 2w(u × v) + 2u × (u × v), u being the vector part.
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 axis = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 twice = Vector3.Cross(axis, point) * 2f;
            return point + twice * rotation.w + Vector3.Cross(axis, twice);
        }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        // Squared distance from the point to the box, 0 inside it.
        public float SqrDistance(Vector3 point)
        {
            Vector3 gap = default(Vector3);
            for (int i = 0; i < 3; i++) { gap[i] = Math.Max(Math.Max(min[i] - point[i], point[i] - max[i]), 0f); }
            return gap.sqrMagnitude;
        }

        public bool Intersects(Bounds bounds)
        {
            for (int i = 0; i < 3; i++)
            {
                if (min[i] > bounds.max[i] || bounds.min[i] > max[i]) { return false; }
            }
            return true;
        }
    }

    public struct LayerMask
    {
        // The stand-in's layers: those src/ masks geometry with, and the one its triggers use.
        private static readonly string[] names = { "Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry", "InteractableObject" };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Sum(l => 1 << l);
    }
}
