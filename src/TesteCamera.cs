/*
 * Runs a command-line test harness for the virtual camera, in one of four modes chosen by flags:
 * importing an effect, serving frames for a fixed time, rendering every effect to files, or a full
 * check. The full check first times the processing pipeline on a synthetic JPEG and makes sure the
 * camera is registered. It then starts a writer thread that pushes a known NV12 pattern into the
 * camera while a capture callback reads the frames back as BGRA, counting matches and measuring
 * latency. A 4K pass follows with the same pattern. The writer thread and the callback share
 * counters and a stop flag, and Padrao and LerMarca must agree on where the time marker sits.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obviro.Motor;

/// <summary>Teste manual da camera: registra a camera virtual (pede administrador), roda o
/// programa como se fosse o palco, e ve se o que chega no processo na ponta bate com o que
/// entrou, mais o tempo que cada quadro leva no caminho todo e no processamento (os efeitos).</summary>
internal static class TesteCamera
{
    /// <summary>
    /// The flags are checked in a fixed order: --servir, then --importar, then --efeitos, and only
    /// the first one found runs. The full check runs only when none of them is present. The return
    /// value is 0 on success and 1 on any failure.
    /// </summary>
    public static int Rodar(string[] args)
    {
        // The variable is set on the current process before any camera code runs, so every mode
        // below sees it.
        Environment.SetEnvironmentVariable("OBVIRO_CAMERA_TESTE", "1");
        int iFoto = Array.IndexOf(args, "--foto");
        // foto is null when --foto is absent or is the last argument, so the modes that take a
        // photo skip it or demand it.
        string? foto = iFoto >= 0 && iFoto + 1 < args.Length ? args[iFoto + 1] : null;
        int iservir = Array.IndexOf(args, "--servir");
        // The argument right after --servir is parsed as the number of seconds to serve.
        if (iservir >= 0) return Servir(int.Parse(args[iservir + 1]), foto);
        int iimportar = Array.IndexOf(args, "--importar");
        if (iimportar >= 0)
        {
            // --importar takes two values: the source to import and a folder. The folder is
            // assigned to PastaPropria before Importar is called, and the preview jpg below is
            // written to the same folder.
            CameraEfeitos.PastaPropria = args[iimportar + 2];
            CameraEfeitos.Ficha f = CameraEfeitos.Importar(args[iimportar + 1]);
            // Optional landmark arrays print as blank when null, because the null-conditional
            // index turns into null inside the interpolation.
            Console.WriteLine($"importada: {f.Id} {f.W}x{f.H} pendente={f.Pendente} olhoE=({f.OlhoE?[0]:0},{f.OlhoE?[1]:0}) olhoD=({f.OlhoD?[0]:0},{f.OlhoD?[1]:0}) boca=({f.Boca?[0]:0},{f.Boca?[1]:0}) rosto={f.Rosto:0}");
            if (foto != null)
            {
                byte[] arqFoto = File.ReadAllBytes(foto);
                CameraAjustes p = new CameraAjustes { Efeito = f.Id };
                byte[] saida = new byte[CameraEscala.BytesNv12(1920, 1080)];
                using CameraProcesso proc = new CameraProcesso();
                // The photo is decoded again on each of the eight passes through the same
                // CameraProcesso instance. Each pass overwrites saida, so only the last pass's
                // output reaches the preview.
                for (int v = 0; v < 8; v++)
                {
                    (byte[] bgra, int pl, int pa) = CameraImagem.Decodificar(arqFoto, arqFoto.Length, p).GetAwaiter().GetResult();
                    proc.Processar(bgra, pl, pa, p, 1920, 1080, saida);
                }
                // The preview is named after the imported id with "-aplicada.jpg" added, so it
                // sits next to the imported files.
                File.WriteAllBytes(Path.Combine(args[iimportar + 2], f.Id + "-aplicada.jpg"),
                    CameraImagem.Previa(saida, 1920, 1080, 1920));
            }
            return 0;
        }
        int iefeitos = Array.IndexOf(args, "--efeitos");
        if (iefeitos >= 0)
            return Efeitos(foto ?? throw new ArgumentException("--efeitos precisa de --foto"), args[iefeitos + 1]);
        int erros = 0;
        // The processing benchmark needs no registered camera, so it runs and adds its errors
        // before the registration check can return early.
        erros += Processamento();
        string situacao = CameraVirtual.SituacaoDoRegistro();
        Console.WriteLine("registro: " + situacao);
        // Any registration state other than the exact string "ok" leads to the registration
        // request, which only happens when --registrar is passed.
        if (situacao != "ok")
        {
            if (!args.Contains("--registrar"))
            {
                Console.WriteLine("rode com --registrar para pedir administrador e registrar");
                return 1;
            }
            if (!CameraVirtual.PedirRegistro(out string? falho))
            {
                Console.WriteLine("registro falhou: " + falho);
                return 1;
            }
            Console.WriteLine("registro: " + CameraVirtual.SituacaoDoRegistro());
        }

        using CameraVirtual cv = CameraVirtual.Criar("Obviro Teste");
        // gera quadros com um padrao conhecido: a metade esquerda forte, a direita fraca, e uma
        // marca com o tempo em que o quadro foi escrito para medir o atraso.
        bool parar = false;
        // escritos is only printed in the summary and takes no part in the pass or fail decision.
        long escritos = 0;
        Stopwatch relogio = Stopwatch.StartNew();
        // The writer thread produces a frame only while EmUso reports a consumer, and uses the
        // width and height it reports. The Sleep gives roughly 30 frames per second. It is a
        // background thread, so it cannot keep the process alive if Join times out.
        Thread gerador = new Thread(() =>
        {
            byte[] quadro = Array.Empty<byte>();
            while (!parar)
            {
                if (cv.EmUso(out int l, out int a))
                {
                    // The buffer is reallocated only when the consumer's size changes, so steady
                    // streaming reuses one array.
                    if (quadro.Length != CameraEscala.BytesNv12(l, a)) quadro = new byte[CameraEscala.BytesNv12(l, a)];
                    // The stamp is elapsed time in hundredths of a second. Padrao reduces it
                    // modulo 200, and the reader compares it against the same clock.
                    Padrao(quadro, l, a, (int)(relogio.ElapsedMilliseconds / 10));
                    cv.Escrever(quadro, l, a);
                    escritos++;
                }
                Thread.Sleep(33);
            }
        }) { IsBackground = true };
        gerador.Start();

        // le a camera como o Obviro faz e confere o que chega
        int recebidos = 0, certos = 0;
        List<double> atrasos = new List<double>();
        string? nomeLido = null;
        Webcam.Formato? usado = null;
        try
        {
            // The camera is found by a substring match on its display name, so any device whose
            // name contains "Obviro Teste" would be taken first.
            List<Webcam.Info> vistas = Webcam.Listar();
            Console.WriteLine("cameras vistas: " + string.Join(" | ", vistas.Select(x => x.Nome)));
            Webcam.Info alvo = vistas.FirstOrDefault(x => x.Nome.Contains("Obviro Teste"))
                ?? throw new Exception("a camera de teste nao apareceu na lista do Windows");
            using Webcam.Captura captura = new Webcam.Captura(alvo.Id, (buf, tam, f) =>
            {
                recebidos++;
                // MJPG frames and buffers shorter than width*height*4 are still counted as
                // received, but their pixels are not checked, since the indexing below assumes raw
                // 4-byte BGRA.
                if (f.Tipo == Webcam.MJPG || tam < f.L * f.A * 4) return;
                int linha = f.A / 2;
                // Byte +1 is the green channel of a BGRA pixel. On the middle row, a quarter of
                // the width in falls inside the bright left half (Y=200) and three quarters in
                // falls inside the dark right half (Y=50).
                byte esq = buf[(linha * f.L + f.L / 4) * 4 + 1];
                byte dir = buf[(linha * f.L + f.L * 3 / 4) * 4 + 1];
                // The 170 and 90 thresholds leave margin around the bright and dark halves after
                // the colour conversion back to BGRA.
                if (esq > 170 && dir < 90) certos++;
                int virada = LerMarca(buf, f.L);
                if (virada >= 0)
                {
                    // agora is on the same 0–199 hundredths cycle as the marker. For example, a
                    // frame stamped 195 and read at 3 gives 3−195 = −192, then +200 = 8
                    // hundredths, which is stored as 80 ms. Delays of 2 s or more wrap around and
                    // read as shorter.
                    double agora = relogio.ElapsedMilliseconds / 10 % 200;
                    double atraso = agora - virada;
                    if (atraso < 0) atraso += 200;
                    lock (atrasos) atrasos.Add(atraso * 10);
                }
            }, "");
            nomeLido = captura.Nome;
            usado = captura.Usado;
            Stopwatch t = Stopwatch.StartNew();
            // Frames arrive on the capture callback during this 4 s window, so recebidos and
            // certos keep changing until the capture is disposed.
            Thread.Sleep(4000);
            double segundos = t.Elapsed.TotalSeconds;
            // The frame rate uses the measured elapsed seconds, not the nominal 4, so a late
            // wake-up does not inflate it.
            Console.WriteLine($"lido: {nomeLido}, {usado?.L}x{usado?.A} {usado?.Nome}, {recebidos} quadros em {segundos:0.0} s ({recebidos / segundos:0.0} q/s), {certos} com o padrao certo, {escritos} escritos");
            // A captura ainda chega enquanto a mediana ordena a lista.
            lock (atrasos)
                if (atrasos.Count > 0)
                    Console.WriteLine($"atraso camera virtual -> programa: mediana {Mediana(atrasos):0} ms");
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERRO ao ler a camera: " + ex.Message);
            erros++;
        }
        // The stop flag is set before the pass check and the Join, so the writer loop ends within
        // one 33 ms sleep.
        parar = true;
        // The run fails if fewer than 60 frames arrived, about 15 per second over 4 s, or if fewer
        // than 80% of them matched the pattern.
        if (recebidos < 60 || certos < recebidos * 0.8) erros++;
        // Join waits at most 500 ms. The camera is then disposed explicitly so it is gone before
        // the 4K test creates its own.
        gerador.Join(500);
        cv.Dispose();

        // e o 4K
        erros += Teste4K();

        // erros sums the benchmark's colour check, the read failure, the frame criteria and the 4K
        // result.
        Console.WriteLine(erros == 0 ? "tudo certo" : $"FALHOU ({erros})");
        return erros == 0 ? 0 : 1;
    }

    /// <summary>Sobe a camera virtual em 4K e confere se o programa recebe 3840x2160.</summary>
    private static int Teste4K()
    {
        // The height is written before the camera is created. The outer finally writes 1080 back
        // on every exit, including errors.
        CameraVirtual.GravarAltura(2160);
        try
        {
            using CameraVirtual cv = CameraVirtual.Criar("Obviro Teste 4K");
            // The generator mirrors the one in Rodar but keeps no write count.
            bool parar = false;
            Stopwatch relogio = Stopwatch.StartNew();
            Thread gerador = new Thread(() =>
            {
                byte[] quadro = Array.Empty<byte>();
                while (!parar)
                {
                    if (cv.EmUso(out int l, out int a))
                    {
                        if (quadro.Length != CameraEscala.BytesNv12(l, a)) quadro = new byte[CameraEscala.BytesNv12(l, a)];
                        Padrao(quadro, l, a, (int)(relogio.ElapsedMilliseconds / 10));
                        cv.Escrever(quadro, l, a);
                    }
                    Thread.Sleep(33);
                }
            }) { IsBackground = true };
            gerador.Start();
            int recebidos = 0, certos = 0;
            try
            {
                Webcam.Info alvo = Webcam.Listar().FirstOrDefault(x => x.Nome.Contains("Obviro Teste 4K"))
                    ?? throw new Exception("a camera 4K de teste nao apareceu");
                using Webcam.Captura cap = new Webcam.Captura(alvo.Id, (buf, tam, f) =>
                {
                    recebidos++;
                    // Only short buffers are skipped here, with no MJPG check, since a raw NV12
                    // format is requested.
                    if (tam < f.L * f.A * 4) return;
                    int linha = f.A / 2;
                    if (buf[(linha * f.L + f.L / 4) * 4 + 1] > 170 && buf[(linha * f.L + f.L * 3 / 4) * 4 + 1] < 90) certos++;
                }, "3840x2160@30 NV12");
                // The offered formats are listed so that the 1440-line check below can be traced
                // in the output.
                Console.WriteLine("4K: formatos oferecidos: " + string.Join(", ", cap.Disponiveis.Select(f => f.Chave)));
                Thread.Sleep(3000);
                Console.WriteLine($"4K: lido {cap.Usado?.L}x{cap.Usado?.A}, {recebidos} quadros em 3 s, {certos} com o padrao certo");
                parar = true;
                // Passing requires the capture to use a width of 3840, some offered format to be
                // 1440 lines high, at least 20 frames in 3 s and 80% matching the pattern.
                return cap.Usado?.L == 3840 && cap.Disponiveis.Any(f => f.A == 1440) && recebidos >= 20 && certos >= recebidos * 0.8 ? 0 : 1;
            }
            finally
            {
                // Stops the generator on every exit from the capture block, including exceptions,
                // and waits for it before the camera is disposed.
                parar = true;
                // The wait is capped at 500 ms, like the main test, before the camera's using
                // block disposes it.
                gerador.Join(500);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("4K: ERRO " + ex.Message);
            return 1;
        }
        finally
        {
            // Runs after either the normal return or the catch, so any later use of the virtual
            // camera gets 1080 again.
            CameraVirtual.GravarAltura(1080);
        }
    }

    /// <summary>Sobe a camera virtual (registrada antes com --registrar) e serve, pelo numero de
    /// segundos pedido, a foto com um enquadramento que anda ou, sem foto, o padrao de teste.</summary>
    private static int Servir(int segundos, string? foto)
    {
        // Unlike the full check, serving never tries to register; it returns 1 at once.
        if (CameraVirtual.SituacaoDoRegistro() != "ok") { Console.WriteLine("camera virtual nao registrada"); return 1; }
        CameraVirtual.GravarAltura(1080);
        using CameraVirtual cv = CameraVirtual.Criar("Obviro Teste");
        Console.WriteLine("servindo");
        Stopwatch relogio = Stopwatch.StartNew();
        byte[] quadro = Array.Empty<byte>();
        (byte[] bgra, int l, int a)? img = null;
        if (foto != null)
        {
            byte[] f = File.ReadAllBytes(foto);
            // The photo is decoded only once. Every frame is rescaled from the same BGRA image
            // into whatever size the consumer is currently using.
            img = CameraImagem.Decodificar(f, f.Length, new CameraAjustes()).GetAwaiter().GetResult();
        }
        CameraEscala escala = new CameraEscala();
        while (relogio.Elapsed.TotalSeconds < segundos)
        {
            if (cv.EmUso(out int l, out int a))
            {
                // As in the generator thread, the NV12 buffer is resized only when the consumer's
                // resolution changes.
                if (quadro.Length != CameraEscala.BytesNv12(l, a)) quadro = new byte[CameraEscala.BytesNv12(l, a)];
                if (img != null)
                {
                    (byte[] bgra, int l0, int a0) = img.Value;
                    // The framing sweeps with t: PanX swings between −0.8 and 0.8 with a period of
                    // 2π/0.9, about 7 s, and PanY swings between −0.5 and 0.5 over about 10.5 s,
                    // at a fixed 1.12 zoom.
                    double t = relogio.Elapsed.TotalSeconds;
                    escala.ParaNv12(bgra, l0, a0,
                        new CameraAjustes { Zoom = 1.12, PanX = Math.Sin(t * 0.9) * 0.8, PanY = Math.Sin(t * 0.6) * 0.5, Ampliacao = "rapida" },
                        l, a, 1, quadro);
                }
                else Padrao(quadro, l, a, (int)(relogio.ElapsedMilliseconds / 10));
                cv.Escrever(quadro, l, a);
            }
            // The loop checks the elapsed time only once per cycle, so serving can run up to one
            // 33 ms sleep past the requested seconds.
            Thread.Sleep(33);
        }
        return 0;
    }

    /// <summary>Aplica cada efeito e cada modo de ampliacao a uma foto e grava os resultados,
    /// mais o tempo que cada etapa do processamento leva em 1080p.</summary>
    private static int Efeitos(string foto, string pasta)
    {
        // Every result jpg is written at 1920x1080, whatever the size of the source photo.
        Directory.CreateDirectory(pasta);
        byte[] arq = File.ReadAllBytes(foto);
        int l = 1920, a = 1080;
        byte[] nv12 = new byte[CameraEscala.BytesNv12(l, a)];
        List<(string nome, CameraAjustes ajuste)> casos = new List<(string, CameraAjustes)>
        {
            ("original", new CameraAjustes { Ampliacao = "rapida", Nitidez = 0, Ruido = 0 }),
            ("nitida", new CameraAjustes()),
            ("maxima", new CameraAjustes { Ampliacao = "maxima", Nitidez = 80 }),
            ("contraluz", new CameraAjustes { Modo = "contraluz" }),
            ("poucaLuz", new CameraAjustes { Modo = "poucaLuz" }),
            ("luzForte", new CameraAjustes { Modo = "luzForte" }),
            ("equilibrada", new CameraAjustes { Modo = "equilibrada" }),
            ("desfoque", new CameraAjustes { Efeito = "desfoque" }),
            ("invisivel", new CameraAjustes { Efeito = "invisivel" }),
        };
        // Catalogue entries of type "acessorio" go into Acessorios and all others into Efeito, so
        // each catalogue item is rendered alone.
        foreach (CameraEfeitos.Ficha f in CameraEfeitos.Catalogo)
            casos.Add((f.Id, f.Tipo == "acessorio" ? new CameraAjustes { Acessorios = new List<string> { f.Id } } : new CameraAjustes { Efeito = f.Id }));
        casos.Add(("combo-macaco-coroa", new CameraAjustes { Efeito = "macaco", Acessorios = new List<string> { "coroa", "oculos-escuros" } }));
        casos.Add(("combo-laranja-bigode", new CameraAjustes { Efeito = "laranja", Acessorios = new List<string> { "bigode", "cartola" } }));
        // maquiagem: cada passo sozinho, tudo junto e a maquiagem junto com um efeito
        casos.Add(("maq-batom", new CameraAjustes { Batom = "#c8102e" }));
        casos.Add(("maq-tudo", new CameraAjustes { Batom = "#8e1b3a", Blush = "#ff6f7d", Sombra = "#6a3fb5", Maquiagem = 80 }));
        casos.Add(("maq-sem-sobrancelha", new CameraAjustes { SemSobrancelhas = true }));
        casos.Add(("combo-abobora-batom-sem-sob", new CameraAjustes { Efeito = "abobora", Batom = "#c8102e", SemSobrancelhas = true }));
        foreach ((string nome, CameraAjustes ajuste) in casos)
        {
            using CameraProcesso proc = new CameraProcesso();
            // No invisivel, --fundo passa antes pelo processamento uma outra foto, a do fundo.
            int iFundo = Array.IndexOf(Environment.GetCommandLineArgs(), "--fundo");
            if (nome == "invisivel" && iFundo >= 0)
            {
                byte[] arqFundo = File.ReadAllBytes(Environment.GetCommandLineArgs()[iFundo + 1]);
                // The background is processed ten times before the photo, and only for the
                // "invisivel" case, through the same CameraProcesso that then handles the photo.
                for (int v = 0; v < 10; v++)
                {
                    (byte[] fundoBgra, int fundoL, int fundoA) =
                        CameraImagem.Decodificar(arqFundo, arqFundo.Length, ajuste).GetAwaiter().GetResult();
                    proc.Processar(fundoBgra, fundoL, fundoA, ajuste, l, a, nv12);
                }
            }
            // Each case gets a new CameraProcesso and twelve passes. nv12 is shared across cases
            // but fully written each time, so the saved image is the last pass of the current
            // case.
            for (int i = 0; i < 12; i++)
            {
                (byte[] bgraOrigem, int lo, int ao) = CameraImagem.Decodificar(arq, arq.Length, ajuste).GetAwaiter().GetResult();
                proc.Processar(bgraOrigem, lo, ao, ajuste, l, a, nv12);
            }
            byte[] jpg = CameraImagem.Previa(nv12, l, a, l);
            File.WriteAllBytes(Path.Combine(pasta, nome + ".jpg"), jpg);
            // Rosto can be null, in which case the face, eye, mouth and light details are left off
            // the line.
            CameraIA.Rosto? r = proc.Rosto;
            // The case name is left-aligned in 12 columns so the timing columns line up.
            string linha = $"{nome,-12} {proc.MsTotal,5:0.0} ms (ruido {proc.MsRuido:0.0}, ia {proc.MsIa:0.0}, luz {proc.MsLuz:0.0}, efeito {proc.MsEfeito:0.0}, escala {proc.MsEscala:0.0})";
            Console.WriteLine(linha + (r == null ? "" :
                $"  rosto {r.X:0},{r.Y:0} {r.W:0}x{r.H:0} olhos ({r.OlhoE.X:0},{r.OlhoE.Y:0}) ({r.OlhoD.X:0},{r.OlhoD.Y:0}) boca ({r.Boca.X:0},{r.Boca.Y:0}) luz {proc.Luz.LuzDoRosto:0.00} ganho {proc.Luz.Ganho:0.00}") +
                (proc.Ia.Erro != null ? "  IA: " + proc.Ia.Erro : ""));
        }
        return 0;
    }

    /// <summary>
    /// Sorts the list in place and takes index Count/2, which is the upper middle for even counts.
    /// For the 20 timings that is index 10, the 11th smallest. Both callers pass a non-empty list.
    /// </summary>
    private static double Mediana(List<double> v) { v.Sort(); return v[v.Count / 2]; }

    /// <summary>
    /// Writes an NV12 frame with Y at 200 on the left half and 50 on the right, neutral chroma, and
    /// an 8-bit time marker in the top-left corner.
    /// </summary>
    private static void Padrao(byte[] nv12, int l, int a, int centesimos)
    {
        // metade esquerda forte, metade direita fraca
        for (int y = 0; y < a; y++)
        {
            // The Y plane is l bytes per row, so row y starts at y*l.
            Span<byte> linha = nv12.AsSpan(y * l, l);
            linha.Slice(0, l / 2).Fill(200);
            linha.Slice(l / 2).Fill(50);
        }
        // The interleaved UV plane follows the l*a luma bytes and takes l*a/2 bytes. Setting it to
        // 128 makes both halves neutral grey.
        nv12.AsSpan(l * a, l * a / 2).Fill(128);
        // Reducing modulo 200 keeps the value in 0–199, which fits in 8 bits. It also lets
        // LerMarca treat 200–255 as no marker.
        int cent = centesimos % 200;
        // marca: uma celula 16x16 por bit do tempo em centesimos de segundo (numa volta de
        // 200), no topo e bem a esquerda. Lida na ponta, diz quando o quadro foi escrito e
        // assim mede o atraso.
        for (int bit = 0; bit < 8; bit++)
        {
            // Bit b fills columns b*16 to b*16+15 of rows 0–15 with 235 for a 1 bit or 16 for a 0
            // bit. For example, 37 = 0b00100101 lights cells 0, 2 and 5.
            byte v = (cent >> bit & 1) != 0 ? (byte)235 : (byte)16;
            for (int y = 0; y < 16; y++)
                nv12.AsSpan(y * l + bit * 16, 16).Fill(v);
        }
    }

    /// <summary>Le a marca gravada por <see cref="Padrao"/> do quadro BGRA entregue na ponta:
    /// a luminancia de cada celula. -1 nao achou a marca (o quadro nao a tem ou o efeito se
    /// espalhou por ela).</summary>
    private static int LerMarca(byte[] bgra, int l)
    {
        int cent = 0;
        for (int bit = 0; bit < 8; bit++)
        {
            // Samples the green byte at row 8 and column bit*16+8, the centre of each 16x16 cell,
            // so small shifts from scaling still land inside the cell.
            int luz = bgra[(8 * l + bit * 16 + 8) * 4 + 1];
            if (luz > 128) cent |= 1 << bit;
        }
        // Values from 200 to 255 cannot come from Padrao's modulo-200 stamp, so they are reported
        // as -1.
        return cent >= 200 ? -1 : cent;
    }

    /// <summary>O mesmo processamento da camera, em um jpg de um quadro, para ver se roda e
    /// quanto leva em 1080p e em 4K. Nao precisa da camera virtual registrada.</summary>
    private static int Processamento()
    {
        // The synthetic source is 1280x720, with a blue ramp across, a green ramp down, red fixed
        // at 128 and opaque alpha. Every 1080p or 4K output is therefore an upscale.
        int l = 1280, a = 720;
        byte[] bgra = new byte[l * a * 4];
        for (int y = 0; y < a; y++)
            for (int x = 0; x < l; x++)
            {
                int i = (y * l + x) * 4;
                bgra[i] = (byte)(x * 255 / l);
                bgra[i + 1] = (byte)(y * 255 / a);
                bgra[i + 2] = 128;
                bgra[i + 3] = 255;
            }
        // Encoding once and decoding on every iteration puts JPEG decode cost into each timed
        // iteration.
        byte[] arq = CameraImagem.Jpeg(bgra, l, a, 0.92).GetAwaiter().GetResult();
        int erros = 0;
        // O medidor de processador por etapa e ligado aqui.
        CameraProcesso.MedirProcessador = true;
        // Two output sizes times three Ampliacao modes give six timed runs, all with the same
        // zoom, pan, mirror and colour settings.
        foreach ((int saidaL, int saidaA) in new[] { (1920, 1080), (3840, 2160) })
            foreach (string amp in new[] { "rapida", "nitida", "maxima" })
            {
                CameraAjustes aj = new CameraAjustes { Zoom = 1.5, PanX = 0.5, Espelhar = true, Brilho = 10, Contraste = 15, Saturacao = 20, Temperatura = -10, Ampliacao = amp, Modo = "equilibrada" };
                byte[] saida = new byte[CameraEscala.BytesNv12(saidaL, saidaA)];
                using (CameraProcesso proc = new CameraProcesso())
                {
                    Stopwatch deco = new Stopwatch(), efe = new Stopwatch();
                    double sdeco = 0, sefe = 0;
                    List<double> totais = new List<double>();
                    // As tres primeiras voltas aquecem a maquina e ficam fora da media.
                    TimeSpan cpu0 = TimeSpan.Zero;
                    // Of the 23 iterations, only 20 are measured (i = 3 to 22). That is why the
                    // decode and process sums and the CPU time are divided by 20.
                    for (int i = 0; i < 23; i++)
                    {
                        // The CPU baseline is taken at the first measured iteration, so warm-up
                        // work is left out of the CPU time per frame.
                        if (i == 3) cpu0 = Process.GetCurrentProcess().TotalProcessorTime;
                        deco.Restart();
                        (byte[] quadro, int pl, int pa) = CameraImagem.Decodificar(arq, arq.Length, aj).GetAwaiter().GetResult();
                        double milDeco = deco.Elapsed.TotalMilliseconds;
                        efe.Restart();
                        proc.Processar(quadro, pl, pa, aj, saidaL, saidaA, saida);
                        double milEfe = efe.Elapsed.TotalMilliseconds;
                        if (i >= 3) { sdeco += milDeco; sefe += milEfe; totais.Add(milDeco + milEfe); }
                    }
                    double mediana = Mediana(totais);
                    double cpu = (Process.GetCurrentProcess().TotalProcessorTime - cpu0).TotalMilliseconds / 20;
                    // The per-stage CPU figures are divided by 23, the total iteration count, not
                    // by the 20 used for the other averages.
                    Console.WriteLine("   processador por etapa (ms/quadro): ruido, ia, luz, efeito, escala = " + string.Join(" | ", proc.CpuEtapa.Select(x => (x / 23).ToString("0"))));
                    Console.WriteLine($"720p -> {saidaL}x{saidaA} {amp,-7}: decodificar {sdeco / 20:0.0} ms + processar {sefe / 20:0.0} ms (ruido {proc.MsRuido:0.0} ia {proc.MsIa:0.0} luz {proc.MsLuz:0.0} escala {proc.MsEscala:0.0}) = {mediana:0.0} ms; processador {cpu:0} ms/quadro");
                    // 33 ms is about one frame interval at 30 frames per second.
                    if (mediana > 33) Console.WriteLine("   (acima de 33 ms: com o PC ocupado, a camera cai abaixo de 30 q/s nesse modo)");
                }
            }
        // a cor: um cinza 128 convertido pelo CameraImagem e pela escala, conferido contra os
        // numeros esperados.
        byte[] barra = new byte[64 * 64 * 4];
        // Every pixel is grey 128 with opaque alpha.
        for (int i = 0; i < barra.Length; i += 4) { barra[i] = barra[i + 1] = barra[i + 2] = 128; barra[i + 3] = 255; }
        byte[] nv12Imagem = new byte[64 * 64 * 3 / 2];
        CameraImagem.ParaNv12(barra, 64, 64, nv12Imagem);
        byte[] nv12Escala = new byte[64 * 64 * 3 / 2];
        new CameraEscala().ParaNv12(barra, 64, 64, new CameraAjustes(), 64, 64, 1, nv12Escala);
        // Under BT.601 limited range, grey 128 gives Y = 16 + 219·128/255 ≈ 126 and U = V = 128,
        // each checked to ±1. The CameraImagem output is checked at its first luma and first
        // chroma pair. The CameraEscala output is checked at luma index 2080, which is row 32 and
        // column 32, and at chroma bytes 40 and 41, the 21st UV pair of the first chroma row.
        bool corOk = Math.Abs(nv12Imagem[0] - 126) <= 1 && Math.Abs(nv12Imagem[64 * 64] - 128) <= 1
            && Math.Abs(nv12Imagem[64 * 64 + 1] - 128) <= 1
            && Math.Abs(nv12Escala[2080] - 126) <= 1 && Math.Abs(nv12Escala[64 * 64 + 40] - 128) <= 1
            && Math.Abs(nv12Escala[64 * 64 + 41] - 128) <= 1;
        Console.WriteLine("cinza 128 -> Y " + nv12Imagem[0] + "/" + nv12Escala[2080]
            + " U " + nv12Imagem[64 * 64] + "/" + nv12Escala[64 * 64 + 40]
            + " V " + nv12Imagem[64 * 64 + 1] + "/" + nv12Escala[64 * 64 + 41]
            + (corOk ? " ok" : " ERRADO"));
        // Only the colour check adds to erros. The timing runs only print a warning when the
        // median exceeds 33 ms.
        if (!corOk) erros++;
        return erros;
    }
}
