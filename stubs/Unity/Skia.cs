// Stand-in for the Unity editor: texture decoding, encoding and scaling, handed on to SkiaSharp.
using System;
using SkiaSharp;
using UnityEngine;

namespace UnityStandIn
{
    /// <summary>
    /// Copies Unity-style textures, whose pixel rows run bottom-up, into top-down RGBA SkiaSharp
    /// bitmaps and back, so decoding, encoding and linear scaling go through SkiaSharp.
    /// </summary>
    static class Skia
    {
        static SKBitmap ToBitmap(Texture t)
        {
            var bmp = new SKBitmap(t.width, t.height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            var px = new SKColor[t.width * t.height];
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                {
                    var c = t.pixels[(t.height - 1 - y) * t.width + x];   // Unity's rows run bottom-up
                    px[y * t.width + x] = new SKColor(B(c.r), B(c.g), B(c.b), B(c.a));
                }
            bmp.Pixels = px;
            return bmp;
        }

        static void FromBitmap(SKBitmap bmp, Texture t)
        {
            t.Resize(bmp.Width, bmp.Height);
            var px = bmp.Pixels;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    var c = px[y * bmp.Width + x];
                    t.pixels[(bmp.Height - 1 - y) * bmp.Width + x] = new UnityEngine.Color(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
                }
        }

        static byte B(float f) => (byte)Math.Clamp((int)Math.Round(f * 255), 0, 255);

        public static bool Decode(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            using var bmp = SKBitmap.Decode(data);
            if (bmp == null) return false;
            FromBitmap(bmp, tex);
            return true;
        }

        public static byte[] Encode(Texture tex, SKEncodedImageFormat format, int quality)
        {
            using var bmp = ToBitmap(tex);
            using var img = SKImage.FromBitmap(bmp);
            using var data = img.Encode(format, quality);
            return data.ToArray();
        }

        public static void Scale(Texture source, Texture dest)
        {
            using var src = ToBitmap(source);
            using var scaled = src.Resize(new SKImageInfo(dest.width, dest.height, SKColorType.Rgba8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKFilterMode.Linear));
            FromBitmap(scaled, dest);
        }
    }
}
