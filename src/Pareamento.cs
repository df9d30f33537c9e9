/*
 * Pairs two computers with a six-digit code that one side shows and the other side types. An
 * incoming "parear" connection reaches Servir, which makes the code, shows it and checks up to
 * three proofs. On the typing side, Iniciar starts a Conduzir thread that opens the connection and
 * waits for codes pushed by Codigo or Cancelar. Each proof is an HMAC of the code over both
 * certificate thumbprints, with an A or B prefix for its direction, so it only fits this one
 * session. `trava` guards both `mostrando` and `codigos`.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Obviro.Motor;

/// <summary>Parear: eu mostro um número ou você, e o outro lado tem que
/// provar que sabe o mesmo, amarrando no MAC os dois certificados da sessão.</summary>
sealed class Pareamento
{
    readonly Motor m;
    /// <summary>
    /// Queue of the current typing session; a null item means cancel, and the field is null when no
    /// session is running.
    /// </summary>
    BlockingCollection<string?>? codigos;
    /// <summary>
    /// True while a code is on screen, so a second request gets "ocupado" instead of a second code.
    /// </summary>
    bool mostrando;
    readonly object trava = new();
    public Pareamento(Motor m) => this.m = m;

    /// <summary>
    /// The key is the prefixed code and the message is the thumbprint text, so the same code gives
    /// different MACs for other certificates.
    /// </summary>
    static byte[] Mac(string codigo, string texto)
        => HMACSHA256.HashData(Encoding.UTF8.GetBytes("obviro-par-v1:" + codigo), Encoding.UTF8.GetBytes(texto));

    // ------------------------------------------------------------------
    // Do lado que mostra o número
    // ------------------------------------------------------------------

    public void Servir(TcpClient tcp, SslStream ssl, string thumbDele, string id, string nome, string ip, int porta)
    {
        // The check and the set happen under one lock, so two requests arriving together cannot
        // both pass.
        lock (trava) { if (mostrando) { Fio.EscreverJson(ssl, new { t = "recusado", motivo = "ocupado" }); return; } mostrando = true; }
        var como = "cancelado";
        try
        {
            // D6 pads with zeros, so 42 becomes "000042", and the typing side also keeps only
            // digits.
            var codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            Ui.Enviar(new { t = "pareamento", o = "mostrar", pin = codigo, de = nome });
            Fio.EscreverJson(ssl, new { t = "digite", nome = m.Cfg.Nome });
            // Three minutes for the user to type, the same as the typing side waits on its queue.
            tcp.ReceiveTimeout = 180000;
            for (int tentativa = 0; tentativa < 3; tentativa++)
            {
                var msg = Fio.LerJson(ssl);
                // A "cancelar" or any other message ends the loop, and `como` keeps its last
                // value.
                if ((string?)msg["t"] != "prova") break; // cancelou do lado deles ou perdeu a conexão
                var prova = Convert.FromHexString((string?)msg["mac"] ?? "");
                // Cada um só controla a própria metade, para nunca amarrarem a mesma mensagem duas vezes
                if (CryptographicOperations.FixedTimeEquals(prova, Mac(codigo, $"A|{thumbDele}|{m.Thumb}")))
                {
                    // Saves the address the connection came from, together with the port the peer
                    // announced.
                    m.SalvarPar(new ParSalvo { Id = id, Nome = nome, Ips = [ip], Porta = porta, Thumb = thumbDele });
                    Fio.EscreverJson(ssl, new
                    {
                        t = "ok",
                        mac = Convert.ToHexString(Mac(codigo, $"B|{m.Thumb}|{thumbDele}")),
                    });
                    como = "ok";
                    return;
                }
                como = "falhou";
                // Attempts 0, 1 and 2 report 2, 1 and 0 left, and the typing side stops at 0.
                Fio.EscreverJson(ssl, new { t = "errado", restam = 2 - tentativa });
            }
        }
        catch (IOException) { } // Desistiu
        finally
        {
            // The flag is cleared before the UI is told, so a new request is accepted at once.
            lock (trava) mostrando = false;
            Ui.Enviar(new { t = "pareamento", como, de = nome, o = "mostrou" });
        }
    }

    // ------------------------------------------------------------------
    // Do lado que leva o número
    // ------------------------------------------------------------------

    public void Iniciar(string idAlvo)
    {
        var alvo = m.Descoberta.Achar(idAlvo);
        if (alvo == null) { Ui.Enviar(new { t = "pareamento", o = "erro", msg = "Esse computador sumiu da rede." }); return; }
        var fila = new BlockingCollection<string?>();
        // A null goes into the old queue so an earlier Conduzir still waiting ends as cancelled.
        lock (trava) { codigos?.Add(null); codigos = fila; }
        new Thread(() => Conduzir(alvo, fila)) { IsBackground = true, Name = "parear" }.Start();
    }

    /// <summary>
    /// If no session is running, the code or the cancel is silently dropped.
    /// </summary>
    public void Codigo(string codigo) => codigos?.Add(codigo);
    public void Cancelar() => codigos?.Add(null);

    void Conduzir(Visto alvo, BlockingCollection<string?> fila)
    {
        TcpClient? tcp = null;
        SslStream? ssl = null;
        try
        {
            Ui.Enviar(new { t = "pareamento", o = "conectando", nome = alvo.Nome });
            // No expected thumbprint yet, because the MAC exchange below is what ties this
            // certificate to the code.
            var (c, s, resp, thumbDele) = m.Rede.Abrir(alvo.Ip, alvo.Porta, "parear",
                                                    null, 65536);
            tcp = c; ssl = s;

            if ((string?)resp["t"] != "digite") throw new InvalidDataException("resposta inesperada");
            // Each proof must get its answer within 30 seconds.
            tcp.ReceiveTimeout = 30000;

            Ui.Enviar(new { t = "pareamento", o = "digitar", nome = alvo.Nome });
            while (true)
            {
                // Both a three-minute timeout and a null from Cancelar or a newer Iniciar end the
                // session.
                if (!fila.TryTake(out var codigo, TimeSpan.FromMinutes(3)) || codigo == null)
                {
                    try { Fio.EscreverJson(ssl, new { t = "cancelar" }); } catch { }
                    Ui.Enviar(new { t = "pareamento", o = "cancelado", nome = alvo.Nome });
                    return;
                }
                // Keeps only ASCII digits, so "123 456" becomes "123456" and matches the shown
                // code.
                codigo = new string(codigo.Where(char.IsAsciiDigit).ToArray());
                Fio.EscreverJson(ssl, new
                {
                    t = "prova",
                    mac = Convert.ToHexString(Mac(codigo, $"A|{m.Thumb}|{thumbDele}")),
                });
                var r = Fio.LerJson(ssl);
                if ((string?)r["t"] == "ok")
                {
                    var mac = Convert.FromHexString((string?)r["mac"] ?? "");
                    // The "ok" reply must also carry the B MAC, which proves the other side knew
                    // the code for these same certificates.
                    if (!CryptographicOperations.FixedTimeEquals(
                            mac, Mac(codigo, $"B|{thumbDele}|{m.Thumb}")))
                        throw new AuthenticationException("a resposta do outro computador nao confere");
                    m.SalvarPar(new ParSalvo { Id = alvo.Id, Nome = alvo.Nome, Ips = [alvo.Ip], Porta = alvo.Porta, Thumb = thumbDele });
                    Ui.Enviar(new { t = "pareamento", o = "ok", nome = alvo.Nome });
                    return;
                }
                // A missing "restam" counts as 0, so the session ends.
                var restam = (int?)r["restam"] ?? 0;
                Ui.Enviar(new { t = "pareamento", o = restam > 0 ? "errado" : "falhou", nome = alvo.Nome, restam });
                if (restam <= 0) return;
            }
        }
        catch (Exception e)
        {
            Ui.Enviar(new { t = "pareamento", o = "erro", nome = alvo.Nome, msg = e.Message });
        }
        finally
        {
            try { ssl?.Dispose(); } catch { }
            try { tcp?.Dispose(); } catch { }
            // The field is cleared only if it still holds this queue, because a newer Iniciar may
            // have replaced it.
            lock (trava) if (codigos == fila) codigos = null;
        }
    }
}

// ----------------------------------------------------------------------

/// <summary>Um computador que a descoberta já viu na rede.</summary>
sealed class Visto
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    /// <summary>
    /// The address Conduzir connects to, which it then saves as the pair's only IP.
    /// </summary>
    public string Ip { get; set; } = "";
    public List<IpPlaca> Ips { get; set; } = [];
    public int Porta { get; set; }
    public string? ParDele { get; set; }
    public long Quando { get; set; }
}

sealed class IpPlaca
{
    public string Ip { get; set; } = "";
    public string Tipo { get; set; } = "";
}
