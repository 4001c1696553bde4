using System;
using System.Drawing;

namespace BelriNor
{
    // Fondo animado (campo video): los fotogramas salen del GIF animado con System.Drawing
    public class BgVideo : IDisposable
    {
        public bool play;
        private readonly Image img;
        private readonly System.Drawing.Imaging.FrameDimension dim;
        private readonly int[] delays;
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private readonly int total;
        private int shown = -1;

        public BgVideo(string path)
        {
            // The whole file is read into memory so the file is not locked. The stream stays open
            // because GDI+ reads from it for the image's lifetime.
            img = Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)));
            dim = new System.Drawing.Imaging.FrameDimension(img.FrameDimensionsList[0]);
            int n = img.GetFrameCount(dim);
            delays = new int[n];
            try
            {
                byte[] v = img.GetPropertyItem(0x5100).Value;   // PropertyTagFrameDelay, centésimas
                // Each delay takes 4 bytes, and ×10 turns hundredths into ms, e.g. 5 → 50 ms.
                // Frames beyond the property data stay 0.
                for (int i = 0; i < n && i * 4 + 3 < v.Length; i++) delays[i] = BitConverter.ToInt32(v, i * 4) * 10;
            }
            catch { }
            // Missing or non-positive delays become 100 ms. total is the length of one loop in ms.
            for (int i = 0; i < n; i++) { if (delays[i] <= 0) delays[i] = 100; total += delays[i]; }
        }

        // Fotograma actual; quieto mientras no se reproduce
        public Image Frame
        {
            get
            {
                int f = 0;
                // While paused the last shown frame is kept, or frame 0 if none was shown yet.
                if (play)
                {
                    long t = clock.ElapsedMilliseconds % total;
                    // Walks the frame delays. With delays 100 and 200 and t = 250, the result is
                    // frame 1. The last frame takes any remainder.
                    while (f < delays.Length - 1 && t >= delays[f]) { t -= delays[f]; f++; }
                }
                else if (shown >= 0) f = shown;
                // The frame is selected only when it changes. The same Image object is returned
                // and changed in place, so it must be drawn before the next read.
                if (f != shown) { img.SelectActiveFrame(dim, f); shown = f; }
                return img;
            }
        }

        public void Dispose() { img.Dispose(); }
    }
}
