using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Dsp;

namespace Obviro.Motor;

/// <summary>
/// Áudio da chamada. No envio, captura o som do computador (loopback da saída
/// padrão ou a captura HD), cifra com AES-GCM e manda por UDP. Na recepção, o que
/// chega entra num anel com folga adaptativa e toca no aparelho padrão do Windows.
/// Durante o envio a saída padrão pode ficar muda ou o som pode tocar também numa
/// segunda saída escolhida.
/// </summary>
internal sealed class Som
{
    const int QUADROS_POR_PACOTE_MAX = 180;

    private readonly Motor m;

    // envio
    private WasapiCapture? captura;
    private CapturaDeApps? capturaHd;
    private bool hdPedido;
    private Socket? udpEnvio;
    private IPEndPoint? destino;
    private AesGcm? cifraEnvio;
    private ulong seqEnvio;
    private MMDevice? dispositivoSilenciado;
    private bool estavaMudo;
    private readonly byte[] pacote = new byte[1471];
    private readonly byte[] claroEnvio = new byte[1447]; // cabeçalho + 180 quadros estereo f32
    private float[] conv = new float[8192];

    // saída 2: a captura toca também num segundo aparelho escolhido pela pessoa
    private WasapiOut? eco;
    private string saidaLocal = "nenhuma";
    private string idEco = "";
    private string nomeEco = "";
    private int taxaCaptura = 48000;
    private string idCaptura = "";
    private Anel? ecoAnel;
    private int ecoTaxa;
    private string? erroEco;

    // sem entrada de áudio: tom de teste em vez da captura
    private System.Threading.Timer? sinteticoTimer;

    private readonly object trava = new();
    private int geracaoEnvio;  // abortar a vigia de um envio já encerrado

    // recepção
    private Socket? udpRecebe;
    private AesGcm? cifraRecebe;
    private WasapiOut? saida;
    private string idSaida = "";
    private Anel? anel;
    private volatile EqAjustes eqAtual;
    private ulong ultimoSeq;
    private long pacotesRecebidos, pacotesPerdidos;
    private int taxaDoOutro;           // taxa do áudio vindo da outra máquina, 0 enquanto não chegou nada
    public JsonNode? Origem;           // quem está mandando o áudio, para a tela
    public string? Erro;

    const byte FORMATO_F32 = 1;          // único formato do pacote de som
    static readonly WaveFormat FormatoHd = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    static readonly PropertyKey DesligaEfeitos = new(
        new Guid("1da5d803-d492-4edd-8c23-e0c0ffee7f0e"), 5);

    private bool Capturando => captura is not null || capturaHd is not null;
    public bool Enviando => Capturando || sinteticoTimer is not null;
    public string? ModoCaptura => capturaHd is not null ? "hd" : captura is not null ? "saida" : null;
    public bool Recebendo => udpRecebe is not null;

    public Som(Motor m)
    {
        this.m = m;
        eqAtual = m.Cfg.Ajustes.Eq;
    }

    public void DefinirEq(EqAjustes eq) => eqAtual = eq;

    // se o programa fechou com a saída silenciada, devolve o som
    public void RestaurarSeFicouMudo()
    {
        // Only acts when the saved flag shows that a previous run muted the default output and did
        // not restore it.
        if (!m.Cfg.SomSilenciado) return;
        try
        {
            using var en = new MMDeviceEnumerator();
            en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
              .AudioEndpointVolume.Mute = false;
        }
        catch { }
        m.Cfg.SomSilenciado = false;
        m.SalvarConfig();
    }

    public object? IniciarRecepcao()
    {
        lock (trava)
        {
            // Any earlier reception is torn down first, so the new socket and key replace the old
            // ones cleanly.
            PararRecepcaoSemTrava();
            try
            {
                // a chave nasce no motor que recebe
                var chave = RandomNumberGenerator.GetBytes(32);
                // The 32-byte key goes back as hex together with the bound port. The sender passes
                // that hex to IniciarEnvio.
                cifraRecebe = new AesGcm(chave, 16);

                // UDP: cada pacote leva a sua sequência nos 8 bytes iniciais,
                // que entram no nonce do AES-GCM
                udpRecebe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                {
                    ReceiveBufferSize = 1024 * 1024,
                };
                // Port 0 lets the system choose a free port, which is then reported to the caller.
                udpRecebe.Bind(new IPEndPoint(IPAddress.Any, 0));
                var porta = ((IPEndPoint)udpRecebe.LocalEndPoint!).Port;

                ultimoSeq = 0;
                pacotesRecebidos = pacotesPerdidos = 0;
                taxaDoOutro = 0;

                var sock = udpRecebe;
                new Thread(() => LacoRecebe(sock)) { IsBackground = true, Name = "som-recebe", Priority = ThreadPriority.Highest }.Start();
                new Thread(() => VigiarSaida(sock)) { IsBackground = true, Name = "som-vigia" }.Start();
                Erro = null;
                return new { porta, chave = Convert.ToHexString(chave) };
            }
            catch (Exception ex) { Erro = "Não deu para abrir o som: " + ex.Message; PararRecepcaoSemTrava(); return null; }
        }
    }

    public void PararRecepcao()
    {
        lock (trava) PararRecepcaoSemTrava();
    }

    private void PararRecepcaoSemTrava()
    {
        try { udpRecebe?.Dispose(); } catch { }
        udpRecebe = null;
        FecharSaida();
        cifraRecebe?.Dispose();
        cifraRecebe = null;
        anel = null;
    }

    private void FecharSaida()
    {
        try { saida?.Stop(); } catch { }
        try { saida?.Dispose(); } catch { }
        saida = null;
        idSaida = "";
    }

    private void AbrirSaida(int taxa)
    {
        FecharSaida();
        using var en = new MMDeviceEnumerator();
        var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var fmt = dev.AudioClient.MixFormat;               // ex.: 48 kHz estéreo, f32
        anel ??= new Anel();
        anel.Configurar(taxa);
        ISampleProvider onda = new Equalizador(anel, () => eqAtual);
        if (taxa != fmt.SampleRate) onda = new Reamostrar(onda, fmt.SampleRate);
        if (fmt.Channels != 2) onda = new Canais(onda, fmt.Channels);
        saida = new WasapiOut(dev, AudioClientShareMode.Shared, true, 12);
        saida.Init(new SampleToWaveProvider(onda));
        saida.Play();
        idSaida = dev.ID;
    }

    // Quem troca o aparelho padrão do Windows no meio da chamada não pode ficar
    // sem som: uma thread confere o padrão de dois em dois segundos e reabre a
    // saída quando o ID dele muda. O anel guarda o que veio enquanto isso.
    void VigiarSaida(Socket dono)
    {
        // The loop ends once the socket it was started for is replaced or closed, so a restarted
        // reception never has two watchers on one output.
        while (udpRecebe == dono)
        {
            Thread.Sleep(2000);
            try
            {
                // When no output has been opened yet, nothing is reopened. AbrirSaida needs the
                // sender's rate, which is kept only once the first packet opened it. A reopen that
                // failed leaves no output, and is tried again here.
                if (m.Op.SemEntrada || taxaDoOutro == 0) continue;
                using var en = new MMDeviceEnumerator();
                using var padrao = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (padrao.ID != idSaida)
                    lock (trava)
                        if (udpRecebe == dono && taxaDoOutro > 0) AbrirSaida(taxaDoOutro);
            }
            catch (Exception e) { Ui.Log("som (saida): " + e.Message); }
        }
    }

    private void LacoRecebe(Socket sock)
    {
        N.SemEconomiaNaThread();
        var recebido = new byte[4096];
        var buf = new byte[4096];
        var nonce = new byte[12];          // quatro bytes em zero + a sequência que veio no pacote
        EndPoint de = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            int n;
            // Disposing the socket in PararRecepcaoSemTrava makes ReceiveFrom throw. That is how
            // this thread ends.
            try { n = sock.ReceiveFrom(recebido, ref de); }
            catch { return; }              // fechado para encerrar
            try
            {
                // The smallest packet is an 8-byte sequence, a 16-byte tag, and the 7-byte clear
                // header. Anything shorter cannot hold a valid body.
                if (n < 8 + 16 + 7) continue;
                var seq = BinaryPrimitives.ReadUInt64LittleEndian(recebido);
                int corpoLen = n - 24;
                // The nonce is 4 zero bytes followed by the 8 sequence bytes. This matches Enviar,
                // which builds it the same way, so each sequence number gives a distinct nonce
                // under one key.
                recebido.AsSpan(0, 8).CopyTo(nonce.AsSpan(4));
                var aes = cifraRecebe;
                if (aes is null) return;
                // Decrypt throws CryptographicException when the tag does not match. That lands in
                // the silent catch below, so foreign or corrupted packets never reach the ring.
                aes.Decrypt(nonce, recebido.AsSpan(24, corpoLen), recebido.AsSpan(8, 16), buf.AsSpan(0, corpoLen));

                // pacote atrasado é descartado: tocar fora de ordem estraga o som
                if (seq <= ultimoSeq && ultimoSeq != 0) continue;
                // The gap in sequence numbers is counted as lost. For example, receiving 10 after
                // 7 adds 2 to the lost count.
                if (ultimoSeq != 0 && seq > ultimoSeq + 1) pacotesPerdidos += (long)(seq - ultimoSeq) - 1;
                ultimoSeq = seq;
                pacotesRecebidos++;

                int taxa = BinaryPrimitives.ReadInt32LittleEndian(buf);
                int quadros = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(4));
                // taxa(4) + quadros(2) + formato(1)
                if (taxa < 8000 || taxa > 192000 || buf[6] != FORMATO_F32 || 7 + (quadros * 8) > corpoLen) continue;

                // The first packet, or a change in the sender's rate, reopens the output (or
                // reconfigures the ring in no-input mode). This runs under the lock, because the
                // watcher thread reopens the output too. The rate is kept only once the output
                // opened, so a failed open is tried again with the next packet.
                if (taxa != taxaDoOutro)
                    lock (trava)
                    {
                        if (m.Op.SemEntrada)
                        {
                            anel ??= new Anel();
                            anel.Configurar(taxa);
                        }
                        else AbrirSaida(taxa);
                        taxaDoOutro = taxa;
                    }

                // Writing the frames happens outside the lock. anel is read once here and may be
                // null while the output is being torn down.
                anel?.Escrever(buf.AsSpan(7, quadros * 8), quadros);
            }
            // pacote que não confere com a chave: descarta
            catch (CryptographicException) { }
            catch (Exception e)
            {
                Ui.Log("som (recebe): " + e.Message);
                // The pause limits how fast the log fills when an error repeats for every packet.
                Thread.Sleep(200);
            }
        }
    }

    // --- envio ---

    public void IniciarEnvio(string ip, int porta, string chaveHex, bool silenciar, bool hd, string? saida2)
    {
        int geracao;
        lock (trava)
        {
            PararEnvioSemTrava();
            hdPedido = hd;
            // sem a saída 2 escolhida, vale o "silenciar": entre "nenhuma" e "padrao"
            saidaLocal = string.IsNullOrEmpty(saida2) ? (silenciar ? "nenhuma" : "padrao") : saida2;
            try
            {
                cifraEnvio = new AesGcm(Convert.FromHexString(chaveHex), 16);
                udpEnvio = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                {
                    SendBufferSize = 1024 * 1024,
                };
                destino = new IPEndPoint(IPAddress.Parse(ip), porta);
                seqEnvio = 0;

                if (m.Op.SemEntrada)
                {
                    IniciarSintetico();
                }
                else
                {
                    AbrirCaptura();
                    AplicarSaidaLocal();

                    // o padrão do Windows pode mudar durante a chamada: a vigia confere
                    // de dois em dois segundos e refaz a captura e a saída 2
                    geracao = geracaoEnvio;
                    new Thread(() => VigiarCaptura(geracao)) { IsBackground = true, Name = "som-vigia-captura" }.Start();
                }
                Erro = null;
                Ui.Log($"som: tocando no outro computador ({ip}:{porta}, captura {ModoCaptura ?? "de teste"})");
            }
            catch (Exception e) { Erro = "Não deu para capturar o som: " + e.Message; Ui.Log(Erro); PararEnvioSemTrava(); }
        }
    }

    private void FecharCaptura()
    {
        try { captura?.StopRecording(); captura?.Dispose(); } catch { }
        captura = null;
        try { capturaHd?.Dispose(); } catch { }
        capturaHd = null;
    }

    private void AbrirCaptura()
    {
        FecharCaptura();
        using var en = new MMDeviceEnumerator();
        var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        idCaptura = dev.ID;
        // If HD capture fails to start, capture falls back to loopback of the default output
        // instead of failing the whole send.
        if (hdPedido)
        {
            try
            {
                capturaHd = new CapturaDeApps((dados, bytes) => Capturado(dados, bytes, FormatoHd));
                taxaCaptura = 48000;
                return;
            }
            catch (Exception e)
            {
                Ui.Log("som: áudio HD indisponível, capturando a saída (" + e.Message + ")");
            }
        }
        var cap = new Loopback(dev);
        var formato = cap.WaveFormat;
        cap.DataAvailable += (_, e) => Capturado(e.Buffer, e.BytesRecorded, formato);
        cap.StartRecording();
        captura = cap;
        taxaCaptura = formato.SampleRate;
    }

    private void VigiarCaptura(int geracao)
    {
        // morre quando o envio é parado ou recomeçado (a geração muda)
        while (true)
        {
            Thread.Sleep(2000);
            lock (trava)
            {
                // The check runs under the lock, so a stopped or restarted send cannot be reopened
                // by an old watcher.
                if (geracao != geracaoEnvio || !Capturando) return;
                try
                {
                    using var en = new MMDeviceEnumerator();
                    using var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    if (dev.ID != idCaptura)
                    {
                        // a captura HD não depende do aparelho padrão
                        if (capturaHd is { })
                            idCaptura = dev.ID;
                        else
                            AbrirCaptura();
                    }
                    AplicarSaidaLocal();
                }
                catch (Exception e) { Ui.Log("som (captura): " + e.Message); }
            }
        }
    }

    // "padrao": toca na saída padrão; "nenhuma": silencia a saída padrão;
    // outro valor: silencia a padrão e toca no aparelho com esse ID (saída 2)
    private void AplicarSaidaLocal()
    {
        if (m.Op.SemEntrada || !Capturando) return;
        var erroAntes = erroEco;
        try
        {
            using var en = new MMDeviceEnumerator();
            var padrao = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Picking the current default device as the second output is treated as "padrao". This
            // prevents muting the same device the audio is supposed to play on.
            var modo = saidaLocal == padrao.ID ? "padrao" : saidaLocal;
            if (modo == "padrao")
            {
                padrao.Dispose();
                FecharEco();
                Dessilenciar();
                erroEco = null;
                return;
            }
            // The default device is muted for both "nenhuma" and a chosen second output. Silenciar
            // does nothing if that same device is already muted.
            Silenciar(padrao);
            // Só o aparelho que ficou guardado como silenciado continua aberto.
            if (!ReferenceEquals(dispositivoSilenciado, padrao)) padrao.Dispose();
            if (modo == "nenhuma")
            {
                FecharEco();
                erroEco = null;
                return;
            }
            // The existing second output is kept only if it is the same device, at the same
            // capture rate, and still playing. Any other case rebuilds it.
            if (eco is not null && idEco == modo && ecoTaxa == taxaCaptura && eco.PlaybackState == PlaybackState.Playing) return;
            FecharEco();
            MMDevice dev;
            try { dev = en.GetDevice(modo); }
            catch
            {
                erroEco = "A saída 2 escolhida não existe mais neste computador.";
                return;
            }
            if (dev.State != DeviceState.Active)
            {
                erroEco = dev.FriendlyName + " está desconectado.";
                dev.Dispose();
                return;
            }
            AbrirEco(dev);
            erroEco = null;
        }
        catch (Exception e) { erroEco = "Não deu para tocar na saída 2: " + e.Message; }
        finally
        {
            // Only a new or changed error is logged, because this runs every two seconds from the
            // capture watcher.
            if (erroEco != erroAntes && erroEco != null) Ui.Log("som (saída 2): " + erroEco);
        }
    }

    private void AbrirEco(MMDevice dev)
    {
        var (tocador, anelEco) = TocarEm(dev, taxaCaptura);
        eco = tocador;
        idEco = dev.ID;
        nomeEco = dev.FriendlyName;
        ecoTaxa = taxaCaptura;
        ecoAnel = anelEco;
        Ui.Log("som: tocando também em " + nomeEco + " (saída 2)");
    }

    public static (WasapiOut, Anel) TocarEm(MMDevice dev, int taxa)
    {
        var fmt = dev.AudioClient.MixFormat;
        var anelNovo = new Anel();
        anelNovo.Configurar(taxa);
        ISampleProvider onda = anelNovo;
        if (taxa != fmt.SampleRate) onda = new Reamostrar(onda, fmt.SampleRate);
        if (fmt.Channels != 2) onda = new Canais(onda, fmt.Channels);
        var tocador = new WasapiOut(dev, AudioClientShareMode.Shared, true, 30);
        tocador.Init(new SampleToWaveProvider(onda));
        tocador.Play();
        return (tocador, anelNovo);
    }

    private void FecharEco()
    {
        ecoAnel = null;
        try { eco?.Stop(); } catch { }
        try { eco?.Dispose(); } catch { }
        eco = null;
        idEco = nomeEco = "";
    }

    // o estado fica na configuração para RestaurarSeFicouMudo devolver o som
    // se o programa fechar no meio da chamada
    private void Silenciar(MMDevice dev)
    {
        if (dispositivoSilenciado is not null)
        {
            if (dispositivoSilenciado.ID == dev.ID) return;
            Dessilenciar();
        }
        try
        {
            // The previous mute state is remembered so that Dessilenciar leaves alone a device
            // that was already muted. The flag is saved before muting, so a crash right after
            // still lets RestaurarSeFicouMudo unmute.
            estavaMudo = dev.AudioEndpointVolume.Mute;
            if (!estavaMudo)
            {
                m.Cfg.SomSilenciado = true;
                m.SalvarConfig();
                dev.AudioEndpointVolume.Mute = true;
            }
            dispositivoSilenciado = dev;
        }
        catch (Exception e) { Ui.Log("som (silenciar): " + e.Message); }
    }

    private void Dessilenciar()
    {
        if (dispositivoSilenciado is null) return;
        try
        {
            // The mute is lifted only when this code is the one that set it.
            if (!estavaMudo) dispositivoSilenciado.AudioEndpointVolume.Mute = false;
        }
        catch (Exception e) { Ui.Log("som (devolver volume): " + e.Message); }
        try { dispositivoSilenciado.Dispose(); } catch { }
        dispositivoSilenciado = null;
        if (m.Cfg.SomSilenciado)
        {
            m.Cfg.SomSilenciado = false;
            m.SalvarConfig();
        }
    }

    public void DefinirSilencio(bool silenciar) => DefinirSaidaLocal(silenciar ? "nenhuma" : "padrao");

    public void DefinirSaidaLocal(string modo)
    {
        lock (trava)
        {
            saidaLocal = string.IsNullOrEmpty(modo) ? "nenhuma" : modo;
            AplicarSaidaLocal();
        }
    }

    // A troca do áudio HD passa a valer logo, sem esperar o próximo início.
    public void DefinirHd(bool hd)
    {
        lock (trava)
        {
            if (hd == hdPedido) return;
            hdPedido = hd;
            if (!Capturando) return;
            try { AbrirCaptura(); AplicarSaidaLocal(); }
            catch (Exception e) { Erro = "Não deu para capturar o som: " + e.Message; Ui.Log(Erro); }
            Ui.Log("som: captura " + (ModoCaptura ?? "parada"));
        }
    }

    public void PararEnvio()
    {
        lock (trava) PararEnvioSemTrava();
    }

    private void PararEnvioSemTrava()
    {
        // Bumping the generation makes any running VigiarCaptura loop exit on its next check. This
        // holds even when a new send starts right away.
        geracaoEnvio++;
        FecharCaptura();
        FecharEco();
        erroEco = null;
        idCaptura = "";
        sinteticoTimer?.Dispose();
        sinteticoTimer = null;
        Dessilenciar();
        try { udpEnvio?.Dispose(); } catch { }
        udpEnvio = null;
        cifraEnvio?.Dispose();
        cifraEnvio = null;
    }

    // converte o que a placa entregou para f32 estéreo
    private void Capturado(byte[] dados, int bytes, WaveFormat f)
    {
        int canais = f.Channels;
        int largura = f.BitsPerSample / 8;
        int quadros = bytes / (canais * largura);
        if (quadros <= 0) return;
        if (conv.Length < quadros * 2) conv = new float[quadros * 2];
        bool flutuante = f.Encoding == WaveFormatEncoding.IeeeFloat
            || (f is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        for (int q = 0; q < quadros; q++)
        {
            for (int c = 0; c < 2; c++)
            {
                // Mono sources are duplicated into both channels by clamping the channel index.
                // Sources with more than two channels keep only the first two.
                int i = (q * canais + Math.Min(c, canais - 1)) * largura;
                conv[q * 2 + c] = flutuante && largura == 4
                    ? BitConverter.ToSingle(dados, i)
                    : largura switch
                    {
                        4 => BitConverter.ToInt32(dados, i) / 2147483648f,
                        3 => (((dados[i] << 8) | (dados[i + 1] << 16) | (dados[i + 2] << 24)) >> 8) / 8388608f,
                        2 => BitConverter.ToInt16(dados, i) / 32768f,
                        _ => 0f,
                    };
            }
        }
        Enviar(conv, quadros, f.SampleRate);
        // Only captured or test audio reaches the second output. Its ring is filled with the same
        // converted frames that are sent.
        ecoAnel?.Escrever(conv, quadros);
    }

    // pacote: sequência(8) + etiqueta(16) + cifrado[taxa(4) + quadros(2) + formato(1) + amostras]
    private void Enviar(float[] amostras, int quadros, int taxa)
    {
        var sock = udpEnvio;
        var aes = cifraEnvio;
        var para = destino;
        if (sock is null || aes is null || para is null) return;
        // Each packet carries about 2.5 ms of audio, taxa / 400, capped at 180 frames. At 48 kHz
        // that is 120 frames, so 7 + 120 * 8 = 967 plaintext bytes. The 180-frame cap fills the
        // 1447-byte buffer exactly: 7 + 180 * 8.
        int porPacote = Math.Max(1, Math.Min(QUADROS_POR_PACOTE_MAX, taxa / 400));
        Span<byte> nonce = stackalloc byte[12];
        for (int feitos = 0; feitos < quadros; feitos += porPacote)
        {
            int n = Math.Min(porPacote, quadros - feitos);
            BinaryPrimitives.WriteInt32LittleEndian(claroEnvio, taxa);
            BinaryPrimitives.WriteUInt16LittleEndian(claroEnvio.AsSpan(4), (ushort)n);
            claroEnvio[6] = FORMATO_F32;
            for (int i = 0; i < n * 2; i++)
                BinaryPrimitives.WriteSingleLittleEndian(claroEnvio.AsSpan(7 + i * 4), amostras[feitos * 2 + i]);
            int corpo = 7 + n * 8;
            // The pre-increment makes the first packet carry sequence 1, because the receiver
            // treats 0 as "nothing received yet".
            BinaryPrimitives.WriteUInt64LittleEndian(pacote, ++seqEnvio);
            nonce.Clear();
            pacote.AsSpan(0, 8).CopyTo(nonce.Slice(4));
            try
            {
                aes.Encrypt(nonce, claroEnvio.AsSpan(0, corpo), pacote.AsSpan(24, corpo), pacote.AsSpan(8, 16));
                // The send stops at the first failure. ObjectDisposedException is expected when
                // PararEnvio closes the socket during a capture callback.
                sock.SendTo(pacote, 0, 24 + corpo, SocketFlags.None, para);
            }
            catch (ObjectDisposedException) { break; }
            catch (Exception e) { Ui.Log("som (envio): " + e.Message); break; }
        }
    }

    void IniciarSintetico()
    {
        double fase = 0;
        // The test tone's rate can be overridden through the environment, so the receiver's
        // handling of other rates can be exercised. porVez comes to 480 frames at 48 kHz.
        int taxaTom = int.TryParse(Environment.GetEnvironmentVariable("OBVIRO_TAXA_TESTE"), out var tt) ? tt : 48000;
        int porVez = taxaTom / 100;     // 10 ms de quadros
        var tom = new float[porVez * 2];
        sinteticoTimer = new System.Threading.Timer(_ =>
        {
            for (int i = 0; i < porVez; i++)
            {
                var s = (float)(Math.Sin(fase) * 0.25);
                fase += 2 * Math.PI * 440.0 / taxaTom;
                tom[i * 2] = tom[i * 2 + 1] = s;
            }
            Enviar(tom, porVez, taxaTom);
        }, null, 0, 10);
    }

    // O estado do envio e da recepção para a tela.
    public object? Estado()
    {
        var a = anel;
        return new
        {
            enviando = Enviando,
            captura = ModoCaptura,
            escutando = Recebendo,
            tocando = a?.Tocando ?? false,
            arquivoMs = a is null ? (double?)null : Math.Round(a.BufferMs, 1),
            alvoMs = a is null ? (double?)null : Math.Round(a.AlvoMs, 1),
            fundoMs = a is null ? (double?)null : Math.Round(a.FundoMs, 1),
            descartes = a?.Descartes ?? 0L,
            faltas = a?.Faltas ?? 0,
            recebidos = pacotesRecebidos,
            perdidos = pacotesPerdidos,
            quem = Recebendo ? Origem : null,
            erro = Erro,
        };
    }

    public void Parar()
    {
        PararEnvio();
        PararRecepcao();
    }

    public object? Info()
    {
        var info = InfoSaida();
        if (info is null) return null;
        var no = JsonSerializer.SerializeToNode(info)!;
        no["captura"] = ModoCaptura;
        no["saidas"] = JsonSerializer.SerializeToNode(Saidas());
        no["saida2"] = JsonSerializer.SerializeToNode(new { modo = saidaLocal, nome = eco is not null ? nomeEco : null, erro = erroEco });
        return no;
    }

    private static List<object> Saidas()
    {
        var lista = new List<object>();
        try
        {
            using var en = new MMDeviceEnumerator();
            var padrao = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                lista.Add(new
                {
                    id = d.ID,
                    nome = d.FriendlyName,
                    padrao = d.ID == padrao,
                });
                // Each enumerated device is released right after its ID and name are copied.
                d.Dispose();
            }
        }
        catch { }
        return lista;
    }

    public static object? InfoSaida()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var fmt = dev.AudioClient.MixFormat;
            var desligados = false;
            try
            {
                // The property counts as set only when it exists and equals 1. Any failure to read
                // it is treated as not set.
                desligados = dev.Properties.Contains(DesligaEfeitos)
                    && Convert.ToInt32(dev.Properties[DesligaEfeitos].Value) == 1;
            }
            catch { }

            return new
            {
                dispositivo = dev.FriendlyName,
                taxa = fmt.SampleRate,
                canais = fmt.Channels,
                // efeitos de áudio do próprio aparelho ligados
                melhorias = !desligados,
            };
        }
        catch { return null; }
    }

    // captura em loopback da saída, modo compartilhado
    private sealed class Loopback : WasapiCapture
    {
        public Loopback(MMDevice d) : base(d, false, 20) { }
        protected override AudioClientStreamFlags GetAudioClientStreamFlags()
            => AudioClientStreamFlags.Loopback;
    }

    private sealed class Reamostrar : ISampleProvider
    {
        readonly ISampleProvider fonte;
        readonly WdlResampler r = new();
        public WaveFormat WaveFormat { get; }
        public Reamostrar(ISampleProvider fonte, int novaTaxa)
        {
            this.fonte = fonte;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(novaTaxa, 2);
            // Kept together with SetFeedMode(false): ResamplePrepare says how many input frames it
            // needs for the requested output, and exactly that many are pulled from the source.
            r.SetMode(true, 1, true, 64, 32);   // sinc, filtrado
            r.SetFeedMode(false);                // modo leitura: ResamplePrepare pede aos pedaços
            r.SetRates(fonte.WaveFormat.SampleRate, novaTaxa);
        }
        public int Read(float[] buffer, int offset, int count)
        {
            int quadros = count / 2;
            float[]? entrada;
            int origem, n;
            n = r.ResamplePrepare(quadros, 2, out entrada, out origem);
            int lidos = fonte.Read(entrada!, origem, n * 2) / 2;
            return r.ResampleOut(buffer, offset, lidos, quadros, 2) * 2;
        }
    }

    // saída com outro número de canais: põe o estéreo nos dois canais da
    // frente e zera o resto
    private sealed class Canais : ISampleProvider
    {
        ISampleProvider fonte;
        int canais;
        public WaveFormat WaveFormat { get; }
        public Canais(ISampleProvider fonte, int canais)
        {
            this.fonte = fonte;
            this.canais = canais;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(fonte.WaveFormat.SampleRate, canais);
            tmp = Array.Empty<float>();
        }
        float[] tmp;
        public int Read(float[] buffer, int offset, int count)
        {
            // Leftover samples that do not make a whole output frame are neither filled nor
            // counted.
            int quadros = count / canais;
            if (tmp.Length < quadros * 2) tmp = new float[quadros * 2];
            int lidos = fonte.Read(tmp, 0, quadros * 2) / 2;
            // The buffer is cleared first, so every channel past the front pair stays silent and a
            // short read leaves silence rather than stale data.
            Array.Clear(buffer, offset, quadros * canais);
            for (int i = 0; i < lidos; i++)
            {
                buffer[offset + i * canais] = tmp[i * 2];
                if (canais > 1) buffer[offset + i * canais + 1] = tmp[i * 2 + 1];
            }
            return quadros * canais;
        }
    }

    // Anel de quadros estéreo f32 entre quem escreve (rede ou captura) e a placa.
    // Antes de tocar enche uma folga; quando falta, a folga cresce; quando sobra,
    // descarta quadros aos poucos, misturando vizinhos, para não acumular atraso.
    public sealed class Anel : ISampleProvider
    {
        readonly object trava = new();
        private float[] dados = new float[192000];       // 2 s a 48 kHz estéreo
        int ler, escrever, quantos;
        int taxa = 48000;
        public WaveFormat WaveFormat { get; private set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        bool preparando = true;          // enche a folga antes de tocar
        double fundoMs;                   // menor folga vista no último segundo (a tela lê)
        public int Faltas;                // vezes que a placa pediu e não tinha
        public long Descartes;            // quadros jogados fora
        int descartesPendentes;           // quadros a tirar, espalhados pelas próximas leituras

        double segurancaMs = 6;
        int fundoJanela = int.MaxValue;   // menor nível do anel visto nesta janela
        long inicioJanela = Environment.TickCount64;
        long ultimaFalta = Environment.TickCount64;

        public bool Tocando => !preparando;
        public double AlvoMs => segurancaMs;
        public double FundoMs => fundoMs;
        public double BufferMs { get { lock (trava) return (quantos / 2) * 1000.0 / taxa; } }

        int Quadros(double ms) => (int)(ms * taxa / 1000.0);

        public void Configurar(int novaTaxa)
        {
            lock (trava)
            {
                taxa = novaTaxa;
                // The ring holds 2 seconds of stereo at the new rate, for example 48000 * 2 * 2 =
                // 192000 floats. Resetting the positions throws away anything buffered at the old
                // rate, and priming starts again.
                dados = new float[novaTaxa * 2 * 2];     // 2 segundos
                ler = escrever = quantos = 0;
                preparando = true;
                descartesPendentes = 0;
                fundoJanela = int.MaxValue;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(novaTaxa, 2);
            }
        }

        public void Escrever(float[] amostras, int quadros)
        {
            lock (trava)
            {
                int total = quadros * 2;
                // A single write bigger than the whole ring is ignored entirely rather than partly
                // kept.
                if (total > dados.Length) return;
                int espaco = dados.Length - quantos;
                // When there is no room, the read position moves past the oldest samples. The
                // newest audio is always kept, at the cost of a jump in what gets played.
                if (total > espaco)
                {
                    // cheio: descarta o mais antigo
                    int excesso = total - espaco;
                    ler = (ler + excesso) % dados.Length;
                    quantos -= excesso;
                }
                for (int i = 0; i < total; i++)
                {
                    dados[escrever] = amostras[i];
                    escrever = (escrever + 1) % dados.Length;
                }
                quantos += total;
            }
        }

        public void Escrever(ReadOnlySpan<byte> f32, int quadros)
        {
            lock (trava)
            {
                int total = quadros * 2;
                if (total > dados.Length) return;
                int espaco = dados.Length - quantos;
                if (total > espaco)
                {
                    // cheio: descarta o mais antigo
                    int excesso = total - espaco;
                    ler = (ler + excesso) % dados.Length;
                    quantos -= excesso;
                }
                for (int i = 0; i < total; i++)
                {
                    dados[escrever] = BinaryPrimitives.ReadSingleLittleEndian(f32.Slice(i * 4));
                    escrever = (escrever + 1) % dados.Length;
                }
                quantos += total;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (trava)
            {
                if (preparando)
                {
                    Array.Clear(buffer, offset, count);
                    if ((quantos / 2) >= Quadros(segurancaMs + 10))
                    {
                        preparando = false;
                        fundoJanela = int.MaxValue;
                        inicioJanela = Environment.TickCount64;
                    }
                    return count;
                }

                // atraso muito acima da folga: pula direto para perto do alvo
                if (quantos / 2 > Quadros(segurancaMs + 120))
                {
                    int pular = ((quantos / 2) - Quadros(segurancaMs + 10)) * 2;
                    ler = (ler + pular) % dados.Length;
                    quantos -= pular;
                    Descartes += pular / 2;
                }

                // descarta os quadros pendentes aos poucos, espalhados pela leitura
                int quadrosPedidos = count / 2;
                // At most one frame per 500 requested is merged away per read, and never less than
                // one while a drop is pending. A 480-frame request therefore drops one frame,
                // which keeps the speed-up inaudible.
                int descartar = descartesPendentes > 0 ? Math.Min(descartesPendentes, Math.Max(1, quadrosPedidos / 500)) : 0;

                // The merges are spread evenly across the request. With one frame to drop in a
                // 480-frame request, the merge happens at frame 240.
                int intervalo = (descartar > 0) ? quadrosPedidos / (descartar + 1) : int.MaxValue;
                int escritos = 0;

                for (int i = 0; i < quadrosPedidos && quantos >= 2; i++)
                {
                    int a1 = ler;
                    int a2 = (ler + 1) % dados.Length;

                    // de intervalo em intervalo, junta dois quadros num só pela média
                    if (descartar > 0 && i > 0 && (i % intervalo) == 0 && quantos >= 4)
                    {
                        int a3 = (ler + 2) % dados.Length;
                        int a4 = (ler + 3) % dados.Length;
                        buffer[offset + escritos++] = (dados[a1] + dados[a3]) * 0.5f;
                        buffer[offset + escritos++] = (dados[a2] + dados[a4]) * 0.5f;
                        ler = (ler + 4) % dados.Length;
                        quantos -= 4;
                        descartar--;
                        descartesPendentes--;
                        Descartes++;
                    }
                    else
                    {
                        buffer[offset + escritos++] = dados[a1];
                        buffer[offset + escritos++] = dados[a2];
                        ler = (ler + 2) % dados.Length;
                        quantos -= 2;
                    }
                }

                long agora = Environment.TickCount64;
                // A short read counts as an underrun. The margin grows by 3 ms, up to 40 ms, and
                // priming starts again, so the next stretch of playback has more cushion. Pending
                // drops are cancelled because they would only shrink the buffer further.
                if (escritos < count)
                {
                    // faltou: completa com silêncio, aumenta a folga e volta a encher
                    Array.Clear(buffer, offset + escritos, count - escritos);
                    Faltas++;
                    preparando = true;
                    segurancaMs = Math.Min(40, segurancaMs + 3);
                    descartesPendentes = 0;
                    ultimaFalta = agora;
                    return count;
                }

                // medição de folga
                if (quantos < fundoJanela) fundoJanela = quantos;

                if (agora - inicioJanela >= 1000)
                {
                    fundoMs = (fundoJanela / 2) * 1000.0 / taxa;
                    // o que sobra além da folga mais 3 ms vai sendo descartado
                    int varrer = (fundoJanela / 2) - Quadros(segurancaMs + 3);
                    if (varrer > 0)
                    {
                        descartesPendentes = varrer;
                    }
                    else
                    {
                        descartesPendentes = 0;
                    }
                    fundoJanela = int.MaxValue;
                    inicioJanela = agora;
                }

                // sem faltas há 30 s: reduz a folga
                if (agora - ultimaFalta > 30000 && segurancaMs > 4)
                {
                    segurancaMs -= 1;
                    ultimaFalta = agora;
                }

                return count;
            }
        }
    }
}
