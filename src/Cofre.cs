/*
 * Keeps two lists of shared items: what this machine offers (full path, name, size) and a mirror
 * of what the other computer offers. Both are saved as JSON and shown in the UI. Local changes are
 * saved under `trava`, then `Publicar` sends the list over the control channel and `Emitir`
 * refreshes the UI. A download goes `Baixar` → background `BaixarAgora`, which sends "pedir" over
 * a fresh TLS connection and writes into a ".obviro-parcial" path that is renamed once complete.
 * `Servir` is the sending side of that exchange. `Terminar` closes out each download.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Obviro.Motor;

/// Cofre do arquivos: a gente joga arquivos e pastas dentro e eles levitam pra
/// cá. Os itens ficam guardados AQUI (caminho, nome, tamanho), e o Mac revê a
/// lista — a mesma, com os mesmos ids. Tocar baixa.
internal sealed class Cofre(Motor m) {
    /// <summary>
    /// Upper bound on one `Read` in `Copiar`. A 2,500,000-byte file therefore needs at least three
    /// reads: 1,048,576 + 1,048,576 + 402,848.
    /// </summary>
    const int BLOCO = 1048576;           // pedacos de 1 MB no fio, nunca o arquivo todo numa so tacada

    readonly Motor m = m;
    readonly string arqMeus = Path.Combine(m.Op.Dados, "cofre.json");
    readonly string arqPar = Path.Combine(m.Op.Dados, "cofre-do-outro.json");
    readonly string arqBaixados = Path.Combine(m.Op.Dados, "baixados.json");

    /// <summary>
    /// Field initializers can't read other instance fields, so the path is rebuilt here instead of
    /// using `arqMeus`. The lambda supplies an empty list as the default.
    /// </summary>
    List<ItemCofre> meus = Disco.Ler(Path.Combine(m.Op.Dados, "cofre.json"), () => new List<ItemCofre>());   // o que EU compartilho
    List<ItemCofre> doPar = Disco.Ler(Path.Combine(m.Op.Dados, "cofre-do-outro.json"), () => new List<ItemCofre>());   // o que o OUTRO compartilha (espelho)
    readonly Dictionary<string, string> baixados = Disco.Ler(Path.Combine(m.Op.Dados, "baixados.json"), () => new Dictionary<string, string>());  // id do dele -> onde baixei
    /// <summary>
    /// Guards `meus`, `doPar`, `baixados` and `emCurso` together with their JSON writes. `Emitir`
    /// also serializes `meus` while holding it.
    /// </summary>
    readonly object trava = new();
    /// <summary>
    /// Item id to its cancellation source. Having a key here both blocks a second download of the
    /// same item and drives the UI's in-progress flag.
    /// </summary>
    readonly Dictionary<string, CancellationTokenSource> emCurso = [];    // baixa em andamento

    static long Agora() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ---- o que EU compartilho ----
    public void Adicionar(IEnumerable<string> caminhos)
    {
        // Folders are collected here so they can be measured after the lock is released; walking a
        // big tree under `trava` would stall every other caller.
        var paraMedir = new List<ItemCofre>();
        lock (trava)
        {
            foreach (var caminho in caminhos)
            {
                string cheio;
                // `GetFullPath` throws on malformed paths; such entries are skipped rather than
                // failing the whole drop.
                try { cheio = Path.GetFullPath(caminho); } catch { continue; }
                // Comparison ignores case, so "C:\A.txt" and "c:\a.txt" count as the same item and
                // the old entry is replaced.
                var antigo = meus.FindIndex(i => string.Equals(i.Caminho, cheio, StringComparison.OrdinalIgnoreCase));
                if (antigo >= 0) meus.RemoveAt(antigo);    // soltar de novo: o item sobe pro topo
                ItemCofre item;
                if (File.Exists(cheio))
                    item = new ItemCofre { Nome = Path.GetFileName(cheio), Caminho = cheio, Tamanho = new FileInfo(cheio).Length, Arquivos = 1 };
                else if (Directory.Exists(cheio))
                {
                    // Size -1 and `Arquivos` 0 mark a folder still being measured until the
                    // background task fills them in.
                    item = new ItemCofre { Nome = new DirectoryInfo(cheio).Name, Caminho = cheio, Pasta = true, Tamanho = -1 };
                    paraMedir.Add(item);                   // calcula o tamanho por trás
                }
                else continue;
                // 8 random bytes give a 16-character hex id. Re-dropping a path removes the old
                // entry, so the item gets a fresh id.
                item.Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                item.Em = Agora();
                meus.Insert(0, item);
            }
            Disco.Gravar(arqMeus, meus);
        }
        // Published before measuring so folders appear at once with size -1, then again once
        // measured.
        Publicar();
        foreach (var pasta in paraMedir)
            Task.Run(() =>
            {
                var (bytes, n) = Medir(pasta.Caminho);
                // The item object is updated in place under the lock and the whole list is saved
                // again.
                lock (trava) { pasta.Tamanho = bytes; pasta.Arquivos = n; Disco.Gravar(arqMeus, meus); }
                Publicar();
            });
    }

    /// <summary>
    /// Skipping reparse points keeps both measuring and serving from following links into loops or
    /// outside the folder.
    /// </summary>
    static EnumerationOptions Varredura => new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint     // não entra em atalho/junção
    };

    /// <summary>
    /// Sums the lengths of all files under the folder recursively. If enumeration throws partway,
    /// the totals counted so far are returned, e.g. 10 files if it fails on the eleventh.
    /// </summary>
    static (long bytes, int arquivos) Medir(string pasta)
    {
        long bytes = 0;
        int n = 0;
        try
        {
            foreach (var f in new DirectoryInfo(pasta).EnumerateFiles("*", Varredura))
                { bytes += f.Length; n++; }
        }
        catch { }                                        // pasta apagada no meio da conta
        return (bytes, n);
    }

    public void Remover(string id)
    {
        lock (trava)
        {
            // Zero removed means an unknown id; nothing is saved or published in that case.
            if (meus.RemoveAll(i => i.Id == id) == 0) return;
            Disco.Gravar(arqMeus, meus);
        }
        Publicar();
    }

    // conferir se os itens seguem no caminho e se o tamanho do arquivo mudou
    public void Revisar()
    {
        bool mudou = false;
        lock (trava)
        {
            foreach (var i in meus)
            {
                var ex = i.Pasta ? Directory.Exists(i.Caminho) : File.Exists(i.Caminho);
                // Files get their current length; folders keep the stored size, since they are
                // only measured when added.
                var tam = !i.Pasta && ex ? new FileInfo(i.Caminho).Length : i.Tamanho;
                if (ex != i.Existe || tam != i.Tamanho) { i.Existe = ex; i.Tamanho = tam; mudou = true; }
            }
            if (mudou) Disco.Gravar(arqMeus, meus);
        }
        // The UI is refreshed even with no change, so the online flag stays current.
        if (mudou) Publicar(); else Emitir();
    }

    public object ParaOPar()
    {
        // The projection leaves out `Caminho`, so local paths never go to the other computer;
        // `ToList` snapshots it under the lock.
        lock (trava) return meus.Select(i => new { i.Id, i.Nome, i.Pasta, i.Tamanho, i.Arquivos, i.Em, i.Existe }).ToList();
    }

    public void Publicar()
    {
        // When the control channel is down, `?.` skips the send but the UI is still refreshed.
        m.Rede.Controle?.Json(new { t = "cofre", itens = ParaOPar() });   // avisa o Mac
        Emitir();
    }

    // ---- o que o OUTRO compartilha ----
    public void ReceberDoPar(JsonNode itens)
    {
        // Anything other than an array is ignored and the previous mirror is kept.
        if (itens is not JsonArray) return;
        var lista = JsonSerializer.Deserialize<List<ItemCofre>>(itens, Ui.Json) ?? [];
        foreach (var i in lista) i.Caminho = null;         // o caminho é do Mac; aqui não vale nada
        // The mirror is replaced wholesale, so items the other side removed disappear here.
        lock (trava) { doPar = lista; Disco.Gravar(arqPar, doPar); }
        Emitir();
    }

    public void EsquecerPar()
    {
        lock (trava) { doPar = []; Disco.Gravar(arqPar, doPar); }
        Emitir();
    }

    public void Emitir()
    {
        // Read outside the lock; it only decides the online flag.
        var online = m.Rede.Controle != null;
        lock (trava)
            Ui.Enviar(new
            {
                t = "cofre",
                online,
                meus,
                doPar = doPar.Select(i => new
                {
                    i.Id, i.Nome, i.Pasta, i.Tamanho, i.Arquivos, i.Em, i.Existe,
                    aqui = baixados.TryGetValue(i.Id, out var onde) && (File.Exists(onde) || Directory.Exists(onde)) ? onde : null,
                    emCurso = emCurso.ContainsKey(i.Id)
                }).ToList()
            });
    }

    // ---- baixar ----
    public void Baixar(string id)
    {
        ItemCofre item;
        CancellationTokenSource cts;
        lock (trava)
        {
            item = doPar.Find(i => i.Id == id);
            // An unknown id or one already in flight is ignored.
            if (item == null || emCurso.ContainsKey(id)) return;     // já ta baixando isso
            cts = new CancellationTokenSource();
            // Registered before the thread starts, so a second click that arrives meanwhile is
            // rejected.
            emCurso[id] = cts;
        }
        var controle = m.Rede.Controle;
        var par = m.Cfg.Par;
        if (controle == null || par == null)
        {
            // `Terminar` also removes the entry registered just above.
            Terminar(id, "erro", null, "O outro computador está desconectado.");
            return;
        }
        Emitir();
        // The IP and pairing are captured now; later reconnections don't affect this download.
        new Thread(() => BaixarAgora(item, controle.Ip, par, cts.Token))
        { IsBackground = true, Name = "baixar" }.Start();
    }

    public void Cancelar(string id)
    {
        // Only signals. The registration in `BaixarAgora` then disposes the streams, and the
        // thread reports "cancelado".
        lock (trava)
            if (emCurso.TryGetValue(id, out var cts)) cts.Cancel();
    }

    void Terminar(string id, string estado, string caminho, string erro)
    {
        lock (trava)
        {
            emCurso.Remove(id);
            // Only successful downloads record a destination, which `Emitir` uses for the item's
            // location.
            if (caminho != null) { baixados[id] = caminho; Disco.Gravar(arqBaixados, baixados); }
        }
        Ui.Enviar(new { t = "transferencia", id, estado, caminho, erro });
        Emitir();
    }

    void BaixarAgora(ItemCofre item, string ip, ParSalvo par, CancellationToken token)
    {
        // Non-null means a partial file or folder exists that the catch block must delete.
        string parcial = null;
        TcpClient tcp = null;
        SslStream ssl = null;
        try
        {
            (tcp, ssl, _, _) = m.Rede.Abrir(ip, par.Porta, "arquivo", par.Thumb, 4 * 1024 * 1024);
            // 60 s without data on a read or write ends the download with an error.
            tcp.ReceiveTimeout = tcp.SendTimeout = 60000;

            // cancelar de qualquer canto = derrubar a conexão (o Read aborta na hora)
            using var anular = token.Register(() => { try { ssl.Dispose(); tcp.Dispose(); } catch { } });

            Fio.EscreverJson(ssl, new { t = "pedir", item = item.Id });
            var r = Fio.LerJson(ssl);
            var tipo = (string)r["t"];
            // The error text comes from the other side, with a generic fallback if it sent none.
            if (tipo == "erro") throw new IOException((string)r["msg"] ?? "o outro computador recusou");
            var pastaDestino = m.Op.Downloads ?? N.Downloads();
            Directory.CreateDirectory(pastaDestino);
            // The name from the reply is preferred and sanitized, since it becomes a local path.
            var nome = Limpar((string)r["nome"] ?? item.Nome);

            string destino;
            Progresso prog;
            if (tipo == "arquivo")
            {
                // A missing size means 0, so `Copiar` reads nothing and an empty file is produced.
                var total = (long?)r["tamanho"] ?? 0;
                prog = new Progresso(item.Id, total);
                destino = Livre(Path.Combine(pastaDestino, nome));
                parcial = destino + ".obviro-parcial";
                // A buffer size of 1 disables FileStream's own buffering; `Copiar` already writes
                // 1 MB blocks.
                using (var arq = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
                {
                    // Preallocating the announced size up front means a full disk fails early, not
                    // partway through.
                    if (total > 0) arq.SetLength(total);
                    Copiar(ssl, arq, total, prog, token);
                }
                // tudo chegou: agora vira de verdade
                File.Move(parcial, destino);
                // Cleared after the rename so the catch block won't delete the finished file.
                parcial = null;
            }
            else if (tipo == "pasta")
            {
                var total = (long?)r["total"] ?? 0;
                prog = new Progresso(item.Id, total);
                destino = Livre(Path.Combine(pastaDestino, nome));
                parcial = destino + ".obviro-parcial";
                Directory.CreateDirectory(parcial);
                // The trailing separator makes the prefix test below match only paths inside this
                // folder.
                var raiz = Path.GetFullPath(parcial) + Path.DirectorySeparatorChar;
                while (true)
                {
                    var a = Fio.LerJson(ssl);
                    if ((string)a["t"] == "fim") break;
                    // The wire uses '/'; it is converted to the local separator before resolving.
                    var rel = ((string)a["c"] ?? "").Replace('/', Path.DirectorySeparatorChar);
                    var caminho = Path.GetFullPath(Path.Combine(raiz, rel));
                    // The resolved path has to stay under the partial folder, which ends in a
                    // separator so that a sibling such as "x.obviro-parcial2" can't match the
                    // prefix. Empty, rooted or ".."-escaping names stop the whole download.
                    if (rel.Length == 0 || Path.IsPathRooted(rel) || !caminho.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("caminho invalido na pasta: " + rel);   // .. / absoluto: o outro abusou
                    if ((bool?)a["d"] == true) { Directory.CreateDirectory(caminho); continue; }
                    long n = (long?)a["n"] ?? 0;
                    // Parent folders are created for each file, since no earlier folder entry for
                    // them is required.
                    Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                    // `using var` inside the loop closes each file at the end of its iteration.
                    using var arq = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan);
                    if (n > 0) arq.SetLength(n);
                    Copiar(ssl, arq, n, prog, token);
                }
                // The whole folder becomes visible under its final name only after "fim" arrives.
                Directory.Move(parcial, destino);
                parcial = null;
            }
            else throw new InvalidDataException("resposta inesperada: " + tipo);

            // A final report, since the throttled `Somar` may have skipped the last bytes.
            prog.Avisar();
            // E.g. 52,428,800 bytes in 2 s logs "50.0 MB em 2.00 s (25 MB/s)"; the 0.001 floor
            // avoids division by zero.
            Ui.Log($"baixado {item.Nome}: {prog.Recebido / 1048576.0:0.0} MB em {prog.Segundos:0.00} s ({prog.Recebido / 1048576.0 / Math.Max(prog.Segundos, 0.001):0} MB/s)");
            Terminar(item.Id, "pronto", destino, null);
        }
        catch (Exception e)
        {
            if (parcial != null)
                try
                {
                    if (File.Exists(parcial)) File.Delete(parcial);
                    else if (Directory.Exists(parcial)) Directory.Delete(parcial, true);
                }
                catch { }
            // Cancellation shows up as an exception from the disposed stream, so the token decides
            // whether to report a cancel or an error.
            if (token.IsCancellationRequested) Terminar(item.Id, "cancelado", null, null);
            else Terminar(item.Id, "erro", null, Motivo(e));
        }
        finally
        {
            // A second dispose after the cancel registration already disposed is harmless.
            try { ssl?.Dispose(); } catch { }    // descarta a chave da sessão na hora, antes do GC chegar
            try { tcp?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Socket-caused IO errors are matched before the HResult test; anything else shows the
    /// exception's own message.
    /// </summary>
    static string Motivo(Exception e) => e switch
    {
        TimeoutException => "O outro computador não respondeu.",
        IOException x when x.InnerException is SocketException => "A conexão caiu no meio do download.",
        IOException x when (uint)x.HResult == 0x80070070 => "Sem espaço no disco.",
        _ => e.Message
    };

    sealed class Progresso(string id, long total)
    {
        string idDoItem = id;
        public long Recebido, Total = total;
        readonly Stopwatch relogio = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -1000 makes the first `Somar` report immediately.
        /// </summary>
        long ultimoAviso = -1000;
        public void Somar(int n)
        {
            Recebido += n;
            var ms = relogio.ElapsedMilliseconds;
            // 120 ms between reports gives at most 8 per second, since 1000 / 120 ≈ 8.3.
            if (ms - ultimoAviso < 120) return;    // no máximo 8 avisos por segundo
            ultimoAviso = ms;
            Avisar();
        }
        public void Avisar()
        {
            var s = Math.Max(relogio.Elapsed.TotalSeconds, 0.001);
            Ui.Enviar(new { t = "transferencia", id = idDoItem, estado = "baixando", bytes = Recebido, total = Total, bps = (long)(Recebido / s) });
        }
        public double Segundos => relogio.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Moves exactly `n` bytes from one stream to the other. A stream ending early throws instead
    /// of leaving a short file.
    /// </summary>
    static void Copiar(Stream de, Stream para, long n, Progresso prog, CancellationToken token)
    {
        // The rented array may be larger than `BLOCO`, but only `BLOCO` bytes of it are ever used.
        var buf = ArrayPool<byte>.Shared.Rent(BLOCO);     // o buffer sai do pool
        try
        {
            while (n > 0)
            {
                // Checked once per block, so a cancel with no disposed stream still stops within 1
                // MB.
                token.ThrowIfCancellationRequested();
                int k = de.Read(buf, 0, (int)Math.Min(BLOCO, n));
                if (k <= 0) throw new EndOfStreamException("o arquivo chegou pela metade");
                para.Write(buf, 0, k);
                n -= k;
                // `prog` is null on the sending side, which reports no progress.
                prog?.Somar(k);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    static string Limpar(string nome)
    {
        // Each invalid character becomes '_'. Trailing dots are trimmed, so "nota.." becomes
        // "nota", and "..." falls back to "arquivo".
        foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
        nome = nome.Trim().TrimEnd('.');
        return nome.Length == 0 ? "arquivo" : nome;
    }

    // "foto.jpg" vira "foto (2).jpg" se já tem um igual (ou já está baixando o mesmo)
    static string Livre(string caminho)
    {
        // A name counts as taken if the final file or folder exists, and also if its
        // ".obviro-parcial" twin exists. So two downloads of the same name in flight get
        // different destinations.
        if (!File.Exists(caminho) && !Directory.Exists(caminho) && !File.Exists(caminho + ".obviro-parcial") && !Directory.Exists(caminho + ".obviro-parcial")) return caminho;
        // Otherwise a numbered name is built. For an existing "foto.jpg", the loop tries "foto
        // (1).jpg", then "foto (2).jpg", and so on.
        var pasta = Path.GetDirectoryName(caminho);
        var basico = Path.GetFileNameWithoutExtension(caminho);
        var ext = Path.GetExtension(caminho);
        // An existing folder keeps its whole name as the base: "fotos.velhas" becomes
        // "fotos.velhas (1)", not "fotos (1).velhas".
        if (Directory.Exists(caminho)) { basico = Path.GetFileName(caminho); ext = ""; }
        for (int i = 1; ; i++)
        {
            var tentativa = Path.Combine(pasta, $"{basico} ({i}){ext}");
            if (!File.Exists(tentativa) && !Directory.Exists(tentativa) && !File.Exists(tentativa + ".obviro-parcial") && !Directory.Exists(tentativa + ".obviro-parcial")) return tentativa;
        }
    }

    // ---- servir um pedido (chamado pelo loop de arquivos quando chega um "pedir") ----
    public void Servir(SslStream ssl)
    {
        var pedido = Fio.LerJson(ssl);
        var id = (string)pedido["item"];
        ItemCofre item;
        // Only the lookup runs under the lock; the transfer itself runs without it.
        lock (trava) item = meus.Find(i => i.Id == id);
        if (item?.Caminho == null) { Fio.EscreverJson(ssl, new { t = "erro", msg = "Esse arquivo saiu da área de transferência." }); return; }

        if (!item.Pasta)
        {
            FileStream arq;
            // Read, write and delete sharing lets the owner keep editing or deleting the file
            // while it is being sent.
            try { arq = new FileStream(item.Caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan); }
            catch (FileNotFoundException) { Fio.EscreverJson(ssl, new { t = "erro", msg = "O arquivo foi apagado ou movido no outro computador." }); return; }
            catch (Exception e) { Fio.EscreverJson(ssl, new { t = "erro", msg = "O outro computador não conseguiu abrir o arquivo: " + e.Message }); return; }
            using (arq)
            {
                // Exactly this many bytes are sent. If the file grows, the extra bytes are left
                // out; if it shrinks, `Copiar` throws.
                long tamanho = arq.Length;   // o tamanho que VALE é o que está no disco agora
                Fio.EscreverJson(ssl, new { t = "arquivo", nome = item.Nome, tamanho });
                Copiar(arq, ssl, tamanho, null, CancellationToken.None);
                ssl.Flush();
            }
            return;
        }

        if (!Directory.Exists(item.Caminho))
        {
            Fio.EscreverJson(ssl, new { t = "erro", msg = "A pasta foi apagada ou movida no outro computador." });
            return;
        }
        var raiz = new DirectoryInfo(item.Caminho);
        // The list is materialized first so the header can carry the total and file count before
        // any data.
        var entradas = raiz.EnumerateFileSystemInfos("*", Varredura).ToList();
        long total = entradas.OfType<FileInfo>().Sum(f => f.Length);
        Fio.EscreverJson(ssl, new { t = "pasta", nome = item.Nome, total, itens = entradas.Count(e => e is FileInfo) });

        foreach (var e in entradas)
        {
            var rel = Path.GetRelativePath(raiz.FullName, e.FullName).Replace(Path.DirectorySeparatorChar, '/');
            if (e is DirectoryInfo)
                Fio.EscreverJson(ssl, new { t = "e", c = rel, d = true });
            else
            {
                FileStream arq = null;
                try { arq = new FileStream(e.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan); }
                catch { }
                using (arq)
                {
                    long n = arq != null ? arq.Length : 0;
                    Fio.EscreverJson(ssl, new { t = "e", c = rel, n });
                    if (arq != null) Copiar(arq, ssl, n, null, CancellationToken.None);
                }
            }
        }
        // "fim" is what ends the receiver's loop and triggers the final rename.
        Fio.EscreverJson(ssl, new { t = "fim" });
        ssl.Flush();
    }
}

// Um item do cofre, meu ou do outro (nesse caso sem Caminho).
internal sealed class ItemCofre {
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>
    /// Null for the other computer's items; `ReceberDoPar` clears it.
    /// </summary>
    public string? Caminho { get; set; }
    public bool Pasta { get; set; }
    /// <summary>-1 enquanto a pasta é medida.</summary>
    public long Tamanho { get; set; }
    public int Arquivos { get; set; }
    /// <summary>
    /// Unix time in milliseconds when the item was added.
    /// </summary>
    public long Em { get; set; }
    /// <summary>
    /// `Revisar` turns this off when the path disappears and back on if it returns.
    /// </summary>
    public bool Existe { get; set; } = true;
}
