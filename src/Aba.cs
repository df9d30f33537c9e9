using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obviro.Motor;

// Ponte com a extensão do Chrome: ela conecta neste WebSocket, responde qual
// guia está ativa e obedece a "abrir-aba"/"fechar-aba"; os pedidos de envio
// que ela manda viram eventos.
//
// O handshake do WebSocket é manual; os quadros ficam com
// WebSocket.CreateFromStream. Escuta só no loopback, aceita só a origem
// `chrome-extension://`.
internal sealed class Aba
{
    public const int Porta = 47640;
    private const int MaxMensagem = 1 << 20;   // maior mensagem aceita

    private readonly Motor motor;
    private TcpListener? ouvinte;
    private int proximoPedido;
    private volatile bool parado;

    public event Action<JsonNode>? PedidoDeEnvio;

    public event Action<JsonNode>? AbaAberta;

    // ── Estado ──
    private readonly object trava = new();
    private readonly List<Cliente> clientes = new();
    private readonly ConcurrentDictionary<int, Cliente> donoDaAba = new();

    public Aba(Motor m) => motor = m;

    public bool Conectada
    {
        get { lock (trava) return clientes.Count > 0; }
    }

    public void Iniciar()
    {
        new Thread(Ouvir) { IsBackground = true, Name = "aba" }.Start();
    }

    public void Parar()
    {
        // parado is set before the listener stops, so Ouvir's catch exits instead of scheduling a
        // retry.
        parado = true;
        try { ouvinte?.Stop(); } catch { }
        Cliente[] atuais;
        lock (trava) atuais = clientes.ToArray();
        foreach (var c in atuais) Derrubar(c, "saindo");
    }

    // ── Comandos saintes ──

    // Pergunta a todas as extensões qual é a guia ativa. Vale a primeira resposta
    // de guia em foco; sem nenhuma, a do cliente de foco mais recente entre os que
    // responderam. `null` se ninguém está conectado ou ninguém respondeu no prazo.
    public async Task<JsonNode?> PegarAbaAtiva(TimeSpan limite)
    {
        Cliente[] cs;
        lock (trava) cs = clientes.ToArray();
        if (cs.Length == 0) return null;

        // Interlocked gives concurrent calls distinct request numbers.
        var pedido = Interlocked.Increment(ref proximoPedido);
        var tarefas = new List<Task<JsonNode?>>();
        foreach (var c in cs)
        {
            var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so a fast reply already finds its
            // TaskCompletionSource.
            c.Pedidos[pedido] = tcs;
            tarefas.Add(tcs.Task);
            _ = Enviar(c, new { t = "pegar-aba", pedido });
        }

        var prazo = Task.Delay(limite);
        var pendentes = new List<Task>(tarefas);
        JsonNode? reserva = null;
        var focoDaReserva = long.MinValue;
        try
        {
            while (pendentes.Count > 0)
            {
                // The deadline task is shared by every round, so the total wait never exceeds
                // limite, however many replies arrive.
                var pronta = await Task.WhenAny(pendentes.Append(prazo));
                if (pronta == prazo) break;
                pendentes.Remove(pronta);
                var resposta = ((Task<JsonNode?>)pronta).Result;
                // A null result comes from Remover when that client disconnected. A reply without
                // an integer id is also skipped.
                if (resposta == null || IdDe(resposta) == null) continue;
                if (resposta["focada"] is JsonValue fv && fv.TryGetValue<bool>(out var focada) && focada) return resposta;
                // cs and tarefas are filled in the same order, so a finished task's index in
                // tarefas is its client's index in cs. Only pendentes shrinks, which keeps that
                // mapping intact.
                var dono = cs[tarefas.IndexOf((Task<JsonNode?>)pronta)];
                if (reserva == null || dono.UltimoFoco > focoDaReserva)
                {
                    reserva = resposta;
                    focoDaReserva = dono.UltimoFoco;
                }
            }
        }
        finally
        {
            // Removing the entry from every client makes late replies miss TryRemove in Tratar, so
            // they are dropped.
            foreach (var c in cs) c.Pedidos.TryRemove(pedido, out _);
        }
        return reserva;
    }

    public void Fechar(int id)
    {
        var c = DonoDe(id);
        if (c == null) { Ui.Log($"aba do Chrome: fechar {id}, mas nenhuma extensao conectada"); return; }
        _ = Enviar(c, new { t = "fechar-aba", id });
    }

    public void Abrir(JsonNode dados)
    {
        var c = Preferido();
        if (c == null) { Ui.Log("aba do Chrome: chegou uma aba, mas a extensao nao esta conectada aqui"); return; }
        if (dados is not JsonObject o) { Ui.Log("aba do Chrome: dados de aba invalidos"); return; }
        // The caller's node is cloned rather than modified. Fields from an "aba" reply (id,
        // pedido, focada) are stripped before the message becomes a command.
        var msg = o.DeepClone().AsObject();
        msg.Remove("id"); msg.Remove("pedido"); msg.Remove("focada");
        msg["t"] = "abrir-aba";
        _ = Enviar(c, msg);
    }

    public void ConfirmarEnvio(int id) { var c = DonoDe(id); if (c != null) _ = Enviar(c, new { t = "enviada", id }); }
    public void RecusarEnvio(int id, string motivo) { var c = DonoDe(id); if (c != null) _ = Enviar(c, new { t = "recusada", id, motivo }); }

    // ── Conexões ──

    private Cliente? DonoDe(int id)
    {
        // Falls back to the preferred client when the tab's owner is unknown or its socket is no
        // longer open.
        if (donoDaAba.TryGetValue(id, out var c) && c.Socket.State == WebSocketState.Open) return c;
        return Preferido();
    }

    // A de foco mais recente; em empate, a conectada por último.
    private Cliente? Preferido()
    {
        lock (trava)
        {
            Cliente? melhor = null;
            foreach (var c in clientes)
                if (melhor is null || c.UltimoFoco >= melhor.UltimoFoco) melhor = c;
            return melhor;
        }
    }

    private void Ouvir()
    {
        var jaAvisou = false;
        while (!parado)
        {
            TcpListener? l = null;
            try
            {
                // ExclusiveAddressUse stops another socket from binding the same port. If Start
                // fails, the catch retries every 15 s.
                l = new TcpListener(IPAddress.Loopback, Porta) { ExclusiveAddressUse = true };
                l.Start();
                ouvinte = l;
                jaAvisou = false;
                while (!parado)
                {
                    // Parar stops the listener, which makes this call throw. The catch then sees
                    // parado and leaves the loop.
                    var tcp = l.AcceptTcpClient();
                    _ = Task.Run(() => Atender(tcp));
                }
            }
            catch (Exception e)
            {
                try { l?.Stop(); } catch { }
                if (parado) break;
                // Only the first failure of a streak is logged. jaAvisou is reset after each
                // successful Start.
                if (!jaAvisou) Ui.Log($"aba do Chrome: porta {Porta} indisponivel ({e.Message}); tentando de novo a cada 15 s");
                jaAvisou = true;
                Thread.Sleep(15000);
            }
        }
    }

    private async Task Atender(TcpClient tcp)
    {
        Cliente? registrado = null;
        try
        {
            tcp.NoDelay = true;
            var fluxo = tcp.GetStream();

            var (recusa, chaveWs, origem) = Validar(await LerCabecalho(fluxo));
            if (recusa != null)
            {
                // A 426 answer has to name the supported version, so the client knows to retry
                // with 13.
                var extra = recusa.StartsWith("426") ? "Sec-WebSocket-Version: 13\r\n" : "";
                await fluxo.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {recusa}\r\n{extra}Content-Length: 0\r\nConnection: close\r\n\r\n"));
                if (recusa.StartsWith("403")) Ui.Log($"aba do Chrome: conexao recusada (origem \"{origem}\")");
                return;
            }

            // The handshake requires Sec-WebSocket-Accept to be base64(SHA-1(client key + the
            // fixed GUID)). The client rejects the upgrade if this value differs.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(chaveWs + GuidWs)));
            await fluxo.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));

            var ws = WebSocket.CreateFromStream(fluxo, new WebSocketCreationOptions
            {
                IsServer = true,
                KeepAliveInterval = TimeSpan.FromSeconds(15),
                KeepAliveTimeout = TimeSpan.FromSeconds(45),
            });
            var c = new Cliente(ws, origem);
            lock (trava) clientes.Add(c);
            registrado = c;
            Ui.Log($"aba do Chrome: extensao conectada ({origem})");
            await Receber(c);
        }
        catch (Exception e) when (registrado != null && !parado)
        {
            Ui.Log($"aba do Chrome: conexao caiu: {e.Message}");
        }
        catch { }
        finally
        {
            if (registrado != null) Remover(registrado);
            tcp.Dispose();
        }
    }

    private const string GuidWs = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private static async Task<string?> LerCabecalho(NetworkStream s)
    {
        using var cts = new CancellationTokenSource(5000);
        var buf = new byte[16384];
        var n = 0;
        while (n < buf.Length)
        {
            // Bytes are read one at a time so nothing past the blank line is consumed. Whatever
            // follows the header belongs to the WebSocket frames that CreateFromStream reads next.
            // The whole header must arrive within 5 s and fit in 16384 bytes.
            if (await s.ReadAsync(buf.AsMemory(n, 1), cts.Token) == 0) return null;
            n++;
            if (n >= 4 && buf[n - 4] == 13 && buf[n - 3] == 10 && buf[n - 2] == 13 && buf[n - 1] == 10)
                return Encoding.ASCII.GetString(buf, 0, n);
        }
        return null;   // cabeçalho gigante demais — recusa sem abrir a conexão
    }

    private static (string? recusa, string chave, string origem) Validar(string? cabecalho)
    {
        static (string? recusa, string chave, string origem) R(string? r, string c = "", string o = "") => (r, c, o);

        if (cabecalho == null) return R("400 Bad Request");
        var linhas = cabecalho.Split("\r\n");
        var pedido = linhas[0].Split(' ');
        if (pedido.Length < 3 || pedido[0] != "GET") return R("400 Bad Request");
        // The query string and a trailing slash are ignored, so "/aba/" and "/aba?x=1" are both
        // accepted.
        var caminho = pedido[1].Split('?')[0];
        if (caminho.TrimEnd('/') != "/aba") return R("404 Not Found");

        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in linhas.Skip(1))
        {
            var i = l.IndexOf(':');
            if (i > 0) h[l[..i].Trim()] = l[(i + 1)..].Trim();
        }

        var origem = h.GetValueOrDefault("Origin") ?? "";
        // Origin is checked before the upgrade headers, and it is returned with the 403 so the
        // refusal can be logged.
        if (!origem.StartsWith("chrome-extension://", StringComparison.Ordinal)) return R("403 Forbidden", "", origem);
        if (!string.Equals(h.GetValueOrDefault("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase)) return R("400 Bad Request");
        if (h.GetValueOrDefault("Sec-WebSocket-Version") != "13") return R("426 Upgrade Required");
        var chave = h.GetValueOrDefault("Sec-WebSocket-Key") ?? "";
        return chave.Length > 0 ? R(null, chave, origem) : R("400 Bad Request", "", origem);
    }

    private async Task Receber(Cliente c)
    {
        var buf = new byte[16384];
        using var msg = new MemoryStream();
        while (c.Socket.State == WebSocketState.Open)
        {
            var r = await c.Socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                try { await c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch { }
                return;
            }
            msg.Write(buf, 0, r.Count);
            // The limit is checked after each fragment, so up to MaxMensagem + 16383 bytes may be
            // buffered before the throw. The throw ends Receber, and Atender logs it and removes
            // the client.
            if (msg.Length > MaxMensagem) throw new InvalidDataException("mensagem grande demais");
            if (!r.EndOfMessage) continue;
            // Binary messages are discarded whole, but only once their last fragment arrives.
            if (r.MessageType != WebSocketMessageType.Text) { msg.SetLength(0); continue; }

            JsonNode? doc = null;
            // GetBuffer avoids a copy. Malformed JSON is ignored, and the connection stays up.
            try { doc = JsonNode.Parse(msg.GetBuffer().AsSpan(0, (int)msg.Length)); } catch { }
            msg.SetLength(0);
            if (doc is JsonObject) Tratar(c, doc);
        }
    }

    private void Tratar(Cliente c, JsonNode msg)
    {
        switch ((string?)msg["t"])
        {
            case "ola":
                c.Instancia = msg["instancia"] is JsonValue iv && iv.TryGetValue<string>(out var inst) ? inst : null;
                // The same instance id on a new connection means the extension reconnected, so
                // older sockets with that id are closed.
                if (c.Instancia is { } instAqui)
                {
                    // Mesma instância reconectando: derruba as conexões antigas dela.
                    Cliente[] velhos;
                    lock (trava)
                        velhos = clientes.Where(x => !ReferenceEquals(x, c) && x.Instancia == instAqui).ToArray();
                    foreach (var velho in velhos) Derrubar(velho, "substituida");
                }
                break;
            case "ping": _ = Enviar(c, new { t = "pong" }); break;
            // TickCount64 is monotonic, so focus order is unaffected by changes to the wall clock.
            case "foco": c.UltimoFoco = Environment.TickCount64; break;
            case "aba":
                // Tab ownership is recorded from any "aba" message, even one that answers no
                // pending request.
                if (IdDe(msg) is { } idAba) donoDaAba[idAba] = c;
                if (msg["pedido"] is JsonValue pv && pv.TryGetValue<int>(out var pedido) && c.Pedidos.TryRemove(pedido, out var tcs)) tcs.TrySetResult(msg);
                break;
            case "enviar-aba":
                if (IdDe(msg) is not { } id) break;
                donoDaAba[id] = c;
                c.UltimoFoco = Environment.TickCount64;
                Disparar(PedidoDeEnvio, msg, "pedido de envio");
                break;
            case "aberta":
                Ui.Log($"aba do Chrome: aberta {(string?)msg["url"]}");
                Disparar(AbaAberta, msg, "aba aberta");
                break;
            case "erro":
                Ui.Log($"aba do Chrome: a extensao falhou em {(string?)msg["de"]}: {(string?)msg["msg"]}");
                break;
        }
    }

    private static void Disparar(Action<JsonNode>? evento, JsonNode msg, string nome)
    {
        if (evento == null) return;
        // Handlers run on the thread pool so a slow one cannot stall the receive loop. Their
        // exceptions are logged, not propagated.
        _ = Task.Run(() => { try { evento(msg); } catch (Exception e) { Ui.Log($"aba do Chrome: {nome} falhou: {e.Message}"); } });
    }

    private static int? IdDe(JsonNode msg) =>
        msg["id"] is JsonValue v && v.TryGetValue<int>(out var id) ? id : null;

    private static async Task Enviar(Cliente c, object msg)
    {
        var bytes = msg is JsonNode n ? Encoding.UTF8.GetBytes(n.ToJsonString()) : JsonSerializer.SerializeToUtf8Bytes(msg, msg.GetType(), Ui.Json);
        await c.Enviar(bytes);
    }

    // Fechamento educado com prazo; depois, Abort.
    private void Derrubar(Cliente c, string motivo) => _ = Task.Run(async () =>
    {
        try
        {
            using var cts = new CancellationTokenSource(1000);
            // The send semaphore keeps the close frame from overlapping a SendAsync in progress.
            // Waiting for it and closing share one 1 s budget, and Abort runs in every case.
            await c.Envio.WaitAsync(cts.Token);
            try { await c.Socket.CloseOutputAsync((WebSocketCloseStatus)4000, motivo, cts.Token); }
            finally { c.Envio.Release(); }
        }
        catch { }
        c.Socket.Abort();
    });

    private void Remover(Cliente c)
    {
        bool foiEla;
        lock (trava) foiEla = clientes.Remove(c);
        // Pending requests complete with null so PegarAbaAtiva stops waiting on a dead client
        // instead of running out its deadline.
        foreach (var tcs in c.Pedidos.Values) tcs.TrySetResult(null);
        c.Pedidos.Clear();
        // ConcurrentDictionary permits removal while it is being enumerated.
        foreach (var par in donoDaAba) if (ReferenceEquals(par.Value, c)) donoDaAba.TryRemove(par.Key, out _);
        if (foiEla && !parado) Ui.Log($"aba do Chrome: extensao desconectada ({c.Origem})");
        c.Socket.Dispose();
    }

    // ── Janela em foco ──

    private static readonly string[] navegadores = { "chrome.exe", "msedge.exe", "brave.exe" };

    // A janela raiz é da classe Chrome_WidgetWin_1 e pertence a um navegador
    // conhecido (Chrome, Edge ou Brave).
    public static bool JanelaDoChrome(nint hwnd)
    {
        if (hwnd == nint.Zero) return false;
        // Child windows are walked up to their top-level window, and the class and process checks
        // apply to that window.
        var ancestral = GetAncestor(hwnd, GA_ROOT);
        if (ancestral != nint.Zero) hwnd = ancestral;

        var classe = new StringBuilder(64);
        if (GetClassName(hwnd, classe, classe.Capacity) == 0 || classe.ToString() != "Chrome_WidgetWin_1") return false;

        GetWindowThreadProcessId(hwnd, out var pid);
        var exe = ExeDoProcesso(pid);
        // Only the executable's file name is compared, ignoring case. The folder is not checked.
        return exe != null && navegadores.Contains(Path.GetFileName(exe), StringComparer.OrdinalIgnoreCase);
    }

    // Janela sendo arrastada ou redimensionada (GUI_INMOVESIZE).
    public static bool EmArrasto(nint hwnd)
    {
        if (hwnd == nint.Zero) return false;
        var thread = GetWindowThreadProcessId(hwnd, out _);
        // cbSize must be set before the call, or GetGUIThreadInfo fails.
        var gui = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        return thread != 0 && GetGUIThreadInfo(thread, ref gui) && (gui.flags & GUI_INMOVESIZE) != 0;
    }

    private const uint GA_ROOT = 2;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint GUI_INMOVESIZE = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        /// <summary>
        /// Field order and sizes must match the native structure, because it is filled in by the
        /// API.
        /// </summary>
        public RETANGULO rcCaret;
    }
    [StructLayout(LayoutKind.Sequential)] private struct RETANGULO { public int Left, Topo, Dir, Base; }

    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder nome, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint acesso, bool herdar, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(nint processo, uint flags, StringBuilder nome, ref uint tamanho);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    private static string? ExeDoProcesso(uint pid)
    {
        if (pid == 0) return null;
        var processo = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (processo == nint.Zero) return null;
        try
        {
            var nome = new StringBuilder(1024);
            var n = (uint)nome.Capacity;
            return QueryFullProcessImageName(processo, 0, nome, ref n) ? nome.ToString() : null;
        }
        finally { CloseHandle(processo); }
    }

    // ── Um cliente ──

    private sealed class Cliente
    {
        public readonly WebSocket Socket;
        public readonly string Origem;
        public string? Instancia;
        public long UltimoFoco;
        public readonly SemaphoreSlim Envio = new(1, 1);
        public readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> Pedidos = new();

        public Cliente(WebSocket ws, string origem) { Socket = ws; Origem = origem; }

        public async Task Enviar(byte[] dados)
        {
            // WebSocket allows one send at a time, so this semaphore serialises every writer,
            // including Derrubar. Sends to a socket that is not open are skipped silently.
            await Envio.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(new ArraySegment<byte>(dados), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { }
            finally { Envio.Release(); }
        }
    }
}
