namespace Obviro.Motor.Testes;

public class AreaTransferenciaTestes
{
    [Fact]
    public void MontarVoltaPeloLer()
    {
        // The empty name with empty bytes covers zero-length items in the round trip.
        var itens = new List<(string, byte[])> { ("texto", "olá"u8.ToArray()), ("", []) };
        var lidos = AreaTransferencia.Ler(AreaTransferencia.Montar(itens));
        Assert.NotNull(lidos);
        Assert.Equal(itens.Count, lidos.Count);
        for (int i = 0; i < itens.Count; i++)
        {
            Assert.Equal(itens[i].Item1, lidos[i].Item1);
            Assert.Equal(itens[i].Item2, lidos[i].Item2);
        }
    }

    [Fact]
    public void QuadroQueNaoFechaRecusado()
    {
        var q = AreaTransferencia.Montar([("texto", "abc"u8.ToArray())]);
        // One byte short and one byte extra must both give null, never a partial list.
        Assert.Null(AreaTransferencia.Ler(q[..^1]));
        Assert.Null(AreaTransferencia.Ler([.. q, 0]));
    }
}
