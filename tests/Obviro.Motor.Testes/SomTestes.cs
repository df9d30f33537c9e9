using System.Text.Json.Nodes;

namespace Obviro.Motor.Testes;

public class SomTestes
{
    /// <summary>
    /// Two floats per frame, so n frames make 2n values.
    /// </summary>
    static float[] Quadros(int n, float v) => Enumerable.Repeat(v, n * 2).ToArray();

    [Fact]
    public void AnelEnchePrimeiroDepoisToca()
    {
        var anel = new Som.Anel();
        var buf = new float[960];
        // 500 frames stay below the start level, so the read gives silence and playback does not
        // start.
        anel.Escrever(Quadros(500, 0.5f), 500);
        anel.Read(buf, 0, buf.Length);
        Assert.All(buf, x => Assert.Equal(0f, x));
        Assert.False(anel.Tocando);

        anel.Escrever(Quadros(500, 0.5f), 500);
        anel.Read(buf, 0, buf.Length);
        Assert.True(anel.Tocando);
        anel.Read(buf, 0, buf.Length);
        Assert.All(buf, x => Assert.Equal(0.5f, x));
    }

    [Fact]
    public void AnelQueFaltaCompletaComSilencioEVoltaAEncher()
    {
        var anel = new Som.Anel();
        anel.Escrever(Quadros(1000, 0.5f), 1000);
        var buf = new float[1200];
        // This read only switches to playing and consumes nothing, so the later reads yield the
        // 1000 frames.
        anel.Read(buf, 0, buf.Length);
        anel.Read(buf, 0, buf.Length);
        Assert.Equal(0.5f, buf[0]);
        // 1200 floats are 600 frames, and only 400 frames remain, so floats from 800 on are
        // silence.
        anel.Read(buf, 0, buf.Length);
        Assert.Equal(0.5f, buf[799]);
        Assert.Equal(0f, buf[800]);
        Assert.Equal(1, anel.Faltas);
        Assert.False(anel.Tocando);
        Assert.Equal(9, anel.AlvoMs);
    }

    [Fact]
    public void AnelCheioDescartaOMaisAntigo()
    {
        var anel = new Som.Anel();
        anel.Escrever(Quadros(96001, 1f), 96001);      // maior que o anel: ignorado
        Assert.Equal(0, anel.BufferMs);
        anel.Escrever(Quadros(90000, 1f), 90000);
        anel.Escrever(Quadros(10000, 2f), 10000);
        // 96000 frames held as 2000 ms gives 48 frames per ms.
        Assert.Equal(2000, anel.BufferMs);
        var buf = new float[2];
        anel.Read(buf, 0, 2);                           // termina de encher
        anel.Read(buf, 0, 2);                           // atraso demais: pula para perto do fim
        Assert.Equal(2f, buf[0]);
        // 768 frames is 16 ms, kept from the newest write.
        Assert.Equal(96000 - 768, anel.Descartes);
    }

    [Fact]
    public void TesteEqMedeOsPerfis()
    {
        var antes = Console.Out;
        var saida = new StringWriter();
        // The report arrives on standard output, which finally restores even when Testar throws.
        Console.SetOut(saida);
        try { Assert.Equal(0, Equalizador.Testar()); }
        finally { Console.SetOut(antes); }
        var testes = JsonNode.Parse(saida.ToString())!["testes"]!;
        foreach (var f in new[] { "60", "1000", "12000" })
        {
            Assert.InRange((double)testes["plano"]![f]!, -0.3, 0.3);
            Assert.InRange((double)testes["desligado"]![f]!, -0.3, 0.3);
        }
        // O reforço vem com a folga: a banda fica acima do resto pelo ganho pedido.
        double Db(string perfil, string f) => (double)testes[perfil]![f]!;
        Assert.InRange(Db("graves+6", "60") - Db("graves+6", "12000"), 5, 6.5);
        Assert.InRange(Db("agudos+9", "16000") - Db("agudos+9", "30"), 8, 9.5);
        Assert.InRange(Db("medios-6", "1000"), -6.5, -5.5);
        Assert.InRange(Db("medios-6", "30"), -0.3, 0.3);
    }
}
