namespace Obviro.Motor.Testes;

public class EntradaTestes
{
    static readonly Tela[] Aqui = [new Tela { Nome = "A", W = 1920, H = 1080 }];
    // a tela do outro, à direita e 100 px abaixo, nas coordenadas dele
    static readonly Tela[] Dele = [new Tela { Nome = "B", W = 1280, H = 720 }];

    [Fact]
    public void CruzaPeloEloEVolta()
    {
        var la = Entrada.Postas(Dele, 1920, 100);
        var elos = Entrada.Elos(Aqui, la, null);

        // da borda direita daqui, o ponto de entrada lá é o (0, 400) do outro
        var entrada = Entrada.Atravessar(elos, true, 1919, 500, 7, 3);
        Assert.Equal((1920, 500), entrada);
        Assert.Equal((0, 400), (entrada!.Value.X - 1920, entrada.Value.Y - 100));

        Assert.Equal((1919, 500, true), Entrada.Andar(la, elos, 1925, 500, -10, 0));

        // embaixo, centrada, como o Motor.Padrao propõe: desce pela borda de baixo e sobe de volta
        var abaixo = Entrada.Postas(Dele, 320, 1080);
        var elosAbaixo = Entrada.Elos(Aqui, abaixo, null);
        Assert.Equal(("A", "B"), (elosAbaixo.Single().Aqui.Nome, elosAbaixo.Single().La.Nome));
        Assert.Equal((1000, 1080), Entrada.Atravessar(elosAbaixo, true, 1000, 1079, 2, 5));
        Assert.Equal((1000, 1079, true), Entrada.Andar(abaixo, elosAbaixo, 1000, 1082, 0, -10));
    }

    [Fact]
    public void SemEloNaoCruza()
    {
        var la = Entrada.Postas(Dele, 1920, 100);
        // acima da tela de lá a borda não tem vizinha
        Assert.Null(Entrada.Atravessar(Entrada.Elos(Aqui, la, null), true, 1919, 50, 5, 0));
        Assert.Empty(Entrada.Elos(Aqui, la, ["A|B"]));
        Assert.Empty(Entrada.Elos(Aqui, Entrada.Postas(Dele, 1921, 100), null));

        // lá, sair pela borda sem elo prende o cursor nela
        var elos = Entrada.Elos(Aqui, la, ["A|B"]);
        Assert.Equal((1920, 500, false), Entrada.Andar(la, elos, 1925, 500, -10, 0));
        Assert.Equal((3199, 819, false), Entrada.Andar(la, elos, 3190, 810, 50, 50));
    }
}
