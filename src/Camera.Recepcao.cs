/*
 * Receives the peer's camera stream and shows it in the virtual camera. Pedir, in the sibling
 * part, opens a listening socket and starts LacoRecebe. LacoRecebe accepts one connection, reads
 * length-prefixed AES-GCM packets, decrypts each into a new array and passes it to LacoProcessa
 * through jpegNovo and the jpegChegou event. LacoProcessa decodes the frame, converts it to NV12
 * at the current output size and writes it to the virtual camera, and can also send a throttled
 * preview to the UI. geracaoRecebe ties each receive thread to one request. GuiarExposicao nudges
 * the peer's webcam controls from the measured face brightness, and Estado reports the whole
 * state.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Obviro.Motor;

// Segunda metade da câmera: recebimento do vídeo, câmera virtual e relatórios.
internal sealed partial class Camera
{
    //- ---- o que o outro computador está mostrando ----

    // As resoluções que a câmera virtual oferece, da maior para a menor.
    public static readonly (int Largura, int Altura)[] Resolucoes =
        [(3840, 2160), (2560, 1440), (1920, 1080), (1280, 720)];

    /// <summary>Troca as configurações numa chamada já em andamento: se só precisou afinar
    /// (corte, efeitos), manda mudanças; se precisou mostrar a outra imagem, reabre tudo.</summary>
    public void AjustesMudaram(bool reabrir, JsonObject? controles)
    {
        // Nothing happens unless there is a control connection and a stream has been requested.
        // With reabrir set, the local receive side is torn down and the peer is told to stop.
        // Because pedido is now false, the next LacoVirtual tick calls Pedir again if the image is
        // still wanted, and that request carries the new settings.
        var c = m.Rede.Controle;
        if (c == null || !pedido) return;
        if (reabrir)
        {
            PararRecepcao();
            c.Json(new { t = "cam-parar" });
            return;
        }
        // Without reabrir, only the control values are forwarded. A null controles sends nothing.
        if (controles != null)
            c.Json(new { t = "cam-controle", controles });
    }

    /// <summary>Para o recebimento e tira a imagem da câmera virtual.</summary>
    public void PararRecepcao()
    {
        // This is the entry point that takes trava; code that already holds the lock calls
        // PararRecepcaoSemTrava directly.
        lock (trava) PararRecepcaoSemTrava();
    }

    private void PararRecepcaoSemTrava()
    {
        // Bumping the generation makes a running LacoRecebe leave its loop and skip its error log,
        // because its captured generation no longer matches.
        geracaoRecebe++;
        pedido = false;
        // Resetting semUsoDesde restarts LacoVirtual's 4-second idle countdown for the next
        // request.
        semUsoDesde = 0;
        // Disposing the listening and accepted sockets unblocks a thread waiting in Accept or
        // Receive, which then throws and exits. Errors from disposal are ignored.
        try { escuta?.Dispose(); } catch { }
        try { recebe?.Dispose(); } catch { }
        escuta = recebe = null;
        // With the cipher set to null, LacoRecebe breaks out of its loop the next time it reads
        // cifraRecebe.
        cifraRecebe?.Dispose();
        cifraRecebe = null;
    }

    /// <summary>
    /// Fills exactly n bytes, looping because Receive can return fewer bytes than asked. A return
    /// of zero means the peer closed the connection and is turned into an IOException.
    /// </summary>
    private static void Ler(Socket s, byte[] b, int n)
    {
        int lidos = 0;
        while (lidos < n)
        {
            int recebidos = s.Receive(b, lidos, n - lidos, SocketFlags.None);
            if (recebidos <= 0) throw new IOException("a conexão da câmera fechou");
            lidos += recebidos;
        }
    }

    /// <summary>
    /// Runs on its own thread for each request and accepts a single connection. If a newer request
    /// started while Accept was waiting, the accepted socket is dropped under trava.
    /// </summary>
    private void LacoRecebe(Socket ouvinte, int geracao)
    {
        byte[] cab = new byte[4];
        byte[] pacote = [];
        // The 12-byte AES-GCM nonce has four zero bytes followed by the sender's 8-byte sequence
        // number.
        Span<byte> nonce = stackalloc byte[12];
        try
        {
            var s = ouvinte.Accept();
            // The receive buffer is set to 1 MiB.
            s.ReceiveBufferSize = 1024 * 1024;
            lock (trava)
            {
                if (geracao != geracaoRecebe) { s.Dispose(); return; }
                recebe = s;
            }
            // The loop runs until PararRecepcao or a new Pedir bumps geracaoRecebe.
            while (geracao == geracaoRecebe)
            {
                //- [tamanho][sequência][tag][cifrado], como o LacoEnvio monta
                Ler(s, cab, 4);
                // tam counts everything after the 4-byte length field: an 8-byte sequence, a
                // 16-byte tag and then the ciphertext. The ciphertext is therefore tam − 24 bytes;
                // for example, a 10,000-byte payload arrives with tam = 10,024.
                int tam = BinaryPrimitives.ReadInt32LittleEndian(cab);
                // The packet buffer only grows, with 64 KiB of slack so that slightly larger
                // frames do not cause a new allocation each time.
                if (pacote.Length < tam) pacote = new byte[tam + 64 * 1024];
                Ler(s, pacote, tam);
                var c = cifraRecebe;
                if (c == null) break;
                nonce.Clear();
                // The nonce is rebuilt from the packet's own sequence bytes, the same way
                // LacoEnvio derives it.
                pacote.AsSpan(0, 8).CopyTo(nonce[4..]);
                //- um quadro novo por pacote: o anterior pode estar com o LacoProcessa
                byte[] plano = new byte[tam - 24];
                // A packet that fails authentication is skipped, and reading continues with the
                // next one.
                try { c.Decrypt(nonce, pacote.AsSpan(24, plano.Length), pacote.AsSpan(8, 16), plano); }
                catch (CryptographicException) { continue; }
                // Only the newest frame is kept. If LacoProcessa has not yet taken the previous
                // frame, that frame is overwritten and dropped.
                lock (jpegChegou) { jpegNovo = plano; jpegTam = plano.Length; }
                jpegChegou.Set();
                // LacoVirtual reads and resets this counter once per second to produce Fps.
                quadrosRecebidos++;
                // LacoVirtual uses this timestamp to switch to the waiting screen after 1.5 s
                // without frames.
                ultimoQuadroEm = Environment.TickCount64;
            }
        }
        catch (Exception ex) { if (geracao == geracaoRecebe) Ui.Log("câmera (recebe): " + ex.Message); }
    }

    //- ---- processa pela placa ----

    private void LacoProcessa()
    {
        // This is a single long-lived thread started by Iniciar. The nv12 buffer is reused across
        // frames and only grows.
        byte[] nv12 = [];
        long ultimoLog = 0;
        while (true)
        {
            // Several signals set between waits collapse into one wake-up, so only the latest
            // frame gets processed.
            jpegChegou.WaitOne();
            byte[]? jpeg; int jt;
            lock (jpegChegou) { jpeg = jpegNovo; jt = jpegTam; jpegNovo = null; }
            // A null frame was already taken on an earlier wake-up, so the thread waits again.
            if (jpeg == null) continue;
            try
            {
                // The output size is read once per frame, because LacoVirtual can change saidaL
                // and saidaA at any moment.
                int l = saidaL, a = saidaA;
                var o = m.Cfg.Ajustes.Camera;
                // The payload starts with the source width and height as little-endian 16-bit
                // values, followed by a type byte at offset 4, matching the layout LacoEnvio
                // writes.
                int oL = BinaryPrimitives.ReadUInt16LittleEndian(jpeg);
                int oA = BinaryPrimitives.ReadUInt16LittleEndian(jpeg.AsSpan(2));
                // Only type 1 is processed; any other type is skipped.
                if (jpeg[4] != 1) continue;
                // The range operator copies the bytes from offset 5 up to jt, leaving out the
                // 5-byte header.
                var comp = jpeg[5..jt];
                long ini = System.Diagnostics.Stopwatch.GetTimestamp();
                var (px, dw, dh) = CameraImagem.Decodificar(comp,
                    comp.Length, o).GetAwaiter().GetResult();
                MsDecodificar = System.Diagnostics.Stopwatch.GetElapsedTime(ini).TotalMilliseconds;
                // NV12 needs width × height luma bytes plus half that amount for the interleaved
                // chroma. At 1920×1080 this is 3,110,400 bytes.
                if (nv12.Length < l * a * 3/2) nv12 = new byte[l * a * 3/2];
                proc.Processar(px, dw, dh, o, l, a, nv12);
                virtual_?.Escrever(nv12, l, a);
                // The origin size is stored only after a frame has been fully processed, and
                // Estado reports it.
                origemL = oL; origemA = oA;
                long agora = Environment.TickCount64;
                // Preview frames are sent at least 90 ms apart, which is about 11 per second at
                // most.
                if (previa && agora - ultimaPrevia >= 90)
                {
                    ultimaPrevia = agora;
                    var png = CameraImagem.Previa(nv12, l, a, 960);
                    Ui.Enviar(new { t = "camera-quadro", png = Convert.ToBase64String(png),
                        l, a, amostra = new int[] { nv12[(a/2)*l + l/4], nv12[(a/2)*l + l*3/4] } });
                }
            }
            catch (Exception ex)
            {
                long agora = Environment.TickCount64;
                // Errors are logged at most once every 10 s, and the 50 ms sleep keeps a repeating
                // failure from spinning the thread.
                if (agora - ultimoLog > 10000) { ultimoLog = agora; Ui.Log("câmera (processa): " + ex); }
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Só libera o aprendizado da cena parada agora: o resto do FX
    /// continua ligado exatamente como o usuário escolheu.</summary>
    public void AprenderFundo() => proc.Efeitos.AprenderFundo();

    //- ---- exposição guiada pelo rosto ----

    private void GuiarExposicao(Conexao? c)
    {
        // Reads an integer field, treating a missing or null value as 0.
        static int I(JsonObject o, string x) => (int?)o[x] ?? 0;
        var o = m.Cfg.Ajustes.Camera;
        // Guidance runs only while a stream is requested over a live connection, with the
        // face-exposure option on and one of the three lighting modes selected.
        bool mexer = c != null && pedido && o.ExposicaoPeloRosto
            && (o.Modo == "contraluz" || o.Modo == "poucaLuz" || o.Modo == "luzForte");
        if (!mexer)
        {
            // When guidance turns off, every control it overrode is sent back with voltar, so the
            // peer's AplicarTemporarios restores the webcam's earlier value. The local record is
            // cleared either way.
            if (temporarios.Count > 0 && c != null && pedido)
            {
                var volta = new JsonObject();
                foreach (string nome in temporarios.Keys)
                    volta[nome] = new JsonObject { ["voltar"] = true };
                c.Json(new { t = "cam-controle", temporarios = volta });
            }
            temporarios.Clear();
            Guia = "";
            return;
        }
        long agora = Environment.TickCount64;
        // At most one change is sent every 600 ms. ultimaGuia is updated only when something is
        // sent, so a tick that changes nothing does not delay the next one.
        if (agora - ultimaGuia < 600) return;
        // Control ranges and current values come from the last peer state stored by EstadoDoPar.
        // Without a controles array, nothing is done.
        var ctls = estadoDoPar?["controles"] as JsonArray;
        if (ctls == null) return;
        var mudar = new JsonObject();
        //- contraluz abre a compensação de luz de fundo da webcam no máximo
        if (o.Modo == "contraluz")
        {
            var luzFundo = Ctl("luzDeFundo");
            // Backlight compensation is set to its maximum once per guidance session. The
            // temporarios check keeps it from being resent on every tick.
            if (luzFundo != null && !temporarios.ContainsKey("luzDeFundo"))
                Soltar("luzDeFundo", I(luzFundo, "max"));
        }
        // A negative face brightness means there is no measurement, and in that case nothing is
        // adjusted.
        double rosto = proc.Luz.LuzDoRosto;
        var exp = Ctl("exposicao");
        var gan = Ctl("ganho");
        // expAuto is true only when the exposure control exists and its max is at most zero. Only
        // in that case does guidance move the exposure.
        bool expAuto = exp != null && I(exp, "max") <= 0;
        if (rosto >= 0)
        {
            // The target window is 0.30 to 0.52 in luzForte and 0.36 to 0.6 in the other modes.
            double baixo = o.Modo == "luzForte" ? 0.30 : 0.36,
                   alto = o.Modo == "luzForte" ? 0.52 : 0.6;
            //- o ajuste automático não acompanha o rosto (mede a média da imagem),
            //- então quando tem que baixar ou subir a exposição, o automático é
            //- desligado na mão durante a adaptação e devolvido depois
            int passo = gan == null ? 1 : Math.Max(1, (I(gan, "max") - I(gan, "min")) / 8);
            // When the face is too dark, exposure rises one step at a time up to teto. After that,
            // gain rises by passo until it reaches its max. passo is an eighth of the gain range
            // and at least 1, so a 0–255 gain range moves in steps of 31.
            if (rosto < baixo)
            {
                // teto is the lower of the exposure max and -5; for example, a max of -1 gives a
                // teto of -5.
                int teto = expAuto ? Math.Min(I(exp!, "max"), -5) : 0;
                if (expAuto && I(exp!, "valor") < teto)
                {
                    Soltar("exposicao", Math.Min(teto, I(exp!, "valor") + 1));
                    Guia = "subindo a exposição da webcam";
                }
                else if (gan != null && I(gan, "valor") < I(gan, "max"))
                {
                    Soltar("ganho", Math.Min(I(gan, "max"), I(gan, "valor") + passo));
                    Guia = "subindo o ganho da webcam";
                }
                else
                    Guia = "a webcam chegou no limite";
            }
            else if (rosto > alto)
            {
                // When the face is too bright, gain is lowered first. Outside luzForte this
                // happens only if guidance itself raised the gain, so a gain the user set is not
                // reduced. Exposure is lowered next, under the same rule.
                if (gan != null && (temporarios.ContainsKey("ganho") || o.Modo == "luzForte")
                    && I(gan, "valor") > I(gan, "min"))
                {
                    Soltar("ganho", Math.Max(I(gan, "min"), I(gan, "valor") - passo));
                    Guia = "descendo o ganho da webcam";
                }
                else if (expAuto && (temporarios.ContainsKey("exposicao") || o.Modo == "luzForte")
                    && I(exp!, "valor") > I(exp!, "min"))
                {
                    // Exposure drops by one step only while it is above its min, so it never goes
                    // below the min.
                    Soltar("exposicao", I(exp!, "valor") - 1);
                    Guia = "descendo a exposição da webcam";
                }
            }
            else
                Guia = "rosto na medida";
        }
        // All changes from this tick go to the peer in a single cam-controle message.
        if (mudar.Count > 0)
        {
            ultimaGuia = agora;
            c!.Json(new { t = "cam-controle", temporarios = mudar });
        }
        // Looks up a control by nome in the peer's array and returns null if it is absent.
        JsonObject? Ctl(string nome) => ctls.OfType<JsonObject>().FirstOrDefault(x => (string?)x["nome"] == nome);
        void Soltar(string nome, int valor)
        {
            // Every override forces manual mode and is recorded in temporarios so that it can
            // later be reverted with voltar.
            mudar[nome] = new JsonObject { ["valor"] = valor, ["auto"] = false };
            temporarios[nome] = (valor, false);
        }
    }

    //- ---- relatórios ----

    public object Estado() => new
    {
        registrando = registrando ?? CameraVirtual.SituacaoDoRegistro(),
        windowsPronto = Environment.OSVersion.Version.Build >= 22000,
        virtualPronta = virtual_ != null, virtualNome = virtual_?.Nome ?? NomeDaCamera(),
        virtualErro = erroVirtual, lista = listaDoPar, estadoDoPar,
        enviando = Enviando,
        exporta = estadoUi.Item1, pedindo = pedido, fps = Fps,
        //- as alturas que a câmera virtual oferece
        resolucoes = Resolucoes.Select(r => r.Altura),
        //- os efeitos configuráveis como dados: o app monta a tela a partir deles
        efeitos = CameraEfeitos.Catalogo.Select(f => new
        {
            id = f.Id, nome = f.Nome, tipo = f.Tipo, lugar = f.Lugar, proprio = f.Proprio, pendente = f.Pendente,
        }),
        recebendo = !pedido ? null : new
        {
            msEncoder = Math.Round(MsDecodificar + proc.MsTotal, 1),
            etapas = new
            {
                encoder = Math.Round(MsDecodificar, 1),
                ruido = Math.Round(proc.MsRuido, 1), ia = Math.Round(proc.MsIa, 1),
                luz = Math.Round(proc.MsLuz, 1), efeito = Math.Round(proc.MsEfeito, 1),
                escala = Math.Round(proc.MsEscala, 1),
            },
            rosto = proc.Rosto != null,
            luzRosto = proc.Luz.LuzDoRosto >= 0 ? (double?)Math.Round(proc.Luz.LuzDoRosto * 100) : null,
            ganho = Math.Round(proc.Luz.Ganho, 2), guia = Guia, erroIa = proc.Ia.Erro,
            segundoPlano = new { estado = proc.Efeitos.FundoEstado,
                                 resta = proc.Efeitos.FundoResta, cobertura = proc.Efeitos.FundoCobertura },
        },
        origem = origemL > 0 ? new { l = origemL, a = origemA } : null,
        saida = new { l = saidaL, a = saidaA },
    };
}
