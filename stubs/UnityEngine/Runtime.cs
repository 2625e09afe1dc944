// Stand-in for the Unity engine's time, input, application paths and asset holders. The host sets the
// input for a frame and the data path; textures, sprites and fonts hold nothing that is read.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime => 1f / 60f;
    }

    public enum KeyCode { A, D, F, N, F2, Delete, Escape, LeftShift, RightShift, LeftControl, RightControl }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static int mouseButtonDown = -1;

        /// <summary>Set by the host: the object under the mouse pointer, or null.</summary>
        public static GameObject pointerTarget { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => mouseButtonDown == button;

        /// <summary>Set by the host for the next frame: held keys, keys pressed this frame and a mouse button pressed (-1 for none).</summary>
        public static void SetFrameInput(IEnumerable<KeyCode> held, IEnumerable<KeyCode> down, int mouseButton)
        {
            Held.Clear();
            Held.UnionWith(held);
            Down.Clear();
            Down.UnionWith(down);
            mouseButtonDown = mouseButton;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
    }

    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames[0] };
    }
}
