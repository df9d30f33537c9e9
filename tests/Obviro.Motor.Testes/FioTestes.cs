using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace Obviro.Motor.Testes;

public class FioTestes
{
    [Fact]
    public void JsonVaiEVolta()
    {
        var ms = new MemoryStream();
        Fio.EscreverJson(ms, new { t = "ola", canal = "controle", porta = 47632 });
        Fio.EscreverJson(ms, new { t = "aceito" });
        // Each message is a 4-byte little-endian length, then the JSON; the second takes 4 + 14 =
        // 18 bytes, so the first length is the total minus 4 and minus 18.
        Assert.Equal(BinaryPrimitives.ReadInt32LittleEndian(ms.ToArray()), (int)ms.Length - 4 - 18);
        ms.Position = 0;
        var oi = Fio.LerJson(ms);
        Assert.Equal("controle", (string?)oi["canal"]);
        Assert.Equal(47632, (int?)oi["porta"]);
        Assert.Equal("aceito", (string?)Fio.LerJson(ms)["t"]);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    [InlineData(8 * 1024 * 1024 + 1)]
    public void TamanhoInvalidoRecusado(int tam)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(b, tam);
        Assert.Throws<InvalidDataException>(() => Fio.LerJson(new MemoryStream(b)));
    }

    [Fact]
    public void CorpoCortadoFalha()
    {
        // The header claims 10 bytes but only 2 follow, so reading must fail, not return a partial
        // body.
        var b = new byte[6];
        BinaryPrimitives.WriteInt32LittleEndian(b, 10);
        Assert.Throws<EndOfStreamException>(() => Fio.LerJson(new MemoryStream(b)));
    }
}
