// Stand-in for the Unity editor: the UnityEngine types that src/ calls, with Unity's signatures.
// The engine itself is not rebuilt; these do the plain work the toolset rests on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityStandIn;

namespace UnityEngine
{
    public class Object
    {
        public HideFlags hideFlags;
        // The asset's GUID when it was loaded through the AssetDatabase, so a moved asset keeps it.
        internal string assetGuid;

        /// <summary>
        /// Empty in this stub, so the object is never destroyed; Unity destroys it at once.
        /// </summary>
        public static void DestroyImmediate(Object obj) { }
    }

    public class ScriptableObject : Object { }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        // Math.Round rounds halves to even, as Unity's does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Only 6 or 8 hex digits parse here, with or without a leading '#'. Unity also accepts 3-
        /// and 4-digit forms and named colours such as "red", and without '#' it reads the string
        /// as a colour name.
        /// </summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            string h = html != null && html.StartsWith("#") ? html.Substring(1) : html;
            if (h == null || (h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, null, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Gui.Out.WriteLine("[warning] " + message); }
    }

    public static class Application
    {
        public static string dataPath => Path.GetFullPath("Assets").Replace('\\', '/');
    }

    public static class Resources
    {
        /// <summary>
        /// Returns only the open editor windows of type T. Unity returns every loaded object of
        /// that type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            UnityEditor.EditorWindow.open.OfType<T>().ToArray();
    }

    /// JsonUtility's rules: public fields only, a missing key keeps the field's default, unknown keys are ignored.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { ti => { if (ti.Kind == JsonTypeInfoKind.Object) foreach (var p in ti.Properties.Where(p => !(p.AttributeProvider is System.Reflection.FieldInfo)).ToList()) ti.Properties.Remove(p); } }
            }
        };
        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions(Options) { WriteIndented = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Options);
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public EventType type = EventType.Repaint;
        public Vector2 mousePosition = new Vector2(-100000, -100000);
        public int button;
        public static Event current = new Event();
        public void Use() { type = EventType.Used; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        internal Color[] pixels = new Color[0];   // bottom row first, as Unity stores them
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here; Unity uses them to choose pixel
        /// storage and mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Empty here because the pixels never leave memory; Unity uploads them to the GPU.
        /// </summary>
        public void Apply() { }

        /// Copies the rect of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height) pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); }
        /// <summary>
        /// Always builds a new texture, and ReleaseTemporary does nothing. Unity reuses textures
        /// from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => Skia.Decode(tex, data);
        public static byte[] EncodeToPNG(this Texture2D tex) => Skia.Encode(tex, SkiaSharp.SKEncodedImageFormat.Png, 100);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Skia.Encode(tex, SkiaSharp.SKEncodedImageFormat.Jpeg, quality);
    }

    public static class Graphics
    {
        /// Scales the source image into the destination's size.
        public static void Blit(Texture source, RenderTexture dest) => Skia.Scale(source, dest);
    }

    /// The scene camera: the engine's renderer is not rebuilt, so Render fills the target with the background colour.
    public class Camera : Object
    {
        public int pixelWidth = 1280, pixelHeight = 720;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 1f);
        public RenderTexture targetTexture;
        public void Render()
        {
            if (targetTexture != null) Array.Fill(targetTexture.pixels, backgroundColor);
        }
    }
}
