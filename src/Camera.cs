/*
 * Holds the shared camera state for both directions and handles the sending side. When the peer
 * asks, PedidoDoOutro opens the webcam capture, whose frames go through AoQuadro, which keeps only
 * the newest one. LacoEnvio waits for that frame, packs it as [length][sequence][tag][ciphertext]
 * with AES-GCM and writes it to a TCP connection to the peer. geracaoEnvio and geracaoRecebe let
 * superseded threads notice they were replaced, and trava guards the opening and closing of
 * sockets, ciphers and the capture. Temporary control overrides are recorded in originais so they
 * can be restored.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Obviro.Motor;

/// <summary>
/// A câmera do outro computador, mostrada numa câmera virtual que os apps veem como webcam;
/// e a câmera deste, mandada ao outro quando ele pede.
/// </summary>
internal sealed partial class Camera(Motor m)
{
    private readonly Motor m = m;
    private readonly object trava = new();
    private Webcam.Captura? captura;
    private Socket? envio;
    private AesGcm? cifraEnvio;
    private ulong seqEnvio;
    /// <summary>
    /// Signals LacoEnvio that a frame is waiting. PararEnvioSemTrava also sets it to wake the
    /// thread so it can notice the stop.
    /// </summary>
    private readonly AutoResetEvent quadroNovo = new(false);
    //- último quadro guardado, sempre o mais recente: se o envio estiver lento,
    //- o quadro velho é trocado e o atraso não cresce
    private byte[]? ultimoQuadro;
    private int ultimoTam, ultimoL, ultimoA;
    private byte ultimoTipo;
    /// <summary>
    /// Each send session takes a new value, and LacoEnvio stops as soon as its captured value
    /// differs.
    /// </summary>
    private int geracaoEnvio;
    public long QuadrosEnviados;
    private CameraVirtual? virtual_;
    private string? erroVirtual;
    private string? registrando;
    private JsonNode? listaDoPar;
    private JsonNode? estadoDoPar;
    /// <summary>
    /// The key of the last announced camera list, used to skip repeated announcements.
    /// </summary>
    private string listaEnviada = "";
    private int alturaCriada;
    private ValueTuple<bool, bool, bool> estadoUi;

    //- ---- o que o outro computador está mostrando ----

    private Socket? escuta, recebe;
    private AesGcm? cifraRecebe;
    private int geracaoRecebe;
    /// <summary>
    /// Set while a stream from the peer has been requested, and cleared by PararRecepcaoSemTrava.
    /// </summary>
    private bool pedido;
    private long semUsoDesde;
    private byte[]? jpegNovo;
    private int jpegTam;
    private readonly AutoResetEvent jpegChegou = new(false);
    private readonly CameraProcesso proc = new();
    /// <summary>
    /// The output size starts at 1920×1080 until LacoVirtual sets it.
    /// </summary>
    private volatile int saidaL = 1920, saidaA = 1080;
    private byte[] nv12Espera = [];
    private volatile bool previa;
    private long ultimaPrevia;
    public double Fps;
    private long quadrosRecebidos;
    private long ultimoQuadroEm;
    private volatile int origemL, origemA;
    public double MsDecodificar;
    private long ultimaGuia;

    public void ConferirLista(Conexao? c, bool forcar = false)
    {
        // Skipped when there is no connection, or when SemEntrada is set, unless
        // OBVIRO_CAMERA_TESTE is 1.
        if (c == null || (m.Op.SemEntrada && Environment.GetEnvironmentVariable("OBVIRO_CAMERA_TESTE") != "1")) return;
        List<Webcam.Info> cam;
        try
        {
            // Entries for which Webcam.EhDoObviro returns true are left out, unless the test
            // variable is set.
            cam = [.. Webcam.Listar().Where(x => !Webcam.EhDoObviro(x.Nome)
                                                  || Environment.GetEnvironmentVariable("OBVIRO_CAMERA_TESTE") == "1")];
        }
        catch (Exception ex) { Ui.Log("câmera (listar): " + ex.Message); return; }

        //- desligado, a câmera anuncia lista vazia: o outro tira a câmera virtual e
        //- qualquer transmissão começa a parar por ela
        if (!m.Cfg.Ajustes.Camera.Ligada) cam = [];
        // The key combines the on/off state with the camera ids, so a message goes out only when
        // either one changes or forcar is set. For example, turning off with no cameras gives
        // "off:", which differs from the "" produced when on with no cameras.
        string chave = (m.Cfg.Ajustes.Camera.Ligada ? "" : "off:") + string.Join("|", cam.Select(x => x.Id));
        if (!forcar && chave == listaEnviada) return;
        listaEnviada = chave;

        //- envia mesmo vazia: o PC tem que saber quando o notebook perde a câmera
        c.Json(new
        {
            t = "cam-lista",
            cameras = cam.Select(x => new { id = x.Id, nome = x.Nome })
        });
    }

    //- ---- lado do notebook: manda a câmera ----

    public void PedidoDoOutro(Conexao c, JsonNode msg)
    {
        // A disabled camera replies with a cam-estado giving the reason and opens nothing.
        if (!m.Cfg.Ajustes.Camera.Ligada)
        {
            c.Json(new { t = "cam-estado", ligada = false, motivo = "A câmera está desativada no outro computador." });
            return;
        }
        lock (trava)
        {
            // Any previous send session is closed before the new one opens.
            PararEnvioSemTrava();
            string id = (string?)msg["camera"] ?? "";
            string formato = (string?)msg["formato"] ?? "";
            // Quality defaults to 92 and is clamped to 50–100, so a request for 30 becomes 50.
            qualidadeJpeg = Math.Clamp((int?)msg["qualidade"] ?? 92, 50, 100);
            int porta = (int)msg["porta"]!;
            byte[] chave = Convert.FromHexString((string)msg["chave"]!);
            // The new generation is captured here, and LacoEnvio receives it below.
            int geracao = ++geracaoEnvio;
            try
            {
                // The cipher uses the key the peer sent, with 16-byte tags, and the sequence
                // restarts at 0.
                cifraEnvio = new AesGcm(chave, 16);
                seqEnvio = 0;
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    { NoDelay = true, SendBufferSize = 1024 * 1024 };
                // Guardado antes de conectar: uma falha o fecha em PararEnvioSemTrava.
                envio = s;
                // Connects back to the peer's IP on the port where its Pedir is listening.
                s.Connect(new IPEndPoint(IPAddress.Parse(c.Ip), porta));
                captura = new Webcam.Captura(id, AoQuadro, formato);
                // originais is cleared so that restorations only cover changes made in this
                // session.
                originais.Clear();
                //- o pedido já traz os ajustes do outro: eles ficam como padrão da sessão
                if (msg["controles"] is JsonObject ctl) AplicarControles(ctl);
                if (msg["temporarios"] is JsonObject tmp) AplicarTemporarios(tmp);

                // The sender thread is started only after the connection and the capture are both
                // open.
                new Thread(() => LacoEnvio(s, geracao)) { IsBackground = true, Name = "camera-envio" }.Start();
                EnviarEstado(c);
                Ui.Log($"câmera: mandando {captura.Nome} para {c.ParNome}");
            }
            catch (Exception ex)
            {
                Ui.Log("câmera: " + ex.Message);
                c.Json(new { t = "cam-estado", ligada = false, motivo = "A câmera não abriu: " + ex.Message });
                // On failure the peer is told why, and everything opened so far is closed.
                PararEnvioSemTrava();
            }
        }
    }

    private static object? Formato(Webcam.Formato? f) => f == null ? null
        : new { l = f.L, a = f.A, fps = Math.Round(f.Fps, 1), cor = f.Nome, chave = f.Chave };

    private void EnviarEstado(Conexao c)
    {
        var cap = captura;
        if (cap == null) return;
        c.Json(new
        {
            t = "cam-estado",
            ligada = true,
            camera = cap.Id,
            nome = cap.Nome,
            usado = Formato(cap.Usado),
            formatos = cap.Disponiveis.Select(Formato),
            controles = cap.Controles(),
        });
    }

    /// <summary>
    /// Capture callback. Each frame gets its own array because LacoEnvio reads it later on another
    /// thread.
    /// </summary>
    private void AoQuadro(byte[] dados, int tam, Webcam.Formato f)
    {
        var cap = captura;
        if (cap == null) return;
        byte[] quadro;
        int qtam;
        // The type is always 1, which is the only type LacoProcessa accepts.
        byte tipo = 1;
        if (cap.Comprimido)
        {
            quadro = new byte[tam];
            Buffer.BlockCopy(dados, 0, quadro, 0, tam);
            qtam = tam;
        }
        else
        {
            //- cru na resolução do formato usado: comprime para atravessar a rede rápido
            try
            {
                // Raw frames are taken as 4 bytes per pixel; a 1280×720 frame, for example, uses
                // the first 3,686,400 bytes. A quality of 92 becomes 0.92. If encoding fails, the
                // frame is dropped.
                quadro = CameraImagem.Jpeg(dados[..(f.L * f.A * 4)], f.L, f.A, qualidadeJpeg/100.0).GetAwaiter().GetResult();
                qtam = quadro.Length;
            }
            catch { return; }
        }
        lock (quadroNovo)
        {
            //- substitui o quadro pendente: em rede lenta o velho nunca é mandado
            ultimoQuadro = quadro;
            ultimoTam = qtam;
            ultimoL = f.L;
            ultimoA = f.A;
            ultimoTipo = tipo;
        }
        quadroNovo.Set();
    }

    private int qualidadeJpeg = 92;
    private readonly Dictionary<string, (int Valor, bool Auto)> originais = new();
    private readonly Dictionary<string, (int Valor, bool Auto)> temporarios = new();
    public string Guia = "";

    /// <summary>
    /// Runs for one send session and exits when geracaoEnvio changes or the cipher is gone.
    /// </summary>
    private void LacoEnvio(Socket s, int geracao)
    {
        byte[] pacote = [];
        Span<byte> nonce = stackalloc byte[12];
        try
        {
            while (geracao == geracaoEnvio)
            {
                // The 500 ms timeout lets the loop recheck the generation even when no frames
                // arrive.
                if (!quadroNovo.WaitOne(500)) continue;
                byte[]? quadro; int qtam, l, a; byte tipo;
                lock (quadroNovo)
                {
                    quadro = ultimoQuadro;
                    qtam = ultimoTam;
                    l = ultimoL;
                    a = ultimoA;
                    tipo = ultimoTipo;
                    // Taking the frame empties the slot, so a later signal with no new frame finds
                    // null and waits again.
                    ultimoQuadro = null;
                }
                if (quadro == null) continue;
                var c = cifraEnvio;
                if (c == null) break;

                //- largura + altura + tipo + imagem
                int plano = 5 + qtam;
                // The total adds 4 bytes of length, 8 of sequence and 16 of tag to the plaintext.
                // For example, a 50,000-byte JPEG gives a plaintext of 50,005 bytes, a total of
                // 50,033 bytes and a length field of 50,029.
                int total = 28 + plano;
                if (pacote.Length < total) pacote = new byte[total + 64 * 1024];
                // The plaintext is written at offset 28 and then encrypted in place.
                var plain = pacote.AsSpan(28, plano);
                BinaryPrimitives.WriteUInt16LittleEndian(plain, (ushort)l);
                BinaryPrimitives.WriteUInt16LittleEndian(plain[2..], (ushort)a);
                plain[4] = tipo;
                quadro.AsSpan(0, qtam).CopyTo(plain[5..]);

                // The sequence starts at 1 in each session, so every nonce is distinct under that
                // session's key.
                ulong seq = ++seqEnvio;
                BinaryPrimitives.WriteInt32LittleEndian(pacote, total - 4);
                BinaryPrimitives.WriteUInt64LittleEndian(pacote.AsSpan(4), seq);
                nonce.Clear();
                pacote.AsSpan(4, 8).CopyTo(nonce[4..]);
                // The tag is written to bytes 12–27, between the sequence and the ciphertext.
                c.Encrypt(nonce, plain, plain, pacote.AsSpan(12, 16));

                int enviados = 0;
                while (enviados < total) enviados += s.Send(pacote, enviados, total - enviados, SocketFlags.None);
                QuadrosEnviados++;
            }
        }
        catch (Exception ex) { if (geracao == geracaoEnvio) Ui.Log("câmera (envio): " + ex.Message); }
        // If this thread's session is still current when the thread ends, it tears the session
        // down. A newer session is left alone.
        lock (trava) { if (geracao == geracaoEnvio) PararEnvioSemTrava(); }
    }

    public void PararEnvio()
    {
        lock (trava) PararEnvioSemTrava();
    }

    private void PararEnvioSemTrava()
    {
        // The generation is bumped first so the sender thread treats its session as over.
        geracaoEnvio++;
        // Originals are restored before the capture is disposed, because VoltarOriginais needs the
        // capture.
        VoltarOriginais();
        try { captura?.Dispose(); } catch { }
        captura = null;
        try { envio?.Dispose(); } catch { }
        envio = null;
        cifraEnvio?.Dispose();
        cifraEnvio = null;
        quadroNovo.Set();
    }

    /// <summary>O outro computador mexeu num controle, ligou ou desligou o ajuste
    /// automático, ou pediu um controle temporário: na webcam, e confirma de volta.</summary>
    public void ControleDoOutro(Conexao c, JsonNode msg)
    {
        lock (trava)
        {
            // Ignored when nothing is being sent.
            if (captura == null) return;
            if (msg["controles"] is JsonObject ctl) AplicarControles(ctl);
            if (msg["temporarios"] is JsonObject tmp) AplicarTemporarios(tmp);
            EnviarEstado(c);
        }
    }

    private void AplicarTemporarios(JsonObject tmp)
    {
        var cap = captura;
        if (cap == null) return;
        var lista = cap.Controles();
        foreach (var (nome, raw) in tmp)
        {
            if (raw is not JsonObject o) continue;
            // voltar restores and forgets the recorded original. If none was recorded, nothing
            // changes.
            if ((bool?)o["voltar"] == true)
            {
                //- soltar: a webcam volta do jeito que era antes da conta mexer
                if (originais.Remove(nome, out var ant)) cap.Definir(nome, ant.Valor, ant.Auto);
            }
            else
            {
                // Only the first override of a control records its value, so a restore returns to
                // the state before guidance began.
                if (!originais.ContainsKey(nome))
                {
                    var ctl = lista.FirstOrDefault(x => x.Nome == nome);
                    if (ctl != null) originais[nome] = (ctl.Valor, ctl.Auto);
                }
                // A missing valor becomes 0 and a missing auto becomes false.
                cap.Definir(nome, (int?)o["valor"] ?? 0, (bool?)o["auto"] ?? false);
            }
        }
    }

    /// <summary>O que estava antes permanece depois de desligar a câmera.</summary>
    private void VoltarOriginais()
    {
        // A failure to restore one control does not stop the others, and the record is cleared
        // either way.
        var cap = captura;
        if (cap != null)
            foreach (var (nome, ant) in originais)
                try { cap.Definir(nome, ant.Valor, ant.Auto); } catch { }
        originais.Clear();
    }

    /// <summary>
    /// These changes are not recorded in originais, so VoltarOriginais does not undo them.
    /// </summary>
    private void AplicarControles(JsonObject ctl)
    {
        foreach (var (nome, raw) in ctl)
            if (raw is JsonObject o)
                captura?.Definir(nome, (int?)o["valor"] ?? 0, (bool?)o["auto"] ?? false);
    }

    public bool Enviando => captura != null;

    private static int AlturaValida(int altura) =>
        Resolucoes.Any(r => r.Altura == altura) ? altura : 1080;

    /// <summary>
    /// The height must appear in Resolucoes, otherwise First throws. Callers pass AlturaValida's
    /// result or a value capped at 1080.
    /// </summary>
    private static int LarguraDe(int altura) =>
        Resolucoes.First(r => r.Altura == altura).Largura;

    /// <summary>
    /// Starts the two endless background threads; each call starts another pair.
    /// </summary>
    public void Iniciar()
    {
        new Thread(LacoVirtual) { IsBackground = true, Name = "camera-virtual" }.Start();
        new Thread(LacoProcessa) { IsBackground = true, Name = "camera-processa", Priority = ThreadPriority.AboveNormal }.Start();
    }

    public void ListaDoPar(JsonNode? cameras)
    {
        // A deep clone keeps later changes to the incoming message from affecting the stored list.
        listaDoPar = cameras?.DeepClone();
        m.EmitirEstado();
    }

    public void EstadoDoPar(JsonNode msg)
    {
        estadoDoPar = msg.DeepClone();
        m.EmitirEstado();
    }

    /// <summary>
    /// Clears the peer information and stops both directions of the stream.
    /// </summary>
    public void Desconectou()
    {
        listaDoPar = null;
        estadoDoPar = null;
        PararEnvio();
        PararRecepcao();
    }

    public void DefinirPrevia(bool ligar) => previa = ligar;

    public void LigadaMudou(bool ligada)
    {
        // Turning off stops sending, and also stops receiving if a stream was requested, telling
        // the peer with cam-parar.
        if (!ligada)
        {
            PararEnvio();
            if (pedido)
            {
                PararRecepcao();
                m.Rede.Controle?.Json(new { t = "cam-parar" });
            }
        }
        // The list is re-announced with forcar on a background thread, so the peer learns the
        // on/off state right away, including an empty list when off.
        var c = m.Rede.Controle;
        if (c != null)
            new Thread(() => ConferirLista(c, true)) { IsBackground = true }.Start();
    }
}
