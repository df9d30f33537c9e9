using System.Runtime.InteropServices;
using NAudio.MediaFoundation;

namespace Obviro.Motor;

/// <summary>
/// Captura de webcam por Media Foundation: o IMFSourceReader entrega cada
/// amostra para o código, numa thread dedicada.
/// </summary>
internal static class Webcam
{
    // ---------- GUIDS ----------
    public static readonly Guid MJPG = new("47504A4D-0000-0010-8000-00AA00389B71");
    public static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    public static readonly Guid YUY2 = new("32595559-0000-0010-8000-00AA00389B71");
    public static readonly Guid RGB32 = new("00000016-0000-0010-8000-00AA00389B71");

    private static readonly Guid VIDEO = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid SOURCE_TYPE = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    private static readonly Guid SOURCE_TYPE_VIDCAP = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    private static readonly Guid FRIENDLY_NAME = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    private static readonly Guid SYMBOLIC_LINK = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
    private static readonly Guid MT_MAJOR = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid IID_IMFMediaSource = new("279a808d-aec7-40c8-9c6b-a6b492c78a66");

    // MF_SOURCE_READER_FIRST_VIDEO_STREAM
    public const int PRIMEIRO_VIDEO = unchecked((int)0xFFFF_FFFC);

    // ---------- DISPOSITIVOS E FORMATOS ----------
    /// <summary>Uma câmera encontrada: id do dispositivo (link simbólico) e nome.</summary>
    public sealed record Info(string Id, string Nome);

    /// <summary>Uma variante de transmissão da câmera: formato, largura, altura e quadros por segundo.</summary>
    public sealed record Formato(Guid Tipo, int L, int A, double Fps)
    {
        /// <summary>
        /// Only the four known subtypes get a name; any other GUID shows as "outro".
        /// </summary>
        public string Nome => Tipo == MJPG ? "MJPEG" : Tipo == NV12 ? "NV12" : Tipo == YUY2 ? "YUY2" : Tipo == RGB32 ? "RGB32" : "outro";
        /// <summary>
        /// Frame rate is rounded into the key, so 1280x720 at 29.97 MJPG gives "1280x720@30 MJPEG".
        /// Formats that differ only in fractional rate share one key.
        /// </summary>
        public string Chave => $"{L}x{A}@{System.Math.Round(Fps)} {Nome}";
        /// <summary>
        /// Checks a nonzero L and one of the four subtypes; A and Fps are not checked.
        /// </summary>
        public bool Usavel => L > 0 && (Tipo == MJPG || Tipo == NV12 || Tipo == YUY2 || Tipo == RGB32);
    }

    // ---------- CAPTURA ----------
    public sealed class Captura : IDisposable
    {
        /// <summary>
        /// Receives the reused frame array, the valid byte count and the format in use. The same
        /// array comes back on later frames and can be longer than the count.
        /// </summary>
        private readonly Action<byte[], int, Formato> aoQuadro;
        private readonly Thread thread;
        /// <summary>
        /// Volatile so the capture thread sees a stop request set by Dispose or by the
        /// constructor's timeout.
        /// </summary>
        private volatile bool parar;
        /// <summary>
        /// Set exactly once by the capture thread, after setup succeeds or fails. The constructor
        /// waits on it.
        /// </summary>
        private readonly ManualResetEventSlim pronto = new();
        /// <summary>
        /// Written before pronto.Set and read by the constructor only after the wait returns.
        /// </summary>
        private Exception? falha;

        // entregues na thread no arranque
        public string Nome { get; private set; } = "";
        public string Id { get; private set; } = "";
        public List<Formato> Disponiveis { get; private set; } = [];
        public Formato? Usado { get; private set; }
        public bool Comprimido => Usado?.Tipo == MJPG;
        /// <summary>
        /// Incremented only on the capture thread, once per sample copied.
        /// </summary>
        public long Quadros;

        /// <summary>
        /// COM objects created and used on the capture thread and released by Fechar.
        /// </summary>
        private IMFActivate? ativ;
        private object? fonte;
        private IMFSourceReader? leitor;

        /// <summary>
        /// preferido is a Formato.Chave string; when it is empty or matches nothing usable,
        /// Escolher picks automatically.
        /// </summary>
        public Captura(string id, Action<byte[], int, Formato> aoQuadro, string preferido = "")
        {
            this.aoQuadro = aoQuadro;
            thread = new Thread(() => Laco(id, preferido))
            {
                IsBackground = true,
                Name = "webcam",
                Priority = ThreadPriority.AboveNormal,
            };
            // The apartment must be set before Start; all Media Foundation objects for this
            // capture are created on this thread.
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
            // After 15 s the constructor gives up and sets parar, so a thread that finishes setup
            // later leaves its loop at once.
            if (!pronto.Wait(15000))
            {
                parar = true;
                throw new TimeoutException("a câmera não respondeu");
            }
            // Rethrows the setup failure on the caller's thread; in that case the thread has
            // already closed everything.
            if (falha != null) throw falha;
        }

        private void Laco(string id, string preferido)
        {
            try
            {
                (ativ, fonte, Id, Nome) = Abrir(id);

                // Enables video processing so the reader accepts the RGB32 output type requested
                // below for uncompressed formats.
                var atributos = MediaFoundationApi.CreateAttributes(2);
                atributos.SetUINT32(ENABLE_VIDEO_PROCESSING, 1);
                MFCreateSourceReaderFromMediaSource(fonte, atributos, out var rd);
                leitor = rd;

                // fs keeps native order, so its indices match GetNativeMediaType. Disponiveis is a
                // filtered, sorted copy whose indices do not.
                var fs = Formatos(rd);
                // Keeps the first format per key in native order, then sorts by area, then rate,
                // then MJPEG before the others.
                Disponiveis = fs.Where(f => f.Usavel).GroupBy(f => f.Chave).Select(g => g.First())
                    .OrderByDescending(f => f.L * f.A).ThenByDescending(f => f.Fps)
                    .ThenBy(f => f.Tipo == MJPG ? 0 : 1).ToList();

                // Escolher runs over the unfiltered list so the returned index is a native type
                // index.
                int pick = Escolher(fs, preferido);
                if (pick < 0) throw new InvalidOperationException("a câmera não tem formato utilizável");

                // The camera's own format is selected first; for uncompressed formats the output
                // type is then replaced.
                rd.GetNativeMediaType(PRIMEIRO_VIDEO, pick, out var mt);
                rd.SetCurrentMediaType(PRIMEIRO_VIDEO, IntPtr.Zero, mt);

                var f = fs[pick];
                // não comprimido: o leitor entrega em RGB32
                if (f.Tipo != MJPG)
                {
                    var saida = MediaFoundationApi.CreateMediaType();
                    saida.SetGUID(MT_MAJOR, VIDEO);
                    saida.SetGUID(MT_SUBTYPE, RGB32);
                    // Frame size packs L in the high 32 bits and A in the low ones: 640x480 gives
                    // (640 << 32) | 480.
                    saida.SetUINT64(MT_FRAME_SIZE, (((long)f.L) << 32) | (uint)f.A);
                    // RGB32 uses 4 bytes per pixel, so a width of 640 gives a stride of 2560.
                    saida.SetUINT32(MT_DEFAULT_STRIDE, f.L * 4);
                    rd.SetCurrentMediaType(PRIMEIRO_VIDEO, IntPtr.Zero, saida);
                }
                // Usado keeps the native format even when the reader outputs RGB32, so Comprimido
                // is true only for MJPEG.
                Usado = f;
                Ui.Log($"câmera: {Nome}, {f.L}x{f.A} {f.Nome} a {f.Fps:0.#} q/s");
            }
            catch (Exception e)
            {
                // On any setup error, releases whatever was opened and signals the constructor,
                // which rethrows. The loop is never entered.
                falha = e;
                Fechar();
                pronto.Set();
                return;
            }
            // Signalled only after Nome, Id, Disponiveis and Usado are assigned, so the
            // constructor sees them.
            pronto.Set();

            // Grows to the largest sample seen and is never shrunk.
            byte[] frame = new byte[0];
            try
            {
                while (!parar)
                {
                    // Synchronous read with no flags: it blocks until a sample, an error or end of
                    // stream, so a stop request is noticed only when it returns.
                    leitor!.ReadSample(PRIMEIRO_VIDEO, 0, out _, out var flags, out _, out var amostra);
                    // An error or end of stream ends capture, and the finally block closes the
                    // device.
                    if ((flags & (MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR | MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM))
                        != 0)
                    {
                        Ui.Log($"câmera: o fluxo terminou ({flags})");
                        break;
                    }
                    // A read can succeed without a sample; the loop just reads again.
                    if (amostra == null) continue;
                    try
                    {
                        // A contiguous buffer lets one Lock expose the whole frame, which matters
                        // for MJPEG samples of varying size.
                        amostra.ConvertToContiguousBuffer(out var buffer);
                        try
                        {
                            buffer.Lock(out var p, out _, out var n);
                            try
                            {
                                // Reallocates only when a sample exceeds the current array, for
                                // example a larger JPEG frame.
                                if (frame.Length < n) frame = new byte[n];
                                Marshal.Copy(p, frame, 0, n);
                            }
                            finally { buffer.Unlock(); }
                            Quadros++;
                            // The callback runs synchronously on this thread, so a slow callback
                            // delays the next read. parar is checked again so no frame is
                            // delivered once stopping has begun.
                            if (!parar) aoQuadro(frame, n, Usado!);
                        }
                        finally { Marshal.ReleaseComObject(buffer); }
                    }
                    finally { Marshal.ReleaseComObject(amostra); }
                }
            }
            catch (Exception e)
            {
                // Any exception ends capture. It is logged only when capture was not asked to
                // stop.
                if (!parar) Ui.Log($"câmera: {e.Message}");
            }
            finally
            {
                // Runs whether the loop ended by stop, stream end or exception.
                Fechar();
            }
        }

        /// <summary>
        /// Releases the reader first, then shuts down and releases the source through its
        /// activation object. Each step has its own try so one failure does not skip the rest.
        /// Fields are nulled so a repeated call does nothing.
        /// </summary>
        private void Fechar()
        {
            try { if (leitor != null) Marshal.ReleaseComObject(leitor); } catch { }
            leitor = null;
            try { ativ?.ShutdownObject(); } catch { }
            try { if (fonte != null) Marshal.ReleaseComObject(fonte); } catch { }
            try { if (ativ != null) Marshal.ReleaseComObject(ativ); } catch { }
            fonte = null;
            ativ = null;
        }

        /// <summary>
        /// Does not join when called from the capture thread, such as from inside the callback,
        /// because a thread cannot join itself. The join is limited to 2 s, so it can return while
        /// ReadSample is still blocked.
        /// </summary>
        public void Dispose()
        {
            parar = true;
            if (Thread.CurrentThread != thread) thread.Join(2000);
        }

        // ---------- CONTROLES ----------
        public List<Controle> Controles()
        {
            List<Controle> lista = new();
            // Returns an empty list when the source is not open or already closed.
            if (fonte == null) return lista;
            foreach (var spec in Controle.Todos)
            {
                try
                {
                    int min, max, passo, padrao, caps;
                    int valor, flags;
                    // A control is skipped when the source lacks the matching interface or either
                    // call returns a nonzero HRESULT.
                    if (spec.Proc)
                    {
                        if (fonte is not IAMVideoProcAmp p) continue;
                        if (p.GetRange(spec.Propriedade, out min, out max, out passo, out padrao, out caps) != 0) continue;
                        if (p.Get(spec.Propriedade, out valor, out flags) != 0) continue;
                    }
                    else
                    {
                        if (fonte is not IAMCameraControl cc) continue;
                        if (cc.GetRange(spec.Propriedade, out min, out max, out passo, out padrao, out caps) != 0) continue;
                        if (cc.Get(spec.Propriedade, out valor, out flags) != 0) continue;
                    }
                    // A range with max not above min, such as a fixed value, offers nothing to
                    // adjust.
                    if (max <= min) continue;
                    lista.Add(spec with
                    {
                        Min = min,
                        Max = max,
                        Passo = System.Math.Max(1, passo),
                        Padrao = padrao,
                        Valor = valor,
                        Auto = (flags & 0x1) != 0,
                        TemAuto = (caps & 0x1) != 0,
                    });
                }
                catch { }
            }
            return lista;
        }

        /// <summary>
        /// Looks the control up by Nome. It returns false for an unknown name, a closed source, a
        /// missing interface, an exception or a nonzero HRESULT. The value is not checked against
        /// the range here.
        /// </summary>
        public bool Definir(string nome, int valor, bool auto)
        {
            var c = Controle.Todos.FirstOrDefault(x => x.Nome == nome);
            if (c == null || fonte == null) return false;
            int flags = auto ? 0x1 : 0x2;  // CameraControl_Flags_Auto : Manual
            try
            {
                if (c.Proc)
                {
                    return fonte is IAMVideoProcAmp p && p.Set(c.Propriedade, valor, flags) == 0;
                }
                return fonte is IAMCameraControl cc && cc.Set(c.Propriedade, valor, flags) == 0;
            }
            catch { return false; }
        }
    }

    /// <summary>Definição de um controle da câmera: rótulo em português, API (IAMVideoProcAmp se Proc, senão IAMCameraControl), identificador da propriedade e os limites fornecidos pelo driver.</summary>
    public sealed record Controle(string Nome, string Rotulo, bool Proc, int Propriedade)
    {
        public int Min { get; init; }
        public int Max { get; init; }
        public int Passo { get; init; }
        public int Padrao { get; init; }
        public int Valor { get; init; }
        public bool Auto { get; init; }
        public bool TemAuto { get; init; }

        // propriedades CameraControl_* ou VideoProcAmp_*, conforme Proc
        public static readonly Controle[] Todos =
        {
            new("exposicao", "Exposição", false, 4),
            new("foco", "Foco", false, 6),
            new("balanco", "Balanço de branco", true, 7),
            new("luzDeFundo", "Luz de fundo", true, 8),
            new("nitidez", "Nitidez", true, 4),
            new("ganho", "Ganho", true, 9),
            new("zoomOptico", "Zoom da câmera", false, 3),
        };
    }

    /// <summary>
    /// Media Foundation startup runs only on the first call to Ativadores.
    /// </summary>
    private static bool iniciado;
    private static void Iniciar()
    {
        if (iniciado) return;
        MediaFoundationApi.Startup();
        iniciado = true;
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception.
    /// </summary>
    [DllImport("mf.dll", PreserveSig = false)]
    private static extern void MFEnumDeviceSources(IMFAttributes atributos, out IntPtr ativadores, out int quantos);

    [DllImport("mfreadwrite.dll", PreserveSig = false)]
    private static extern void MFCreateSourceReaderFromMediaSource(
        [MarshalAs(UnmanagedType.IUnknown)] object fonte, IMFAttributes atributos, out IMFSourceReader leitor);

    /// <summary>
    /// Only id and name are kept, so each activation object is released at once.
    /// </summary>
    public static List<Info> Listar()
    {
        List<Info> lista = new();
        foreach (var (id, nome, ativ) in Ativadores())
        {
            lista.Add(new Info(id, nome));
            Marshal.ReleaseComObject(ativ);
        }
        return lista;
    }

    /// <summary>
    /// Each returned IMFActivate is owned by the caller, which must release it.
    /// </summary>
    private static List<(string id, string nome, IMFActivate ativ)> Ativadores()
    {
        Iniciar();
        List<(string, string, IMFActivate)> lista = new();
        var atr = MediaFoundationApi.CreateAttributes(1);
        atr.SetGUID(SOURCE_TYPE, SOURCE_TYPE_VIDCAP);
        // MF allocates an array of n interface pointers, freed with FreeCoTaskMem after reading.
        MFEnumDeviceSources(atr, out var arr, out var n);
        try
        {
            for (int i = 0; i < n; i++)
            {
                // Entry i lies at i * IntPtr.Size; on 64-bit, entry 2 is at byte 16.
                var p = Marshal.ReadIntPtr(arr, i * IntPtr.Size);
                var obj = (IMFActivate)Marshal.GetObjectForIUnknown(p);
                Marshal.Release(p);   // solta a ref do array; fica a do GetObject
                // If reading the friendly name fails, "Câmera" stays as the name.
                string nome = "Câmera", id = "";
                // A device whose link cannot be read gets an empty id.
                try { obj.GetAllocatedString(FRIENDLY_NAME, out nome, out int _); } catch { }
                try { obj.GetAllocatedString(SYMBOLIC_LINK, out id, out int _); } catch { }
                lista.Add((id, nome, obj));
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(arr);
            Marshal.ReleaseComObject(atr);
        }
        return lista;
    }

    public static (IMFActivate ativ, object fonte, string id, string nome) Abrir(string id)
    {
        var todos = Ativadores();
        // With no match, FirstOrDefault yields the default tuple, whose ativ is null.
        var (idAchado, nome, ativ) =
            todos.FirstOrDefault(t => t.id == id);
        if (ativ == null)
        {
            // sem o id pedido: a primeira câmera que não seja a deste programa,
            // salvo com a env OBVIRO_CAMERA_TESTE=1.
            (idAchado, nome, ativ) = todos.FirstOrDefault(t =>
                !EhDoObviro(t.nome)
                || Environment.GetEnvironmentVariable("OBVIRO_CAMERA_TESTE") == "1");
        }
        // Releases every activation except the chosen one. Ownership of that one passes to the
        // caller, and Captura's Fechar releases it.
        foreach (var t in todos) if (t.ativ != ativ) Marshal.ReleaseComObject(t.ativ);
        if (ativ == null) throw new InvalidOperationException("nenhuma câmera neste computador");

        // The activation is kept alongside the source so Fechar can call ShutdownObject on it.
        ativ.ActivateObject(IID_IMFMediaSource, out var fonte);
        // Returns the id actually found, which differs from the one requested when the fallback
        // was used.
        return (ativ, fonte, idAchado, nome);
    }

    /// <summary>Dispositivo cujo nome identifica o próprio Obviro.</summary>
    public static bool EhDoObviro(string nome)
        => nome.Contains("Obviro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks native type indices from 0 until GetNativeMediaType throws, which marks the end of the
    /// list.
    /// </summary>
    public static List<Formato> Formatos(IMFSourceReader leitor)
    {
        List<Formato> lista = new();
        int i = 0;
        while (true)
        {
            IMFMediaType m;
            try { leitor.GetNativeMediaType(PRIMEIRO_VIDEO, i, out m); }
            catch { break; }  // fim
            try
            {
                m.GetGUID(MT_SUBTYPE, out var tipo);
                m.GetUINT64(MT_FRAME_SIZE, out long size);
                long fps = 0;
                // The frame rate is optional; when it is absent, the value 0 leads to Fps 0.
                try { m.GetUINT64(MT_FRAME_RATE, out fps); } catch { }
                // The rate is numerator over denominator: 30000 and 1001 give 29.97. A zero
                // denominator gives Fps 0.
                int num = (int)(fps >> 32), den = (int)(fps & 0xFFFFFFFF);
                lista.Add(new Formato(tipo, (int)(size >> 32), (int)(size & 0xFFFFFFFF),
                    den > 0 ? (double)num / den : 0));
            }
            finally { Marshal.ReleaseComObject(m); }
            i++;
        }
        return lista;
    }

    /// <summary>Escolhe o formato preferido, se existir; senão o melhor até 1920x1080: pelo menos 24,5 q/s primeiro, depois MJPEG, depois área e q/s.</summary>
    public static int Escolher(List<Formato> fs, string preferido = "")
    {
        // The preferred key counts only for a usable format; otherwise the choice falls back to
        // scoring.
        if (preferido != "")
        {
            var sel = fs.FindIndex(f => f.Usavel && f.Chave == preferido);
            if (sel >= 0) return sel;
        }
        int melhor = -1;
        double melhorNota = double.MinValue;
        for (int i = 0; i < fs.Count; i++)
        {
            var f = fs[i];
            // Skips formats above 1920x1080 and formats with zero width.
            if (f.L > 1920 || f.A > 1080 || f.L == 0) continue;
            // Score is area plus bonuses. 1280x720 MJPEG at 30 scores 921600 + 1e8 + 5e7 + 30 =
            // 150921630, which beats 1920x1080 YUY2 at 30 with 102073630.
            double p = (double)f.L * f.A;
            if (f.Fps >= 24.5) p += 1e8;
            if (f.Tipo == MJPG) p += 5e7;
            else if (f.Tipo != NV12 && f.Tipo != YUY2 && f.Tipo != RGB32) continue;
            p += f.Fps;
            // Strict comparison keeps the earlier index on a tie. The result is -1 when nothing
            // qualifies, and Laco treats that as an error.
            if (p > melhorNota) { melhorNota = p; melhor = i; }
        }
        return melhor;
    }

    // ---------- COM manual ----------
    [ComImport, Guid("C6E13370-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMCameraControl
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT; callers treat any nonzero value as failure.
        /// </summary>
        [PreserveSig] int GetRange(int propriedade, out int min, out int max, out int passo, out int padrao, out int caps);
        [PreserveSig] int Set(int propriedade, int valor, int flags);
        [PreserveSig] int Get(int propriedade, out int valor, out int flags);
    }

    /// <summary>
    /// For IUnknown-based ComImport interfaces, method order follows the vtable, so these
    /// declarations must stay in this order.
    /// </summary>
    [ComImport, Guid("C6E13360-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMVideoProcAmp
    {
        [PreserveSig] int GetRange(int propriedade, out int min, out int max, out int passo, out int padrao, out int caps);
        [PreserveSig] int Set(int propriedade, int valor, int flags);
        [PreserveSig] int Get(int propriedade, out int valor, out int flags);
    }
}
