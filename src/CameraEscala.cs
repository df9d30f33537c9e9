using System;
using System.Numerics;

namespace Obviro.Motor;

/// <summary>
/// Reenquadra e redimensiona a captura BGRA para a janela pedida (zoom e pan) e a entrega como NV12.
/// A ampliação é Lanczos-3 ou bilinear ("rapida"); no nível "maxima" há nitidez em Y antes do reenquadre,
/// e fora do "rapida" o RCAS afia o Y da saída.
/// </summary>
internal sealed class CameraEscala
{
    // ── Janela da captura ──

    /// <summary>
    /// Janela de amostragem na captura, em pixel fonte (ponto flutuante). Cobre o formato da saída, com zoom de 1 a 4
    /// e pan de −1 a 1 em cada eixo.
    /// </summary>
    public static (double X, double Y, double Largura, double Altura) Janela(int W, int H, CameraAjustes aj, int L, int A)
    {
        // The larger of the two ratios makes the window cover the whole output with no bars,
        // cropping the excess axis. Example: 1920×1080 into 1080×1080 gives escala=1, and
        // qL=qA=1080.
        double escala = Math.Max(L / (double)W, A / (double)H) * Math.Clamp(aj.Zoom, 1, 4);
        double qL = L / escala, qA = A / escala;
        // PanX/PanY deixam o recorte andar: 0 centraliza e ±1 encosta numa borda.
        double x = (W - qL) / 2 * (1 + Math.Clamp(aj.PanX, -1, 1));
        double y = (H - qA) / 2 * (1 + Math.Clamp(aj.PanY, -1, 1));
        return (x, y, qL, qA);
    }

    // ── Saída NV12 ──

    /// <summary>Bytes de um quadro NV12 de l×a: Y inteiro e UV com metade da altura.</summary>
    public static int BytesNv12(int l, int a) => l * a * 3 / 2;

    /// <summary>
    /// <paramref name="bgra"/> é reenquadrado na janela de <paramref name="aj"/> e escrito em <paramref name="nv12"/>
    /// como NV12 de <paramref name="L"/>×<paramref name="A"/>, com U antes de V.
    /// </summary>
    public void ParaNv12(byte[] bgra, int W, int H, CameraAjustes aj, int L, int A, double sat, byte[] nv12)
    {
        var (x0, y0, qL, qA) = Janela(W, H, aj, L, A);
        string modo = aj.Ampliacao;
        bool lanczos = modo != "rapida";
        hY = FazerEixo(hY, L, x0, qL, W, lanczos);
        vY = FazerEixo(vY, A, y0, qA, H, lanczos);
        // Chroma has half the width and height of the output, as 4:2:0 NV12 requires, but it
        // samples the same window as Y.
        hC = FazerEixo(hC, L / 2, x0, qL, W, lanczos);
        vC = FazerEixo(vC, A / 2, y0, qA, H, lanczos);

        // ── Fase 1: converter para Y, Cb e Cr só a faixa da captura que o reenquadre usa ──
        var hy = hY;
        var vy = vY;
        var hc = hC;
        var vc = vC;
        // Only the range of rows and columns that some axis reads gets converted. FW×FH shrinks
        // with zoom, and the temporaries depend on it.
        int fx0 = Math.Min(hy.Min, hc.Min);
        int fx1 = Math.Max(hy.Max, hc.Max);
        int fy0 = Math.Min(vy.Min, vc.Min);
        int fy1 = Math.Max(vy.Max, vc.Max);
        int FW = fx1 - fx0 + 1, FH = fy1 - fy0 + 1;
        Garantir(ref planoY, FW * FH); Garantir(ref planoCb, FW * FH); Garantir(ref planoCr, FW * FH);
        float[]? pY = planoY, pCb = planoCb, pCr = planoCr;
        float fsat = (float)sat;
        System.Threading.Tasks.Parallel.For(0, FH, Paralelo, yy =>
        {
            // The *4 accounts for the 4 bytes per BGRA pixel. d indexes the plane relative to the
            // (fx0, fy0) corner.
            int p = ((fy0 + yy) * W + fx0) * 4, d = yy * FW;
            for (int xx = 0; xx < FW; xx++, p += 4, d++)
            {
                float b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                pY[d] = 16f + 0.18259f * r + 0.61423f * g + 0.06201f * b;      // BT.709 limitado
                // Saturation scales only Cb and Cr around zero, before the +128 offset that is
                // applied in phase 3.
                pCb[d] = (-0.10064f * r - 0.33857f * g + 0.43922f * b) * fsat;
                pCr[d] = (0.43922f * r - 0.39894f * g - 0.04027f * b) * fsat;
            }
        });

        // Nitidez em Y antes dos intermediários, só no nível "maxima".
        bool cas = modo == "maxima";
        double k = Math.Clamp(aj.Nitidez, 0, 100) / 100;
        // The sharpening runs on the capture plane before the resampling, so it acts at the source
        // resolution.
        if (cas && k > 0) Detalhe(pY, FW, FH, (float)(0.9 * k));

        // ── Fase 2: horizontal, para intermediários já na largura de saída ──
        int LC = L / 2, AC = A / 2;
        Garantir(ref tmpY, FH * L); Garantir(ref tmpCb, FH * LC); Garantir(ref tmpCr, FH * LC);
        float[]? tY = tmpY, tCb = tmpCb, tCr = tmpCr;
        // 0.85 pulls 85% of the way toward the interval of the two nearest pixels, which cuts the
        // Lanczos ringing. The bilinear filter cannot exceed that interval, so there it is off.
        float trava = lanczos ? 0.85f : 0f;

        System.Threading.Tasks.Parallel.For(0, FH, Paralelo, yy =>
        {
            int r = yy * FW;
            // r−fx0 shifts the base so that the absolute column indices stored in Idx land on the
            // right column of the plane.
            Horizontal(pY!, r - fx0, hy, tY!, yy * L, trava);
            Horizontal2(pCb!, pCr!, r - fx0, hc, tCb!, tCr!, yy * LC, trava);
        });

        // ── Fase 3: vertical e intercalação de U/V ──
        Garantir(ref saiY, L * A);
        float[]? sY = saiY;
        System.Threading.Tasks.Parallel.For(0, A, Paralelo, j => Vertical(tY!, L, fy0, vy, j, sY!, j * L, trava));
        Garantir(ref saiCb, AC * LC); Garantir(ref saiCr, AC * LC);
        float[]? sCb = saiCb, sCr = saiCr;
        System.Threading.Tasks.Parallel.For(0, AC, Paralelo, j =>
        {
            Vertical(tCb!, LC, fy0, vc, j, sCb!, j * LC, trava);
            Vertical(tCr!, LC, fy0, vc, j, sCr!, j * LC, trava);
            // The UV plane starts after the L·A bytes of Y. Each chroma line holds LC interleaved
            // U,V pairs, which is L bytes in all.
            int linha = L * A + j * L, bc = j * LC;
            for (int xx = 0; xx < LC; xx++)
            {
                // Chroma is limited to the 16–240 range of BT.709 video.
                nv12[linha + 2 * xx] = Byte(128f + sCb[bc + xx], 16, 240);
                nv12[linha + 2 * xx + 1] = Byte(128f + sCr[bc + xx], 16, 240);
            }
        });

        // ── Fase 4: RCAS em Y (fora do "rapida") ──
        double quanto = modo == "rapida" ? 0 : k;
        // With no sharpening, Y goes straight to the 16–235 range and RCAS is skipped.
        if (quanto <= 0.001)
        {
            System.Threading.Tasks.Parallel.For(0, A, Paralelo, j =>
            {
                int linhaS = j * L;
                for (int xx = 0; xx < L; xx++) nv12[linhaS + xx] = Byte(sY![linhaS + xx], 16, 235);
            });
            return;
        }

        // The amount maps exponentially onto the RCAS strength. Example: quanto=1 gives 1,
        // quanto=0.5 gives 0.5, and quanto near 0 approaches 0.25.
        float afia = (float)Math.Pow(2, -2 * (1 - quanto));
        bool limpar = cas || aj.Ruido > 0;

        System.Threading.Tasks.Parallel.For(0, A, Paralelo, j => Rcas(sY!, L, A, j, afia, limpar, nv12));
    }

    // ── Eixo (uma passada de Lanczos, vale para Y, Cb e Cr) ──

    /// <summary>Índices e pesos de um eixo de reamostragem, guardados enquanto a chave não muda.</summary>
    private sealed class Eixo
    {
        public int N, K, Min, Max;
        public int[] Idx = Array.Empty<int>();
        public float[] Peso = Array.Empty<float>();
        public (int, double, double, int, bool) Chave;
        public int[] Perto = Array.Empty<int>(); // 2 por ponto de saída: os dois pixels mais próximos, para a trava
    }

    private static System.Threading.Tasks.ParallelOptions Paralelo => CameraProcesso.Paralelo;

    private Eixo hY = null!, vY = null!, hC = null!, vC = null!;

    private float[] planoY = Array.Empty<float>();
    private float[] planoCb = Array.Empty<float>();
    private float[] planoCr = Array.Empty<float>();
    private float[] tmpY = Array.Empty<float>();
    private float[] tmpCb = Array.Empty<float>();
    private float[] tmpCr = Array.Empty<float>();
    private float[] saiY = Array.Empty<float>();
    private float[] saiCb = Array.Empty<float>();
    private float[] saiCr = Array.Empty<float>();

    private static void Garantir(ref float[] b, int n)
    {
        if (b.Length < n) b = new float[n];
    }

    /// <summary>Reaproveita <paramref name="velho"/> se a chave for a mesma; senão monta índices e pesos do eixo.</summary>
    private static Eixo FazerEixo(Eixo? velho, int n, double x0, double tam, int fonte, bool lanczos)
    {
        var chave = (n, x0, tam, fonte, lanczos);
        // The key compares the output size, window position and size, source size and filter. With
        // the same framing and resolution the tables are reused unchanged from frame to frame.
        if (velho?.Chave == chave) return velho;
        // Output samples per source pixel along this axis; above 1 means enlargement. Example:
        // n=1920 over tam=960 gives 2.
        double escala = n / tam;
        double suporte = Math.Max(1, 1 / escala);           // no encolhimento o filtro se alarga para não aliasar
        double raio = (lanczos ? 3 : 1) * suporte;
        // Number of taps that covers the diameter 2·raio plus one for the fractional start.
        // Example: Lanczos at 2:1 reduction gives suporte=2, raio=6 and K=13.
        int K = (int)Math.Ceiling(raio * 2.0) + 1;
        var e = new Eixo { N = n, K = K, Idx = new int[n * K], Peso = new float[n * K], Perto = new int[n * 2], Chave = chave, Min = int.MaxValue, Max = 0 };
        for (int i = 0; i < n; i++)
        {
            // Source coordinate of the centre of output sample i, with pixel centres at +0.5,
            // mapped back into the window that starts at x0.
            double c = x0 + (i + 0.5) / escala - 0.5;
            // The first tap is the first integer strictly greater than c−raio, so the K taps cover
            // (c−raio, c+raio].
            int comeco = (int)Math.Floor(c - raio) + 1;
            double soma = 0;
            for (int k = 0; k < K; k++)
            {
                int fonteIdx = comeco + k;
                double t = (fonteIdx - c) / suporte;
                double w = lanczos ? Lanczos(t) : Math.Max(0, 1 - Math.Abs(t));
                // Taps that fall outside the capture are clamped to the edge pixel, which repeats
                // the border instead of reading out of bounds. Min and Max record the range of
                // rows or columns that are really read.
                int grudado = Math.Clamp(fonteIdx, 0, fonte - 1);
                e.Idx[i * K + k] = grudado;
                e.Peso[i * K + k] = (float)w;
                soma += w;
                e.Min = Math.Min(e.Min, grudado);
                e.Max = Math.Max(e.Max, grudado);
            }
            // The weights are divided by their sum so that a flat area keeps its value. Lanczos
            // taps alone do not add up to exactly 1.
            for (int k = 0; k < K; k++) e.Peso[i * K + k] = (float)(e.Peso[i * K + k] / soma);   // normaliza
            int p = Math.Clamp((int)Math.Floor(c), 0, fonte - 1);
            e.Perto[i * 2] = p;
            e.Perto[i * 2 + 1] = Math.Min(p + 1, fonte - 1);
            // Min and Max must also include the two nearest pixels, because the clamp reads them
            // even when their weights fall outside the taps.
            e.Min = Math.Min(e.Min, p);
            e.Max = Math.Max(e.Max, e.Perto[i * 2 + 1]);
        }
        return e;
    }

    private static double Lanczos(double x)
    {
        x = Math.Abs(x);
        if (x < 1e-9) return 1;
        if (x >= 3) return 0;
        double px = Math.PI * x;
        return 3 * Math.Sin(px) * Math.Sin(px / 3) / (px * px);
    }

    /// <summary>Passada horizontal de um plano. <paramref name="trava"/> puxa o resultado para o intervalo dos dois pixels mais próximos, contendo o overshoot.</summary>
    private static unsafe void Horizontal(float[] fonte, int baseLinha, Eixo e, float[] destino, int baseDestino, float trava)
    {
        int K = e.K, n = e.N;
        fixed (float* hF = fonte, hD = destino, hP = e.Peso)
        fixed (int* hI = e.Idx, hR = e.Perto)
        {
            float* ff = hF + baseLinha;
            float* dd = hD + baseDestino;
            for (int i = 0; i < n; i++)
            {
                float soma = 0;
                int* ii = hI + i * K;
                float* pp = hP + i * K;
                for (int k = 0; k < K; k++) soma += pp[k] * ff[ii[k]];
                if (trava > 0)
                {
                    float baixo = ff[hR[i * 2]], cima = ff[hR[i * 2 + 1]];
                    float mn = baixo < cima ? baixo : cima, mx = baixo < cima ? cima : baixo;
                    float grudado = soma < mn ? mn : soma > mx ? mx : soma;
                    soma += (grudado - soma) * trava;
                }
                dd[i] = soma;
            }
        }
    }

    /// <summary>Como <see cref="Horizontal"/>, para dois planos de uma vez (Cb e Cr).</summary>
    private static unsafe void Horizontal2(float[] fonteA, float[] fonteB, int baseLinha, Eixo e,
        float[] destA, float[] destB, int baseDestino, float trava)
    {
        int K = e.K, n = e.N;
        fixed (float* hA = fonteA, hB = fonteB, hDA = destA, hDB = destB, hP = e.Peso)
        fixed (int* hI = e.Idx, hR = e.Perto)
        {
            float* fA = hA + baseLinha, fB = hB + baseLinha;
            float* dA = hDA + baseDestino, dB = hDB + baseDestino;
            for (int i = 0; i < n; i++)
            {
                float sa = 0, sb = 0;
                int* ii = hI + i * K;
                float* pp = hP + i * K;
                for (int k = 0; k < K; k++)
                {
                    float w = pp[k];
                    int ix = ii[k];
                    sa += w * fA[ix];
                    sb += w * fB[ix];
                }
                if (trava > 0)
                {
                    int bi = hR[i * 2], ci = hR[i * 2 + 1];
                    float ba = fA[bi], ca = fA[ci];
                    float g1 = sa < MathF.Min(ba, ca) ? MathF.Min(ba, ca) : sa > MathF.Max(ba, ca) ? MathF.Max(ba, ca) : sa;
                    sa += (g1 - sa) * trava;
                    ba = fB[bi]; ca = fB[ci];
                    float g2 = sb < MathF.Min(ba, ca) ? MathF.Min(ba, ca) : sb > MathF.Max(ba, ca) ? MathF.Max(ba, ca) : sb;
                    sb += (g2 - sb) * trava;
                }
                dA[i] = sa;
                dB[i] = sb;
            }
        }
    }

    /// <summary>
    /// Passada vertical de uma linha de saída, vetorizada com <see cref="Vector{T}"/>, com a mesma trava da <see cref="Horizontal"/>.
    /// </summary>
    private static void Vertical(float[] tmp, int largura, int fy0, Eixo e, int j, float[] destino, int baseDestino, float trava)
    {
        int K = e.K;
        int k0 = j * K;
        Span<float> linha = destino.AsSpan(baseDestino, largura);
        linha.Clear();
        int vk = Vector<float>.Count;
        for (int k = 0; k < K; k++)
        {
            float w = e.Peso[k0 + k];
            // A zero weight is skipped. This avoids a whole pass over the line, which is common at
            // the edges of the bilinear filter.
            if (w == 0) continue;
            // Idx holds absolute rows of the capture, while tmp only holds rows from fy0 onward,
            // hence the subtraction.
            var f = tmp.AsSpan((e.Idx[k0 + k] - fy0) * largura, largura);
            var vw = new Vector<float>(w);
            int x = 0;
            for (; x <= largura - vk; x += vk)
                (new Vector<float>(linha.Slice(x)) + new Vector<float>(f.Slice(x)) * vw).CopyTo(linha.Slice(x));
            for (; x < largura; x++) linha[x] += w * f[x];
        }
        if (trava <= 0) return;
        var baixoF = tmp.AsSpan((e.Perto[j * 2] - fy0) * largura, largura);
        var cimaF = tmp.AsSpan((e.Perto[j * 2 + 1] - fy0) * largura, largura);
        var vt = new Vector<float>(trava);
        int x2 = 0;
        for (; x2 <= largura - vk; x2 += vk)
        {
            var vb = new Vector<float>(baixoF.Slice(x2));
            var vc = new Vector<float>(cimaF.Slice(x2));
            var soma = new Vector<float>(linha.Slice(x2));
            var mn = Vector.Min(vb, vc);
            var mx = Vector.Max(vb, vc);
            var g = Vector.Min(Vector.Max(soma, mn), mx);
            (soma + (g - soma) * vt).CopyTo(linha.Slice(x2));
        }
        for (; x2 < largura; x2++)
        {
            float baixo = baixoF[x2], cima = cimaF[x2];
            float minimo = baixo < cima ? baixo : cima;
            float maximo = baixo < cima ? cima : baixo;
            float soma = linha[x2], grudado = soma < minimo ? minimo : soma > maximo ? maximo : soma;
            linha[x2] = soma + (grudado - soma) * trava;
        }
    }

    // ── Nitidez em Y antes do reenquadre ──

    /// <summary>
    /// Realce pela diferença para a média dos 4 vizinhos, limitado ao intervalo do pixel e desses vizinhos; as bordas da imagem ficam como estão.
    /// </summary>
    private static void Detalhe(float[] y, int w, int h, float quanto)
    {
        // The copy is needed because each pixel reads neighbours that other threads are writing in
        // place.
        var copia = new float[w * h];
        Array.Copy(y, copia, w * h);
        System.Threading.Tasks.Parallel.For(1, h - 1, Paralelo, j =>
        {
            for (int i = 1; i < w - 1; i++)
            {
                int k = j * w + i;
                float c = copia[k];
                float n = copia[k - w], s = copia[k + w];
                float o = copia[k - 1], l = copia[k + 1];
                float passa = (n + s + o + l) * 0.25f;
                float v = c + (c - passa) * quanto;
                float mnv = MathF.Min(MathF.Min(MathF.Min(n, s), MathF.Min(o, l)), c), mxv = MathF.Max(MathF.Max(MathF.Max(n, s), MathF.Max(o, l)), c);
                // Limiting the result to the range of the pixel and its neighbours keeps the
                // sharpening from creating halos.
                y[k] = v < mnv ? mnv : v > mxv ? mxv : v;
            }
        });
    }

    // ── RCAS e a saída final ──

    /// <summary>
    /// RCAS numa linha de Y: peso negativo dos 4 vizinhos em cruz, limitado pelo contraste local e escalado por
    /// <paramref name="afia"/>; com <paramref name="limpar"/>, atenuado onde o centro destoa da média dos vizinhos.
    /// A coluna 0 e a sobra do vetor passam por <see cref="RcasUm"/>.
    /// </summary>
    private static void Rcas(float[] y, int L, int A, int j, float afia, bool limpar, byte[] nv12)
    {
        // The first and last rows repeat themselves as their upper or lower neighbour.
        int cima = Math.Max(0, j - 1) * L, linha = j * L, baixo = Math.Min(A - 1, j + 1) * L;
        int vk = Vector<float>.Count;
        // Lines up to 4096 pixels use the stack, which avoids allocating per row in a parallel
        // loop. Wider lines go to the heap.
        Span<float> tmp = L <= 4096 ? stackalloc float[L] : new float[L];
        var vGanho = new Vector<float>(1f / 219f);
        var vFraco = new Vector<float>(16f);
        var vUm = Vector<float>.One;
        var vQuatro = new Vector<float>(4f);
        var vLimite = new Vector<float>(-0.75f / 4f);
        var vAfia = new Vector<float>(afia);
        var vTiny = new Vector<float>(1e-4f);
        var vMeio = new Vector<float>(0.5f);
        var vQuarto = new Vector<float>(0.25f);
        var span = y.AsSpan();
        int x = 1;
        // The loop starts at column 1 and requires x+vk<L, so the vector read at x+1 never passes
        // the end of the line. Column 0 and the remainder are handled in RcasUm.
        for (; x + vk < L; x += vk)
        {
            // Y is normalized from the 16–235 range to 0–1, and the limits of the formula assume
            // that range.
            var no = (new Vector<float>(span.Slice(linha + x)) - vFraco) * vGanho;
            var n = (new Vector<float>(span.Slice(cima + x)) - vFraco) * vGanho;
            var s = (new Vector<float>(span.Slice(baixo + x)) - vFraco) * vGanho;
            var o = (new Vector<float>(span.Slice(linha + x - 1)) - vFraco) * vGanho;
            var l = (new Vector<float>(span.Slice(linha + x + 1)) - vFraco) * vGanho;
            var mínimo = Vector.Min(Vector.Min(n, o), Vector.Min(l, s));
            var máximo = Vector.Max(Vector.Max(n, o), Vector.Max(l, s));
            var minimolado = Vector.Min(mínimo, no) / Vector.Max(vQuatro * máximo, vTiny);
            // The minimum of −1e-4 avoids dividing by zero when the minimum of the neighbours is
            // 1.
            var maximolado = (vUm - Vector.Max(máximo, no)) / Vector.Min(vQuatro * mínimo - vQuatro, -vTiny);
            var nitidez = Vector.Max(-minimolado, maximolado);
            // The lobe is negative, between −0.1875 and 0, so the filter only sharpens. The limit
            // keeps the denominator 4·nitidez+1 at 0.25 or above.
            nitidez = Vector.Max(vLimite, Vector.Min(nitidez, Vector<float>.Zero)) * vAfia;
            var soma = n + o + l + s;
            if (limpar)
            {
                var faixa = Vector.Max(máximo, no) - Vector.Min(mínimo, no);
                var máscara = Vector.Min(vUm, Vector.Abs(vQuarto * soma - no) / Vector.Max(faixa, vTiny));
                // Where the centre stands apart from its neighbours, which suggests noise, the
                // sharpening drops by up to half.
                nitidez *= vUm - vMeio * máscara;
            }
            var saida = (nitidez * soma + no) / (vQuatro * nitidez + vUm);
            saida.CopyTo(tmp.Slice(x));
        }
        for (int xx = x; xx < L; xx++) tmp[xx] = RcasUm(span, L, cima, linha, baixo, xx, afia, limpar);
        tmp[0] = RcasUm(span, L, cima, linha, baixo, 0, afia, limpar);
        for (int xx = 0; xx < L; xx++) nv12[linha + xx] = Byte(16f + tmp[xx] * 219, 16, 235);
    }

    /// <summary>
    /// O mesmo cálculo da <see cref="Rcas"/> para um único pixel, com os vizinhos laterais grudados às bordas.
    /// </summary>
    private static float RcasUm(ReadOnlySpan<float> y, int L, int cima, int linha, int baixo, int i, float afia, bool limpar)
    {
        float no = (y[linha + i] - 16f) * (1f / 219f);
        float n = (y[cima + i] - 16f) * (1f / 219f);
        float s = (y[baixo + i] - 16f) * (1f / 219f);
        float o = (y[linha + Math.Max(0, i - 1)] - 16f) * (1f / 219f);
        float l = (y[linha + Math.Min(L - 1, i + 1)] - 16f) * (1f / 219f);
        float mínimo = MathF.Min(MathF.Min(n, o), MathF.Min(l, s));
        float máximo = MathF.Max(MathF.Max(n, o), MathF.Max(l, s));
        float minimolado = MathF.Min(mínimo, no) / MathF.Max(4f * máximo, 1e-4f);
        float maximolado = (1f - MathF.Max(máximo, no)) / MathF.Min(4f * mínimo - 4f, -1e-4f);
        float nitidez = MathF.Max(-minimolado, maximolado);
        nitidez = MathF.Max(-0.75f / 4f, MathF.Min(nitidez, 0f)) * afia;
        if (limpar)
        {
            float faixa = MathF.Max(máximo, no) - MathF.Min(mínimo, no);
            float máscara = MathF.Abs(0.25f * (n + o + l + s) - no) / MathF.Max(faixa, 1e-4f);
            máscara = MathF.Min(1f, máscara);
            nitidez *= 1f - 0.5f * máscara;
        }
        return (nitidez * (n + o + l + s) + no) / (4f * nitidez + 1f);
    }

    private static byte Byte(float v, int min, int max)
    {
        // The +0.5 rounds to the nearest value only for positive v, which is what this code has
        // once the limit is applied.
        int x = (int)(v + 0.5f);
        return (byte)(x < min ? min : x > max ? max : x);
    }

}
