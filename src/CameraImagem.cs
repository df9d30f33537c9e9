/*
 * Converts camera frames between JPEG, BGRA and NV12 buffers and builds placeholder frames.
 * Decodificar turns a JPEG buffer into BGRA pixels with mirroring and quarter-turn rotation
 * applied, and returns the size after rotation. ParaNv12 writes those pixels into a
 * caller-supplied NV12 buffer. Previa reads that NV12 buffer back into a smaller BGRA image and
 * encodes it through Jpeg, so the preview comes from the same NV12 data. Espera draws a gradient
 * with two centred text lines and returns raw BGRA pixels.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Obviro.Motor;

internal static class CameraImagem
{
    public static async Task<(byte[] Bgra, int L, int A)> Decodificar(byte[] jpeg, int tam, CameraAjustes aj)
    {
        using InMemoryRandomAccessStream ms = new();
        // Only the first tam bytes are written, so jpeg can be a larger reused buffer.
        await ms.WriteAsync(jpeg.AsBuffer(0, tam));
        ms.Seek(0);
        BitmapDecoder dec = await BitmapDecoder.CreateAsync(ms);
        // These are the sizes before the transform, which is why the return swaps them for quarter
        // turns.
        int dw = (int)dec.PixelWidth, dh = (int)dec.PixelHeight;
        // Turns any angle, negative ones included, into 0, 90, 180 or 270 by rounding down to a
        // quarter turn: -100 gives -100 + 360 = 260, then 260 / 90 * 90 = 180.
        int rot = ((aj.Rotacao % 360) + 360) % 360 / 90 * 90;
        BitmapTransform tr = new()
        {
            Flip = aj.Espelhar ? BitmapFlip.Horizontal : BitmapFlip.None,
            Rotation = rot switch { 90 => BitmapRotation.Clockwise90Degrees,
                                    180 => BitmapRotation.Clockwise180Degrees,
                                    270 => BitmapRotation.Clockwise270Degrees,
                                    _ => BitmapRotation.None },
        };
        PixelDataProvider px = await dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, tr,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        // Com rotação de 90/270 a imagem sai em orientação de "celular em pé".
        return rot % 180 != 0 ? (px.DetachPixelData(), dh, dw) : (px.DetachPixelData(), dw, dh);
    }

    /// BGRA → NV12 (BT.709), em paralelo por linhas — a conversão que o pixel shader GPU
    /// iria fazer. Buffer NV12 reutilizável: tamanhos fixos por sessão.
    public static void ParaNv12(byte[] bgra, int L, int A, byte[] nv12)
    {
        // Each iteration fills two luma rows and one chroma row. L and A are assumed even, and
        // nv12 must hold at least L*A*3/2 bytes. The chroma plane starts after the L*A luma bytes
        // and stores U,V pairs, L bytes per row.
        Parallel.For(0, A / 2, yp =>
        {
            int y = yp * 2, uvRow = L * A + yp * L;
            for (int xp = 0; xp < L; xp += 2)
            {
                int somaU = 0, somaV = 0;
                for (int dy = 0; dy < 2; dy++)
                {
                    int p = ((y + dy) * L + xp) * 4, o = (y + dy) * L + xp;
                    for (int dx = 0; dx < 2; dx++, p += 4)
                    {
                        int b = bgra[p], gr = bgra[p + 1], rr = bgra[p + 2];
                        // The coefficients sum to 220/256, which maps luma into 16–235: white
                        // gives (220*255+128)>>8 = 219, plus 16 = 235.
                        nv12[o + dx] = (byte)((((47 * rr + 157 * gr + 16 * b + 128) >> 8) + 16)); // Y
                        somaU += (-26 * rr - 86 * gr + 112 * b); somaV += (112 * rr - 102 * gr - 10 * b);
                    }
                }
                // The sums over four pixels are averaged, rounded and scaled by 1/256, then
                // centred on 128. For white, the U coefficients cancel out to 0, which gives 128.
                nv12[uvRow + xp]     = (byte)Math.Clamp((((somaU / 4 + 128) >> 8) + 128), 16, 240); // U
                nv12[uvRow + xp + 1] = (byte)Math.Clamp((((somaV / 4 + 128) >> 8) + 128), 16, 240); // V
            }
        });
    }

    /// JPEG (WIC) a partir de BGRA 8-bit.
    public static async Task<byte[]> Jpeg(byte[] bgra, int w, int h, double qualidade, int? largura = null)
    {
        using InMemoryRandomAccessStream ms = new();
        BitmapEncoder enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, ms,
            new Windows.Graphics.Imaging.BitmapPropertySet { { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(qualidade, Windows.Foundation.PropertyType.Single) } });
        enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)w, (uint)h, 96, 96, bgra);
        // Only downscales; a width equal to or above w keeps the original size.
        if (largura is int lg && lg < w)
        {
            enc.BitmapTransform.ScaledWidth = (uint)lg;
            // Keeps the aspect ratio, with a height of at least 2.
            enc.BitmapTransform.ScaledHeight = (uint)Math.Max(2, Math.Round((double)h * lg / w));
            enc.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        await enc.FlushAsync();
        byte[] saida = new byte[ms.Size];
        ms.Seek(0);
        // Copies the whole encoded stream, from its start, into an array of exactly its size.
        await ms.ReadAsync(saida.AsBuffer(), (uint)ms.Size, InputStreamOptions.None);
        return saida;
    }

    /// NV12 → JPEG do preview: a MESMA imagem processada que vai para a câmera virtual
    /// (preview e transmitido precisam bater). Luma pela média de uma grade 3×3 do bloco
    /// + chroma do par 2×2 mais próximo, paralelo por linhas.
    public static byte[] Previa(byte[] nv12, int L, int A, int largura)
    {
        // Forces an even width: 641 with L=1280 becomes 640.
        largura = Math.Min(largura, L) & ~1;
        // Keeps the aspect ratio and forces an even height: L=1280, A=720, largura=640 gives 360.
        int altura = Math.Max(2, (int)Math.Round((double)A * largura / L)) & ~1;
        byte[] bgra = new byte[largura * altura * 4];
        Parallel.For(0, altura, y =>
        {
            // The block of source rows behind output row y always covers at least one row.
            int sy1 = y * A / altura, sy2 = Math.Max(sy1 + 1, (y + 1) * A / altura);
            for (int x = 0; x < largura; x++)
            {
                int sx1 = x * L / largura, sx2 = Math.Max(sx1 + 1, (x + 1) * L / largura);
                int somaY = 0, n = 0;
                // The step is a third of the block size, so at most about three samples per axis
                // are taken; n is at least 1.
                for (int sy = sy1; sy < sy2; sy += Math.Max(1, (sy2 - sy1) / 3))          // média de uma
                    for (int sx = sx1; sx < sx2; sx += Math.Max(1, (sx2 - sx1) / 3))     // grade 3×3 do bloco
                        { somaY += nv12[sy * L + sx]; n++; }
                // The block centre is halved into chroma coordinates, and x2 is rounded to an even
                // byte offset: sx1=4, sx2=6 gives 10/4*2 = 4, so U is read at 4 and V at 5.
                int Y = somaY / n - 16, y2 = (sy1 + sy2) / 4, x2 = (sx1 + sx2) / 4 * 2;
                int u = nv12[L * A + y2 * L + x2] - 128, v = nv12[L * A + y2 * L + x2 + 1] - 128;
                int rr = (298 * Y + 459 * v + 128) >> 8;                                 // faixa limitada
                int gg = (298 * Y - 55 * u - 136 * v + 128) >> 8;
                int bb = (298 * Y + 541 * u + 128) >> 8;
                int o = (y * largura + x) * 4;
                bgra[o] = (byte)Math.Clamp(bb, 0, 255);
                bgra[o + 1] = (byte)Math.Clamp(gg, 0, 255);
                bgra[o + 2] = (byte)Math.Clamp(rr, 0, 255);
                bgra[o + 3] = 255;
            }
        });
        // Encodes at quality 0.85 and waits for the result, so callers receive the bytes directly.
        return Jpeg(bgra, largura, altura, 0.85).GetAwaiter().GetResult();
    }

    /// Placeholder com título e detalhe — texto centrado pelo GDI+.
    public static byte[] Espera(int L, int A, string titulo, string detalhe)
    {
        using Bitmap bmp = new(L, A, PixelFormat.Format32bppRgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using LinearGradientBrush gb = new(new Rectangle(0, 0, L, A),
                Color.FromArgb(22, 18, 48), Color.FromArgb(8, 22, 40), 35f);
            g.FillRectangle(gb, 0, 0, L, A);
            // Font sizes and offsets scale against a 1080-pixel height: A=720 gives a title font
            // of about 29 px.
            float k = A / 1080f;
            using Font f1 = new("Segoe UI Semibold", 44 * k, GraphicsUnit.Pixel), f2 = new("Segoe UI", 28 * k, GraphicsUnit.Pixel);
            using SolidBrush b1 = new(Color.FromArgb(236, 238, 243)), b2 = new(Color.FromArgb(166, 169, 184));
            using StringFormat fmt = new() { Alignment = StringAlignment.Center };
            g.DrawString(titulo, f1, b1, new RectangleF(0, A / 2f - 60 * k, L, 70 * k), fmt);
            g.DrawString(detalhe, f2, b2, new RectangleF(0, A / 2f + 20 * k, L, 50 * k), fmt);
        }
        byte[] bgra = new byte[L * A * 4];
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, L, A), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Copies row by row because Stride can exceed L*4. The 32bpp GDI+ layout is already
            // B,G,R plus a fourth byte.
            for (int y = 0; y < A; y++)
                Marshal.Copy(bd.Scan0 + y * bd.Stride, bgra, y * L * 4, L * 4);
        }
        finally { bmp.UnlockBits(bd); }
        return bgra;
    }
}
