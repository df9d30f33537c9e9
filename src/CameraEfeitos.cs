using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obviro.Motor;

/// <summary>
/// O passo Estilo: desfoque e fundo invisível pela máscara de pessoa, maquiagem,
/// máscaras e acessórios sobre o rosto. As máscaras do usuário moram em <see cref="PastaPropria"/>.
/// </summary>
internal sealed class CameraEfeitos
{
    /// <summary>Um efeito do catálogo. OlhoE, OlhoD e Boca são pontos [x, y] na imagem de W x H;
    /// Rosto é a largura do rosto nela.</summary>
    public sealed record Ficha
    {
        public string Id { get; init; } = "";
        public string Nome { get; init; } = "";
        public string Tipo { get; init; } = "mascara";
        public string Lugar { get; init; } = "rosto";
        public bool Proprio { get; init; }
        public bool Pendente { get; init; }
        public int W { get; init; }
        public int H { get; init; }
        public double[]? OlhoE { get; init; }
        public double[]? OlhoD { get; init; }
        public double[]? Boca { get; init; }
        public double Rosto { get; init; }
    }

    private sealed record Arte(byte[] Bgra, int W, int H);

    public static string PastaPropria = "";

    private static readonly object travaCatalogo = new();
    private static readonly Ficha[] embutidos =
    [
        Embutido("macaco", "Macaco", "mascara", "rosto"),
        Embutido("laranja", "Laranja", "mascara", "rosto"),
        Embutido("abobora", "Abóbora", "mascara", "rosto"),
        Embutido("coroa", "Coroa", "acessorio", "cabeca"),
        Embutido("oculos-escuros", "Óculos escuros", "acessorio", "olhos"),
        Embutido("bigode", "Bigode", "acessorio", "boca"),
        Embutido("cartola", "Cartola", "acessorio", "cabeca"),
    ];
    private static List<Ficha>? proprios;
    private static readonly Dictionary<string, Arte?> artes = new();

    // Arte de 512x512 com os olhos a 160 px um do outro; o lugar diz onde o rosto fica nela
    // (na cabeça, o rosto fica abaixo da imagem).
    private static Ficha Embutido(string id, string nome, string tipo, string lugar)
    {
        double y = lugar switch { "cabeca" => 700, "olhos" => 256, "boca" => 76, _ => 220 };
        return new Ficha { Id = id, Nome = nome, Tipo = tipo, Lugar = lugar, W = 512, H = 512,
                           OlhoE = [176, y], OlhoD = [336, y], Boca = [256, y + 180], Rosto = 352 };
    }

    public static List<Ficha> Catalogo
    {
        get { lock (travaCatalogo) return [.. embutidos, .. Proprios()]; }
    }

    // Sob travaCatalogo.
    private static List<Ficha> Proprios()
    {
        if (proprios != null) return proprios;
        proprios = new();
        if (Directory.Exists(PastaPropria))
            foreach (var arq in Directory.GetFiles(PastaPropria, "*.json").Order())
                if (Disco.Ler<Ficha?>(arq, () => null) is { } f) proprios.Add(f);
        return proprios;
    }

    private static Ficha? Achar(string id)
    {
        lock (travaCatalogo) return Array.Find(embutidos, f => f.Id == id) ?? Proprios().Find(f => f.Id == id);
    }

    private static bool Mascara(string efeito) => efeito is not ("" or "desfoque" or "invisivel");

    public static bool PrecisaRosto(CameraAjustes aj) =>
        Mascara(aj.Efeito) || aj.Acessorios.Count > 0
        || aj.Batom != "" || aj.Blush != "" || aj.Sombra != "" || aj.SemSobrancelhas;

    public static bool PrecisaPessoa(CameraAjustes aj) => aj.Efeito is "desfoque" or "invisivel";

    // ---- efeitos próprios ----

    public static Ficha Importar(string caminho)
    {
        byte[] arq = File.ReadAllBytes(caminho);
        var (bgra, w, h) = CameraImagem.Decodificar(arq, arq.Length, new CameraAjustes()).GetAwaiter().GetResult();
        CameraIA.Rosto? r;
        using (var ia = new CameraIA()) r = ia.AcharRosto(bgra, w, h);
        var f = new Ficha
        {
            Id = "proprio-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"),
            Nome = Path.GetFileNameWithoutExtension(caminho), Proprio = true, Pendente = r == null, W = w, H = h,
            OlhoE = r == null ? null : [r.OlhoE.X, r.OlhoE.Y],
            OlhoD = r == null ? null : [r.OlhoD.X, r.OlhoD.Y],
            Boca = r == null ? null : [r.Boca.X, r.Boca.Y],
            Rosto = r?.W ?? 0,
        };
        Directory.CreateDirectory(PastaPropria);
        File.WriteAllBytes(Path.Combine(PastaPropria, f.Id + ".jpg"), CameraImagem.Jpeg(bgra, w, h, 0.92).GetAwaiter().GetResult());
        Disco.Gravar(Path.Combine(PastaPropria, f.Id + ".json"), f);
        lock (travaCatalogo) Proprios().Add(f);
        Ui.Log($"câmera: efeito {f.Id} importado{(f.Pendente ? ", sem rosto achado" : "")}");
        return f;
    }

    public static Ficha? MarcarProprio(string id, double[] olhoE, double[] olhoD, double[] boca)
    {
        lock (travaCatalogo)
        {
            var lista = Proprios();
            int i = lista.FindIndex(f => f.Id == id);
            if (i < 0) return null;
            var f = lista[i];
            double dx = (olhoD[0] - olhoE[0]) * f.W, dy = (olhoD[1] - olhoE[1]) * f.H;
            var nova = f with
            {
                OlhoE = [olhoE[0] * f.W, olhoE[1] * f.H], OlhoD = [olhoD[0] * f.W, olhoD[1] * f.H],
                Boca = [boca[0] * f.W, boca[1] * f.H], Pendente = false,
                // a largura do rosto é perto de 2,2 vezes a distância entre os olhos
                Rosto = 2.2 * Math.Sqrt(dx * dx + dy * dy),
            };
            Disco.Gravar(Path.Combine(PastaPropria, id + ".json"), nova);
            lista[i] = nova;
            return nova;
        }
    }

    public static void ApagarProprio(string id)
    {
        lock (travaCatalogo)
        {
            // só apaga o que é da lista: o id vira nome de arquivo
            if (Proprios().RemoveAll(f => f.Id == id) == 0) return;
            artes.Remove(id);
        }
        File.Delete(Path.Combine(PastaPropria, id + ".json"));
        File.Delete(Path.Combine(PastaPropria, id + ".jpg"));
    }

    public static List<object> Miniaturas(int lado)
    {
        var lista = new List<object>();
        foreach (var f in Catalogo)
        {
            if (ArteDe(f) is not { } a) continue;
            // sobre cinza: o JPEG não guarda a transparência
            byte[] px = new byte[a.Bgra.Length];
            for (int i = 0; i < px.Length; i += 4)
            {
                int al = f.Proprio ? 255 : a.Bgra[i + 3];
                for (int c = 0; c < 3; c++) px[i + c] = (byte)((a.Bgra[i + c] * al + 128 * (255 - al)) / 255);
                px[i + 3] = 255;
            }
            int largura = a.W >= a.H ? lado : Math.Max(2, lado * a.W / a.H);
            byte[] jpg = CameraImagem.Jpeg(px, a.W, a.H, 0.85, largura).GetAwaiter().GetResult();
            lista.Add(new { id = f.Id, imagem = "data:image/jpeg;base64," + Convert.ToBase64String(jpg) });
        }
        return lista;
    }

    // A arte só é lida quando um efeito a pede; a que falhou fica como null e não é relida.
    private static Arte? ArteDe(Ficha f)
    {
        lock (travaCatalogo) if (artes.TryGetValue(f.Id, out var a)) return a;
        Arte? nova = null;
        try { nova = f.Proprio ? LerPropria(f.Id) : LerEmbutida(f.Id); }
        catch (Exception e) { Ui.Log($"câmera (efeito {f.Id}): {e.Message}"); }
        lock (travaCatalogo) artes[f.Id] = nova;
        return nova;
    }

    private static Arte LerPropria(string id)
    {
        byte[] arq = File.ReadAllBytes(Path.Combine(PastaPropria, id + ".jpg"));
        var (bgra, w, h) = CameraImagem.Decodificar(arq, arq.Length, new CameraAjustes()).GetAwaiter().GetResult();
        return new Arte(bgra, w, h);
    }

    // A arte embutida é PNG com transparência, que CameraImagem.Decodificar descarta:
    // aqui ela é lida pelo GDI+, que mantém o alfa.
    private static Arte LerEmbutida(string id)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obviro.Motor.efeitos." + id + ".png")
            ?? throw new FileNotFoundException("arte " + id + " nao esta no motor");
        using var bmp = new Bitmap(s);
        int w = bmp.Width, h = bmp.Height;
        byte[] bgra = new byte[w * h * 4];
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, bgra, y * w * 4, w * 4);
        }
        finally { bmp.UnlockBits(bd); }
        return new Arte(bgra, w, h);
    }

    // ---- o quadro ----

    public void Aplicar(byte[] bgra, int W, int H, CameraAjustes aj, CameraIA.Rosto? rosto, float[]? pessoa)
    {
        if (pessoa != null)
        {
            if (aj.Efeito == "desfoque") Desfocar(bgra, W, H, aj.Desfoque, pessoa);
            else if (aj.Efeito == "invisivel") Invisivel(bgra, W, H, pessoa);
        }
        if (rosto == null) return;
        Maquiar(bgra, W, H, aj, rosto);
        // a maquiagem vem antes: com OlhosEBoca, o batom aparece pela máscara
        if (Mascara(aj.Efeito) && Achar(aj.Efeito) is { Pendente: false } f)
            Sobrepor(bgra, W, H, f, rosto, Math.Clamp(aj.Tamanho, 60, 160) / 100, aj.OlhosEBoca);
        foreach (var id in aj.Acessorios)
            if (Achar(id) is { Tipo: "acessorio" } a) Sobrepor(bgra, W, H, a, rosto, 1, false);
    }

    private byte[] borrado = [];

    private void Desfocar(byte[] bgra, int W, int H, double desfoque, float[] pessoa)
    {
        int r = (int)(Math.Clamp(desfoque, 0, 100) / 100 * H / 30);
        if (r < 1) return;
        int tam = W * H * 4;
        if (borrado.Length != tam) borrado = new byte[tam];
        var b = borrado;
        Buffer.BlockCopy(bgra, 0, b, 0, tam);
        // duas passadas de caixa em cada sentido ficam perto de uma gaussiana
        for (int k = 0; k < 2; k++)
        {
            Caixa(b, H, W, r, 4, W * 4);
            Caixa(b, W, H, r, W * 4, 4);
        }
        Parallel.For(0, H, CameraProcesso.Paralelo, y =>
        {
            for (int x = 0; x < W; x++)
            {
                float m = Pessoa(pessoa, W, H, x, y);
                int i = (y * W + x) * 4;
                for (int c = 0; c < 3; c++) bgra[i + c] = (byte)(b[i + c] + (bgra[i + c] - b[i + c]) * m + 0.5f);
            }
        });
    }

    /// <summary>Média móvel de 2r+1 pixels ao longo de cada linha: a linha l começa em l*salto,
    /// com n pixels a cada passo bytes.</summary>
    private static void Caixa(byte[] p, int linhas, int n, int r, int passo, int salto)
    {
        Parallel.For(0, linhas, CameraProcesso.Paralelo, () => new byte[n * 3], (l, _, linha) =>
        {
            int o = l * salto;
            for (int k = 0; k < n; k++)
                for (int c = 0; c < 3; c++) linha[k * 3 + c] = p[o + k * passo + c];
            for (int c = 0; c < 3; c++)
            {
                int soma = 0;
                for (int k = -r; k <= r; k++) soma += linha[Math.Clamp(k, 0, n - 1) * 3 + c];
                for (int k = 0; k < n; k++)
                {
                    p[o + k * passo + c] = (byte)(soma / (2 * r + 1));
                    soma += linha[Math.Min(k + r + 1, n - 1) * 3 + c] - linha[Math.Max(k - r, 0) * 3 + c];
                }
            }
            return linha;
        }, _ => { });
    }

    /// <summary>O quanto o pixel é da pessoa: a máscara de 256x256 esticada sobre o quadro.</summary>
    private static float Pessoa(float[] p, int W, int H, int x, int y)
    {
        const int L = CameraIA.LADO_PESSOA;
        float mx = Math.Clamp((x + 0.5f) * L / W - 0.5f, 0, L - 1), my = Math.Clamp((y + 0.5f) * L / H - 0.5f, 0, L - 1);
        int x0 = (int)mx, y0 = (int)my, x1 = Math.Min(x0 + 1, L - 1), y1 = Math.Min(y0 + 1, L - 1);
        float fx = mx - x0, fy = my - y0;
        float a = p[y0 * L + x0] + (p[y0 * L + x1] - p[y0 * L + x0]) * fx;
        float b = p[y1 * L + x0] + (p[y1 * L + x1] - p[y1 * L + x0]) * fx;
        return Math.Clamp(a + (b - a) * fy, 0, 1);
    }

    // ---- o fundo do invisível ----

    // quadros em que o fundo é aprendido depois de AprenderFundo (uns 2 s)
    private const int QUADROS_FUNDO = 60;
    private readonly object trava = new();
    private byte[] fundo = [];
    private bool[] conhecido = [];
    private int fundoW, fundoH, conhecidos, resta;
    private bool recomecar = true;

    public void AprenderFundo() { lock (trava) recomecar = true; }
    public string FundoEstado { get { lock (trava) return resta > 0 ? "aprendendo" : conhecidos > 0 ? "pronto" : "vazio"; } }
    public int FundoResta { get { lock (trava) return resta; } }
    /// <summary>Porcentagem do quadro com fundo aprendido.</summary>
    public double FundoCobertura { get { lock (trava) return fundoW == 0 ? 0 : Math.Round(100.0 * conhecidos / (fundoW * fundoH)); } }

    private void Invisivel(byte[] bgra, int W, int H, float[] pessoa)
    {
        lock (trava)
        {
            if (recomecar || fundoW != W || fundoH != H)
            {
                if (fundo.Length != W * H * 4) { fundo = new byte[W * H * 4]; conhecido = new bool[W * H]; }
                else Array.Clear(conhecido);
                fundoW = W; fundoH = H; conhecidos = 0; resta = QUADROS_FUNDO; recomecar = false;
            }
            bool aprender = resta > 0;
            if (aprender) resta--;
            var (f, k) = (fundo, conhecido);
            int novos = 0;
            Parallel.For(0, H, CameraProcesso.Paralelo, y =>
            {
                int n = 0;
                for (int x = 0; x < W; x++)
                {
                    int j = y * W + x, i = j * 4;
                    float m = Pessoa(pessoa, W, H, x, y);
                    // Aprende só onde a pessoa não está; onde está, mostra o fundo já visto.
                    if (aprender && m < 0.2f)
                    {
                        if (!k[j]) { k[j] = true; n++; Buffer.BlockCopy(bgra, i, f, i, 4); }
                        else for (int c = 0; c < 3; c++) f[i + c] = (byte)((f[i + c] * 3 + bgra[i + c] + 2) / 4);
                    }
                    else if (k[j])
                        for (int c = 0; c < 3; c++) bgra[i + c] = (byte)(bgra[i + c] + (f[i + c] - bgra[i + c]) * m + 0.5f);
                }
                if (n > 0) Interlocked.Add(ref novos, n);
            });
            conhecidos += novos;
        }
    }

    // ---- maquiagem ----

    private static void Maquiar(byte[] bgra, int W, int H, CameraAjustes aj, CameraIA.Rosto r)
    {
        // sem a malha (rosto segurado de um quadro anterior) não há contornos
        if (r.Pontos is not { } p) return;
        double forca = Math.Clamp(aj.Maquiagem, 0, 100) / 100, d = r.DistOlhos;
        double cos = Math.Cos(r.Angulo), sen = Math.Sin(r.Angulo);
        if (aj.SemSobrancelhas)
            foreach (var idx in new[] { CameraIA.SobrancelhaA, CameraIA.SobrancelhaB })
            {
                double[] poli = Poligono(p, idx, 1.3);
                var (cx, cy, raio) = Centro(poli);
                // a cor da pele vem da testa, logo acima da sobrancelha
                if (Media(bgra, W, H, (int)(cx - raio / 2), (int)(cy - 0.35 * d), (int)(cx + raio / 2), (int)(cy - 0.2 * d)) is { } pele)
                    Pintar(bgra, W, H, cx, cy, raio, (x, y) => Dentro(poli, x, y) ? 1 : 0, pele, false);
            }
        if (Cor(aj.Batom) is { } batom)
        {
            double[] poli = Poligono(p, CameraIA.Labios, 1);
            var (cx, cy, raio) = Centro(poli);
            Pintar(bgra, W, H, cx, cy, raio, (x, y) => Dentro(poli, x, y) ? 0.7 * forca : 0, batom, true);
        }
        foreach (var olho in new[] { CameraIA.OlhoA, CameraIA.OlhoB })
        {
            double[] poli = Poligono(p, olho, 1);
            var (ox, oy, _) = Centro(poli);
            double fora = ox < (r.OlhoE.X + r.OlhoD.X) / 2 ? -1 : 1;
            if (Cor(aj.Sombra) is { } sombra)
            {
                // sobre a pálpebra: um pouco acima do olho, sem pintar o olho
                double cx = ox + sen * 0.12 * d, cy = oy - cos * 0.12 * d;
                Pintar(bgra, W, H, cx, cy, 0.35 * d,
                    (x, y) => Dentro(poli, x, y) ? 0 : 0.5 * forca * Queda(x - cx, y - cy, 0.32 * d, 0.2 * d, cos, sen), sombra, true);
            }
            if (Cor(aj.Blush) is { } blush)
            {
                // na maçã do rosto: abaixo do olho, para fora
                double cx = ox + fora * 0.15 * d * cos - sen * 0.55 * d, cy = oy + fora * 0.15 * d * sen + cos * 0.55 * d;
                Pintar(bgra, W, H, cx, cy, 0.3 * d,
                    (x, y) => 0.35 * forca * Queda(x - cx, y - cy, 0.3 * d, 0.3 * d, cos, sen), blush, true);
            }
        }
    }

    /// <summary>1 no centro da elipse girada, caindo a 0 na borda.</summary>
    private static double Queda(double dx, double dy, double rx, double ry, double cos, double sen)
    {
        double u = (dx * cos + dy * sen) / rx, v = (-dx * sen + dy * cos) / ry;
        return Math.Max(0, 1 - (u * u + v * v));
    }

    /// <summary>Os pontos da malha nesses índices, crescidos em volta do centro.</summary>
    private static double[] Poligono(double[] p, int[] idx, double escala)
    {
        double mx = idx.Average(i => p[i * 2]), my = idx.Average(i => p[i * 2 + 1]);
        double[] poli = new double[idx.Length * 2];
        for (int k = 0; k < idx.Length; k++)
        {
            poli[k * 2] = mx + (p[idx[k] * 2] - mx) * escala;
            poli[k * 2 + 1] = my + (p[idx[k] * 2 + 1] - my) * escala;
        }
        return poli;
    }

    private static (double X, double Y, double Raio) Centro(double[] poli)
    {
        double mx = 0, my = 0, raio = 0;
        int n = poli.Length / 2;
        for (int k = 0; k < n; k++) { mx += poli[k * 2] / n; my += poli[k * 2 + 1] / n; }
        for (int k = 0; k < n; k++) raio = Math.Max(raio, Math.Abs(poli[k * 2] - mx) + Math.Abs(poli[k * 2 + 1] - my));
        return (mx, my, raio);
    }

    private static bool Dentro(double[] poli, double x, double y)
    {
        bool dentro = false;
        for (int i = 0, j = poli.Length / 2 - 1; i < poli.Length / 2; j = i++)
        {
            double xi = poli[i * 2], yi = poli[i * 2 + 1], xj = poli[j * 2], yj = poli[j * 2 + 1];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) dentro = !dentro;
        }
        return dentro;
    }

    private static (int R, int G, int B)? Media(byte[] bgra, int W, int H, int x0, int y0, int x1, int y1)
    {
        long r = 0, g = 0, b = 0, n = 0;
        for (int y = Math.Max(0, y0); y <= Math.Min(H - 1, y1); y++)
            for (int x = Math.Max(0, x0); x <= Math.Min(W - 1, x1); x++)
            {
                int i = (y * W + x) * 4;
                b += bgra[i]; g += bgra[i + 1]; r += bgra[i + 2]; n++;
            }
        return n == 0 ? null : ((int)(r / n), (int)(g / n), (int)(b / n));
    }

    /// <summary>Pinta o quadrado em volta do centro com o peso de cada pixel: tingir guarda a luz
    /// do pixel (batom, sombra, blush); senão a cor cobre (a pele sobre a sobrancelha).</summary>
    private static void Pintar(byte[] bgra, int W, int H, double cx, double cy, double raio,
                               Func<double, double, double> peso, (int R, int G, int B) cor, bool tingir)
    {
        for (int y = Math.Max(0, (int)(cy - raio)); y <= Math.Min(H - 1, (int)(cy + raio)); y++)
            for (int x = Math.Max(0, (int)(cx - raio)); x <= Math.Min(W - 1, (int)(cx + raio)); x++)
            {
                double a = peso(x, y);
                if (a <= 0) continue;
                int i = (y * W + x) * 4;
                double luz = tingir ? (0.11 * bgra[i] + 0.59 * bgra[i + 1] + 0.3 * bgra[i + 2]) / 128 : 1;
                bgra[i] = Misturar(bgra[i], cor.B * luz, a);
                bgra[i + 1] = Misturar(bgra[i + 1], cor.G * luz, a);
                bgra[i + 2] = Misturar(bgra[i + 2], cor.R * luz, a);
            }
    }

    private static byte Misturar(byte de, double para, double a) =>
        (byte)Math.Clamp(de + (Math.Min(255, para) - de) * a + 0.5, 0, 255);

    private static (int R, int G, int B)? Cor(string s) =>
        s.Length == 7 && s[0] == '#' && int.TryParse(s.AsSpan(1), NumberStyles.HexNumber, null, out int v)
            ? (v >> 16 & 255, v >> 8 & 255, v & 255) : null;

    // ---- máscaras e acessórios ----

    /// <summary>Deita a arte da ficha sobre o rosto: os olhos e a boca dela nos do rosto,
    /// crescida em volta do centro do rosto por tamanho.</summary>
    private static void Sobrepor(byte[] bgra, int W, int H, Ficha f, CameraIA.Rosto r, double tamanho, bool olhosEBoca)
    {
        if (f.OlhoE is not { } e1 || f.OlhoD is not { } e2 || f.Boca is not { } e3) return;
        var b = r.Boca;
        double cx = (r.OlhoE.X + r.OlhoD.X + b.X) / 3, cy = (r.OlhoE.Y + r.OlhoD.Y + b.Y) / 3;
        double[] q = [r.OlhoE.X, r.OlhoE.Y, r.OlhoD.X, r.OlhoD.Y, b.X, b.Y];
        for (int k = 0; k < 6; k += 2) { q[k] = cx + (q[k] - cx) * tamanho; q[k + 1] = cy + (q[k + 1] - cy) * tamanho; }
        double[] e = [e1[0], e1[1], e2[0], e2[1], e3[0], e3[1]];
        if (Afim(e, q) is not { } ida || Afim(q, e) is not { } volta || ArteDe(f) is not { } arte) return;

        // a caixa do quadro que a imagem da ficha cobre
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var (u, v) in new[] { (0.0, 0.0), (f.W, 0.0), (0.0, f.H), (f.W, f.H) })
        {
            double x = ida[0] * u + ida[1] * v + ida[2], y = ida[3] * u + ida[4] * v + ida[5];
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
        }
        int ya = Math.Max(0, (int)y0), yb = Math.Min(H - 1, (int)y1), xa = Math.Max(0, (int)x0), xb = Math.Min(W - 1, (int)x1);
        if (ya > yb || xa > xb) return;

        // o oval do rosto na foto própria (a foto inteira não vai)
        double ocx = (e1[0] + e2[0] + 2 * e3[0]) / 4, ocy = (e1[1] + e2[1] + e3[1] * 2) / 4 - 0.1 * f.Rosto;
        double oang = Math.Atan2(e2[1] - e1[1], e2[0] - e1[0]), ocos = Math.Cos(oang), osen = Math.Sin(oang);
        double d = r.DistOlhos, cos = Math.Cos(r.Angulo), sen = Math.Sin(r.Angulo);
        double bocaRx = Math.Sqrt(Math.Pow(r.BocaD.X - r.BocaE.X, 2) + Math.Pow(r.BocaD.Y - r.BocaE.Y, 2)) / 2 + 0.1 * d;

        Parallel.For(ya, yb + 1, CameraProcesso.Paralelo, y =>
        {
            for (int x = xa; x <= xb; x++)
            {
                double px = x + 0.5, py = y + 0.5;
                double u = volta[0] * px + volta[1] * py + volta[2], v = volta[3] * px + volta[4] * py + volta[5];
                if (u < 0 || v < 0 || u >= f.W || v >= f.H) continue;
                int ia = ((int)(v * arte.H / f.H) * arte.W + (int)(u * arte.W / f.W)) * 4;
                double a = f.Proprio
                    ? Math.Clamp(Queda(u - ocx, v - ocy, 0.5 * f.Rosto, 0.68 * f.Rosto, ocos, osen) * 4, 0, 1)
                    : arte.Bgra[ia + 3] / 255.0;
                if (olhosEBoca && a > 0)
                    a *= Furo(px - r.OlhoE.X, py - r.OlhoE.Y, 0.28 * d, 0.17 * d, cos, sen)
                       * Furo(px - r.OlhoD.X, py - r.OlhoD.Y, 0.28 * d, 0.17 * d, cos, sen)
                       * Furo(px - b.X, py - b.Y, bocaRx, 0.22 * d, cos, sen);
                if (a <= 0) continue;
                int i = (y * W + x) * 4;
                for (int c = 0; c < 3; c++) bgra[i + c] = Misturar(bgra[i + c], arte.Bgra[ia + c], a);
            }
        });
    }

    /// <summary>0 dentro da elipse girada, 1 fora, com uma borda macia.</summary>
    private static double Furo(double dx, double dy, double rx, double ry, double cos, double sen)
    {
        double u = (dx * cos + dy * sen) / rx, v = (-dx * sen + dy * cos) / ry;
        return Math.Clamp((Math.Sqrt(u * u + v * v) - 0.75) / 0.5, 0, 1);
    }

    /// <summary>A transformação afim que leva os três pontos de "de" nos de "para"
    /// ([x, y] seguidos): [a, b, c, d, e, f] com x' = a x + b y + c, y' = d x + e y + f.
    /// null quando os pontos estão alinhados.</summary>
    private static double[]? Afim(double[] de, double[] para)
    {
        double ux = de[2] - de[0], uy = de[3] - de[1], vx = de[4] - de[0], vy = de[5] - de[1];
        double det = ux * vy - uy * vx;
        if (Math.Abs(det) < 1e-6) return null;
        double bux = para[2] - para[0], buy = para[3] - para[1], bvx = para[4] - para[0], bvy = para[5] - para[1];
        double a = (bux * vy - bvx * uy) / det, b = (bvx * ux - bux * vx) / det;
        double c = (buy * vy - bvy * uy) / det, d = (bvy * ux - buy * vx) / det;
        return [a, b, para[0] - a * de[0] - b * de[1], c, d, para[1] - c * de[0] - d * de[1]];
    }
}
