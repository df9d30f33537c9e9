namespace Obviro.Motor.Testes;

public class CameraEfeitosTestes
{
    private const int W = 64, H = 48;

    [Fact]
    public void PrecisaRostoEPessoa()
    {
        // Default settings need neither detector; effects, accessories and lipstick need the face,
        // and only "desfoque" and "invisivel" need the person mask.
        Assert.False(CameraEfeitos.PrecisaRosto(new CameraAjustes()));
        Assert.False(CameraEfeitos.PrecisaPessoa(new CameraAjustes()));
        Assert.True(CameraEfeitos.PrecisaRosto(new CameraAjustes { Efeito = "macaco" }));
        Assert.True(CameraEfeitos.PrecisaRosto(new CameraAjustes { Acessorios = ["coroa"] }));
        Assert.True(CameraEfeitos.PrecisaRosto(new CameraAjustes { Batom = "#c8102e" }));
        Assert.False(CameraEfeitos.PrecisaPessoa(new CameraAjustes { Efeito = "macaco" }));
        var desfoque = new CameraAjustes { Efeito = "desfoque" };
        Assert.True(CameraEfeitos.PrecisaPessoa(desfoque));
        Assert.False(CameraEfeitos.PrecisaRosto(desfoque));
        Assert.True(CameraEfeitos.PrecisaPessoa(new CameraAjustes { Efeito = "invisivel" }));
    }

    [Fact]
    public void SemEfeitoNadaMuda()
    {
        // Even with a face and a person supplied, default settings leave the frame byte for byte.
        byte[] q = Xadrez(), antes = (byte[])q.Clone();
        new CameraEfeitos().Aplicar(q, W, H, new CameraAjustes(), Rosto(), Pessoa());
        Assert.Equal(antes, q);
    }

    [Fact]
    public void DesfocaSoForaDaPessoa()
    {
        byte[] q = Xadrez(), antes = (byte[])q.Clone();
        new CameraEfeitos().Aplicar(q, W, H, new CameraAjustes { Efeito = "desfoque", Desfoque = 100 }, null, Pessoa());
        for (int y = 0; y < H; y++)
        {
            // a pessoa ocupa a metade esquerda; a borda da máscara fica de fora
            for (int x = 0; x < 24; x++) Assert.Equal(antes[(y * W + x) * 4], q[(y * W + x) * 4]);
            // Blurring the one-pixel 0/255 checkerboard pulls values toward mid gray; the range
            // leaves room for what the blur does not fully average.
            for (int x = 40; x < W; x++) Assert.InRange((int)q[(y * W + x) * 4], 60, 195);
        }
    }

    [Fact]
    public void BatomNosLabios()
    {
        byte[] q = new byte[W * H * 4];
        Array.Fill(q, (byte)100);
        new CameraEfeitos().Aplicar(q, W, H, new CameraAjustes { Batom = "#ff0000", Maquiagem = 100 }, Rosto(), null);
        // Pixels are B, G, R, A, so +1 is green and +2 red; boca is (32, 30), the centre of the
        // lip circle, and longe is (5, 5).
        int boca = (30 * W + 32) * 4, longe = (5 * W + 5) * 4;
        Assert.True(q[boca + 2] > 130 && q[boca + 1] < 70, $"boca: G {q[boca + 1]} R {q[boca + 2]}");
        Assert.Equal(100, q[longe + 2]);
    }

    // Quadro de teste: xadrez de um pixel, preto e branco.
    private static byte[] Xadrez()
    {
        byte[] q = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Colour alternates on every pixel, so any blur changes it at once.
                byte v = (byte)((x + y) % 2 == 0 ? 0 : 255);
                int i = (y * W + x) * 4;
                q[i] = q[i + 1] = q[i + 2] = v;
                q[i + 3] = 255;
            }
        return q;
    }

    // A pessoa na metade esquerda do quadro.
    private static float[] Pessoa()
    {
        // The mask has its own LADO_PESSOA × LADO_PESSOA resolution; setting columns below L / 2
        // marks the left half at any frame size.
        const int L = CameraIA.LADO_PESSOA;
        float[] m = new float[L * L];
        for (int y = 0; y < L; y++)
            for (int x = 0; x < L / 2; x++) m[y * L + x] = 1;
        return m;
    }

    // Um rosto com os lábios num círculo de raio 6 em volta de (32, 30).
    private static CameraIA.Rosto Rosto()
    {
        // 478 points as x, y pairs; only the lip indices are placed and the rest stay at 0.
        double[] p = new double[478 * 2];
        int[] labios = CameraIA.Labios;
        for (int k = 0; k < labios.Length; k++)
        {
            double a = 2 * Math.PI * k / labios.Length;
            p[labios[k] * 2] = 32 + 6 * Math.Cos(a);
            p[labios[k] * 2 + 1] = 30 + 6 * Math.Sin(a);
        }
        return new CameraIA.Rosto(22, 12, 20, 27, new(26, 20), new(38, 20), new(32, 25), new(28, 30), new(36, 30), 1) { Pontos = p };
    }
}
