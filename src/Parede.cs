namespace Obviro.Motor;

using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Papel de parede que o pessoal manda, em vez de cada um escolher o seu.
// O Windows não tem chamada que diga o papel do outro monitor, ele expõe isso por uma interface
// COM própria (a IDesktopWallpaper). Por isso tem aqui o que não existe em teclado nem em mouse:
// colar uma referência de uma interface do Windows.
internal sealed partial class Parede {
    /// <summary>
    /// 48 &lt;&lt; 20 = 50,331,648 bytes. This caps the image only; the header is added on top of
    /// it.
    /// </summary>
    const int MAX = 48 << 20;
    static readonly string[] Extensoes = [".jpg", ".jpeg", ".png", ".bmp"];
    readonly Motor m;
    readonly string pasta;
    readonly object trava = new();

    public Parede(Motor m) { this.m = m; pasta = Path.Combine(m.Op.Dados, "parede"); }

    // --- mandar (este computador manda) ---

    public void Enviar(JsonNode cmd) {
        var id = (string?)cmd["id"] ?? "";
        var caminho = (string?)cmd["caminho"];
        var c = m.Rede.Controle;
        if (c is null) { Ui.Enviar(new { t = "parede", estado = "sem-conexao", id }); return; }
        if (caminho is null || !File.Exists(caminho)) {
            Ui.Enviar(new { t = "parede", estado = "falhou", id, msg = "a imagem do Artwall não está mais no disco" });
            return;
        }
        byte[] img;
        try { img = File.ReadAllBytes(caminho); }
        catch (Exception e) { Ui.Enviar(new { t = "parede", estado = "falhou", id, msg = e.Message }); return; }
        if (img.Length > MAX) {
            Ui.Enviar(new { t = "parede", estado = "falhou", id, msg = "imagem grande demais para mandar" });
            return;
        }
        var cab = JsonSerializer.SerializeToUtf8Bytes(new {
            id,
            titulo = (string?)cmd["titulo"] ?? "",
            ajuste = (string?)cmd["ajuste"] ?? "preencher",
            cor = (string?)cmd["cor"],
            ext = Path.GetExtension(caminho).ToLowerInvariant()
        }, Ui.Json);
        // Frame layout is [int32 LE header length][UTF-8 JSON header][image]. For example, an
        // 80-byte header and a 2,000,000-byte image give 2,000,084 bytes. ReceberAgora reads it
        // back in the same order.
        var corpo = new byte[4 + cab.Length + img.Length];
        BinaryPrimitives.WriteInt32LittleEndian(corpo, cab.Length);
        cab.CopyTo(corpo, 4);
        img.CopyTo(corpo, 4 + cab.Length);
        c.Volume(Conexao.T_PAREDE, corpo);
        Ui.Log($"papel de parede: mandando {id} ({img.Length / 1024} KB)");
        Ui.Enviar(new { t = "parede", estado = "enviando", id, tamanho = img.Length });
    }

    public void Receber(Conexao c, byte[] d) {
        // Para a Rede não esperar a imagem chegar: quem espera aqui é a STA própria.
        var t = new Thread(() => ReceberAgora(c, d)) { IsBackground = true, Name = "parede" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    void ReceberAgora(Conexao c, byte[] d) {
        string id = "", titulo = "";
        try {
            // Fewer than 4 bytes makes this throw, which the catch below reports as a failure. A
            // length past the end of the buffer is rejected before slicing.
            var tamCab = BinaryPrimitives.ReadInt32LittleEndian(d);
            if (tamCab <= 0 || tamCab > d.Length - 4)
                throw new InvalidDataException("cabeçalho inválido");
            var cab = JsonNode.Parse(d.AsSpan(4, tamCab))
                ?? throw new InvalidDataException("cabeçalho vazio");
            // These are read before any check that can fail, so the refusal and error replies
            // carry them.
            id = (string?)cab["id"] ?? "";
            titulo = (string?)cab["titulo"] ?? "";
            if (!m.Cfg.Ajustes.ReceberParede) {
                // Recusa é cortesia, não bloqueio: o outro computador sabe que não pegou,
                // em vez de ficar olhando a barra andar para o lado e nunca chegar a 100%.
                c.Json(new { t = "parede-recusada", id });
                Ui.Enviar(new { t = "parede", estado = "recusada-aqui", id, titulo });
                return;
            }
            var ext = (string?)cab["ext"] ?? ".jpg";
            // Only the four listed extensions can reach a file name; anything else is stored as
            // .jpg.
            if (!Extensoes.Contains(ext)) ext = ".jpg";
            var img = d.AsSpan(4 + tamCab);
            // Anything under 1024 bytes is treated as an empty image.
            if (img.Length < 1024) throw new InvalidDataException("a imagem chegou vazia");
            // Each reception runs on its own thread. The lock keeps saving the original, writing,
            // applying and cleaning up from interleaving between two images.
            lock (trava) {
                Directory.CreateDirectory(pasta);
                // This must run before Aplicar, so that what is saved is the wallpaper from before
                // any received image.
                GuardarOriginal();
                // Nome com o conteúdo dentro: se o Windows ainda segura o arquivo do papel anterior,
                // o SetWallpaper aponta para nome NOVO e a troca acontece assim que ele soltar --
                // nunca fica num meio-termo.
                var nome = "artwall-" + Convert.ToHexString(SHA1.HashData(img))[..12].ToLowerInvariant() + ext;
                var arquivo = Path.Combine(pasta, nome);
                if (!File.Exists(arquivo)) {
                    // The image is written under .parte and then renamed, so the final name never
                    // points at a half-written file.
                    File.WriteAllBytes(arquivo + ".parte", img.ToArray());
                    File.Move(arquivo + ".parte", arquivo, true);
                }
                Aplicar(arquivo, (string?)cab["ajuste"], (string?)cab["cor"]);
                // This pattern also matches leftover .parte files. original-* copies and the JSON
                // files are never touched here.
                foreach (var velho in Directory.GetFiles(pasta, "artwall-*"))
                    if (!velho.Equals(arquivo, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(velho); } catch { }
                Disco.Gravar(ArqUltima, new UltimaParede {
                    Id = id, Titulo = titulo, SourceName = m.Cfg.Par?.Nome ?? "",
                    UnixTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
            }
            c.Json(new { t = "parede-ok", id });
            Ui.Log("papel de parede: " + id + " aplicado");
            Ui.Enviar(new { t = "parede", estado = "aplicada-aqui", id, titulo });
            m.EmitirEstado();
        } catch (Exception e) {
            Ui.Log("papel de parede recebido falhou: " + e.Message);
            c.Json(new { t = "parede-falhou", id, erro = e.Message });
            Ui.Enviar(new { t = "parede", estado = "falhou-aqui", id, titulo, msg = e.Message });
        }
    }

    // --- ajustes do Windows ---

    static readonly Dictionary<string, int> Posicoes = new() {
        ["centralizar"] = 0, ["lado-a-lado"] = 1, ["esticar"] = 2, ["ajustar"] = 3,
        ["preencher"] = 4, ["estender"] = 5
    };
    /// <summary>
    /// Example: "#112233" gives R=0x11, V=0x22, B=0x33, returned as 0x00332211. A wrong length, a
    /// missing '#' or non-hex digits return null.
    /// </summary>
    static uint? Cor(string? hex) {
        // Entra em #RRGGBB e sai no jeito do Windows: o COLORREF da interface é 0x00BBGGRR,
        // o inverso do que a gente usa, então a troca de posição não é erro.
        if (hex is null || hex.Length != 7 || hex[0] != '#') return null;
        if (!uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v))
            return null;
        var R = v >> 16 & 0xff; var V = v >> 8 & 0xff; var B = v & 0xff;
        return (B << 16) | (V << 8) | R;
    }

    void Aplicar(string arquivo, string? ajuste, string? cor) {
        // A missing or unknown fit falls back to 4, the same as "preencher"; "estender" is the
        // span across all monitors, 5.
        var pos = Posicoes.TryGetValue(ajuste ?? "", out var p) ? p : 4;
        if (m.Op.SemParede) {
            Ui.Log($"papel de parede (simulado): {Path.GetFileName(arquivo)} posicao {pos}");
            return;
        }
        var dw = Abrir();
        try {
            // With no valid colour, the current background colour is left as it is.
            if (Cor(cor) is { } bruto) { dw.SetBackgroundColor(bruto); }
            dw.SetPosition(pos);
            // null = o papel vale todo, inclusive monitor novo que encostar depois.
            dw.SetWallpaper(null, arquivo);
        } finally {
            Marshal.ReleaseComObject(dw);
        }
    }

    // --- original, restaurar ---

    string ArqOriginal => Path.Combine(pasta, "original.json");
    string ArqUltima => Path.Combine(pasta, "ultima.json");

    void GuardarOriginal() {
        // Only the first capture is ever kept, so later received images never overwrite it.
        if (File.Exists(ArqOriginal) || m.Op.SemParede) return;  // só o primeiro, para sempre
        var dw = Abrir();
        try {
            var lista = new List<MonitorOriginal>();
            var total = dw.GetMonitorDevicePathCount();
            for (uint i = 0; i < total; i++) {
                var monitor = dw.GetMonitorDevicePathAt(i);
                string atual;
                // A monitor whose wallpaper cannot be read is skipped rather than aborting the
                // capture.
                try { atual = dw.GetWallpaper(monitor); } catch { continue; }
                if (string.IsNullOrEmpty(atual) || !File.Exists(atual)) continue;  // cor pura
                // Files are copied by monitor index, so changing or deleting the user's file later
                // does not lose the original.
                var copia = Path.Combine(pasta, $"original-{i + 1}{Path.GetExtension(atual)}");
                File.Copy(atual, copia, true);
                lista.Add(new MonitorOriginal { Monitor = monitor, Arquivo = copia });
            }
            // This is written even with an empty list. Restaurar then refuses that record, so a
            // desktop that was only a solid colour cannot be restored.
            Disco.Gravar(ArqOriginal, new Original {
                Posicao = dw.GetPosition(), BackgroundColor = dw.GetBackgroundColor(), Monitores = lista
            });
        } catch (Exception e) {
            Ui.Log("papel de parede original nao guardado: " + e.Message);
        } finally {
            Marshal.ReleaseComObject(dw);
        }
    }

    public void Restaurar() {
        var t = new Thread(() => {
            try {
                // Desliga o aceite, senão a primeira coisa que o outro fizer é voltar o papel dele outra vez.
                m.Cfg.Ajustes.ReceberParede = false;
                m.SalvarConfig();
                var o = File.Exists(ArqOriginal)
                    ? Disco.Ler(ArqOriginal, () => new Original()) : null;
                if (o is null || o.Monitores.Count == 0)
                    throw new InvalidOperationException("o papel de parede de antes não foi guardado");
                if (!m.Op.SemParede) {
                    var dw = Abrir();
                    try {
                        dw.SetBackgroundColor(o.BackgroundColor);
                        dw.SetPosition(o.Posicao);
                        // The current device paths are collected once, so each saved monitor can
                        // be checked against them.
                        var atuais = Enumerable.Range(0, (int)dw.GetMonitorDevicePathCount())
                            .Select(i => dw.GetMonitorDevicePathAt((uint)i)).ToHashSet();
                        foreach (var x in o.Monitores.Where(x => File.Exists(x.Arquivo)))
                            // Monitor que sumiu do sistema entra como null (todos), se fosse o
                            // caminho dele o Windows rejeita o pedido inteiro por causa de um monitor só.
                            dw.SetWallpaper(atuais.Contains(x.Monitor) ? x.Monitor : null, x.Arquivo);
                    } finally {
                        Marshal.ReleaseComObject(dw);
                    }
                }
                // Removing the record makes Estado report no last received wallpaper.
                try { File.Delete(ArqUltima); } catch { }
                Ui.Enviar(new { t = "parede", estado = "restaurado" });
            } catch (Exception e) {
                Ui.Enviar(new { t = "parede", estado = "falhou-aqui", msg = e.Message });
            }
            // Runs after both success and failure, so the UI always gets fresh state.
            m.EmitirEstado();
        }) { IsBackground = true, Name = "parede-restaurar" };
        // IDesktopWallpaper is created and used on this thread, which needs an STA apartment.
        // Receber sets it up the same way.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public object Estado() {
        UltimaParede? u = null;
        // An unreadable or malformed ultima.json is reported as no last wallpaper.
        try { if (File.Exists(ArqUltima)) u = JsonSerializer.Deserialize<UltimaParede>(File.ReadAllText(ArqUltima), Ui.Json); }
        catch { }
        return new { ultima = u, original = File.Exists(ArqOriginal) };
    }

    // --- a interface do Windows ---
    // Colada na mão.
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDesktopWallpaper {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetMonitorDevicePathAt(uint monitorIndex);
        uint GetMonitorDevicePathCount();
        Retangulo GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(int position);
        int GetPosition();
    }
    struct Retangulo { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Each call creates a new COM object, and the caller must release it with ReleaseComObject in
    /// a finally block.
    /// </summary>
    static IDesktopWallpaper Abrir() => (IDesktopWallpaper)new DesktopWallpaperClass();
}

// O original para devolver: cor e posição (valem o Windows todo), imagem por monitor.
internal sealed class Original {
    /// <summary>
    /// Also used when original.json lacks the field.
    /// </summary>
    public int Posicao { get; set; } = 4;  // Preencher, o Windows de fábrica
    public uint BackgroundColor { get; set; }
    public List<MonitorOriginal> Monitores { get; set; } = [];
}
internal sealed class MonitorOriginal {
    public string Monitor { get; set; } = "";
    public string Arquivo { get; set; } = "";
}
internal sealed class UltimaParede {
    public string Id { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string SourceName { get; set; } = "";
    public long UnixTimeMs { get; set; }
}
