/*
 * Manages the virtual camera's lifecycle and asks the peer for its stream. LacoVirtual ticks every
 * 200 ms on its own thread. On each tick it creates or removes the virtual camera according to the
 * settings and registration, works out the output size, and calls Pedir when the camera is in use
 * or the preview is open. It also stops a request after 4 s without need, draws a waiting screen
 * when frames stop, and paces exposure guidance and UI updates. Registrar and RemoverDoWindows run
 * the Windows registration on background threads, using registrando as a busy flag that
 * LacoVirtual also respects.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Obviro.Motor;

// Câmera virtual e controles da origem.
internal sealed partial class Camera
{
    /// <summary>
    /// Removal is ignored while another registration or removal is running. The virtual camera is
    /// disposed under trava before Windows is asked to remove it.
    /// </summary>
    public void RemoverDoWindows()
    {
        if (registrando != null) return;
        registrando = "removendo";
        lock (trava)
        {
            virtual_?.Dispose();
            virtual_ = null;
        }
        m.EmitirEstado();
        new Thread(() =>
        {
            // Runs off the caller's thread. The result clears the busy flag and either sets or
            // clears erroVirtual.
            bool ok = CameraVirtual.PedirRemocao(out string erro);
            registrando = null;
            erroVirtual = ok ? null : "Não deu para tirar a câmera do Windows: " + erro + ".";
            m.EmitirEstado();
        }) { IsBackground = true }.Start();
    }

    public void Registrar()
    {
        // Uses the same busy flag as removal. On success the current virtual camera is dropped,
        // and LacoVirtual creates it again on its 5-second tick.
        if (registrando != null) return;
        registrando = "aguardando";
        m.EmitirEstado();
        new Thread(() =>
        {
            bool ok = CameraVirtual.PedirRegistro(out string erro);
            registrando = null;
            erroVirtual = ok ? null : "Não deu para ativar a câmera: " + erro + ".";
            if (ok)
            {
                lock (trava)
                {
                    virtual_?.Dispose();
                    virtual_ = null;
                }
            }
            m.EmitirEstado();
        }) { IsBackground = true }.Start();
    }

    private string NomeDaCamera()
    {
        // The name comes from the peer type if it is a notebook or pc, otherwise from the
        // configured peer name, and otherwise from a fixed fallback.
        string o = m.TipoDoPar == "notebook" ? "Notebook" : m.TipoDoPar == "pc" ? "PC" : m.Cfg.Par?.Nome ?? "outro computador";
        return "Obviro · " + o;
    }

    //- ---- a câmera virtual, segue a conexão sozinha ----

    private void LacoVirtual()
    {
        // pulso counts 200 ms ticks and schedules the periodic work: 25 ticks make 5 s, 5 ticks
        // make 1 s and 3 ticks make 600 ms.
        int pulso = 0;
        while (true)
        {
            Thread.Sleep(200);
            pulso++;
            try
            {
                var o = m.Cfg.Ajustes.Camera;
                var conexao = m.Rede.Controle;
                //- a cada cinco segundos confere a lista de câmeras deste computador
                if (pulso % 25 == 0) ConferirLista(conexao);
                // dona holds when the camera option is on, a peer is configured and
                // m.Op.SemEntrada is false.
                bool dona = o.Ligada && m.Cfg.Par != null && !m.Op.SemEntrada;
                // A height not listed in Resolucoes falls back to 1080.
                int altura = AlturaValida(o.Resolucao);
                lock (trava)
                {
                    //- a altura é fixada quando a câmera virtual é criada: trocou a
                    //- escolha, remonta inteira
                    if (virtual_ != null && alturaCriada != altura)
                    {
                        virtual_.Dispose();
                        virtual_ = null;
                        Ui.Log($"câmera virtual: refeita para {altura}p");
                    }
                    //- registrada no Windows, ela aparece na lista dos apps como webcam
                    //- nem durante um registro ou remoção: o Windows ainda responde "ok" enquanto tira
                    if (dona && virtual_ == null && registrando == null && (pulso % 25 == 1 || alturaCriada != altura)
                        && CameraVirtual.SituacaoDoRegistro() == "ok")
                    {
                        // alturaCriada is set before Criar, so a failed creation is retried only
                        // on the 5-second tick instead of on every tick.
                        alturaCriada = altura;
                        CameraVirtual.GravarAltura(altura);
                        try { virtual_ = CameraVirtual.Criar(NomeDaCamera()); erroVirtual = null; }
                        catch (Exception ex) { erroVirtual = ex.Message; Ui.Log("câmera virtual: " + ex.Message); }
                        m.EmitirEstado();
                    }
                    //- a câmera virtual sai junto com a câmera desligada ou sem par
                    if (!dona && virtual_ != null)
                    {
                        virtual_.Dispose();
                        virtual_ = null;
                        m.EmitirEstado();
                    }
                }
                int l = 0, a = 0;
                bool emUso;
                // While the virtual camera is in use, EmUso supplies the size the consumer wants.
                // Otherwise the size is the configured height capped at 1080, so a 2160 setting
                // idles at 1920×1080.
                lock (trava) emUso = virtual_ != null && virtual_.EmUso(out l, out a);
                if (!emUso)
                {
                    a = Math.Min(altura, 1080);
                    l = LarguraDe(a);
                }
                // saidaL and saidaA are volatile and are read by LacoProcessa once per frame.
                saidaL = l; saidaA = a;
                //- em uso ou com a prévia aberta, pede a imagem ao outro computador
                bool querPedir = (emUso || previa) && conexao != null && o.Ligada
                    && listaDoPar is JsonArray lp && lp.Count > 0;
                long agora = Environment.TickCount64;
                // A request needs a connection, the option on and a non-empty camera list from the
                // peer. Once the image is no longer wanted, semUsoDesde marks the moment; after
                // more than 4 s the receive side stops and the peer gets cam-parar. Wanting the
                // image again resets the timer.
                if (querPedir) { semUsoDesde = 0; if (!pedido) Pedir(conexao!); }
                else if (pedido) { if (semUsoDesde == 0) semUsoDesde = agora; else if (agora - semUsoDesde > 4000) { PararRecepcao(); conexao?.Json(new { t = "cam-parar" }); } }
                // The waiting screen is written when frames have been missing for more than 1.5 s,
                // and it is redrawn every 600 ms.
                if (emUso && agora - ultimoQuadroEm > 1500 && pulso % 3 == 0)
                    Espera(l, a, conectado: conexao != null);
                //- guia a exposição a cada três pulsos (acompanha o rosto sem oscilar)
                if (pulso % 3 == 0) GuiarExposicao(conexao);
                // Once a second, Fps becomes the number of frames received in that second.
                if (pulso % 5 == 0)
                {
                    Fps = quadrosRecebidos;
                    quadrosRecebidos = 0;
                    //- atualiza a tela só quando o que aparece mudou, ou com a
                    //- recepção ligada (ali a FPS e o rosto mudam o tempo todo)
                    var uiAtual = (emUso, pedido, Fps > 0);
                    // estadoUi holds (in use, requested, frames flowing). The UI is refreshed when
                    // that tuple changes, and every second while a stream is requested.
                    if (estadoUi != uiAtual)
                    {
                        estadoUi = (emUso, pedido, Fps > 0);
                        m.EmitirEstado();
                    }
                    else if (pedido)
                        m.EmitirEstado();
                }
            }
            catch (Exception ex) { Ui.Log("câmera (laço): " + ex.Message); }
        }
    }

    /// <summary>
    /// Draws a message screen at the output size and writes it to the virtual camera. The message
    /// depends on the connection and on whether the peer reported an empty camera list; a null list
    /// shows the "connecting" text. nv12Espera is reused and only grows.
    /// </summary>
    private void Espera(int l, int a, bool conectado)
    {
        var v = virtual_;
        if (v == null) return;
        string quem = m.TipoDoPar == "notebook" ? "Notebook" : m.TipoDoPar == "pc" ? "PC" : "outro computador";
        string motivo =
            !conectado ? "O " + quem + " está desconectado do Obviro" :
            listaDoPar is JsonArray lp && lp.Count == 0 ? "O " + quem + " não tem câmera" :
            "Ligando a câmera…";
        var tela = CameraImagem.Espera(l, a, "Câmera do " + quem, motivo);
        if (nv12Espera.Length < l * a * 3/2) nv12Espera = new byte[l * a * 3/2];
        CameraImagem.ParaNv12(tela, l, a, nv12Espera);
        v.Escrever(nv12Espera, l, a);
    }

    //- ---- recebimento ----

    private void Pedir(Conexao c)
    {
        // The whole setup runs under trava and replaces any previous receive session.
        lock (trava)
        {
            PararRecepcaoSemTrava();
            try
            {
                // Each request gets a fresh random 32-byte key and AES-GCM with 16-byte tags. The
                // key travels in hex inside the cam-pedir message.
                byte[] chave = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
                cifraRecebe = new AesGcm(chave, 16);
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Binding to port 0 lets the OS choose a free port, which is then sent to the
                // peer. The backlog is 1 because only one connection is expected.
                s.Bind(new IPEndPoint(IPAddress.Any, 0));
                s.Listen(1);
                escuta = s;
                // This increment comes after the one in PararRecepcaoSemTrava, so the new thread's
                // generation is the current one.
                int geracao = ++geracaoRecebe;
                new Thread(() => LacoRecebe(s, geracao))
                    { IsBackground = true, Name = "camera-recebe", Priority = ThreadPriority.AboveNormal }.Start();
                //- o pedido já informa a qualidade configurada: o outro aplica antes de ligar
                var opcoes = m.Cfg.Ajustes.Camera;
                var controles = new JsonObject();
                foreach (var (nome, f) in opcoes.Controles)
                    controles[nome] = new JsonObject { ["valor"] = f.Valor, ["auto"] = f.Auto };
                // The peer's new session starts from the controls in this request, so earlier
                // temporary overrides are forgotten.
                temporarios.Clear();
                c.Json(new {
                    t = "cam-pedir", porta = ((IPEndPoint)s.LocalEndPoint!).Port,
                    chave = Convert.ToHexString(chave), camera = opcoes.Camera,
                    formato = opcoes.Captura, qualidade = opcoes.QualidadeJpeg,
                    controles });
                // pedido is set only after the request has been sent. On failure the catch tears
                // everything down and pedido stays false, so LacoVirtual tries again on a later
                // tick.
                pedido = true;
                Ui.Log("câmera: pedindo a imagem ao outro computador");
            }
            catch (Exception ex)
            {
                Ui.Log("câmera (pedir): " + ex.Message);
                PararRecepcaoSemTrava();
            }
        }
    }
}
