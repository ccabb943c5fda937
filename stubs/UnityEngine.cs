// Stand-in for Unity's UnityEngine: the colours BoneMenu shows and the base of the game's objects.
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color cyan => new(0f, 1f, 1f);
        public static Color green => new(0f, 1f, 0f);
        public static Color white => new(1f, 1f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public class Object
    {
        // The Il2Cpp cast: this as T, else null.
        public T TryCast<T>() where T : Object => this as T;
    }
}
