namespace Obviro.Motor.Testes;

public class OpcoesTestes
{
    [Fact]
    public void LerOpcoes()
    {
        // Unknown options are ignored; flags without a value only set their boolean.
        var op = Opcoes.Ler(["--porta", "5000", "--vizinho", "127.0.0.1:6000", "--sem-entrada", "--desconhecida", "--nome", "PC"]);
        Assert.Equal(5000, op.Porta);
        Assert.Equal("127.0.0.1:6000", Assert.Single(op.Vizinhos).ToString());
        Assert.True(op.SemEntrada);
        Assert.False(op.SemClipboard);
        Assert.Equal("PC", op.Nome);
    }

    [Fact]
    public void OpcaoSemValorFalha()
    {
        // A value option at the end of the list throws ArgumentException; a non-numeric port
        // throws FormatException.
        Assert.Throws<ArgumentException>(() => Opcoes.Ler(["--dados"]));
        Assert.Throws<FormatException>(() => Opcoes.Ler(["--porta", "x"]));
    }

    [Fact]
    public void InverterTrocaOsLados()
    {
        // Entries without exactly one bar are dropped; null gives an empty list.
        Assert.Equal(["b|a", "d|c"], Layout.Inverter(["a|b", "sem-barra", "x|y|z", "c|d"]));
        Assert.Empty(Layout.Inverter(null!));
    }

    [Fact]
    public void DiscoGuardaOIlegivelEDevolveOPadrao()
    {
        var pasta = Directory.CreateTempSubdirectory("obviro-disco").FullName;
        try
        {
            var arq = Path.Combine(pasta, "config.json");
            // A missing file returns what the factory builds.
            Assert.Equal("padrao", Disco.Ler(arq, () => new Layout { Desligadas = ["padrao"] }).Desligadas[0]);

            Disco.Gravar(arq, new Layout { Dx = 7 });
            Assert.Equal(7, Disco.Ler(arq, () => new Layout()).Dx);

            // An unparseable file is moved aside with an "ilegivel-" suffix, not deleted, and the
            // default is returned.
            File.WriteAllText(arq, "{ quebrado");
            Assert.Equal(-1, Disco.Ler(arq, () => new Layout { Dx = -1 }).Dx);
            Assert.False(File.Exists(arq));
            Assert.Single(Directory.GetFiles(pasta, "config.json.ilegivel-*"));
        }
        finally { Directory.Delete(pasta, true); }
    }
}
