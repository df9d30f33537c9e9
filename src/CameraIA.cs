using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Obviro.Motor;

/// <summary>
/// A camara como entrada. Pessoa na cena e' uma mascara inteira - cada pixel sabe se e' dela;
/// o rosto e' rastreado com a malha de 478 pontos do MediaPipe FaceMesh, e onde o rastro se perde o
/// detector de rosto (SCRFD) reacha o rosto e devolve os 5 pontos que viram a cabeca.
/// Tudo CPU e em C#, com os modelos ONNX dentro do motor como recurso.
/// </summary>
internal sealed class CameraIA : IDisposable
{
    private InferenceSession? sessaoRosto, sessaoPessoa, sessaoMalha;
    private readonly float[] entradaRosto = new float[3 * LADO * LADO];
    private readonly float[] entradaMalha = new float[LADO_MALHA * LADO_MALHA * 3]; // NHWC
    private readonly UmEuro[] filtros = [.. Enumerable.Range(0, 14).Select(_ => new UmEuro())]; // um filtro por coordenada do rosto

    /// <summary>contornos da malha do MediaPipe FaceMesh - indices fixos dos pontos</summary>
    public static readonly int[] OlhoA = [33, 246, 161, 160, 159, 158, 157, 173, 133, 155, 154, 153, 145, 144, 163, 7];
    public static readonly int[] OlhoB = [263, 466, 388, 387, 386, 385, 384, 398, 362, 382, 381, 380, 374, 373, 390, 249];
    public static readonly int[] SobrancelhaA = [70, 63, 105, 66, 107, 55, 65, 52, 53, 46];
    public static readonly int[] SobrancelhaB = [300, 293, 334, 296, 336, 285, 295, 282, 283, 276];
    public static readonly int[] Labios = [61, 185, 40, 39, 37, 0, 267, 269, 270, 409, 291, 375, 321, 405, 314, 17, 84, 181, 91, 146];

    public string? Erro => erro;
    private string? erro;

    /// <summary>rosto de uma foto BGRA: a caixa e os 5 pontos que viram a cabeca</summary>
    public readonly record struct Ponto(double X, double Y);
    public sealed record Rosto(double X, double Y, double W, double H, Ponto OlhoE, Ponto OlhoD, Ponto Nariz,
        Ponto BocaE, Ponto BocaD, double Nota)
    {
        /// <summary>os 478 pontos da malha, em pares x,y nos pixels da imagem</summary>
        public double[]? Pontos { get; init; }

        public Ponto Olhos => new((OlhoE.X + OlhoD.X) / 2, (OlhoE.Y + OlhoD.Y) / 2);
        public Ponto Boca => new((BocaE.X + BocaD.X) / 2, (BocaE.Y + BocaD.Y) / 2);
        public double DistOlhos => Math.Sqrt(Math.Pow(OlhoD.X - OlhoE.X, 2) + Math.Pow(OlhoD.Y - OlhoE.Y, 2));
        public double Angulo => Math.Atan2(OlhoD.Y - OlhoE.Y, OlhoD.X - OlhoE.X);
    }
    public const int LADO_PESSOA = 256;
    private const int LADO_MALHA = 256;

    private static InferenceSession Carregar(string nome)
    {
        // os modelos entram no motor como recurso de assembly
        using var entrada = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obviro.Motor.modelos." + nome)
            ?? throw new FileNotFoundException("modelo " + nome + " nao esta no motor");
        using var bytes = new MemoryStream();
        entrada.CopyTo(bytes);
        var opcoes = new SessionOptions
        {
            // um quarto dos nucleos, de 1 a 4 threads por sessao
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 4, 1, 4),
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        // sem espera ativa nas threads do ORT
        opcoes.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        // The model bytes are read whole into memory before the session is built.
        return new InferenceSession(bytes.ToArray(), opcoes);
    }

    /// <summary>o rosto dessa foto. null: nao tem rosto, ou a IA nao subiu (ver Erro)</summary>
    public Rosto? AcharRosto(byte[] bgra, int W, int H)
    {
        // Once any error is recorded, every later call returns null without running a model.
        if (erro is not null) return null;
        var t0 = Stopwatch.GetTimestamp();
        double[]? pontos = null;
        try
        {
            sessaoMalha ??= Carregar("malha.onnx");
            if (rastro is not null) pontos = Malha(bgra, W, H, RecorteDosPontos(rastro));
            if (pontos is null)
            {
                // o detector so' entra onde o rastro se perdeu (ou no primeiro frame) - a malha acompanha o rosto de frame em frame
                if (Detectar(bgra, W, H) is { } d)
                {
                    var rotacao = Math.Atan2(d.OlhoD.Y - d.OlhoE.Y, d.OlhoD.X - d.OlhoE.X);
                    // The first window is centred on the detector box, 1.5 times its larger side,
                    // and turned by the eye line.
                    pontos = Malha(bgra, W, H, (d.X + d.W / 2, d.Y + d.H / 2, Math.Max(d.W, d.H) * 1.5, rotacao));
                    // segunda passada com a janela tirada dos proprios pontos da malha
                    if (pontos is not null) pontos = Malha(bgra, W, H, RecorteDosPontos(pontos)) ?? pontos;
                }
            }
        }
        catch (Exception e) { erro = "rosto: " + e.Message; Ui.Log("câmera (IA): " + erro); }
        // The trace is stored even when it is null, so the next frame goes straight to the
        // detector.
        rastro = pontos;
        MsRosto = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        var agora = Environment.TickCount64;
        if (pontos is null)
        {
            // A lost face is held for 400 ms without mesh points. After that the filters are reset
            // and null is returned.
            if (ultimo is not null && agora - ultimoEm < 400) return ultimo with { Pontos = null }; // segura o rosto anterior so' num intervalo curto
            ultimo = null;
            foreach (var f in filtros) f.Zerar();
            return null;
        }
        var bruto = DaMalha(pontos);
        // If the centre jumps more than 1.5 face widths, the filters restart so the box does not
        // slide across from the old face.
        if (ultimo is not null && Math.Abs(bruto.X + bruto.W / 2 - ultimo.X - ultimo.W / 2) > ultimo.W * 1.5)
            foreach (var f in filtros) f.Zerar();
        var segundos = agora / 1000.0;
        double[] v = [bruto.X, bruto.Y, bruto.W, bruto.H, bruto.OlhoE.X, bruto.OlhoE.Y, bruto.OlhoD.X, bruto.OlhoD.Y,
            bruto.Nariz.X, bruto.Nariz.Y, bruto.BocaE.X, bruto.BocaE.Y, bruto.BocaD.X, bruto.BocaD.Y];
        // The filtered values overwrite the raw ones in place.
        for (var i = 0; i < v.Length; i++) v[i] = filtros[i].Filtrar(v[i], segundos, bruto.W / 100);
        ultimo = new Rosto(v[0], v[1], v[2], v[3], new Ponto(v[4], v[5]), new Ponto(v[6], v[7]),
            new Ponto(v[8], v[9]), new Ponto(v[10], v[11]), new Ponto(v[12], v[13]), 1) { Pontos = pontos };
        ultimoEm = agora;
        return ultimo;
    }
    // o ultimo rosto visto, para segurar nos intervalos em que o detector nao acha - e o rastro da malha
    private Rosto? ultimo;
    private long ultimoEm;
    private double[]? rastro;

    /// <summary>o rosto a partir dos pontos da malha: olhos, nariz, cantos da boca e uma caixa pela altura da testa ao queixo</summary>
    private static Rosto DaMalha(double[] p)
    {
        Ponto P(int i) => new(p[i * 2], p[i * 2 + 1]);
        Ponto Media(int[] idx) => new(idx.Average(i => p[i * 2]), idx.Average(i => p[i * 2 + 1]));
        var olhoA = Media(OlhoA);
        var olhoB = Media(OlhoB);
        // Left and right are chosen by X in the image, not by the mesh index order.
        var (olhoE, olhoD) = olhoA.X <= olhoB.X ? (olhoA, olhoB) : (olhoB, olhoA);
        var bocaA = P(61);
        var bocaB = P(291);
        var (bocaE, bocaD) = bocaA.X <= bocaB.X ? (bocaA, bocaB) : (bocaB, bocaA);
        // This is the distance between mesh points 10 and 152 (pairs at 20/21 and 304/305), scaled
        // to give the box width. For example, a distance of 200 px gives a width of 157 and a
        // height of about 210.4.
        var largura = Math.Sqrt(Math.Pow(p[20] - p[304], 2) + Math.Pow(p[21] - p[305], 2)) * 0.785;
        var altura = largura * 1.34;
        var nariz = P(1);
        // The horizontal centre is the average of the eye midpoint and the nose.
        var cx = (olhoE.X + olhoD.X) / 2 * 0.5 + nariz.X * 0.5;
        // The top of the box sits 0.36 box heights above the eye line.
        var topo = (olhoE.Y + olhoD.Y) / 2 - altura * 0.36;
        return new Rosto(cx - largura / 2, topo, largura, altura, olhoE, olhoD, nariz, bocaE, bocaD, 1);
    }

    /// <summary>
    /// O filtro One Euro: o ponto cola quando esta quieto e corta o atraso quando esta rapido.
    /// O passo entre frames vem do relogio, nao de um contador.
    /// </summary>
    private sealed class UmEuro
    {
        private double? x, dx;
        private double t;
        private const double CorteMin = 1.2, Beta = 0.02, CorteD = 1;
        public void Zerar() { x = dx = null; }
        private static double Alfa(double corte, double dt)
        {
            var tau = 1 / (2 * Math.PI * corte);
            return 1 / (1 + tau / dt);
        }
        public double Filtrar(double v, double agora, double escala)
        {
            // The first sample after a reset passes through unchanged and starts the derivative at
            // zero.
            if (x is not { } ultimo) { x = v; dx = 0; t = agora; return v; }
            // The 1 ms floor keeps Alfa from dividing by zero when two calls share a timestamp.
            var dt = Math.Max(0.001, agora - t);
            t = agora;
            var deriv = (v - ultimo) / dt;
            var suavDeriv = dx!.Value + Alfa(CorteD, dt) * (deriv - dx.Value);
            dx = suavDeriv;
            // The cutoff rises with speed, measured relative to the face size. With a width of 200
            // the scale is 2, so a speed of 100 px/s adds 1 Hz.
            var corte = CorteMin + Beta * Math.Abs(suavDeriv) / Math.Max(escala, 0.001);
            var suav = ultimo + Alfa(corte, dt) * (v - ultimo);
            x = suav;
            return suav;
        }
    }

    /// <summary>
    /// a malha FaceMesh numa janela girada da imagem. null: janela pequena demais, ou o modelo
    /// nao ve um rosto nela
    /// </summary>
    private double[]? Malha(byte[] bgra, int W, int H, (double X, double Y, double Lado, double Rot) r)
    {
        var t0 = Stopwatch.GetTimestamp();
        // A window under 24 px is treated as no face.
        if (r.Lado < 24) return null;
        var passo = r.Lado / LADO_MALHA;
        var c = Math.Cos(r.Rot) * passo;
        var s = Math.Sin(r.Rot) * passo;
        // origem do recorte de 256x256, girado em torno do centro da janela
        var ox = r.X - 128 * c + 128 * s;
        var oy = r.Y - 128 * s - 128 * c;
        var entrada = entradaMalha;
        // Each row writes only its own part of the shared buffer, so the rows can run in parallel.
        Parallel.For(0, LADO_MALHA, v =>
        {
            for (var u = 0; u < LADO_MALHA; u++)
            {
                // amostragem bilinear, RGB de 0 a 1; fora da imagem fica preto
                var srcX = ox + (u + 0.5) * c - (v + 0.5) * s - 0.5;
                var srcY = oy + (u + 0.5) * s + (v + 0.5) * c - 0.5;
                var o = (v * LADO_MALHA + u) * 3;
                var x0 = (int)Math.Floor(srcX);
                var y0 = (int)Math.Floor(srcY);
                // x0 and y0 stop at W-2 and H-2, so the neighbour at +1 used by the bilinear step
                // always exists.
                if (x0 < 0 || y0 < 0 || x0 >= W - 1 || y0 >= H - 1)
                {
                    entrada[o] = entrada[o + 1] = entrada[o + 2] = 0;
                    continue;
                }
                var fx = (float)(srcX - x0);
                var fy = (float)(srcY - y0);
                var i0 = (y0 * W + x0) * 4;
                var i1 = i0 + (W * 4);
                for (var k = 0; k < 3; k++)
                {
                    // The photo is BGRA and the model takes RGB, so channel k reads byte 2-k.
                    var src = 2 - k;
                    var topo = bgra[i0 + src] + ((bgra[i0 + 4 + src] - bgra[i0 + src]) * fx);
                    var fundo = bgra[i1 + src] + ((bgra[i1 + 4 + src] - bgra[i1 + src]) * fx);
                    entrada[o + k] = (topo + ((fundo - topo) * fy)) * (1 / 255f);
                }
            }
        });
        var tensor = new DenseTensor<float>(entrada, [1, LADO_MALHA, LADO_MALHA, 3]);
        using var res = sessaoMalha!.Run([NamedOnnxValue.CreateFromTensor("input_12", tensor)]);
        float[]? pts = null;
        float presenca = 0;
        foreach (var x in res)
            if (x.Name == "Identity") pts = x.AsTensor<float>().ToArray();
            else if (x.Name == "Identity_1") presenca = x.AsTensor<float>().ToArray()[0];
        MsMalha = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // The presence output is a logit, so the sigmoid at 0.5 amounts to rejecting any negative
        // value. A null result tells the caller to fall back to the detector.
        if (pts is null || 1 / (1 + Math.Exp(-presenca)) < 0.5) return null;
        var mundo = new double[478 * 2]; // do patch de 256 de volta para os pixels da imagem
        for (var i = 0; i < 478; i++)
        {
            var xp = pts[i * 3];
            var yp = pts[i * 3 + 1];
            // The patch coordinates go back through the same rotation and step that built the
            // window.
            mundo[i * 2] = ox + (xp * c) - (yp * s);
            mundo[i * 2 + 1] = oy + (xp * s) + (yp * c);
        }
        return mundo;
    }

    /// <summary>milissegundos gastos em cada passo no ultimo frame</summary>
    public double MsRosto, MsPessoa, MsMalha;

    /// <summary>pessoa na cena, uma mascara inteira - cada pixel diz o quanto e' dela</summary>
    public bool TemMascara => temMascara;
    private bool temMascara;
    private float[] mascara = new float[LADO_PESSOA * LADO_PESSOA];
    private readonly float[] entradaPessoa = new float[3 * LADO_PESSOA * LADO_PESSOA];

    /// <summary>a mascara de pessoa dessa foto BGRA, em 256x256 - ONNX, em CPU</summary>
    public float[]? AcharPessoa(byte[] bgra, int W, int H)
    {
        if (erro is not null) return null;
        var t0 = Stopwatch.GetTimestamp();
        try
        {
            sessaoPessoa ??= Carregar("pessoa.onnx");
            // 256x256 com media em janela 2x2 ponto a ponto
            var entrada = entradaPessoa;
            const int plano = LADO_PESSOA * LADO_PESSOA;
            Parallel.For(0, LADO_PESSOA, y =>
            {
                // The four samples are the source pixel nearest the target centre and its right
                // and lower neighbours, clamped at the edges.
                var y0 = Math.Clamp((int)((y + 0.5) * H / LADO_PESSOA - 0.5), 0, H - 1);
                var y1 = Math.Min(H - 1, y0 + 1);
                for (var x = 0; x < LADO_PESSOA; x++)
                {
                    var x0 = Math.Clamp((int)((x + 0.5) * W / LADO_PESSOA - 0.5), 0, W - 1);
                    var x1 = Math.Min(W - 1, x0 + 1);
                    var i00 = (y0 * W + x0) * 4;
                    var i01 = (y0 * W + x1) * 4;
                    var i10 = (y1 * W + x0) * 4;
                    var i11 = (y1 * W + x1) * 4;
                    var o = y * LADO_PESSOA + x;
                    // BGRA na foto, RGB no modelo
                    entrada[o] = (bgra[i00 + 2] + bgra[i01 + 2] + bgra[i10 + 2] + bgra[i11 + 2]) / (4f * 255);
                    entrada[plano + o] = (bgra[i00 + 1] + bgra[i01 + 1] + bgra[i10 + 1] + bgra[i11 + 1]) / (4f * 255);
                    entrada[2 * plano + o] = (bgra[i00 + 0] + bgra[i01 + 0] + bgra[i10 + 0] + bgra[i11 + 0]) / (4f * 255);
                }
            });
            var tensor = new DenseTensor<float>(entrada, [1, 3, LADO_PESSOA, LADO_PESSOA]);
            using var res = sessaoPessoa.Run([NamedOnnxValue.CreateFromTensor("pixel_values", tensor)]);
            var nova = res.First().AsTensor<float>().ToArray(); // 256x256, valor de pessoa em cada pixel
            // The first mask, or the first after EsquecerPessoa, is copied as is. Later ones move
            // 60% of the way toward the new output.
            if (!temMascara) { Array.Copy(nova, mascara, mascara.Length); temMascara = true; }
            else
            {
                for (var i = 0; i < mascara.Length; i++) mascara[i] += (nova[i] - mascara[i]) * 0.6f;
            }
        }
        catch (Exception e) { erro = "pessoa: " + e.Message; Ui.Log("câmera (IA): " + erro); return null; }
        MsPessoa = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // The returned array is the internal buffer and is overwritten on the next call.
        return mascara;
    }

    /// <summary>a proxima mascara comeca do zero, sem misturar com a anterior</summary>
    public void EsquecerPessoa() => temMascara = false;

    // lado da entrada quadrada do detector, em pixels
    private const int LADO = 640;

    public void Dispose()
    {
        sessaoRosto?.Dispose(); sessaoMalha?.Dispose(); sessaoPessoa?.Dispose();
    }

    /// <summary>o maior rosto que o detector SCRFD acha na foto, ou null</summary>
    private Rosto? Detectar(byte[] bgra, int W, int H)
    {
        sessaoRosto ??= Carregar("rosto.onnx");
        // The longer side is scaled to 640. For example, a 1280x720 frame gives esc 0.5 and a
        // 640x360 image, with the rest of the input staying zero.
        var esc = LADO / (double)Math.Max(W, H);
        var w = (int)(W * esc);
        var h = (int)(H * esc);
        var prep = entradaRosto;
        // Clearing matters because a frame with a different shape would otherwise leave earlier
        // pixels in the padding.
        Array.Clear(prep);
        const int plano = LADO * LADO;
        Parallel.For(0, h, y =>
        {
            var fy = Math.Min(H - 1, (int)((y + 0.5) / esc));
            for (var x = 0; x < w; x++)
            {
                var fx = Math.Min(W - 1, (int)((x + 0.5) / esc));
                var i = (fy * W + fx) * 4;
                var o = y * LADO + x;
                // This input keeps BGR order and raw 0-255 values, unlike the other two models.
                prep[o] = bgra[i + 0];
                prep[plano + o] = bgra[i + 1];
                prep[2 * plano + o] = bgra[i + 2];
            }
        });
        var tensor = new DenseTensor<float>(prep, [1, 3, LADO, LADO]);
        using var res = sessaoRosto!.Run([NamedOnnxValue.CreateFromTensor("input", tensor)]);
        var s = res.ToDictionary(r => r.Name, r => r.AsTensor<float>().ToArray());
        var lista = new List<Rosto>();
        foreach (var passo in new[] { 8, 16, 32 }) Decodificar(s, passo, esc, lista);
        // After NMS the largest remaining box wins, not the highest-scoring one.
        return Nms(lista).OrderByDescending(r => r.W * r.H).FirstOrDefault();
    }

    /// <summary>as saidas do detector num passo: nota, caixa e os 5 pontos de cada celula</summary>
    private static void Decodificar(Dictionary<string, float[]> s, int passo, double esc, List<Rosto> lista)
    {
        var cls = s["cls_" + passo];
        var obj = s["obj_" + passo];
        var caixa = s["bbox_" + passo];
        var kps = s["kps_" + passo];
        // The cells form a square grid. At stride 8 there are 80 columns.
        var colunas = LADO / passo;
        for (var i = 0; i < cls.Length; i++)
        {
            // The score is the geometric mean of the class and objectness values, each clamped to
            // 0..1.
            double nota = Math.Sqrt(Math.Clamp(cls[i], 0f, 1f) * Math.Clamp(obj[i], 0f, 1f));
            if (nota < 0.6) continue;
            var c = i % colunas;
            var r = i / colunas;
            // Each cell has 10 floats for 5 points, given as offsets in cell units. They are
            // multiplied by the stride, then divided by esc to return to image pixels.
            Ponto P(int k) => new((kps[i * 10 + 2 * k] + c) * passo / esc, (kps[i * 10 + 2 * k + 1] + r) * passo / esc);
            double cx = (c + caixa[i * 4]) * passo;
            double cy = (r + caixa[i * 4 + 1]) * passo;
            // Width and height come out as logs in stride units.
            var cw = Math.Exp(caixa[i * 4 + 2]) * passo;
            var ch = Math.Exp(caixa[i * 4 + 3]) * passo;
            var olhoA = P(0);
            var olhoB = P(1);
            var (olhoE, olhoD) = olhoA.X <= olhoB.X ? (olhoA, olhoB) : (olhoB, olhoA);
            var bocaA = P(3);
            var bocaB = P(4);
            var (bocaE, bocaD) = bocaA.X <= bocaB.X ? (bocaA, bocaB) : (bocaB, bocaA);
            // The box is divided by esc here, while the points were already divided inside P.
            lista.Add(new Rosto((cx - cw / 2) / esc, (cy - ch / 2) / esc, cw / esc, ch / esc, olhoE, olhoD, P(2), bocaE, bocaD, nota));
        }
    }

    /// <summary>tira as caixas que cobrem mais de 30% de uma de nota maior</summary>
    private static List<Rosto> Nms(List<Rosto> l)
    {
        var ficam = new List<Rosto>();
        foreach (var c in l.OrderByDescending(x => x.Nota))
        {
            var fica = true;
            foreach (var f in ficam)
            {
                var iw = Math.Max(0, Math.Min(c.X + c.W, f.X + f.W) - Math.Max(c.X, f.X));
                var ih = Math.Max(0, Math.Min(c.Y + c.H, f.Y + f.H) - Math.Max(c.Y, f.Y));
                var inter = iw * ih;
                var uniao = c.W * c.H + f.W * f.H - inter;
                // An overlap above 0.3 of the union drops the lower-scored box. Boxes are visited
                // from the highest score down.
                if (inter / uniao > 0.3) { fica = false; break; }
            }
            if (fica) ficam.Add(c);
        }
        return ficam;
    }

    /// <summary>a janela da malha a partir dos pontos do frame anterior</summary>
    private static (double X, double Y, double Lado, double Rot) RecorteDosPontos(double[] p)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // Only the first 468 of the 478 points set the box.
        for (var i = 0; i < 468; i++)
        {
            var a = p[i * 2]; var b = p[i * 2 + 1];
            if (a < minX) minX = a; if (a > maxX) maxX = a;
            if (b < minY) minY = b; if (b > maxY) maxY = b;
        }
        // janela girada pela linha entre os cantos de fora dos olhos
        var rot = Math.Atan2(p[527] - p[67], p[526] - p[66]); // canto a canto dos olhos
        // Folding keeps the angle between -π/2 and π/2, so the window never turns the face upside
        // down.
        if (rot > Math.PI / 2) rot -= Math.PI;
        else if (rot < -Math.PI / 2) rot += Math.PI;
        // The side is 1.5 times the larger extent of the points, so the next frame has room if the
        // face moves.
        return ((minX + maxX) / 2, (minY + maxY) / 2, Math.Max(maxX - minX, maxY - minY) * 1.5, rot);
    }
}
