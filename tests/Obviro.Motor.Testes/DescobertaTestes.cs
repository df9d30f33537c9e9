namespace Obviro.Motor.Testes;

public class DescobertaTestes
{
    [Fact]
    public void PrioridadeOrdenaAsRedes()
    {
        // 192.168 ranks first, then 172.20, 10.x and public addresses; 172.32 lies outside the
        // private block and keeps its input place among the public ones, and loopback and
        // unparseable strings come last.
        string[] ips = ["127.0.0.1", "8.8.8.8", "x", "172.20.0.1", "172.32.0.1", "10.0.0.2", "192.168.0.9"];
        Assert.Equal(["192.168.0.9", "172.20.0.1", "10.0.0.2", "8.8.8.8", "172.32.0.1", "127.0.0.1", "x"],
            ips.OrderBy(Descoberta.Prioridade).ToArray());
    }

    [Fact]
    public void MelhorIpPrefereCaboNaMesmaRede()
    {
        var fora = new IpPlaca { Ip = "203.0.113.7", Tipo = "cabo" };
        var v = new Visto { Ip = "198.51.100.1", Ips = [fora] };
        // With no address on a network of this machine, the advertised Ip wins even over a cable
        // card.
        Assert.Equal("198.51.100.1", Descoberta.MelhorIp(v));

        // Só dá para montar o caso da mesma rede com uma placa desta máquina.
        var minhas = Descoberta.MinhasPlacas();
        // On a machine with no cards the test ends here.
        if (minhas.Count == 0) return;
        var b = System.Net.IPAddress.Parse(minhas[0].Ip).GetAddressBytes();
        var wifi = string.Join('.', b);
        // Flipping the low bit of the last byte gives another address on the same network for any
        // prefix up to /31.
        b[3] ^= 1;
        var cabo = string.Join('.', b);
        v.Ips = [fora, new IpPlaca { Ip = wifi, Tipo = "wifi" }];
        Assert.Equal(wifi, Descoberta.MelhorIp(v));
        v.Ips.Add(new IpPlaca { Ip = cabo, Tipo = "cabo" });
        Assert.Equal(cabo, Descoberta.MelhorIp(v));
    }
}
