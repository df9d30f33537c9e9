/*
 * Corrects a BGRA frame's light in place. The noise pass pulls each pixel toward the previous
 * frame unless it moved. The main pass has two paths: for an unrecognised mode it only runs
 * per-channel lookup tables, and for a local mode it builds a coarse luminance grid, smooths it
 * with a guided filter, measures light on the face or a centre-weighted area, eases a gain toward
 * the mode's target and scales each pixel through a factor curve before the tables. State kept
 * between calls includes the previous frame, the smoothed log gain, the table cache, the grid
 * buffers and the column cache. MapaDeLuz must fill the grid before Medir and Linha read it.
 */
using System;
using System.Threading.Tasks;

namespace Obviro.Motor;

/// <summary>
/// O passo que corrige a imagem: nivela o fundo com o rosto, abre as sombras
/// e limita os brancos. Tudo mora aqui porque conversa com a cara da pessoa,
/// achada no <see cref="CameraIA.Rosto"/> pela IA.
///
/// O ganho aqui é local: cada região da imagem funciona a um tom, e o rosto
/// é norteado para o tom alvo do modo.
/// </summary>
internal sealed class CameraLuz
{
    /// <summary>
    /// Set to -1 whenever no face was passed or the mode is not local.
    /// </summary>
    public double LuzDoRosto = -1;
    public double Ganho = 1;
    /// <summary>
    /// The gain is smoothed in log space, so raising and lowering it by the same ratio take the
    /// same time.
    /// </summary>
    private double ganhoAlvoLog;
    private byte[] anterior = Array.Empty<byte>();
    private int antW, antH;

    private static ParallelOptions Paralelo => CameraProcesso.Paralelo;

    /// <summary>
    /// Limpeza do ruído entre quadros: o pixel que mudou pouco desde o quadro
    /// anterior é puxado para ele; o que mudou muito (movimento) fica.
    /// </summary>
    public void LimparRuido(byte[] bgra, int W, int H, double forca)
    {
        int tam = W * H * 4;
        // Setting antW to 0 forces the next active call to reseed from its own frame instead of
        // blending with stale pixels.
        if (forca <= 0.01) { antW = 0; return; }

        // Sem quadro anterior do tamanho certo, o quadro atual vira o passado
        // e nada é mexido: começar na imagem não manda apagar a imagem.
        if (antW != W || antH != H || anterior.Length < tam)
        {
            if (anterior.Length < tam) anterior = new byte[tam];
            Buffer.BlockCopy(bgra, 0, anterior, 0, tam);
            antW = W; antH = H;
            return;
        }

        // For forca 1, taxa is 0.82 and borda is 20. A still pixel (v=0) then gets weight 209 out
        // of 256, and one that moved by 20 gets 209·e⁻¹ ≈ 77.
        float taxa = (float)(0.82 * forca);
        float borda = (float)(6 + 14 * forca);
        Span<int> pesos = stackalloc int[256];
        for (int v = 0; v < 256; v++)
            pesos[v] = (int)(256f * taxa * Math.Exp(-(v / borda) * (v / borda)));
        int[] tab = pesos.ToArray();
        var ant = anterior;
        // Each row touches only its own bytes in both buffers, so rows run in parallel without
        // locks.
        Parallel.For(0, H, Paralelo, y => LinhaRuido(bgra, ant, y * W * 4, W, tab));
    }

    private static void LinhaRuido(byte[] bgra, byte[] ant, int inicio, int W, int[] tab)
    {
        unsafe
        {
            fixed (byte* p0 = bgra, p1 = ant)
            fixed (int* t = tab)
            {
                var p = p0 + inicio;
                var q = p1 + inicio;
                for (int x = 0; x < W; x++, p += 4, q += 4)
                {
                    int ab = p[0], ag = p[1], ar = p[2];
                    int hb = q[0], hg = q[1], hr = q[2];
                    int dr = ar - hr, dg = ag - hg, db = ab - hb;
                    // This is a motion measure in which green counts twice; shifting right by 2
                    // scales it to roughly one channel's difference.
                    int mov = (db < 0 ? -db : db) + 2 * (dg < 0 ? -dg : dg) + (dr < 0 ? -dr : dr);
                    mov >>= 2;
                    int a = t[mov > 255 ? 255 : mov];
                    // Addition binds tighter than the shift, so this is a rounded blend of a/256
                    // toward the previous pixel. Alpha is never touched.
                    ab += (hb - ab) * a + 128 >> 8;
                    ag += (hg - ag) * a + 128 >> 8;
                    ar += (hr - ar) * a + 128 >> 8;
                    p[0] = q[0] = (byte)ab;
                    p[1] = q[1] = (byte)ag;
                    p[2] = q[2] = (byte)ar;
                }
            }
        }
    }

    // --- ajustes globais: uma passada, tabelas em cache -------------------

    private sealed class Tabelas
    {
        public readonly byte[] R = new byte[256], G = new byte[256], B = new byte[256];
        public bool Neutra;
    }
    /// <summary>
    /// Tables are rebuilt only when a different settings object reference arrives.
    /// </summary>
    private (CameraAjustes Chave, Tabelas Val) cache = (null!, new Tabelas());

    private Tabelas TabelasDe(CameraAjustes aj)
    {
        var c = cache;
        if (ReferenceEquals(c.Chave, aj)) return c.Val;
        var t = new Tabelas();
        // Brightness becomes an offset of at most ±0.25 of full scale.
        double br = Math.Clamp(aj.Brilho, -100, 100) / 100.0 * 0.25;
        // The contrast slope runs from 0.4 at -100 to 2 at +100, so negative contrast is softened.
        double k = 1 + Math.Clamp(aj.Contraste, -100, 100) / 100.0 * (aj.Contraste < 0 ? 0.6 : 1.0);
        // Gama 100 gives exponent 0.5, which lifts midtones, and -100 gives 2.
        double g = Math.Pow(2, -Math.Clamp(aj.Gama, -100, 100) / 100.0);
        // Temperature scales red up and blue down, or the reverse, by at most 12%.
        double temperatura = Math.Clamp(aj.Temperatura, -100, 100) / 100.0 * 0.12;
        // With Neutra set, callers skip the lookup entirely.
        t.Neutra = br == 0 && k == 1 && g == 1 && temperatura == 0;
        for (int v = 0; v < 256; v++)
        {
            double cor = Math.Pow(v / 255.0, g);
            cor = (cor - 0.5) * k + 0.5 + br;
            t.R[v] = B8(cor * (1 + temperatura));
            t.G[v] = B8(cor);
            t.B[v] = B8(cor * (1 - temperatura));
        }
        cache = (aj, t);
        return t;
    }
    /// <summary>
    /// Rounds to the nearest step, then clamps so overshoot from contrast or brightness stays
    /// within 0..255.
    /// </summary>
    private static byte B8(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

    private static void AplicarTabelas(byte[] bgra, int W, int H, Tabelas t)
    {
        var R = t.R; var G = t.G; var B = t.B;
        Parallel.For(0, H, Paralelo, y =>
        {
            int i = y * W * 4;
            for (int x = 0; x < W; x++, i += 4)
            {
                // Byte order is B, G, R, A, so the blue table goes to offset 0.
                bgra[i + 0] = B[bgra[i + 0]];
                bgra[i + 1] = G[bgra[i + 1]];
                bgra[i + 2] = R[bgra[i + 2]];
            }
        });
    }

    private record struct Modo(double Alvo, double GanhoMin, double GanhoMax,
                               double Sombras, double Joelho, bool Local);

    /// <summary>
    /// k is the intensity from 0 to 1. For "contraluz" at k=1 this gives target 0.5, gain 1 to 4,
    /// shadows 0.95 and knee 0.60. Any other name yields Local false and falls back to the plain
    /// tables.
    /// </summary>
    private static Modo ModoDe(string nome, double k) => nome switch
    {
        // Contraluz usa o maior teto de ganho
        "contraluz" => new Modo(0.50, 1.0, 1.0 + 3 * k, 0.95 * k, 0.78 - 0.18 * k, true),
        "poucaLuz" => new Modo(0.46, 1.0, 1.0 + 2.4 * k, 0.55 * k, 0.86, true),
        "luzForte" => new Modo(0.45, 1.0 - 0.55 * k, 1.0, 0.15 * k, 0.72 - 0.22 * k, true),
        "equilibrada" => new Modo(0.47, 1.0 - 0.25 * k, 1.0 + 0.8 * k, 0.45 * k, 0.80 - 0.12 * k, true),
        _ => new Modo(0, 1, 1, 0, 1, false),
    };

    public void Aplicar(byte[] bgra, int W, int H, CameraAjustes aj, CameraIA.Rosto? rosto)
    {
        var t = TabelasDe(aj);
        var m = ModoDe(aj.Modo, Math.Clamp(aj.Intensidade, 0, 100) / 100.0);
        if (!m.Local)
        {
            // Resetting here means that switching back to a local mode starts again from a gain of
            // 1.
            Ganho = 1; ganhoAlvoLog = 0; LuzDoRosto = -1;
            if (t.Neutra) return;
            AplicarTabelas(bgra, W, H, t);
            return;
        }

        MapaDeLuz(bgra, W, H);
        double luz = Medir(rosto, W, H);
        LuzDoRosto = rosto is not null ? luz : -1;

        // O ganho do rosto fica entre GanhoMin e GanhoMax do modo
        double desejado = Math.Clamp(m.Alvo / Math.Max(luz, 0.02), m.GanhoMin, m.GanhoMax);
        // Correção lenta: a cena não pode piscar — espera ciclos
        ganhoAlvoLog += (Math.Log(desejado) - ganhoAlvoLog) * (rosto is not null ? 0.12 : 0.05);
        // For target 0.5 and light 0.2, the desired gain is 2.5. With a face, the first frame
        // moves the log by 0.12·ln 2.5 ≈ 0.11, which gives a gain of about 1.116.
        Ganho = Math.Exp(ganhoAlvoLog);

        // Indexed by smoothed luminance in 1/1024 steps, the table stores output divided by input.
        // Scaling all three channels by that factor keeps the hue. Example: x=0.25 with gain 2
        // gives 0.5; shadows 0.95 add 0.19 to reach 0.69; the knee at 0.6 compresses that to 0.68,
        // so the factor is 2.72.
        var fator = new float[1025];
        double sombras = m.Sombras, joelho = m.Joelho;
        for (int i = 0; i <= 1024; i++)
        {
            double x = Math.Max(i / 1024.0, 1.0 / 1024);
            double v = x * Ganho;
            v += sombras * v * (1 - Math.Min(v, 1)) * (1 - Math.Min(v, 1)) * 1.6;
            if (v > joelho)
                v = joelho + (1 - joelho) * (1 - Math.Exp(-(v - joelho) / (1 - joelho)));
            fator[i] = (float)Math.Clamp(v / x, 0.2, 6);
        }
        var R = t.R; var G = t.G; var B = t.B;
        bool neutra = t.Neutra;
        // These fields are copied to locals so the parallel lambda reads fixed values.
        var celula = this.celula; var gw = this.gw; var gh = this.gh;
        var A = gA; var B0 = gB;

        // A posição das colunas no mapa é a mesma em qualquer linha: conta
        // uma vez (cache) em vez de um Floor por pixel.
        if (colW != W || colCel != celula)
        {
            colX0 = new int[W]; colFx = new float[W];
            for (int x = 0; x < W; x++)
            {
                float fgx = (x + 0.5f) / celula - 0.5f;
                // x0 is capped at gw-2 so that x0+1 stays inside the grid. A one-column grid gets
                // fx 0.
                int x0 = Math.Clamp((int)MathF.Floor(fgx), 0, Math.Max(0, gw - 2));
                colX0[x] = x0; colFx[x] = gw > 1 ? Math.Clamp(fgx - x0, 0, 1) : 0;
            }
            colW = W; colCel = celula;
        }
        var cx0 = colX0; var cfx = colFx;

        // Each worker keeps its own la/lb buffers. Each row interpolates the grid's A and B
        // vertically once for every grid column; Linha then interpolates horizontally per pixel.
        Parallel.For(0, H, Paralelo,
            () => (la: new float[gw], lb: new float[gw]),
            (y, _, linhas) =>
            {
                var (la, lb) = linhas;
                float fgy = (y + 0.5f) / celula - 0.5f;
                // Rows above the first cell centre or below the last clamp to the edge cells.
                int y0 = Math.Clamp((int)MathF.Floor(fgy), 0, gh - 1);
                int y1 = Math.Min(y0 + 1, gh - 1);
                float fy = Math.Clamp(fgy - y0, 0, 1);

                for (int gxi = 0; gxi < gw; gxi++)
                {
                    la[gxi] = A[y0 * gw + gxi] * (1 - fy) + A[y1 * gw + gxi] * fy;
                    lb[gxi] = B0[y0 * gw + gxi] * (1 - fy) + B0[y1 * gw + gxi] * fy;
                }
                Linha(bgra, y * W * 4, W, la, lb, cx0, cfx, gw, fator, neutra, R, G, B);
                return linhas;
            },
            _ => { });
    }

    /// <summary>
    /// Reconstructs the guided-filter output locA·luz+locB as the pixel's smoothed luminance, then
    /// picks its gain factor from the curve.
    /// </summary>
    private static unsafe void Linha(byte[] bgra, int inicio, int W,
        float[] la, float[] lb, int[] cx0, float[] cfx, int gw, float[] fator, bool neutra,
        byte[] R, byte[] G, byte[] B)
    {
        fixed (byte* p0 = bgra, pr = R, pg = G, pb = B)
        fixed (float* pa = la, pbb = lb, pfx = cfx, pf = fator)
        fixed (int* pcx = cx0)
        {
            var p = p0 + inicio;
            int ultimo = gw - 1;
            for (int x = 0; x < W; x++, p += 4)
            {
                int x0 = pcx[x];
                // x1 falls back to x0 at the last column so the read stays in bounds.
                int x1 = x0 < ultimo ? x0 + 1 : x0;
                float fx = pfx[x];
                float locA = pa[x0] + (pa[x1] - pa[x0]) * fx;
                float locB = pbb[x0] + (pbb[x1] - pbb[x0]) * fx;

                int bb = p[0], bg = p[1], br = p[2];
                // These are Rec. 709 luminance weights, giving a result from 0 to 1.
                float luz = (0.2126f * br + 0.7152f * bg + 0.0722f * bb) * (1f / 255);
                // Truncation toward zero, followed by the clamp, keeps the index within the 1025
                // entries.
                int vi = (int)((locA * luz + locB) * 1024f);
                if (vi < 0) vi = 0; else if (vi > 1024) vi = 1024;
                float f = pf[vi];

                int nr = (int)(br * f + 0.5f);
                int ng = (int)(bg * f + 0.5f);
                int nb = (int)(bb * f + 0.5f);

                // Limite de canal: luz colorida não satura em 255 —
                // o que estoura proporcional, e a matiz fica
                int top = nr > ng ? (nr > nb ? nr : nb) : (ng > nb ? ng : nb);
                // Example: (300, 200, 100) gives e=0.85, which yields (255, 170, 85) with the same
                // channel ratios.
                if (top > 255)
                {
                    float e = 255f / top;
                    nr = (int)(nr * e); ng = (int)(ng * e); nb = (int)(nb * e);
                }

                // The tables are identity here, so the bytes go out unchanged.
                if (neutra)
                {
                    p[0] = (byte)nb; p[1] = (byte)ng; p[2] = (byte)nr;
                }
                else
                {
                    // A correção de cor dos ajustes manuais entra aqui, no
                    // pixel que já saiu da curva — nunca fica para trás
                    p[0] = pb[nb];
                    p[1] = pg[ng];
                    p[2] = pr[nr];
                }
            }
        }
    }

    /// <summary>
    /// Quanta luz tem no ponto onde está o rosto: a média do mapa entre os
    /// olhos e a boca. Sem rosto, <c>Aplicar</c> passa a ver a medida
    /// ponderada do miolo do enquadramento.
    /// </summary>
    private double Medir(CameraIA.Rosto? rosto, int W, int H)
    {
        // Grid cells are compared by their centres in pixel coordinates.
        double soma = 0, peso = 0;
        if (rosto is { } r)
        {
            // The box spans the middle 60% of the face width, from just above the higher eye down
            // to the midpoint of the mouth corners.
            double x0 = r.X + 0.2 * r.W, x1 = r.X + 0.8 * r.W;
            double y0 = Math.Min(r.OlhoE.Y, r.OlhoD.Y) - 0.05 * r.H;
            double y1 = (r.BocaE.Y + r.BocaD.Y) / 2.0;
            for (int gy = 0; gy < gh; gy++)
            {
                double py = (gy + 0.5) * celula;
                if (py < y0 || py > y1) continue;
                for (int gx = 0; gx < gw; gx++)
                {
                    double px = (gx + 0.5) * celula;
                    if (px < x0 || px > x1) continue;
                    soma += gLuz[gy * gw + gx];
                    peso++;
                }
            }
            // If no cell centre falls inside the box, measurement falls through to the centre
            // weighting.
            if (peso > 0) return soma / peso;
        }

        // Sem rosto no quadro: peso gaussiano no miolo, caindo nas bordas
        for (int gy = 0; gy < gh; gy++)
            for (int gx = 0; gx < gw; gx++)
            {
                // The weight peaks at the horizontal centre and slightly above the vertical
                // centre, with a spread of 0.3 of the grid size.
                double dx = ((gx + 0.5) / gw - 0.5) / 0.3, dy = ((gy + 0.5) / gh - 0.45) / 0.3;
                double w = Math.Exp(-(dx * dx + dy * dy));
                soma += gLuz[gy * gw + gx] * w;
                peso += w;
            }
        return peso > 0 ? soma / peso : 0.5;
    }

    // --- mapa de luz + média guiada na resolução do mapa -----------------

    private int gw, gh, celula;
    private float[] gLuz = Array.Empty<float>();
    private float[] gA = Array.Empty<float>();
    private float[] gB = Array.Empty<float>();
    private float[] gTmp = Array.Empty<float>();
    private float[] gTmp2 = Array.Empty<float>();
    private int colW, colCel;
    private int[] colX0 = Array.Empty<int>();
    private float[] colFx = Array.Empty<float>();

    private void MapaDeLuz(byte[] bgra, int W, int H)
    {
        // Cells are at least 4 px, so the grid is about 160 cells wide. At 1280×720, cells are 8
        // px and the grid is 160×90. Pixels past gw·celula or gh·celula are not sampled.
        celula = Math.Max(4, W / 160);
        gw = Math.Max(1, W / celula);
        gh = Math.Max(1, H / celula);
        int n = gw * gh;
        // Buffers only grow; a smaller frame reuses the larger arrays.
        if (gLuz.Length < n)
        {
            gLuz = new float[n]; gA = new float[n]; gB = new float[n];
            gTmp = new float[n]; gTmp2 = new float[n];
        }

        int cel = celula, gw_ = gw;
        float[] luz = gLuz;
        Parallel.For(0, gh, Paralelo, gy =>
        {
            for (int gx = 0; gx < gw_; gx++)
            {
                long somaY = 0; int cnt = 0;
                // Sampling every quarter cell reads about 4×4 points per cell instead of every
                // pixel.
                int passo = Math.Max(1, cel / 4);
                for (int py = gy * cel; py < (gy + 1) * cel; py += passo)
                {
                    int i = (py * W + gx * cel) * 4;
                    for (int px = 0; px < cel; px += passo, i += passo * 4)
                    {
                        somaY += (54 * bgra[i + 2] + 183 * bgra[i + 1] + 19 * bgra[i + 0]);
                        cnt++;
                    }
                }
                luz[gy * gw_ + gx] = somaY / (cnt * 256f * 255f);
            }
        });

        // Média guiada na resolução do mapa: o ganho só toma a forma geral
        int r = 3;
        var media = new float[n]; var media2 = new float[n]; var quadrados = new float[n];
        for (int i = 0; i < n; i++) quadrados[i] = luz[i] * luz[i];
        Caixa(luz, media, r);
        Caixa(quadrados, media2, r);

        var a = gTmp; var b = gTmp2;
        float eps = 0.005f;
        // This is a guided filter with luminance as its own guide. In flat regions, variance is
        // well below eps, so a≈0 and the output is the local mean. Across strong edges, a≈1 and
        // the edge survives.
        for (int i = 0; i < n; i++)
        {
            float variancia = Math.Max(0f, media2[i] - media[i] * media[i]);
            a[i] = variancia / (variancia + eps);
            b[i] = (1 - a[i]) * media[i];
        }
        // The averaged coefficients land in gA and gB, which Aplicar interpolates per pixel.
        Caixa(a, gA, r);
        Caixa(b, gB, r);
    }

    /// <summary>
    /// Performs a separable box mean of radius r over the gw×gh grid using a sliding sum. The count
    /// shrinks at the borders, so edge cells average only the samples that exist.
    /// </summary>
    private void Caixa(float[] fonte, float[] destino, int r)
    {
        int w = gw, h = gh;
        var mid = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            float s = 0; int cnt = 0;
            for (int x = -r; x < w; x++)
            {
                if (x + r < w) { s += fonte[y * w + x + r]; cnt++; }
                if (x - r - 1 >= 0) { s -= fonte[y * w + x - r - 1]; cnt--; }
                // Writing starts once the window centre reaches column 0, after the first r+1
                // samples are summed.
                if (x >= 0) mid[y * w + x] = s / cnt;
            }
        }
        for (int x = 0; x < w; x++)
        {
            float s = 0; int cnt = 0;
            for (int y = -r; y < h; y++)
            {
                if (y + r < h) { s += mid[(y + r) * w + x]; cnt++; }
                if (y - r - 1 >= 0) { s -= mid[(y - r - 1) * w + x]; cnt--; }
                if (y >= 0) destino[y * w + x] = s / cnt;
            }
        }
    }
}
