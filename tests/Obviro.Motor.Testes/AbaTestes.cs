using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Obviro.Motor.Testes;

// A extensão do Chrome, de mentira, contra a Aba de verdade em 127.0.0.1:47640.
public sealed class AbaTestes : IDisposable
{
    readonly Aba aba = new(null!);

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts and stops its own Aba on the
    /// fixed port.
    /// </summary>
    public AbaTestes() => aba.Iniciar();

    public void Dispose() => aba.Parar();

    async Task<string> Resposta(string caminho, string origem, string versao)
    {
        using var tcp = await Conectar();
        var s = tcp.GetStream();
        await s.WriteAsync(Encoding.ASCII.GetBytes($"GET {caminho} HTTP/1.1\r\nHost: 127.0.0.1\r\nOrigin: {origem}\r\n" +
            $"Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: {versao}\r\n\r\n"));
        // Reading to the end only returns once the server closes the connection after its refusal
        // reply.
        return await new StreamReader(s).ReadToEndAsync();
    }

    static async Task<TcpClient> Conectar()
    {
        // Retries for up to about 5 s (50 failures, 100 ms apart) while the listener comes up; the
        // 51st failure propagates.
        for (int i = 0; ; i++)
        {
            var tcp = new TcpClient();
            try { await tcp.ConnectAsync("127.0.0.1", Aba.Porta); return tcp; }
            catch (SocketException) when (i < 50) { tcp.Dispose(); await Task.Delay(100); }
        }
    }

    async Task<ClientWebSocket> Extensao()
    {
        (await Conectar()).Dispose();
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", "chrome-extension://abc");
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Aba.Porta}/aba"), CancellationToken.None);
        // Conectada can flip after the client side of the handshake finishes; this waits up to 1 s
        // but never fails, since the test asserts it.
        for (int i = 0; !aba.Conectada && i < 50; i++) await Task.Delay(20);
        return ws;
    }

    static Task Mandar(ClientWebSocket ws, string json) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    static async Task<JsonNode> Receber(ClientWebSocket ws)
    {
        var buf = new byte[65536];
        using var cts = new CancellationTokenSource(5000);
        // One receive is taken as the whole message, so replies must fit in 64 KiB and one frame;
        // after 5 s it throws instead of hanging.
        var r = await ws.ReceiveAsync(buf, cts.Token);
        return JsonNode.Parse(buf.AsSpan(0, r.Count))!;
    }

    [Fact]
    public async Task HandshakeRecusado()
    {
        // Wrong origin gives 403, wrong path 404, and any version but 13 gives 426 advertising 13;
        // none of them may count as a connected tab.
        Assert.StartsWith("HTTP/1.1 403", await Resposta("/aba", "https://site.example", "13"));
        Assert.StartsWith("HTTP/1.1 404", await Resposta("/outra", "chrome-extension://abc", "13"));
        var r = await Resposta("/aba", "chrome-extension://abc", "8");
        Assert.StartsWith("HTTP/1.1 426", r);
        Assert.Contains("Sec-WebSocket-Version: 13", r);
        Assert.False(aba.Conectada);
    }

    [Fact]
    public async Task ExtensaoConversaComAba()
    {
        var pedidos = new TaskCompletionSource<JsonNode>();
        // TrySetResult keeps a second request from throwing inside the event.
        aba.PedidoDeEnvio += n => pedidos.TrySetResult(n);
        using var ws = await Extensao();
        Assert.True(aba.Conectada);

        await Mandar(ws, """{"t":"ping"}""");
        Assert.Equal("pong", (string?)(await Receber(ws))["t"]);

        await Mandar(ws, """{"t":"enviar-aba","id":5,"url":"https://a.example"}""");
        Assert.Equal("https://a.example", (string?)(await pedidos.Task.WaitAsync(TimeSpan.FromSeconds(5)))["url"]);

        // The wait starts before the read so that Aba has sent "pegar-aba"; the reply must echo
        // its "pedido" number to be matched.
        var ativa = aba.PegarAbaAtiva(TimeSpan.FromSeconds(5));
        var pegar = await Receber(ws);
        Assert.Equal("pegar-aba", (string?)pegar["t"]);
        await Mandar(ws, $$"""{"t":"aba","pedido":{{(int)pegar["pedido"]!}},"id":7,"focada":true,"url":"https://b.example"}""");
        Assert.Equal("https://b.example", (string?)(await ativa)!["url"]);

        aba.Abrir(new JsonObject { ["id"] = 7, ["focada"] = true, ["url"] = "https://b.example" });
        var abrir = await Receber(ws);
        Assert.Equal("abrir-aba", (string?)abrir["t"]);
        Assert.Equal("https://b.example", (string?)abrir["url"]);
        // The tab id is not forwarded with "abrir-aba".
        Assert.Null(abrir["id"]);

        aba.Fechar(7);
        var fechar = await Receber(ws);
        Assert.Equal("fechar-aba", (string?)fechar["t"]);
        Assert.Equal(7, (int?)fechar["id"]);
    }
}
