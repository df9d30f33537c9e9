using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Obviro.Motor;

/// <summary>Toda a ligação entre os computadores.</summary>
sealed class Rede : IReceptor
{
    /// <summary>
    /// Rede owns the listener, the single live control link and the lock that decides which of two
    /// racing links survives.
    /// </summary>
    readonly Motor m;
    TcpListener? ouvinte;
    Conexao? controle;
    readonly object trava = new();

    public Rede(Motor m) => this.m = m;

    // ------------------------------------------------------------------

    public Conexao? Controle
    {
        get
        {
            // Read once into a local so a concurrent swap in Adotar or AoFechar cannot change the
            // value between the check and the return; a link that has died reads as no link.
            var c = controle;
            return c is { Viva: true } ? c : null;
        }
    }

    public void Iniciar()
    {
        ouvinte = new TcpListener(IPAddress.Any, m.Op.Porta);
        // Exclusive use stops a second process from binding the same port and taking links meant
        // for this one.
        ouvinte.Server.ExclusiveAddressUse = true;
        ouvinte.Start();
        new Thread(LacoAceitar) { IsBackground = true, Name = "rede-aceitar" }.Start();
        new Thread(LacoConectar) { IsBackground = true, Name = "rede-conectar" }.Start();
    }

    /// <summary>Mouse manda pacote pequeno o tempo todo; então desligo
    /// o Nagle e peço buffer maior. KeepAlive para não ficar na mão de um cabo que morreu calado.</summary>
    public static void Ajustar(TcpClient tcp, int buffer)
    {
        tcp.NoDelay = true;
        tcp.SendBufferSize = buffer;
        tcp.ReceiveBufferSize = buffer;
        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
    }

    // ================================================================
    // ======================  Quem chama a gente  ====================

    void LacoAceitar()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = ouvinte!.AcceptTcpClient(); }
            catch (Exception e) { Ui.Log("aceitar: " + e.Message); Thread.Sleep(500); continue; }
            // Cada um na sua thread: o handshake do SSL espera rede e, no meio dele, a outra ponta pode estar segurando a tela de pareamento por três minutos.
            new Thread(() => Atender(tcp)) { IsBackground = true, Name = "rede-atender" }.Start();
        }
    }

    void Atender(TcpClient tcp)
    {
        // MapToIPv4 makes an IPv4-mapped IPv6 address compare equal to the plain IPv4 form stored
        // for the partner.
        var ip = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address.MapToIPv4().ToString() ?? "";
        SslStream? ssl = null;
        try
        {
            Ajustar(tcp, 1024 * 1024);
            // Ten seconds bounds the handshake and the greeting, so a silent peer cannot hold this
            // thread forever.
            tcp.SendTimeout = tcp.ReceiveTimeout = 10000;
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = m.Cert,
                ClientCertificateRequired = true,
                // Certificados próprios: quem vale é a impressão conferida logo abaixo
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                     | System.Security.Authentication.SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            // Without a client certificate there is no fingerprint to pin, so the link is refused
            // before any message is read.
            if (ssl.RemoteCertificate == null) throw new AuthenticationException("sem certificado do outro lado");
            var thumb = Identidade.Impressao(ssl.RemoteCertificate);

            var oi = Fio.LerJson(ssl);
            var canal = (string?)oi["canal"] ?? "";
            var id = (string?)oi["id"] ?? "";
            var nome = (string?)oi["nome"] ?? "?";
            int porta = (int?)oi["porta"] ?? m.Op.Porta; // onde ele escuta; quando o IP dele mudar, é por aqui que eu reencontro ele

            // Pairing runs before the pinned-fingerprint check because an unknown partner has no
            // saved fingerprint yet; Servir then owns the streams and the finally below still
            // disposes them when it returns.
            if (canal == "parear") { m.Pareamento.Servir(tcp, ssl, thumb, id, nome, ip, porta); return; }

            // Aqui é que vale a pena: o cerificado apresentado tem de bater com o que foi pareado
            var par = m.Cfg.Par;
            // Both the id and the certificate fingerprint must match the saved partner; the
            // comparison takes the same time for any mismatch, and the peer is told it is refused
            // before the throw.
            if (par is null || par.Id != id || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(par.Thumb), System.Text.Encoding.ASCII.GetBytes(thumb)))
            {
                Fio.EscreverJson(ssl, new { t = "recusado", motivo = "nao-pareado" });
                throw new AuthenticationException($"{nome} ({ip}) nao esta pareado com este computador");
            }
            // Records the address the partner came from, so the outgoing loop can find it again
            // after its IP changes.
            m.ParVistoEm(ip);

            if (canal == "controle")
            {
                Fio.EscreverJson(ssl, new { t = "aceito" });
                tcp.SendTimeout = tcp.ReceiveTimeout = 0; // a partir daí só sai/chega por causa do usuário
                Adotar(new Conexao(tcp, ssl, this, id, nome, iniciadaPorMim: false));
                // Nulling both hands ownership to the Conexao, so the finally block does not
                // dispose a live link.
                ssl = null; tcp = null!;
            }
            else if (canal == "arquivo")
            {
                Fio.EscreverJson(ssl, new { t = "aceito" });
                // File transfers get a longer timeout and a bigger buffer; when Servir returns the
                // finally closes the link.
                tcp.SendTimeout = tcp.ReceiveTimeout = 60000;
                Ajustar(tcp, 4 * 1024 * 1024); // 4 MB: arquivo é bolada grande e o RTT aqui pode passar de 1 ms fora do WiFi
                m.Cofre.Servir(ssl);
            }
            else throw new InvalidDataException("canal desconhecido: " + canal);
        }
        catch (Exception e) { if (e is not IOException) Ui.Log("conexao recebida recusada: " + e.Message); }
        finally
        {
            if (ssl != null) { try { ssl.Dispose(); } catch { } try { tcp.Dispose(); } catch { } }
        }
    }

    // ================================================================
    // ======================  A gente que chama  =====================

    /// <summary>Abre e faz o handshake. O pareamento roda daqui por cima porque, naquele momento, cada computador aproveita que o outro já mostrou o certificado dele pra saber que o certificado da sessão é mesmo o dele.</summary>
    public (TcpClient tcp, SslStream ssl, JsonNode resp, string thumbDele) Abrir(string ip, int porta, string canal, string? thumbEsperada, int buffer, object? extra = null)
    {
        // Only IPv4 is used, matching the IPv4 addresses stored for partners and found by
        // discovery.
        var tcp = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            // A 1.5 s connect limit keeps the loop over candidate addresses quick when most of
            // them do not answer.
            if (!tcp.ConnectAsync(ip, porta).Wait(1500)) throw new TimeoutException("sem resposta de " + ip);
            Ajustar(tcp, buffer);
            tcp.ReceiveTimeout = tcp.SendTimeout = 10000;
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = "obviro",
                ClientCertificates = [m.Cert],
                LocalCertificateSelectionCallback = (_, _, _, _, _) => m.Cert,
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                     | System.Security.Authentication.SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            var thumbDele = Identidade.Impressao(ssl.RemoteCertificate
                            ?? throw new AuthenticationException("sem certificado"));
            // A null expected fingerprint skips the pin; pairing uses this because the fingerprint
            // is not known yet and is proven by the code instead.
            if (thumbEsperada != null && !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(thumbEsperada), System.Text.Encoding.ASCII.GetBytes(thumbDele)))
                throw new AuthenticationException("o computador em " + ip + " nao e o que foi pareado");

            var pedido = new JsonObject
            {
                ["t"] = "ola", ["canal"] = canal, ["id"] = m.Cfg.Id, ["nome"] = m.Cfg.Nome, ["porta"] = m.Op.Porta,
            };
            // O 'extra' completa o pedido sem sobrescrever os campos de base.
            if (extra != null)
                foreach (var (k, v) in (JsonSerializer.SerializeToNode(extra, extra.GetType(), Ui.Json) as JsonObject) ?? new JsonObject())
                    if (!pedido.ContainsKey(k)) pedido[k] = v?.DeepClone();
            Fio.EscreverJson(ssl, pedido);
            var resp = Fio.LerJson(ssl);
            // The receiving side writes "recusado" before it drops the link, so a refusal surfaces
            // here as an AuthenticationException with its reason.
            if ((string?)resp["t"] == "recusado")
                throw new AuthenticationException("o outro computador recusou: " + (string?)resp["motivo"]);
            return (tcp, ssl, resp, thumbDele);
        }
        catch { tcp.Dispose(); throw; }
    }

    /// <summary>Fica insistindo enquanto não há ninguém na outra ponta. Os dois lados fazem isso: quem ligar o programa primeiro já está pronto quando o outro abre, em vez de ficar um esperando o outro.</summary>
    void LacoConectar()
    {
        while (true)
        {
            // Polls fast while disconnected and slowly while a link is up, only to notice when
            // that link dies.
            Thread.Sleep(Controle == null ? 700 : 2000);
            var par = m.Cfg.Par;
            if (par is null || Controle != null) continue;
            foreach (var ip in m.CandidatosIp())
            {
                try
                {
                    var (tcp, ssl, resp, thumb) = Abrir(ip, par.Porta, "controle", par.Thumb, 1024 * 1024);
                    // After the handshake the control link waits for user input indefinitely, so
                    // timeouts are turned off.
                    tcp.SendTimeout = tcp.ReceiveTimeout = 0;
                    Adotar(new Conexao(tcp, ssl, this, par.Id, par.Nome, iniciadaPorMim: true));
                    m.ParVistoEm(ip);
                    // The first address that answers wins; the rest are not tried this round.
                    break;
                }
                catch (AuthenticationException e) { Ui.Log(e.Message); }
                catch { /* ninguém nesse IP, ou recusou */ }
            }
        }
    }

    // ================================================================
    // ==================  Dois ao mesmo tempo  =======================

    /// <summary>Dois computadores ligados ao mesmo tempo, cada um achando que o outro é que tinha de tomar a iniciativa, abriam dois controles um atravessado no outro. O regulamento é: fica o que começou pelo lado que tem o id menor. Os dois chegam na mesma conclusão olhando a mesma regra, sem precisar trocar mensagem sobre quem foi o primeiro.</summary>
    string Iniciador(Conexao c) => c.IniciadaPorMim ? m.Cfg.Id : c.ParId;

    void Adotar(Conexao c)
    {
        Conexao? antigo = null;
        lock (trava)
        {
            if (controle is { Viva: true })
            {
                // Both sides compare the same two initiator ids ordinally, so both keep the same
                // link; ties and higher ids keep the existing link.
                if (string.CompareOrdinal(Iniciador(c), Iniciador(controle)) < 0)
                    (antigo, controle) = (controle, c);
                else { c.Fechar("duplicada"); return; }
            }
            else controle = c;
        }
        antigo?.Fechar("trocada por outra"); // depois de largar o lock, para não encadear conexões
        m.Conectou(c);
        // Reading starts only after Conectou, so incoming messages never reach the engine before
        // it knows about the link.
        c.Iniciar();
    }

    public void Derrubar(string motivo) => controle?.Fechar(motivo);

    // ------------------------------------------------------------------
    // Estes chegam na thread de leitura do socket (se algo travar aqui,
    // tudo espera). Mouse e teclado seguem para o Entrada.
    // ------------------------------------------------------------------

    public void AoJson(Conexao c, JsonNode msg) => m.AoJson(c, msg);
    public void AoMover(int x, int y) => m.Entrada.ReceberMover(x, y);
    public void AoBotao(int botao, bool desceu) => m.Entrada.ReceberBotao(botao, desceu);
    public void AoRoda(int delta, bool horizontal) => m.Entrada.ReceberRoda(delta, horizontal);
    public void AoTecla(int vk, int scan, int flags) => m.Entrada.ReceberTecla(vk, scan, flags);
    public void AoEco(Conexao c, long marca) => m.Entrada.ReceberEco(() => c.EcoVolta(marca));
    public void AoClip(byte[] dados) => m.Clip.Receber(dados);
    public void AoParede(Conexao c, byte[] dados) => m.Parede.Receber(c, dados);

    public void AoFechar(Conexao c, string motivo)
    {
        // Only the current control link clears state; a closing loser of the duplicate race must
        // not disconnect the winner.
        lock (trava) { if (controle == c) controle = null; else return; }
        m.Desconectou(c, motivo);
    }
}
