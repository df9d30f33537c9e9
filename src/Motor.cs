/*
 * Coordinates a two-computer link: it joins local input, the network connection, peer discovery,
 * audio, camera, Bluetooth, Chrome tabs and the panel UI into one hub. The constructor loads or
 * creates the saved config and identity and builds every subsystem with a reference back to this
 * instance; Iniciar must run afterwards to wire events, start them and launch a background loop
 * that handles latency echo, diagnostics and a Wi-Fi-to-cable switch. Peer messages enter through
 * AoJson and panel command lines through Comando. Both change Cfg under trava, persist it with
 * SalvarConfig, forward changes through Rede.Controle and finish with EmitirEstado, which pushes
 * the whole state to the panel. Peer data such as telasDoPar and btDoPar is kept in fields that
 * are reset on connect, disconnect or forget.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Obviro.Motor;

/// <summary>
/// O cérebro. Tudo que não é janela passa por aqui: entrada, rede, descoberta, som,
/// Bluetooth-boost e a conversa com o painel.
/// </summary>
sealed class Motor
{
    /// <summary>
    /// Launch options; Op.Dados is the folder that holds config.json, the identity,
    /// diagnostico.json and the effects folder.
    /// </summary>
    public readonly Opcoes Op;
    /// <summary>
    /// Loaded from config.json in the constructor; callers change it under trava and then write it
    /// back with SalvarConfig.
    /// </summary>
    public readonly Config Cfg;
    /// <summary>
    /// Loaded from the data folder or created there by Identidade on first run; Thumb is derived
    /// from it once.
    /// </summary>
    public readonly X509Certificate2 Cert;
    public readonly string Thumb;

    /// <summary>
    /// Each subsystem gets this Motor in its constructor and calls back into it, for example
    /// Conectou, AoJson or TelasMudaram.
    /// </summary>
    public readonly Entrada Entrada;
    public readonly Rede Rede;
    public readonly Descoberta Descoberta;
    public readonly Pareamento Pareamento;
    public readonly Cofre Cofre;
    public readonly Som Som;
    public readonly Aba Aba;
    public readonly Parede Parede;
    /// <summary>
    /// Stays null until Iniciar creates it, so it is unavailable between construction and start.
    /// </summary>
    public AreaTransferencia? Clip { get; private set; }
    public BluetoothBoost Bt { get; }
    public Camera Camera { get; }

    (int X, int Y)? ultimaEntrada;
    /// <summary>"pc" ou "notebook", decidido uma vez pelo nome ou pela bateria e enviado no oi.</summary>
    public readonly string Tipo;
    /// <summary>"pc"/"notebook" do outro, recebido no oi.</summary>
    public string? TipoDoPar => tipoDoPar;
    /// <summary>
    /// Set only from the peer's "oi"; it is not cleared on disconnect.
    /// </summary>
    string? tipoDoPar;
    /// <summary>
    /// Used as a set of tab ids whose send began at the extension button. "aba-ok" uses membership
    /// to choose between confirming the send and closing the local tab; the bool values are never
    /// read.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<int, bool> abasPeloBotao = new();
    /// <summary>
    /// Control whose message loop receives work queued by NaPrincipal.
    /// </summary>
    readonly Control principal;
    readonly string arqConfig;
    /// <summary>
    /// Screens the peer reported in "oi" or "telas". It is reset on connect and on forget, so
    /// AplicarGeometria runs without geometry until the peer reports its screens again.
    /// </summary>
    Tela[]? telasDoPar;
    string? nomeDoPar;
    /// <summary>
    /// The peer's Bluetooth state from "bt-info"; cleared on disconnect, and EmitirEstado only
    /// shows it while connected.
    /// </summary>
    JsonNode? btDoPar;
    /// <summary>Diagnostico do outro.</summary>
    JsonNode? diagDoPar;
    /// <summary>Logs do outro — só pra reunir no diagnostico.json.</summary>
    JsonNode? logsDoPar;
    /// <summary>Minha própria foto de diagnóstico.</summary>
    object? diagMeu;
    /// <summary>
    /// O tempo do mouse daqui menos metade da latência de ida e volta. Vai ao painel.
    /// </summary>
    double? atrasoMouse;
    /// <summary>
    /// Guards changes to Cfg, the saved IP list and the config file write.
    /// </summary>
    readonly object trava = new();
    /// <summary>
    /// Rolling history of diagnostic snapshots, capped at 90 entries; at one snapshot every 2 s
    /// that covers about three minutes.
    /// </summary>
    readonly Queue<object> historico = new();

    /// <summary>
    /// Used by ArrastouParaFora to find the window the user is dragging from.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// The data folder must exist before logging starts and before config.json is read. The config
    /// is saved at once so a newly generated Id and name survive a crash. Tipo is computed last,
    /// either from the forced name or from the battery status.
    /// </summary>
    public Motor(Opcoes op, Control principal)
    {
        Op = op;
        this.principal = principal;
        Directory.CreateDirectory(op.Dados);

        Ui.IniciarArquivo(op.Dados);

        arqConfig = Path.Combine(op.Dados, "config.json");
        Cfg = Disco.Ler(arqConfig, () => new Config());
        // Eight random bytes become a 16-character uppercase hex Id, generated only when none is
        // stored.
        if (Cfg.Id == "") Cfg.Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        // A name passed in the options overrides the stored one on every start; without one, an
        // empty name gets the machine-based default.
        if (op.Nome != null) Cfg.Nome = op.Nome;
        else if (Cfg.Nome == "") Cfg.Nome = NomePadrao();
        SalvarConfig();

        Cert = Identidade.CarregarOuCriar(op.Dados);
        Thumb = Identidade.Impressao(Cert);

        Entrada = new Entrada(this, op.SemEntrada);
        Rede = new Rede(this);
        Descoberta = new Descoberta(this);
        Pareamento = new Pareamento(this);
        Cofre = new Cofre(this);
        Som = new Som(this);
        Aba = new Aba(this);
        Parede = new Parede(this);
        Bt = new BluetoothBoost(this);
        // Os efeitos próprios ficam na pasta de dados.
        CameraEfeitos.PastaPropria = Path.Combine(Op.Dados, "efeitos");
        Camera = new Camera(this);

        // Example: a forced name "NOTE-SALA" gives "notebook" and "Desktop" gives "pc". Without a
        // forced name, NoSystemBattery or Unknown gives "pc" and any other battery status gives
        // "notebook".
        if (op.Nome != null) Tipo = op.Nome.Contains("NOTE", StringComparison.OrdinalIgnoreCase) ? "notebook" : "pc";
        else Tipo = System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus
            is System.Windows.Forms.BatteryChargeStatus.NoSystemBattery
            or System.Windows.Forms.BatteryChargeStatus.Unknown ? "pc" : "notebook";
    }

    /// <summary>
    /// Keeps the first character of the machine name and lowercases the rest, so "ESCRITORIO"
    /// becomes "Escritorio"; names of length 0 or 1 are returned unchanged.
    /// </summary>
    static string NomePadrao()
    {
        var n = Environment.MachineName;
        return n.Length <= 1 ? n : n[0] + n[1..].ToLowerInvariant();
    }

    public void SalvarConfig()
    {
        // Writing under trava keeps two threads from writing the file at the same time while Cfg
        // is being serialized.
        lock (trava) Disco.Gravar(arqConfig, Cfg);
    }

    public void Iniciar()
    {
        // Created here rather than in the constructor, so Clip is null until start.
        Clip = new AreaTransferencia(this);
        if (!Op.SemEntrada) Som.RestaurarSeFicouMudo();
        // Subscribed before Aba.Iniciar so that a request arriving right after the start is still
        // handled.
        Aba.PedidoDeEnvio += AoPedirEnvioDeAba;
        Aba.Iniciar();
        Entrada.Iniciar();
        // Applied after Entrada.Iniciar, using the saved 0–100 value.
        Entrada.DefinirResistencia(Cfg.Ajustes.Resistencia);
        Rede.Iniciar();
        Descoberta.Iniciar();
        // Subscribed before Bt.Iniciar; each change goes to the peer as "bt-info" and to the
        // panel.
        Bt.Mudou += () => { Rede.Controle?.Json(new { t = "bt-info", estado = Bt.Estado() }); EmitirEstado(); };
        Bt.Iniciar(Cfg.Ajustes.BtBoost);
        Camera.Iniciar();

        // Trancar a sessão ou desconectar o console/a sessão remota avisa a entrada.
        SystemEvents.SessionSwitch += (_, e) =>
        {
            // Only a console disconnect, a remote disconnect or a lock notify Entrada; unlock,
            // logon and the other reasons are ignored.
            if (e.Reason is SessionSwitchReason.ConsoleDisconnect
                or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLock)
                Entrada.SessaoTrancada();
        };

        // Eco de latência a cada 200ms enquanto há conexão de controle.
        new Thread(() =>
        {
            // Time of the last forced drop. Starting at 0 means the first switch can happen once
            // the system tick count passes 60 000 ms.
            long ultimoDeixado = 0;
            int tick = 0;
            while (true)
            {
                Thread.Sleep(200);
                tick++;
                var c = Rede.Controle;
                if (tick % 10 == 0) Diagnostico(c);
                if (c == null) continue;
                if (Entrada.Onde == Entrada.Modo.Controlando) c.Eco();
                if (tick % 25 == 0 && Som.Enviando) c.Json(new { t = "som-info", info = Som.Info() });
                if (tick % 5 != 0) continue;
                EmitirEstado();
                // Se o par aparece também pelo cabo e a conexão entrou pelo Wi-Fi, troca.
                var visto = Descoberta.Achar(c.ParId);
                // Switches only when the connection is labelled "wifi" and discovery sees the peer
                // at a different address. The next line also requires that address to be classed
                // as cable.
                if (Via(c) != "wifi" || visto == null || visto.Ip == c.Ip) continue;
                if (Descoberta.TipoDoIp(visto, visto.Ip) != "cabo") continue;
                // A 60-second cooldown between forced drops keeps the loop from dropping the
                // connection over and over.
                if (Environment.TickCount64 - ultimoDeixado <= 60_000) continue;
                ultimoDeixado = Environment.TickCount64;
                Ui.Log($"conexao entrou pelo Wi-Fi ({c.Ip}); trocando para o cabo ({visto.Ip})");
                // After the drop, CandidatosIp lists the address discovery currently sees, here
                // the cable one, ahead of the saved ones.
                Rede.Derrubar("trocando para o cabo");
            }
        }) { IsBackground = true, Name = "latencia" }.Start();

        // ToString(3) gives major.minor.build, the same format sent in "oi" and in the
        // diagnostics.
        Ui.Enviar(new { t = "pronto", versao = typeof(Motor).Assembly.GetName().Version?.ToString(3) });
        EmitirEstado();
        Cofre.Emitir();
    }

    /// <summary>BeginInvoke na thread da MessageLoop. No-op se o loop já saiu.</summary>
    public void NaPrincipal(Action a)
    {
        // BeginInvoke only queues the action. A failure, such as when the control's loop is gone,
        // is logged rather than thrown to the caller.
        try { principal.BeginInvoke(a); }
        catch (Exception e) { Ui.Log("thread principal: " + e.Message); }
    }

    /// <summary>
    /// Stops input, audio and the tab bridge before dropping the connection. The 150 ms sleep gives
    /// the drop a moment before the message loop is asked to exit on its own thread.
    /// </summary>
    public void Encerrar()
    {
        Entrada.Parar();
        Som.Parar();
        Aba.Parar();
        Rede.Derrubar("saindo");
        Thread.Sleep(150);
        NaPrincipal(Application.Exit);
    }

    /// <summary>
    /// A pairing with a different Id clears the layout so the arrangement is negotiated again in
    /// the next "oi". It also drops the current connection and makes the vault forget the old peer.
    /// Re-saving the same peer only updates the stored record.
    /// </summary>
    public void SalvarPar(ParSalvo par)
    {
        bool trocou;
        lock (trava)
        {
            trocou = Cfg.Par?.Id != par.Id;
            Cfg.Par = par;
            if (trocou) Cfg.Layout = null;
        }
        SalvarConfig();
        if (trocou)
        {
            Rede.Derrubar("pareado com outro computador");
            Cofre.EsquecerPar();
        }
        EmitirEstado();
    }

    /// <summary>
    /// Clears the pair and the layout together, drops the link and forgets the peer's vault data
    /// and screens, so the panel shows an unpaired machine.
    /// </summary>
    public void Esquecer()
    {
        lock (trava)
        {
            Cfg.Par = null;
            Cfg.Layout = null;
        }
        SalvarConfig();
        Rede.Derrubar("pareamento desfeito");
        Cofre.EsquecerPar();
        telasDoPar = null;
        EmitirEstado();
    }

    /// <summary>Memoriza o ip em que o par apareceu, na frente da lista.</summary>
    public void ParVistoEm(string ip)
    {
        var par = Cfg.Par;
        if (par == null || (par.Ips.Count > 0 && par.Ips[0] == ip)) return;
        lock (trava)
        {
            par.Ips.Remove(ip);
            par.Ips.Insert(0, ip);
            if (par.Ips.Count > 6) par.Ips.RemoveRange(6, par.Ips.Count - 6);
        }
        SalvarConfig();
    }

    /// <summary>Enderecos do par: os vistos agora primeiro, os salvos depois.</summary>
    public List<string> CandidatosIp()
    {
        var par = Cfg.Par;
        var ips = new List<string>();
        if (par == null) return ips;
        var visto = Descoberta.Achar(par.Id);
        if (visto != null) ips.Add(visto.Ip);
        lock (trava)
            foreach (var ip in par.Ips.OrderBy(Descoberta.Prioridade))
                if (!ips.Contains(ip)) ips.Add(ip);
        return ips;
    }

    /// <summary>
    /// Resets the peer's screens and sets the peer without geometry until its "oi" arrives. It then
    /// sends this side's "oi" with name, type, version, screens, layout, total screen area and
    /// vault data, which the peer uses to resolve the layout.
    /// </summary>
    public void Conectou(Conexao c)
    {
        Ui.Log($"conectado a {c.ParNome} ({c.Ip})");
        telasDoPar = null;
        Entrada.DefinirPar(c, null, 0, 0);
        c.Json(new
        {
            t = "oi",
            nome = Cfg.Nome,
            tipo = Tipo,
            versao = typeof(Motor).Assembly.GetName().Version?.ToString(3),
            telas = Entrada.Telas,
            layout = Cfg.Layout,
            // a área total das telas daqui — a maior propõe o arranjo inicial
            area = Area(Entrada.Telas),
            cofre = Cofre.ParaOPar()
        });
        // Asks for audio only when receiving is enabled in the settings.
        if (Cfg.Ajustes.ReceberSom) PedirSom(c);
        c.Json(new { t = "bt-info", estado = Bt.Estado() });
        // The camera list check runs on its own background thread so Conectou returns without
        // waiting for it.
        new Thread(() => Camera.ConferirLista(c, true)) { IsBackground = true }.Start();
        EmitirEstado();
        Cofre.Emitir();
    }

    /// <summary>
    /// Starts local reception and sends the port and key to the peer so it can begin sending. A
    /// null result means reception did not start, and nothing is sent.
    /// </summary>
    void PedirSom(Conexao c)
    {
        var p = Som.IniciarRecepcao();
        if (p == null) return;
        // The object from IniciarRecepcao is serialized and parsed again so its "porta" and
        // "chave" values can be read without knowing its static type.
        var j = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(p))!;
        c.Json(new
        {
            t = "som-pedir",
            porta = (int)j["porta"]!,
            chave = (string)j["chave"]!,
            silenciar = Cfg.Ajustes.SilenciarOutro,
            hd = Cfg.Ajustes.SomHd,
            // a segunda saída do outro
            saida2 = SaidaDoOutro()
        });
    }

    /// <summary>A saída escolhida para o outro; sem escolha, silenciar vira "nenhuma" e o resto "padrao".</summary>
    string SaidaDoOutro()
    {
        // Example: a stored "Fones" is returned as it is; an empty value with SilenciarOutro true
        // gives "nenhuma", and with false gives "padrao".
        if (!string.IsNullOrEmpty(Cfg.Ajustes.SaidaDoOutro)) return Cfg.Ajustes.SaidaDoOutro;
        return Cfg.Ajustes.SilenciarOutro ? "nenhuma" : "padrao";
    }

    /// <summary>
    /// Stops audio and the camera and clears the peer's Bluetooth state; it keeps telasDoPar, which
    /// the next Conectou resets.
    /// </summary>
    public void Desconectou(Conexao c, string motivo)
    {
        Som.Parar();
        Camera.Desconectou();
        btDoPar = null;
        Ui.Log("desconectado de " + c.ParNome + ": " + motivo);
        Entrada.DefinirPar(null, null, 0, 0);
        EmitirEstado();
        Cofre.Emitir();
    }

    /// <summary>
    /// Combines the peer-side class of the connection's remote IP with the type of this machine's
    /// adapter that owns the local IP. Wi-Fi on either end gives "wifi", cable on both gives
    /// "cabo", and any other mix gives null.
    /// </summary>
    string? Via(Conexao c)
    {
        var visto = Descoberta.TipoDoIp(Descoberta.Achar(c.ParId), c.Ip);
        // When no local adapter matches, FirstOrDefault yields the default tuple, so meu is null.
        var meu = Descoberta.MinhasPlacas().FirstOrDefault(p => p.Item1 == c.IpLocal).Item2;
        // Wi-Fi em qualquer ponta vale "wifi"; cabo só com cabo nos dois lados — o resto fica sem rótulo.
        if (visto == "wifi" || meu == "wifi") return "wifi";
        if (visto == "cabo" && meu == "cabo") return "cabo";
        return null;
    }

    /// <summary>A cada 2s: monta a foto e manda pelo controle (o painel monta o parecer).</summary>
    void Diagnostico(Conexao? c)
    {
        // Foto returns an untyped object, so ecoMedioMs is read through reflection. Any failure is
        // logged and the latency loop keeps running.
        try
        {
            diagMeu = Diag.Foto();
            // Se há par, o "tempo do mouse" que vale é o daqui menos metade da
            // latência de ida e volta. Sem conexão fica o daqui.
            var ecoM = (diagMeu.GetType().GetProperty("ecoMedioMs")?.GetValue(diagMeu) as double?);
            // Example: a 3.0 ms echo and 4.0 ms round trip give 3.0 − 2.0 = 1.0 ms; with an 8.0 ms
            // round trip the result would be −1.0, so it is raised to the 0.05 floor. A negative
            // LatenciaMs or no connection keeps the raw echo.
            atrasoMouse = ecoM is { } em && c is { LatenciaMs: >= 0 }
                ? Math.Round(Math.Max(0.05, em - c.LatenciaMs / 2), 2)
                : ecoM;
            // The peer stores this snapshot and log tail in its "diag" case, so each side writes
            // both views into its own diagnostico.json.
            c?.Json(new { t = "diag", dados = diagMeu, logs = Ui.Recentes() });

            // Each entry keeps a copy of the peer's last snapshot next to this side's own, so the
            // history lines up both machines at the same moment.
            historico.Enqueue(new
            {
                ts = DateTime.Now.ToString("HH:mm:ss"),
                onde = Entrada.Onde.ToString(),
                som = Som.Estado(),
                lat = c == null ? (double?)null : Math.Round(c.LatenciaMs, 2),
                latMouse = atrasoMouse,
                foto = diagMeu,
                parecer = diagDoPar?.DeepClone()
            });
            while (historico.Count > 90) historico.Dequeue();

            // The whole file is rewritten every cycle with this side, the peer (when connected),
            // the settings and the rolling history.
            Disco.Gravar(Path.Combine(Op.Dados, "diagnostico.json"), new
            {
                geradoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                versao = typeof(Motor).Assembly.GetName().Version?.ToString(3),
                onde = Entrada.Onde.ToString(),
                par = c == null ? null : new { ip = c.Ip, ipLocal = c.IpLocal, via = Via(c), latenciaMs = Math.Round(c.LatenciaMs, 2), latenciaMouseMs = atrasoMouse },
                aqui = new { nome = Cfg.Nome, telas = Entrada.Telas, som = Som.Info(), bt = Bt.Estado(), foto = diagMeu, logs = Ui.Recentes() },
                ele = c == null ? null : new { nome = c.ParNome, telas = telasDoPar, foto = diagDoPar, logs = logsDoPar },
                ajustes = Cfg.Ajustes,
                historico
            });
        }
        catch (Exception e) { Ui.Log("diagnostico: " + e.Message); }
    }

    // ----- aba do Chrome -----

    void AoPedirEnvioDeAba(JsonNode dados)
    {
        // Handles a send started by the extension button. Without a connection it is refused at
        // once with a reason. It is sent with pegar false, so the receiver opens the tab without
        // placing a window.
        int id = (int)dados["id"]!;
        var c = Rede.Controle;
        if (c == null) { Aba.RecusarEnvio(id, "O outro computador não está conectado"); return; }
        abasPeloBotao[id] = true;             // só este pedido, deste botão, vira aba de verdade lá
        c.Json(new { t = "aba", dados, pegar = false });
    }

    /// <summary>
    /// Pede ao Chrome a aba ativa e, se ela estiver em foco, manda ao outro.
    /// </summary>
    public void AbaArrastada(int? x = null, int? y = null) // vazio = pegar a ativa (o botão)
    {
        // Returns silently without a connection or without the extension. The lookup runs on the
        // thread pool, waits up to 1.5 s and sends nothing unless the tab reports "focada" true.
        // The optional point lets the receiver place the window where the cursor crossed.
        var c = Rede.Controle;
        if (c == null || !Aba.Conectada) return;
        _ = Task.Run(async () =>
        {
            var r = await Aba.PegarAbaAtiva(TimeSpan.FromMilliseconds(1500));
            if (r == null || r["focada"]?.GetValue<bool>() != true) return;
            // Solto sobre uma borda: o ponto vai com o pedido.
            if (x != null) c.Json(new { t = "aba", dados = r, pegar = true, x, y });
            else c.Json(new { t = "aba", dados = r, pegar = true });
        });
    }

    /// <summary>O outro avisou que o cursor saiu arrastando: se a janela em foco é um Chrome
    /// em arrasto, manda a aba junto com o ponto.</summary>
    void ArrastouParaFora(int x, int y)
    {
        // Sends the tab only when the foreground window is a Chrome window and that window is in a
        // tab drag.
        var emFoco = GetForegroundWindow();
        if (Aba.JanelaDoChrome(emFoco) && Aba.EmArrasto(emFoco))
        {
            AbaArrastada(x, y);
        }
    }

    /// <summary>Onde a janela vai reabrir AQUI: centrada no ponto onde o cursor entrou, na tela
    /// certa, respeitando o tamanho e a borda dela.</summary>
    void PosicionarNaEntrada(JsonNode dados)
    {
        // With no remembered entry point or no screens, the placement is removed and the tab opens
        // without a window position. Example: screen X=1920 W=2560 H=1440 Escala=1.25 and point
        // (3200,700) give a logical 2048×1152 area; a 1200×800 window gets left
        // 1536+clamp(1024−600,0,848)=1960 and top 0+clamp(560−20,0,352)=352.
        if (ultimaEntrada is not { } p || Entrada.Telas.Length == 0) { dados.AsObject().Remove("janela"); return; }
        // A point outside every screen falls back to the first screen.
        var tela = Entrada.Telas.FirstOrDefault(t => p.X >= t.X && p.X < t.X + t.W && p.Y >= t.Y && p.Y < t.Y + t.H) ?? Entrada.Telas[0];
        // A scale of zero or below is treated as 1.
        double e = tela.Escala > 0 ? tela.Escala : 1;
        int w = (int)(tela.W / e), h = (int)(tela.H / e);     // resolução lógica (a do CDP)
        // Missing sizes default to 1200×800, capped to the screen's logical size.
        int jw = Math.Min((int)(dados["janela"]?["width"] ?? 1200), w);
        int jh = Math.Min((int)(dados["janela"]?["height"] ?? 800), h);
        // A partir do canto da tela (os ponteiros são físicos; o CDP é lógico).
        int left = (int)(tela.X / e) + Math.Clamp((int)((p.X - tela.X) / e) - jw / 2, 0, w - jw);
        int top = (int)(tela.Y / e) + Math.Clamp((int)((p.Y - tela.Y) / e) - 20, 0, h - jh);   // 20: a borda de cima cai sob o ponteiro
        // Keeps the requested window state, or "normal" when none is given.
        var estado = (string?)dados["janela"]?["estado"] ?? "normal";
        dados["janela"] = new JsonObject { ["left"] = left, ["top"] = top, ["width"] = jw, ["height"] = jh, ["estado"] = estado };
    }

    /// <summary>
    /// Sums width times height in long. Example: two 1920×1080 screens give 4 147 200.
    /// </summary>
    static long Area(IEnumerable<Tela> ts) => ts.Sum(t => (long)t.W * t.H);

    /// <summary>Anuncia a nova coleção de telas; cada lado recalcula seu limite e o salto.</summary>
    public void TelasMudaram()
    {
        // The peer is told first so it can recompute its own side; then this side reapplies the
        // geometry and refreshes the panel.
        Rede.Controle?.Json(new { t = "telas", telas = Entrada.Telas });
        AplicarGeometria();
        EmitirEstado();
    }

    void AplicarGeometria()
    {
        // Without a connection nothing is applied. When either the peer's screens or the layout is
        // missing, the peer is set with no geometry, so no edge leads to it.
        var c = Rede.Controle;
        var lay = Cfg.Layout;
        if (c == null) return;
        if (telasDoPar == null || lay == null)
        {
            Entrada.DefinirPar(c, null, 0, 0);
            return;
        }
        Entrada.DefinirPar(c, telasDoPar, lay.Dx, lay.Dy, lay.Desligadas);
    }

    /// <summary>O arranjo inicial: as telas do outro embaixo da primária daqui (centradas, à esquerda
    /// ou à direita) quando não sobrepõem; senão, à direita de tudo.</summary>
    Layout Padrao(Tela[] meus, Tela[] deles)
    {
        // Strict rectangle intersection after shifting the peer's screens by (dx,dy); screens that
        // only touch at an edge do not count as overlapping.
        bool sobrepoe(int dx, int dy) => deles.Any(d => meus.Any(m =>
            d.X + dx < m.X + m.W && d.X + dx + d.W > m.X && d.Y + dy < m.Y + m.H && d.Y + dy + d.H > m.Y));
        // Falls back to the first screen when none is marked primary. An empty array would make
        // indexing throw, and AoJson only calls this when the peer reported at least one screen.
        var mp = meus.FirstOrDefault(t => t.Primaria) ?? meus[0];
        var dp = deles.FirstOrDefault(t => t.Primaria) ?? deles[0];
        // Example: local primary at (0,0) 1920×1080 and peer primary 1366×768 at (0,0) give bases
        // 277, 0 and 554. The first try, dx=277 and dy=1080, puts the peer centred below without
        // overlap, so the result is Dx=277, Dy=1080.
        int[] bases = [mp.X + (mp.W - dp.W) / 2, mp.X, mp.X + mp.W - dp.W];
        foreach (var bx in bases)
        {
            int dx = bx - dp.X;
            int dy = mp.Y + mp.H - dp.Y;
            if (!sobrepoe(dx, dy)) return new Layout { Dx = dx, Dy = dy, Em = 1 };
        }
        // Fallback: the peer's leftmost screen starts at the local rightmost edge and the
        // primaries are top-aligned. Em=1 lets any layout made by the user win later.
        int toda = meus.Max(t => t.X + t.W);
        return new Layout { Dx = toda - deles.Min(t => t.X), Dy = mp.Y - dp.Y, Em = 1 };
    }

    /// <summary>
    /// Deserializes with Ui.Json options; a missing node gives null, which AplicarGeometria treats
    /// as no geometry.
    /// </summary>
    static Tela[]? LerTelas(JsonNode? no) =>
        no == null ? null : System.Text.Json.JsonSerializer.Deserialize<Tela[]>(no, Ui.Json);

    public void AoJson(Conexao c, JsonNode msg)
    {
        // Message types without a case fall through the switch and are ignored.
        switch ((string?)msg["t"])
        {
            case "oi":
                // Stores the peer's screens, name and type before the layout is resolved, since
                // the resolution and the geometry depend on them.
                telasDoPar = LerTelas(msg["telas"]);
                nomeDoPar = (string?)msg["nome"];
                tipoDoPar = (string?)msg["tipo"];
                // Se o outro tem versão mais nova, o painel avisa.
                if (Version.TryParse((string?)msg["versao"], out var vd)
                    && typeof(Motor).Assembly.GetName().Version is { } mv && vd > mv)
                    Ui.Enviar(new { t = "versao-do-outro", versao = vd.ToString(3) });
                AtualizarNomeDoPar(nomeDoPar);
                var layDoPar = msg["layout"] == null ? null
                    : System.Text.Json.JsonSerializer.Deserialize<Layout>(msg["layout"]!, Ui.Json);
                lock (trava)
                {
                    var minha = Cfg.Layout;
                    // Em acts as a version: the layout with the larger Em wins. Example: peer Em=5
                    // against local Em=3 means the peer's layout is adopted, mirrored by negating
                    // the offsets and inverting the disabled links, because offsets point from one
                    // side to the other.
                    if (layDoPar != null && (minha == null || layDoPar.Em > minha.Em))
                    {
                        Cfg.Layout = new Layout { Dx = -layDoPar.Dx, Dy = -layDoPar.Dy, Em = layDoPar.Em, Desligadas = Layout.Inverter(layDoPar.Desligadas) };
                    }
                    // Na 1ª conexão sem nenhum dos dois lados ter layout, quem tem mais área de tela propõe o arranjo.
                    else if (minha == null && layDoPar == null && telasDoPar?.Length > 0)
                    {
                        long area = Area(Entrada.Telas);
                        long areaDoPar = (long?)msg["area"] ?? 0;
                        // The side with more screen area proposes; on equal area the ordinally
                        // smaller Id proposes, so exactly one side sends a "layout". A missing
                        // "area" counts as 0.
                        if (area > areaDoPar || (area == areaDoPar && string.CompareOrdinal(Cfg.Id, c.ParId) < 0))
                        {
                            Cfg.Layout = Padrao(Entrada.Telas, telasDoPar);
                            c.Json(new { t = "layout", dx = Cfg.Layout.Dx, dy = Cfg.Layout.Dy, em = Cfg.Layout.Em, desligadas = Cfg.Layout.Desligadas });
                        }
                    }
                }
                // Saved even when nothing changed, then the vault data and geometry from the same
                // "oi" are applied.
                SalvarConfig();
                Cofre.ReceberDoPar(msg["cofre"]);
                AplicarGeometria();
                EmitirEstado();
                break;

            case "telas": telasDoPar = LerTelas(msg["telas"]); AplicarGeometria(); EmitirEstado(); break;
            // Example: the peer's Dx=1920, Dy=0 is stored here as Dx=−1920, Dy=0; a missing "em"
            // becomes 1.
            case "layout":
                // Recebido do outro: o sinal no meu referencial é o oposto do dele.
                lock (trava) Cfg.Layout = new Layout
                {
                    Dx = -(int)msg["dx"]!,
                    Dy = -(int)msg["dy"]!,
                    Em = (long?)msg["em"] ?? 1,
                    Desligadas = Layout.Inverter(msg["desligadas"]?.AsArray().Select(x => (string?)x ?? ""))
                };
                SalvarConfig();
                AplicarGeometria();
                EmitirEstado();
                break;

            case "nome": AtualizarNomeDoPar((string?)msg["nome"]); EmitirEstado(); break;

            case "entrar":
                // Remembers the entry point so a tab that arrives later can place its window where
                // the cursor came in.
                ultimaEntrada = ((int)msg["x"]!, (int)msg["y"]!);
                Entrada.AoEntrar((int)msg["x"]!, (int)msg["y"]!);
                break;

            case "arrastou-para-fora":
                ArrastouParaFora((int)msg["x"]!, (int)msg["y"]!);
                break;

            case "aba":
            {
                var dados = msg["dados"];
                // A missing id becomes 0 so the refusal can still be answered.
                int id = (int?)dados?["id"] ?? 0;
                // Refuses when the data is not a JSON object or the local extension is not
                // connected, naming this machine in the reason.
                if (dados is not JsonObject || !Aba.Conectada)
                {
                    c.Json(new { t = "aba-recusada", id, motivo = "O Chrome do " + Cfg.Nome + " está sem a extensão do Obviro" });
                    break;
                }
                // Reads y whenever x is present, so both must come together.
                if (msg["x"] != null) ultimaEntrada = ((int)msg["x"]!, (int)msg["y"]!);
                // Gesto solto na borda (o outro manda o flag): a janela reabre aqui, na tela onde o
                // cursor entrou. Notificação sem gesto (a aba chegou sozinha): nada de janela.
                if ((bool?)msg["pegar"] == true) PosicionarNaEntrada(dados);
                else dados.AsObject().Remove("janela");
                // After opening, "aba-ok" tells the sender whether to confirm its button send or
                // close its own tab.
                Aba.Abrir(dados);
                c.Json(new { t = "aba-ok", id });
                break;
            }

            case "aba-ok":
            {
                int id = (int)msg["id"]!;
                // Only sends recorded by the button are confirmed; any other id came from a drag,
                // so the tab that moved away is closed here.
                if (abasPeloBotao.TryRemove(id, out _)) Aba.ConfirmarEnvio(id);
                else Aba.Fechar(id);                  // a aba foi pra lá, fecha aqui
                break;
            }

            case "aba-recusada":
            {
                int id = (int)msg["id"]!;
                string motivo = (string?)msg["motivo"] ?? "O outro computador não abriu a aba";
                // Only button sends report the refusal to the extension; drag refusals are only
                // logged.
                if (abasPeloBotao.TryRemove(id, out _)) Aba.RecusarEnvio(id, motivo);
                Ui.Log("aba do Chrome: " + motivo);
                break;
            }

            case "sair":
                Entrada.AoSair();
                break;

            case "assumi":
                Entrada.AoAssumi();
                break;

            case "cofre": Cofre.ReceberDoPar(msg["itens"]); break;
            case "diag":
                // Guarda o diagnóstico e os logs que o outro mandou.
                diagDoPar = msg["dados"];
                logsDoPar = msg["logs"]?.DeepClone();
                break;

            case "som-pedir":
                // O outro quer ouvir a mídia daqui. Se eu também recebo som, paro a recepção para não virar eco.
                if (Cfg.Ajustes.ReceberSom)
                {
                    lock (trava) Cfg.Ajustes.ReceberSom = false;
                    SalvarConfig();
                    Som.PararRecepcao();
                    c.Json(new { t = "som-parar" });
                }
                // Sends to the peer's connection IP on the port and key it chose; silencing
                // defaults to true and HD to false.
                Som.IniciarEnvio(c.Ip, (int)msg["porta"]!, (string)msg["chave"]!,
                    (bool?)msg["silenciar"] ?? true, (bool?)msg["hd"] ?? false, (string?)msg["saida2"]);
                // Devolve o Info para o outro atualizar o estado.
                c.Json(new { t = "som-info", info = Som.Info() });
                EmitirEstado();
                break;

            case "som-parar":
                Som.PararEnvio();
                EmitirEstado();
                break;

            case "som-info":
                // A copy of the peer's audio info becomes the source description shown in the
                // state.
                Som.Origem = msg["info"]?.DeepClone();
                EmitirEstado();
                break;

            case "abrir-som":
                // Opens the Windows sound settings through the ms-settings URI; a failure is only
                // logged.
                try { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }); }
                catch (Exception e) { Ui.Log("abrir configuracoes de som: " + e.Message); }
                break;

            // A resposta do outro sobre a parede vai ao painel.
            case "parede-ok":      Ui.Enviar(new { t = "parede", estado = "aplicada-la",  id = (string?)msg["id"] }); break;
            case "parede-recusada": Ui.Enviar(new { t = "parede", estado = "recusada-la", id = (string?)msg["id"] }); break;
            case "parede-falhou":  Ui.Enviar(new { t = "parede", estado = "falhou-la",   id = (string?)msg["id"], erro = (string?)msg["erro"] }); break;

            case "som-silenciar": Som.DefinirSilencio((bool?)msg["silenciar"] ?? true); break;

            case "bt-info":
                // Copied so the stored state stays independent of the incoming message.
                btDoPar = msg["estado"]?.DeepClone();
                EmitirEstado();
                break;

            case "bt-boost":
            {
                // Anything but an explicit true counts as off; the value is saved and applied
                // here.
                bool ligado = (bool?)msg["ligado"] == true;
                lock (trava) Cfg.Ajustes.BtBoost = ligado;
                SalvarConfig();
                Bt.Definir(ligado);
                EmitirEstado();
                break;
            }

            case "abrir-bt": AbrirConfigBluetooth(); break;

            case "cam-lista":
                Camera.ListaDoPar(msg["cameras"]);
                break;
            case "cam-pedir":
                // Opening the camera runs on its own thread so the message handler is not held up.
                new Thread(() => Camera.PedidoDoOutro(c, msg)) { Name = "camera-abre", IsBackground = true }.Start();
                break;
            case "cam-parar": Camera.PararEnvio(); break;
            case "cam-controle":
                new Thread(() => Camera.ControleDoOutro(c, msg)) { IsBackground = true }.Start();
                break;
            case "cam-estado": Camera.EstadoDoPar(msg); break;
            case "cam-ativa":
            {
                // The copy is edited and then replaces the stored settings in one assignment, so
                // readers get either the old or the new object.
                var ca = Cfg.Ajustes.Camera.Copia();
                ca.Ligada = (bool?)msg["ligada"] ?? true;
                lock (trava) Cfg.Ajustes.Camera = ca;
                SalvarConfig();
                Camera.LigadaMudou(ca.Ligada);
                EmitirEstado();
                break;
            }

            case "som-saida2":
                // Replies with fresh audio info so the peer's panel reflects the change.
                Som.DefinirSaidaLocal((string?)msg["saida2"] ?? "nenhuma");
                c.Json(new { t = "som-info", info = Som.Info() });
                break;

            case "som-hd":
                Som.DefinirHd((bool?)msg["hd"] ?? true);
                c.Json(new { t = "som-info", info = Som.Info() });
                EmitirEstado();
                break;

        }
    }

    /// <summary>Aplica os ajustes de câmera que vieram do painel, só os presentes.</summary>
    void AjustarCamera(JsonNode cmd)
    {
        var ca = Cfg.Ajustes.Camera.Copia();
        string cameraAntes = ca.Camera, capturaAntes = ca.Captura;
        int jpegAntes = ca.QualidadeJpeg;

        if (cmd["ligada"] is { } lg) ca.Ligada = (bool)lg;
        if (cmd["camera"] is { } cc) ca.Camera = (string?)cc ?? "";
        double Numero(string k, double atual, double min, double max)
        {
            // A missing key keeps the current value; otherwise the number is clamped, so zoom 6
            // becomes 4.
            if (cmd[k] is not { } v) return atual;
            return Math.Clamp((double)v, min, max);
        }
        ca.Zoom = Numero("zoom", ca.Zoom, 1, 4);
        ca.PanX = Numero("panX", ca.PanX, -1, 1);
        ca.PanY = Numero("panY", ca.PanY, -1, 1);
        // Normalizes to 0–359 and rounds down to a multiple of 90. Example: −90 gives 270, 100
        // gives 90 and 450 gives 90.
        if (cmd["rotacao"] is { } rt) ca.Rotacao = ((int)rt % 360 + 360) % 360 / 90 * 90;
        if (cmd["espelhar"] is { } esp) ca.Espelhar = (bool)esp;
        ca.Brilho = Numero("brilho", ca.Brilho, -100, 100);
        ca.Contraste = Numero("contraste", ca.Contraste, -100, 100);
        ca.Saturacao = Numero("saturacao", ca.Saturacao, -100, 100);
        ca.Temperatura = Numero("temperatura", ca.Temperatura, -100, 100);
        ca.Gama = Numero("gama", ca.Gama, -100, 100);

        string Texto(string k, string atual, params string[] validos)
        {
            if (cmd[k] is not { } v) return atual;
            var s = (string?)v;
            // With no allowed values listed, any non-null string is accepted; otherwise it must
            // match one of them exactly.
            return s != null && (validos.Length == 0 || Array.Exists(validos, x => x == s)) ? s : atual;
        }
        var res = cmd["resolucao"];
        // Only a value equal to the second item of one of Camera.Resolucoes is accepted.
        if (res != null) ca.Resolucao = Camera.Resolucoes.Any(r => r.Item2 == (int)res) ? (int)res : ca.Resolucao;
        ca.Ampliacao = Texto("ampliacao", ca.Ampliacao, "rapida", "nitida", "maxima");
        ca.Nitidez = Numero("nitidez", ca.Nitidez, 0, 100);
        ca.Ruido = Numero("ruido", ca.Ruido, 0, 100);
        ca.Captura = Texto("captura", ca.Captura);
        ca.QualidadeJpeg = (int)Numero("qualidadeJpeg", ca.QualidadeJpeg, 50, 100);
        ca.Modo = Texto("modo", ca.Modo, "normal", "contraluz", "poucaLuz", "luzForte", "equilibrada");
        ca.Intensidade = Numero("intensidade", ca.Intensidade, 0, 100);
        if (cmd["exposicaoPeloRosto"] is { } expt) ca.ExposicaoPeloRosto = (bool)expt;
        var efeito = cmd["efeito"] is { } ef ? (string?)ef : null;
        // Accepts an empty effect, "desfoque", "invisivel" or a catalogue id that is not an
        // accessory; anything else leaves the effect unchanged.
        bool efeitoValido = efeito != null
            && (efeito is "" or "desfoque" or "invisivel"
                || CameraEfeitos.Catalogo.Any(f => f.Id == efeito && f.Tipo != "acessorio"));
        if (efeitoValido) ca.Efeito = efeito!;
        if (cmd["acessorios"] is JsonArray aa)
        {
            var ids = CameraEfeitos.Catalogo.Where(f => f.Tipo == "acessorio").Select(f => f.Id).ToHashSet();
            // Keeps only catalogue accessory ids, drops duplicates and keeps the order given.
            ca.Acessorios = aa.Select(x => (string?)x ?? "").Where(ids.Contains).Distinct().ToList();
        }
        string CorDe(string k, string atual)
        {
            if (cmd[k] is not { } v) return atual;
            var s = (string?)v;
            // Accepts an empty string or #rrggbb, so "#FF00aa" passes and "red" keeps the current
            // color.
            return s != null && (s == "" || System.Text.RegularExpressions.Regex.IsMatch(s, "^#[0-9a-fA-F]{6}$"))
                ? s! : atual;
        }
        ca.Batom = CorDe("batom", ca.Batom);
        ca.Blush = CorDe("blush", ca.Blush);
        ca.Sombra = CorDe("sombra", ca.Sombra);
        ca.Maquiagem = Numero("maquiagem", ca.Maquiagem, 0, 100);
        if (cmd["semSobrancelhas"] is { } ss) ca.SemSobrancelhas = (bool)ss;
        if (cmd["olhosEBoca"] is { } aop) ca.OlhosEBoca = (bool)aop;
        ca.Tamanho = Numero("tamanho", ca.Tamanho, 60, 160);
        ca.Desfoque = Numero("desfoque", ca.Desfoque, 0, 100);
        JsonObject? ctrl = null;
        if (cmd["controle"] is JsonObject co && (string?)co["nome"] is { } nome)
        {
            // Copies the dictionary with one control replaced. ctrl carries only that change to
            // AjustesMudaram.
            ca.Controles = new(ca.Controles) { [nome] = new ControleSalvo { Valor = (int?)co["valor"] ?? 0, Auto = (bool?)co["auto"] == true } };
            ctrl = new JsonObject { [nome] = new JsonObject { ["valor"] = ca.Controles[nome].Valor, ["auto"] = ca.Controles[nome].Auto } };
        }
        // Resetting to defaults, or choosing another camera, empties the per-camera controls.
        if (cmd["controlesPadrao"] != null) ca.Controles = new();
        if (ca.Camera != cameraAntes) ca.Controles = new();   // outra câmera, outros controles
        // Compared against the stored settings before they are replaced.
        bool ligouOuDesligou = ca.Ligada != Cfg.Ajustes.Camera.Ligada;
        lock (trava) Cfg.Ajustes.Camera = ca;
        SalvarConfig();
        if (ligouOuDesligou)
        {
            Camera.LigadaMudou(ca.Ligada);
            Rede.Controle?.Json(new { t = "cam-ativa", ligada = ca.Ligada });
        }
        // True when the camera, the capture or the JPEG quality changed; the other adjustments are
        // passed without that flag.
        Camera.AjustesMudaram(ca.Camera != cameraAntes ||
            ca.Captura != capturaAntes || ca.QualidadeJpeg != jpegAntes, ctrl);
        EmitirEstado();
    }

    static void AbrirConfigBluetooth()
    {
        // Opens the Windows Bluetooth settings; a failure is only logged.
        try { Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true }); }
        catch (Exception e) { Ui.Log("abrir configuracoes de bluetooth: " + e.Message); }
    }

    void AtualizarNomeDoPar(string? nome)
    {
        var par = Cfg.Par;
        // Ignored when there is no pair, when the name is blank, or when it is already stored.
        if (par == null || string.IsNullOrWhiteSpace(nome) || par.Nome == nome) return;
        lock (trava) par.Nome = nome;
        SalvarConfig();
    }

    /// <summary>Entrou ou saiu do outro: manda o estado ao painel.</summary>
    public void MudouOnde()
    {
        EmitirEstado();
    }

    /// <summary>Manda ao painel o estado inteiro.</summary>
    public void EmitirEstado()
    {
        // Peer fields are filled only while connected; otherwise they are null, while the saved IP
        // and name still show. A negative latency is sent as null. Discovered machines exclude the
        // paired one, and "pareadoOutro" marks those that report a pair other than this Id.
        var c = Rede.Controle;
        var par = Cfg.Par;
        Ui.Enviar(new
        {
            t = "estado",
            aqui = new { id = Cfg.Id, nome = Cfg.Nome, tipo = Tipo, telas = Entrada.Telas },
            som = Som.Estado(),
            bt = new
            {
                aqui = Bt.Estado(),
                la = c != null ? btDoPar : null
            },
            camera = Camera.Estado(),
            abaOk = Aba.Conectada,
            parede = Parede.Estado(),
            par = par == null ? null : new
            {
                id = par.Id,
                nome = par.Nome,
                tipo = tipoDoPar,
                conectado = c != null,
                ip = c?.Ip ?? par.Ips.FirstOrDefault(),
                latenciaMs = c is { LatenciaMs: >= 0 } ? (double?)Math.Round(c.LatenciaMs, 2) : null,
                via = c != null ? Via(c) : null,
                // Só controlando o outro: o tempo do mouse descontada a latência.
                latenciaMouseMs = c != null && Entrada.Onde == Entrada.Modo.Controlando ? atrasoMouse : null,
                telas = c != null ? telasDoPar : null
            },
            layout = Cfg.Layout,
            onde = Entrada.Onde.ToString().ToLowerInvariant(),
            descobertos = Descoberta.Vistos
                .Where(v => v.Id != par?.Id)
                .Select(v => new { id = v.Id, nome = v.Nome, ip = v.Ip, pareadoOutro = v.ParDele != null && v.ParDele != Cfg.Id }),
            ajustes = Cfg.Ajustes
        });
    }

    // ----- comandos vindos do painel -----

    public void Comando(string linha)
    {
        JsonNode? cmd;
        // Text that does not parse is logged and dropped; the JSON literal null parses to null and
        // is ignored.
        try { cmd = JsonNode.Parse(linha); }
        catch { Ui.Log("comando invalido: " + linha); return; }
        if (cmd == null) return;

        // Any exception inside a handler, such as a missing required field, is logged with the
        // command name instead of ending the caller.
        try
        {
            switch ((string?)cmd["cmd"])
            {
                case "estado": EmitirEstado(); Cofre.Emitir(); break;

                case "parear": Pareamento.Iniciar((string)cmd["id"]!); break;
                case "parear-codigo": Pareamento.Codigo((string)cmd["codigo"]!); break;
                case "parear-cancelar": Pareamento.Cancelar(); break;
                case "esquecer": Esquecer(); break;

                case "layout":
                {
                    // Em is the current Unix time in milliseconds, so a layout set by the user
                    // outranks older or default layouts when "oi" messages are compared. The
                    // disabled links are kept.
                    var lay = new Layout
                    {
                        Dx = (int)cmd["dx"]!,
                        Dy = (int)cmd["dy"]!,
                        Em = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        Desligadas = Cfg.Layout?.Desligadas ?? []
                    };
                    lock (trava) Cfg.Layout = lay;
                    SalvarConfig();
                    Rede.Controle?.Json(new { t = "layout", dx = lay.Dx, dy = lay.Dy, em = lay.Em, desligadas = lay.Desligadas });
                    AplicarGeometria();
                    EmitirEstado();
                    break;
                }
                // Liga/desliga um elo de borda entre uma tela daqui e uma de lá.
                case "elo":
                {
                    var cl = Cfg.Layout;
                    if (cl is null) break;
                    // A link key is "local|remoto". The key is always removed first and added back
                    // only when "ligado" is explicitly false, so a missing flag means enabled.
                    // Without a layout the command is ignored.
                    var elo = (string?)cmd["local"] + "|" + (string?)cmd["remoto"];
                    var des = cl.Desligadas.Where(x => x != elo).ToList();
                    if ((bool?)cmd["ligado"] == false) des.Add(elo);
                    var lay = new Layout { Dx = cl.Dx, Dy = cl.Dy, Em = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Desligadas = des };
                    lock (trava) Cfg.Layout = lay;
                    SalvarConfig();
                    Rede.Controle?.Json(new { t = "layout", dx = lay.Dx, dy = lay.Dy, em = lay.Em, desligadas = lay.Desligadas });
                    AplicarGeometria();
                    EmitirEstado();
                    break;
                }

                case "ajustes":
                {
                    lock (trava)
                    {
                        // Example: a resistance of 150 is stored as 100.
                        if (cmd["resistencia"] is { } r) Cfg.Ajustes.Resistencia = Math.Clamp((int)r, 0, 100);
                        if (cmd["clipboard"] is { } cb) Cfg.Ajustes.Clipboard = (bool)cb;
                        if (cmd["silenciarOutro"] is { } so) Cfg.Ajustes.SilenciarOutro = (bool)so;
                        if (cmd["somHd"] is { } hd) Cfg.Ajustes.SomHd = (bool)hd;
                        if (cmd["btBoost"] is { } btb) Cfg.Ajustes.BtBoost = (bool)btb;
                        if (cmd["saidaDoOutro"] is { } sd)
                        {
                            Cfg.Ajustes.SaidaDoOutro = (string?)sd ?? "";
                            // Silencing follows the resolved output. Any value other than "padrao"
                            // silences, and an empty value keeps the current silence flag.
                            Cfg.Ajustes.SilenciarOutro = SaidaDoOutro() != "padrao";
                        }
                        if (cmd["eq"] is JsonObject eq)
                        {
                            var e = Cfg.Ajustes.Eq;
                            // Missing bands keep their value; each band is clamped to ±12.
                            Cfg.Ajustes.Eq = new EqAjustes
                            {
                                Ligado = (bool?)eq["ligado"] ?? e.Ligado,
                                Graves = Math.Clamp((double?)eq["graves"] ?? e.Graves, -12, 12),
                                Medios = Math.Clamp((double?)eq["medios"] ?? e.Medios, -12, 12),
                                Agudos = Math.Clamp((double?)eq["agudos"] ?? e.Agudos, -12, 12)
                            };
                            Som.DefinirEq(Cfg.Ajustes.Eq);
                        }
                        if (cmd["receberParede"] is { } rp) Cfg.Ajustes.ReceberParede = (bool)rp;
                    }
                    // A change in reception starts it (asking the peer, if connected) or stops it
                    // and tells the peer. While already receiving, changes to silence, output or
                    // HD are pushed to the peer.
                    if (cmd["receberSom"] is { } rs && (bool)rs != Cfg.Ajustes.ReceberSom)
                    {
                        lock (trava) Cfg.Ajustes.ReceberSom = (bool)rs;
                        var c = Rede.Controle;
                        if (Cfg.Ajustes.ReceberSom) { if (c != null) PedirSom(c); }
                        else { Som.PararRecepcao(); c?.Json(new { t = "som-parar" }); }
                    }
                    else if (Cfg.Ajustes.ReceberSom)
                    {
                        if (cmd["silenciarOutro"] != null || cmd["saidaDoOutro"] != null)
                        {
                            Rede.Controle?.Json(new { t = "som-silenciar", silenciar = Cfg.Ajustes.SilenciarOutro });
                            Rede.Controle?.Json(new { t = "som-saida2", saida2 = SaidaDoOutro() });
                        }
                        if (cmd["somHd"] != null)
                            Rede.Controle?.Json(new { t = "som-hd", hd = Cfg.Ajustes.SomHd });
                    }
                    // The boost is applied locally and mirrored to the peer, which stores it
                    // through its "bt-boost" case.
                    if (cmd["btBoost"] != null)
                    {
                        Bt.Definir(Cfg.Ajustes.BtBoost);
                        Rede.Controle?.Json(new { t = "bt-boost", ligado = Cfg.Ajustes.BtBoost });
                    }
                    // Every "ajustes" command saves and reapplies the resistance, even if no field
                    // changed.
                    SalvarConfig();
                    Entrada.DefinirResistencia(Cfg.Ajustes.Resistencia);
                    EmitirEstado();
                    break;
                }

                case "nome":
                {
                    // Trimmed. An empty name or one longer than 40 characters is ignored.
                    var nome = ((string?)cmd["nome"] ?? "").Trim();
                    if (nome.Length is 0 or > 40) break;
                    lock (trava) Cfg.Nome = nome;
                    SalvarConfig();
                    Rede.Controle?.Json(new { t = "nome", nome });
                    EmitirEstado();
                    break;
                }

                // ----- cofre -----

                case "cofre-adicionar":
                    Cofre.Adicionar(cmd["caminhos"]!.AsArray().Select(x => (string)x!));
                    break;
                case "cofre-remover": Cofre.Remover((string)cmd["id"]!); break;
                // Review runs on the thread pool so the command loop is not blocked.
                case "cofre-revisar": _ = Task.Run(Cofre.Revisar); break;
                case "baixar": Cofre.Baixar((string)cmd["id"]!); break;
                case "cancelar": Cofre.Cancelar((string)cmd["id"]!); break;

                // ---- Paredão ---- (eu mando pro outro; o painel escuta a resposta dele)
                case "parede-enviar":
                    Parede.Enviar(cmd);
                    break;
                case "parede-restaurar":
                    Parede.Restaurar();
                    break;

                case "sair":
                    Encerrar();
                    break;

                case "abrir-som-do-outro":
                {
                    var c = Rede.Controle;
                    if (c == null) break;
                    c.Json(new { t = "abrir-som" });
                    break;
                }

                // ----- camera do celular -----

                case "camera-registrar": Camera.Registrar(); break;
                case "camera-remover": Camera.RemoverDoWindows(); break;
                case "camera-previa": Camera.DefinirPrevia((bool?)cmd["ligar"] == true); break;
                case "camera-fundo": Camera.AprenderFundo(); break;
                case "camera-importar":
                    var caminho = (string?)cmd["caminho"] ?? "";
                    // Importing runs on its own thread. A finished import becomes the selected
                    // effect; a pending one does not. The panel receives the id or the error, and
                    // state is emitted either way.
                    new Thread(() =>
                    {
                        try
                        {
                            var f = CameraEfeitos.Importar(caminho);
                            if (!f.Pendente)
                            {
                                var a = Cfg.Ajustes.Camera.Copia();
                                a.Efeito = f.Id;
                                lock (trava) Cfg.Ajustes.Camera = a;
                                SalvarConfig();
                            }
                            Ui.Enviar(new { t = "camera-importado", id = f.Id, pendente = f.Pendente });
                        }
                        catch (Exception e) { Ui.Enviar(new { t = "camera-importado", erro = e.Message }); }
                        EmitirEstado();
                    }) { IsBackground = true, Name = "camera-importar" }.Start();
                    break;
                case "camera-marcar":
                    // Pontos marcados à mão (0 a 1, esquerda-direita, de cima para
                    // baixo no quadro mostrado); fica como efeito escolhido.
                    double[] P(string k) => cmd[k] is JsonArray a && a.Count == 2
                        ? [Math.Clamp((double)a[0]!, 0, 1), Math.Clamp((double)a[1]!, 0, 1)]
                        : [0.5, 0.5];
                    var marcada = CameraEfeitos.MarcarProprio(
                        (string?)cmd["id"] ?? "", P("olhoE"), P("olhoD"), P("boca"));
                    // A null result leaves the selected effect unchanged.
                    if (marcada != null)
                    {
                        var cam = Cfg.Ajustes.Camera.Copia();
                        cam.Efeito = marcada.Id;
                        lock (trava) Cfg.Ajustes.Camera = cam;
                        SalvarConfig();
                    }
                    EmitirEstado();
                    break;
                case "camera-apagar-efeito":
                {
                    var id = (string?)cmd["id"] ?? "";
                    CameraEfeitos.ApagarProprio(id);
                    // Deleting the selected effect also clears the selection.
                    if (Cfg.Ajustes.Camera.Efeito == id)
                    {
                        var cam = Cfg.Ajustes.Camera.Copia();
                        cam.Efeito = "";
                        lock (trava) Cfg.Ajustes.Camera = cam;
                        SalvarConfig();
                    }
                    EmitirEstado();
                    break;
                }
                case "camera-miniaturas":
                    // Gerar as miniaturas demora: fora da thread dos comandos.
                    new Thread(() => Ui.Enviar(new
                    {
                        t = "camera-miniaturas",
                        lista = CameraEfeitos.Miniaturas((int?)cmd["lado"] ?? 128)
                    })) { IsBackground = true }.Start();
                    break;
                case "camera":
                    AjustarCamera(cmd);
                    break;

                case "abrir-bt":
                    // "la" sends the request to the peer and does nothing when disconnected; any
                    // other value opens the settings here.
                    if ((string?)cmd["onde"] == "la")
                    {
                        var c = Rede.Controle;
                        if (c == null) break;
                        c.Json(new { t = "abrir-bt" });
                    }
                    else AbrirConfigBluetooth();
                    break;

                // ----- debug -----

                case "teste":
                    Entrada.Teste((string)cmd["o"]!, (int?)cmd["a"] ?? 0, (int?)cmd["b"] ?? 0);
                    break;
                case "teste-clip":
                {
                    var c = Rede.Controle;
                    if (c == null) break;
                    // Without a connection nothing is sent; the text is UTF-8 encoded as a single
                    // "texto" item.
                    var itens = new List<(string, byte[])> { ("texto", System.Text.Encoding.UTF8.GetBytes((string?)cmd["texto"] ?? "")) };
                    // Sends the test text on the clipboard channel in the same format the clipboard
                    // builds.
                    c.Volume(Conexao.T_CLIP, AreaTransferencia.Montar(itens));
                    break;
                }

                default: Ui.Log("comando desconhecido: " + linha); break;
            }
        }
        catch (Exception e) { Ui.Log($"comando {(string?)cmd["cmd"]} falhou: {e.Message}"); }
    }
}
