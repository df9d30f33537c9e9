/*
 * Runs peer discovery on the local network over UDP broadcast. Iniciar must run first: it creates
 * and binds the single socket, then starts two background threads that share it. One thread sends
 * an announcement every 1.5 s and expires silent peers. The other receives announcements, picks
 * the best address to reach each peer, and stores it in vistos, which Achar and Vistos read. Both
 * threads notify the Motor through EmitirEstado when the peer list changes, and the receiving
 * thread also calls ParVistoEm when the configured pair is heard from.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obviro.Motor
{
    /// <summary>
    /// Descoberta na rede local por broadcast UDP. A cada poucos segundos cada pessoa manda quem é,
    /// e ouve o mesmo das outras. Quem some por alguns segundos é tirado da lista.
    ///
    /// Cada interface tem um mascarinho próprio, então calculo o broadcast de cada uma e mando por todas.
    /// </summary>
    internal sealed class Descoberta
    {
        private readonly Motor m;
        /// <summary>
        /// One socket serves both threads: LacoOuvir receives on it while LacoAnunciar sends on it.
        /// </summary>
        private UdpClient udp;
        /// <summary>
        /// Peers keyed by their announced id; each entry's Quando is the TickCount64 of its last
        /// packet, in milliseconds.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Visto> vistos = new();

        public Descoberta(Motor m) => this.m = m;

        public Visto Achar(string id) => vistos.TryGetValue(id, out var v) ? v : null;

        /// <summary>
        /// OrderBy is deferred, so each enumeration sorts the entries present at that moment.
        /// </summary>
        public IEnumerable<Visto> Vistos => vistos.Values.OrderBy(v => v.Nome);

        public void Iniciar()
        {
            udp = new UdpClient()
            {
                ExclusiveAddressUse = false,
                EnableBroadcast = true,
            };
            // Address reuse must be set before Bind so other processes can bind the same discovery
            // port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Announcements are sent to this same port, so this machine's own broadcasts arrive
            // here too; LacoOuvir drops them by id.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, m.Op.PortaDescoberta));

            new Thread(LacoOuvir) { IsBackground = true, Name = "descoberta-ouvir" }.Start();
            new Thread(LacoAnunciar) { IsBackground = true, Name = "descoberta-anunciar" }.Start();
        }

        byte[] Anuncio()
        {
            // The listener accepts only packets whose t is "obviro". par is null when no pair is
            // configured.
            var x = new
            {
                t = "obviro",
                v = 1,
                id = m.Cfg.Id,
                nome = m.Cfg.Nome,
                porta = m.Op.Porta,
                par = m.Cfg.Par?.Id,
                ips = MinhasPlacas().Select(p => new { ip = p.Ip, tipo = p.Tipo }),
            };
            return JsonSerializer.SerializeToUtf8Bytes(x, Ui.Json);
        }

        /// <summary>Os IPs desta máquina, marcados <c>cabo</c> ou <c>wifi</c>. Outras placas, virtuais e
        /// APIPA (169.254.*) ficam de fora.</summary>
        public static List<(string Ip, string Tipo, IPAddress Mascara)> MinhasPlacas()
        {
            var r = new List<(string, string, IPAddress)>();
            NetworkInterface[] todas;
            // If enumeration fails, the list is empty, the announcement carries no ips, and
            // receivers fall back to the packet's source address.
            try { todas = NetworkInterface.GetAllNetworkInterfaces(); } catch { return r; }

            foreach (var nic in todas)
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // Description and name are lowercased together so that Virtuais can match by
                // substring.
                var nome = (nic.Description + " " + nic.Name).ToLowerInvariant();

                // Only Wi-Fi and Ethernet variants get a type. Any other kind gets an empty string
                // and is skipped.
                var tipo = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi"
                         : nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                           or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet ? "cabo"
                         : "";

                if (tipo == "") continue;
                // Substring match: an adapter described as "Hyper-V Virtual Ethernet Adapter" is
                // dropped by "virtual".
                if (Virtuais.Any(nome.Contains)) continue;

                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (ua.IPv4Mask == null) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 169 && b[1] == 254) continue;
                    r.Add((ua.Address.ToString(), tipo, ua.IPv4Mask));
                }
            }
            return r;
        }

        static readonly string[] Virtuais =
            "virtual,vpn,radmin,hyper-v,vmware,virtualbox,tap-,tun,wireguard,zerotier,tailscale,bluetooth,loopback,miniport,npcap,vethernet,hamachi"
            .Split(',');

        /// <summary>Este endereço cai na MESMA rede de alguma placa minha?</summary>
        static bool MesmaRede(string ip, List<(string Ip, string Tipo, IPAddress Mascara)> minhas)
        {
            // An unparsable address never counts as the same network.
            if (!IPAddress.TryParse(ip, out var o)) return false;
            var b = o.GetAddressBytes();
            foreach (var (mip, _, mask) in minhas)
            {
                var a = IPAddress.Parse(mip).GetAddressBytes();
                var mk = mask.GetAddressBytes();
                bool igual = true;
                for (int i = 0; i < 4; i++)
                    if ((b[i] & mk[i]) != (a[i] & mk[i])) { igual = false; break; }
                if (igual) return true;
            }
            return false;
        }

        /// <summary>
        /// Melhor IP para falar com este par: o do cabo se estiver na mesma rede que algum dos meus,
        /// depois wifi, senão o IP de onde o UDP chegou.
        /// Pares antigos que ainda nao mandam <c>ips</c> caem em <c>Ip</c>, como sempre foi.
        /// </summary>
        public static string MelhorIp(Visto v)
        {
            // Reads the local interfaces again on every call, which means once per received
            // packet.
            var minhas = MinhasPlacas();

            // Every announced cable address is tried before any Wi-Fi one. Within a type,
            // announcement order decides.
            foreach (var t in new[] { "cabo", "wifi" })
                foreach (var p in v.Ips)
                    if (p.Tipo == t && MesmaRede(p.Ip, minhas)) return p.Ip;

            // v.Ip here is still the source address of the UDP packet.
            return v.Ip;
        }

        /// <summary>O tipo ("cabo"/"wifi") do IP escolhido, entre os que o par anunciou.</summary>
        public static string TipoDoIp(Visto v, string ip) =>
            v?.Ips.FirstOrDefault(p => p.Ip == ip)?.Tipo;

        static IEnumerable<IPEndPoint> Destinos(int porta)
        {
            // The limited broadcast is yielded first, so it is sent even if interface enumeration
            // fails.
            yield return new IPEndPoint(IPAddress.Broadcast, porta);
            NetworkInterface[] todas;
            try { todas = NetworkInterface.GetAllNetworkInterfaces(); } catch { yield break; }

            foreach (var nic in todas)
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                // Unlike MinhasPlacas, this does not filter virtual adapters by name, so they also
                // receive directed broadcasts.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (ua.IPv4Mask == null) continue;
                    var ip = ua.Address.GetAddressBytes();
                    var mask = ua.IPv4Mask.GetAddressBytes();
                    var brd = new byte[4];
                    for (int i = 0; i < 4; i++)
                        brd[i] = (byte)(ip[i] | ~mask[i]);
                    yield return new IPEndPoint(new IPAddress(brd), porta);
                }
            }
        }

        void LacoAnunciar()
        {
            int n = 0;
            while (true)
            {
                try
                {
                    var buf = Anuncio();
                    // Extra endpoints from Vizinhos receive the same packet after all the
                    // broadcast addresses.
                    foreach (var dest in Destinos(m.Op.PortaDescoberta).Concat(m.Op.Vizinhos))
                    {
                        // Each send failure is swallowed so one unreachable destination does not
                        // stop the rest.
                        try { udp.Send(buf, buf.Length, dest); } catch { }
                    }
                }
                catch (Exception ex) { Ui.Log("anunciar: " + ex.Message); }

                // sumir
                var agora = Environment.TickCount64;
                bool mudou = false;
                foreach (var (id, v) in vistos)
                {
                    // 6000 ms is four announce periods. TryRemove succeeds only if the entry is
                    // still there, so a concurrent removal is not counted twice.
                    if (agora - v.Quando > 6000 && vistos.TryRemove(id, out _)) mudou = true;
                }
                if (mudou) m.EmitirEstado();

                // a cada 20 voltas manda o estado inteiro de novo, por confiabilidade
                if (++n % 20 == 0) m.EmitirEstado();

                // With this pause, the forced EmitirEstado on every 20th loop happens roughly
                // every 30 s.
                Thread.Sleep(1500);
            }
        }

        void LacoOuvir()
        {
            // Receive overwrites ep with each sender's endpoint.
            var ep = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                try
                {
                    var dados = udp.Receive(ref ep);
                    var j = JsonNode.Parse(dados);
                    // Packets that are not JSON throw in Parse and are logged by the generic catch
                    // below.
                    if (j == null || (string)j["t"] != "obviro") continue;

                    var id = (string)j["id"];
                    // Skips this machine's own announcements, which come back through the
                    // broadcast.
                    if (string.IsNullOrEmpty(id) || id == m.Cfg.Id) continue;

                    // MapToIPv4 turns a possible IPv4-mapped IPv6 sender into a dotted IPv4
                    // string.
                    var origem = ep.Address.MapToIPv4().ToString();
                    var novo = new Visto
                    {
                        Id = id,
                        Nome = (string)j["nome"] ?? "?",
                        Ip = origem,
                        Porta = (int?)j["porta"] ?? 47632,
                        ParDele = (string)j["par"],
                        Ips = j["ips"] != null
                            ? JsonSerializer.Deserialize<List<IpPlaca>>(j["ips"], Ui.Json) ?? new()
                            : new(),
                        Quando = Environment.TickCount64,
                    };
                    // Replaces the packet source with an announced address on one of my networks,
                    // if there is one.
                    novo.Ip = MelhorIp(novo);   // corrige o possível mau-trato do anúncio
                    vistos.TryGetValue(id, out var antigo);

                    // não desce de IP por causa do mesmo pacote em outra rota
                    if (antigo != null && antigo.Ip != novo.Ip && Prioridade(antigo.Ip) < Prioridade(novo.Ip)
                        && Environment.TickCount64 - antigo.Quando < 4000)
                        novo.Ip = antigo.Ip;

                    // Only a new peer or a change of IP, name or pair triggers EmitirEstado.
                    // Changes to Porta or Ips alone do not.
                    bool chegou = antigo == null
                               || antigo.Ip != novo.Ip || antigo.Nome != novo.Nome || antigo.ParDele != novo.ParDele;

                    // Pares antigos nao mandam "ips": segura o que ja sabiamos.
                    novo.Ips = novo.Ips.Count > 0 ? novo.Ips : antigo?.Ips ?? new();

                    // The whole entry is replaced, which also refreshes Quando for the expiry
                    // check.
                    vistos[id] = novo;

                    // Called on every packet from the pair, even when its IP has not changed.
                    if (id == m.Cfg.Par?.Id) m.ParVistoEm(novo.Ip);
                    if (chegou) m.EmitirEstado();
                }
                catch (SocketException) { }
                catch (Exception ex) { Ui.Log("descoberta: " + ex.Message); }
            }
        }

        /// <summary>
        /// Lower is preferred: 192.168/16 gives 0, 10/8 and 172.16/12 give 1, loopback gives 3, any
        /// other address gives 2, and an unparsable string gives 9.
        /// </summary>
        public static int Prioridade(string ip)
        {
            if (!IPAddress.TryParse(ip, out var a)) return 9;
            var b = a.GetAddressBytes();
            if (b[0] == 192 && b[1] == 168) return 0;
            if (b[0] == 10) return 1;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return 1;
            if (b[0] == 127) return 3;
            return 2;
        }
    }
}
