namespace Obviro.Motor;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Mouse e teclado através da borda: as telas daqui, os elos com as do outro, os ganchos que
/// levam a entrada para lá e a injeção do que chega de lá.
/// </summary>
sealed class Entrada
{
    public enum Modo { Local, Controlando, Controlado }

    /// <summary>Movimentos aplicados com SetCursorPos porque o SendInput foi bloqueado.</summary>
    public static bool CursorDireto { get; private set; }

    public Tela[] Telas { get; private set; }
    public Modo Onde { get; private set; }

    readonly Motor m;
    readonly bool semEntrada;
    readonly object trava = new();
    readonly N.HookProc procMouse, procTeclado;
    nint ganchoMouse, ganchoTeclado;
    Janela? janela;

    Conexao? conexao;
    Tela[] telasLa = [];
    List<(Tela Aqui, Tela La)> elos = new();
    int dx, dy, resistencia = 25, empurrao;
    (int X, int Y) pos;             // o cursor lá, nas coordenadas daqui
    (int X, int Y)? absoluto;
    int botoesLa;                    // botões descidos lá, por este lado

    readonly record struct Pedido(byte Tipo, int A, int B, int C, long Marca, Action? Volta);
    const byte SOLTAR = 0;
    readonly ConcurrentQueue<Pedido> fila = new();
    readonly AutoResetEvent sinal = new(false);
    // só a thread da injeção mexe nestes
    readonly Dictionary<int, (int Scan, int Bits)> teclas = new();
    int botoesDescidos;

    public Entrada(Motor m, bool semEntrada)
    {
        this.m = m;
        this.semEntrada = semEntrada;
        procMouse = GanchoMouse;
        procTeclado = GanchoTeclado;
        Telas = LerTelas();
    }

    public unsafe void Iniciar()
    {
        janela = new Janela(this);
        if (semEntrada) return;
        var mod = N.GetModuleHandle(null!);
        ganchoMouse = N.SetWindowsHookEx(N.WH_MOUSE_LL, procMouse, mod, 0);
        ganchoTeclado = N.SetWindowsHookEx(N.WH_KEYBOARD_LL, procTeclado, mod, 0);
        // mouse (página 1, uso 2) mesmo sem foco: o movimento relativo chega mesmo com o cursor parado na borda
        var rid = new N.RAWINPUTDEVICE { usUsagePage = 1, usUsage = 2, dwFlags = N.RIDEV_INPUTSINK, hwndTarget = janela.Handle };
        if (ganchoMouse == 0 || ganchoTeclado == 0 || !N.RegisterRawInputDevices(&rid, 1, (uint)sizeof(N.RAWINPUTDEVICE)))
            Ui.Log("entrada: ganchos ou raw input falharam (" + Marshal.GetLastWin32Error() + ")");
        new Thread(Injetar) { IsBackground = true, Name = "entrada-injecao", Priority = ThreadPriority.Highest }.Start();
    }

    public void Parar()
    {
        lock (trava) Terminar();
        if (ganchoMouse != 0) N.UnhookWindowsHookEx(ganchoMouse);
        if (ganchoTeclado != 0) N.UnhookWindowsHookEx(ganchoTeclado);
        ganchoMouse = ganchoTeclado = 0;
    }

    public void DefinirResistencia(int r) => resistencia = r;

    public void DefinirPar(Conexao? c, Tela[]? telasDoPar, int dx, int dy, List<string>? desligadas = null)
    {
        lock (trava)
        {
            conexao = c;
            // o cursor lá segue no mesmo ponto dele
            pos = (pos.X + dx - this.dx, pos.Y + dy - this.dy);
            this.dx = dx;
            this.dy = dy;
            telasLa = c == null || telasDoPar == null ? [] : Postas(telasDoPar, dx, dy);
            elos = Elos(Telas, telasLa, desligadas);
            if (c == null) Terminar();
        }
    }

    public void SessaoTrancada()
    {
        lock (trava) Largar();
    }

    // ----- o par -----

    public void AoEntrar(int x, int y)
    {
        lock (trava)
        {
            Terminar();
            if (!semEntrada) N.SetCursorPos(x, y);
            Ir(Modo.Controlado);
        }
    }

    public void AoSair()
    {
        lock (trava) if (Onde == Modo.Controlado) Terminar();
    }

    public void AoAssumi()
    {
        lock (trava) if (Onde == Modo.Controlando) Terminar();
    }

    public void ReceberMover(int x, int y)
    {
        Interlocked.Increment(ref Diag.MovRecebido);
        Por(Conexao.T_MOVER, x, y);
    }

    public void ReceberBotao(int botao, bool desceu) => Por(Conexao.T_BOTAO, botao, desceu ? 1 : 0);
    public void ReceberRoda(int delta, bool horizontal) => Por(Conexao.T_RODA, delta, horizontal ? 1 : 0);
    public void ReceberTecla(int vk, int scan, int flags) => Por(Conexao.T_TECLA, vk, scan, flags);

    /// <summary>A volta do eco sai depois das injeções que chegaram antes dele.</summary>
    public void ReceberEco(Action volta)
    {
        if (semEntrada) volta();
        else Enfileirar(new Pedido(Conexao.T_ECO, 0, 0, 0, Stopwatch.GetTimestamp(), volta));
    }

    /// <summary>Depuração pelo painel: manda ao par o que o controle mandaria.</summary>
    public void Teste(string o, int a, int b)
    {
        var c = conexao;
        if (c == null) return;
        switch (o)
        {
            case "mover": c.Mover(a, b); break;
            case "botao": c.Botao(a, b != 0); break;
            case "roda": c.Roda(a, b != 0); break;
            case "tecla": c.Tecla(a, 0, b); break;
            case "entrar": lock (trava) { Terminar(); Cruzar(a + dx, b + dy); } break;
            case "sair": lock (trava) Largar(); break;
        }
    }

    // ----- modos (sob a trava) -----

    void Ir(Modo novo)
    {
        if (Onde == novo) return;
        Onde = novo;
        // fora dos ganchos: o painel não segura a thread de mensagens
        ThreadPool.QueueUserWorkItem(_ => m.MudouOnde());
    }

    // O ponto (x, y) já está numa tela de lá, nas coordenadas daqui.
    void Cruzar(int x, int y)
    {
        pos = (x, y);
        int lx = x - dx, ly = y - dy;
        conexao!.Json(new { t = "entrar", x = lx, y = ly });
        var frente = N.GetForegroundWindow();
        if ((N.GetAsyncKeyState(0x01) < 0 || N.GetAsyncKeyState(0x02) < 0) && Aba.JanelaDoChrome(frente) && Aba.EmArrasto(frente))
            m.AbaArrastada(lx, ly);
        if (!semEntrada) Cursores.Esconder();
        Ir(Modo.Controlando);
    }

    // Voltou por um elo: o cursor reaparece no ponto daqui.
    void Voltar(int x, int y)
    {
        if (botoesLa != 0) conexao!.Json(new { t = "arrastou-para-fora", x, y });
        conexao!.Json(new { t = "sair" });
        if (!semEntrada) N.SetCursorPos(x, y);
        Terminar();
    }

    // Termina avisando o par: quem controlava sai, quem era controlado assume.
    void Largar()
    {
        if (Onde != Modo.Local) conexao?.Json(new { t = Onde == Modo.Controlando ? "sair" : "assumi" });
        Terminar();
    }

    // De volta ao local: o cursor reaparece; o que foi injetado e segue descido é solto.
    void Terminar()
    {
        if (!semEntrada && Onde == Modo.Controlando) Cursores.Restaurar();
        if (!semEntrada && Onde == Modo.Controlado) Enfileirar(new Pedido(SOLTAR, 0, 0, 0, Stopwatch.GetTimestamp(), null));
        botoesLa = 0;
        empurrao = 0;
        Ir(Modo.Local);
    }

    // ----- movimento relativo (raw input, na thread de mensagens) -----

    unsafe void Bruto(nint l)
    {
        byte* b = stackalloc byte[64];
        uint tam = 64;
        int cab = 8 + 2 * IntPtr.Size; // RAWINPUTHEADER: dwType, dwSize, hDevice, wParam
        if (N.GetRawInputData(l, N.RID_INPUT, b, ref tam, (uint)cab) == uint.MaxValue) return;
        // RAWMOUSE: usFlags em 0, lLastX em 12, lLastY em 16
        byte* r = b + cab;
        // sem aparelho e absoluto é o nosso SendInput (InjetarMover); o touchpad vem sem aparelho, mas relativo
        if (*(uint*)b != N.RIM_TYPEMOUSE || *(nint*)(b + 8) == 0 && (*(ushort*)r & N.MOUSE_MOVE_ABSOLUTE) != 0) return;
        int mx = *(int*)(r + 12), my = *(int*)(r + 16);
        if ((*(ushort*)r & N.MOUSE_MOVE_ABSOLUTE) != 0)
        {
            // tablete, área de trabalho remota: 0..65535 sobre a mesa; vale a diferença
            var v = Mesa(Telas);
            int ax = (int)((long)mx * v.W / 65536), ay = (int)((long)my * v.H / 65536);
            (mx, my) = absoluto is { } a ? (ax - a.X, ay - a.Y) : (0, 0);
            absoluto = (ax, ay);
        }
        if (mx == 0 && my == 0) return;
        lock (trava)
        {
            if (Onde == Modo.Local) Empurrar(mx, my);
            else if (Onde == Modo.Controlando) Seguir(mx, my);
        }
    }

    void Empurrar(int mx, int my)
    {
        if (conexao == null || elos.Count == 0) return;
        N.GetCursorPos(out var p);
        if (Atravessar(elos, true, p.X, p.Y, mx, my) is not { } o) { empurrao = 0; return; }
        empurrao += o.X != p.X ? Math.Abs(mx) : Math.Abs(my);
        if (empurrao > resistencia) Cruzar(o.X, o.Y);
    }

    void Seguir(int mx, int my)
    {
        var (x, y, voltou) = Andar(telasLa, elos, pos.X, pos.Y, mx, my);
        if (voltou) { Voltar(x, y); return; }
        pos = (x, y);
        conexao!.Mover(x - dx, y - dy);
    }

    // ----- ganchos (thread de mensagens; o injetado passa intacto) -----

    unsafe nint GanchoMouse(int codigo, nint w, nint l)
    {
        var d = (N.MSLLHOOKSTRUCT*)l;
        if (codigo >= 0 && (d->flags & N.LLMHF_INJECTED) == 0)
        {
            long t0 = Stopwatch.GetTimestamp();
            bool comer = Mouse((int)w, d->mouseData);
            Medir(t0);
            if (comer) return 1;
        }
        return N.CallNextHookEx(0, codigo, w, l);
    }

    unsafe nint GanchoTeclado(int codigo, nint w, nint l)
    {
        var k = (N.KBDLLHOOKSTRUCT*)l;
        if (codigo >= 0 && (k->flags & N.LLKHF_INJECTED) == 0)
        {
            long t0 = Stopwatch.GetTimestamp();
            bool comer = Teclado((int)k->vkCode, (int)k->scanCode, (int)(k->flags & (N.LLKHF_EXTENDED | N.LLKHF_UP)));
            Medir(t0);
            if (comer) return 1;
        }
        return N.CallNextHookEx(0, codigo, w, l);
    }

    static void Medir(long t0)
    {
        long t = Stopwatch.GetTimestamp() - t0;
        Diag.Maximo(ref Diag.GanchoMaxTicks, t);
        if (t > Stopwatch.Frequency / 1000) Interlocked.Increment(ref Diag.GanchoLento);
    }

    static readonly int[] vkDoBotao = { 0x01, 0x02, 0x04, 0x05, 0x06 };

    // true: fica com o evento (não chega a este computador).
    bool Mouse(int msg, uint dado)
    {
        if (msg == N.WM_MOUSEMOVE) Interlocked.Increment(ref Diag.MovGancho);
        lock (trava)
        {
            if (Onde == Modo.Controlado) { Largar(); return false; }
            if (Onde != Modo.Controlando) return false;
            int b;
            switch (msg)
            {
                case N.WM_MOUSEMOVE: return true; // o cursor fica parado; o movimento vem do raw input
                case N.WM_MOUSEWHEEL: case N.WM_MOUSEHWHEEL:
                    conexao!.Roda((short)(dado >> 16), msg == N.WM_MOUSEHWHEEL);
                    return true;
                case N.WM_LBUTTONDOWN: case N.WM_LBUTTONUP: b = 0; break;
                case N.WM_RBUTTONDOWN: case N.WM_RBUTTONUP: b = 1; break;
                case N.WM_MBUTTONDOWN: case N.WM_MBUTTONUP: b = 2; break;
                case N.WM_XBUTTONDOWN: case N.WM_XBUTTONUP: b = 2 + (int)(dado >> 16); break;
                default: return false;
            }
            // O estado assíncrono ainda não conta este evento: descido é o que desceu aqui antes de
            // cruzar, e é aqui que ele sobe.
            if (N.GetAsyncKeyState(vkDoBotao[b]) < 0) return false;
            bool desceu = msg is N.WM_LBUTTONDOWN or N.WM_RBUTTONDOWN or N.WM_MBUTTONDOWN or N.WM_XBUTTONDOWN;
            botoesLa = desceu ? botoesLa | 1 << b : botoesLa & ~(1 << b);
            conexao!.Botao(b, desceu);
            return true;
        }
    }

    bool Teclado(int vk, int scan, int bits)
    {
        lock (trava)
        {
            if (Onde == Modo.Controlado) { Largar(); return false; }
            if (Onde != Modo.Controlando || N.GetAsyncKeyState(vk) < 0) return false;
            conexao!.Tecla(vk, scan, bits);
            return true;
        }
    }

    // ----- injeção (uma thread, em ordem) -----

    void Por(byte tipo, int a, int b, int c = 0)
    {
        if (semEntrada || Onde != Modo.Controlado) return;
        Enfileirar(new Pedido(tipo, a, b, c, Stopwatch.GetTimestamp(), null));
    }

    void Enfileirar(in Pedido p)
    {
        fila.Enqueue(p);
        sinal.Set();
    }

    void Injetar()
    {
        N.SemEconomiaNaThread();
        while (true)
        {
            sinal.WaitOne();
            while (fila.TryDequeue(out var p))
            {
                Diag.Maximo(ref Diag.FilaMaxTicks, Stopwatch.GetTimestamp() - p.Marca);
                switch (p.Tipo)
                {
                    case Conexao.T_MOVER:
                        // outro movimento logo atrás já o ultrapassou
                        if (fila.TryPeek(out var prox) && prox.Tipo == Conexao.T_MOVER) Interlocked.Increment(ref Diag.MovDescartado);
                        else InjetarMover(p.A, p.B);
                        break;
                    case Conexao.T_BOTAO: InjetarBotao(p.A, p.B != 0); break;
                    case Conexao.T_RODA: InjetarMouse(p.B != 0 ? N.MOUSEEVENTF_HWHEEL : N.MOUSEEVENTF_WHEEL, (uint)p.A); break;
                    case Conexao.T_TECLA: InjetarTecla(p.A, p.B, p.C); break;
                    case Conexao.T_ECO: p.Volta!(); break;
                    case SOLTAR:
                        foreach (var (vk, (scan, bits)) in teclas.ToArray()) InjetarTecla(vk, scan, bits | (int)N.LLKHF_UP);
                        for (int b = 0; b < 5; b++) if ((botoesDescidos & 1 << b) != 0) InjetarBotao(b, false);
                        break;
                }
            }
        }
    }

    unsafe void InjetarMover(int x, int y)
    {
        // absoluto na mesa virtual: 0..65535 de ponta a ponta
        var v = Mesa(Telas);
        var e = new N.INPUT { type = N.INPUT_MOUSE };
        e.Union.MouseInput.dx = (int)(((long)(x - v.X) * 65536 + v.W - 1) / v.W);
        e.Union.MouseInput.dy = (int)(((long)(y - v.Y) * 65536 + v.H - 1) / v.H);
        e.Union.MouseInput.dwFlags = N.MOUSEEVENTF_MOVE | N.MOUSEEVENTF_ABSOLUTE | N.MOUSEEVENTF_VIRTUALDESK | N.MOUSEEVENTF_MOVE_NOCOALESCE;
        long t0 = Stopwatch.GetTimestamp();
        bool direto = N.SendInput(1, &e, sizeof(N.INPUT)) == 0;
        if (direto) N.SetCursorPos(x, y);
        CursorDireto = direto;
        long t = Stopwatch.GetTimestamp() - t0;
        Interlocked.Increment(ref Diag.MovInjetado);
        Interlocked.Add(ref Diag.InjecaoTotalTicks, t);
        Diag.Maximo(ref Diag.InjecaoMaxTicks, t);
    }

    void InjetarBotao(int b, bool desceu)
    {
        // esquerdo, direito, meio: DOWN e UP vizinhos (2/4, 8/16, 32/64); X1 e X2 levam o número no dado
        if (b < 3) InjetarMouse((desceu ? 2u : 4u) << (2 * b), 0);
        else InjetarMouse(desceu ? N.MOUSEEVENTF_XDOWN : N.MOUSEEVENTF_XUP, (uint)(b - 2));
        botoesDescidos = desceu ? botoesDescidos | 1 << b : botoesDescidos & ~(1 << b);
    }

    static unsafe void InjetarMouse(uint flags, uint dado)
    {
        var e = new N.INPUT { type = N.INPUT_MOUSE };
        e.Union.MouseInput.dwFlags = flags;
        e.Union.MouseInput.mouseData = dado;
        N.SendInput(1, &e, sizeof(N.INPUT));
    }

    unsafe void InjetarTecla(int vk, int scan, int bits)
    {
        bool subiu = ((uint)bits & N.LLKHF_UP) != 0;
        var e = new N.INPUT { type = N.INPUT_KEYBOARD };
        e.Union.KeyboardInput.wVk = (ushort)vk;
        e.Union.KeyboardInput.wScan = (ushort)scan;
        e.Union.KeyboardInput.dwFlags = (((uint)bits & N.LLKHF_EXTENDED) != 0 ? N.KEYEVENTF_EXTENDEDKEY : 0) | (subiu ? N.KEYEVENTF_KEYUP : 0);
        N.SendInput(1, &e, sizeof(N.INPUT));
        if (subiu) teclas.Remove(vk);
        else teclas[vk] = (scan, bits);
    }

    // ----- telas e geometria -----

    static Tela[] LerTelas()
    {
        var r = new List<Tela>();
        N.EnumDisplayMonitors(0, 0, (h, _, _, _) =>
        {
            var i = new N.MONITORINFOEX { cbSize = Marshal.SizeOf<N.MONITORINFOEX>() };
            if (!N.GetMonitorInfo(h, ref i)) return true;
            double escala = N.GetDpiForMonitor(h, 0, out uint dpi, out _) == 0 ? dpi / 96.0 : 1.0; // MDT_EFFECTIVE_DPI
            r.Add(new Tela
            {
                Nome = i.szDevice,
                X = i.rcMonitor.Left,
                Y = i.rcMonitor.Top,
                W = i.rcMonitor.Right - i.rcMonitor.Left,
                H = i.rcMonitor.Bottom - i.rcMonitor.Top,
                Primaria = (i.dwFlags & 1) != 0, // MONITORINFOF_PRIMARY
                Escala = escala,
            });
            return true;
        }, 0);
        return r.ToArray();
    }

    static Ret Mesa(Tela[] ts)
    {
        int x = ts.Min(t => t.X), y = ts.Min(t => t.Y);
        return new Ret(x, y, ts.Max(t => t.X + t.W) - x, ts.Max(t => t.Y + t.H) - y);
    }

    /// <summary>As telas do outro deslocadas por (dx, dy): nas coordenadas daqui.</summary>
    internal static Tela[] Postas(Tela[] dele, int dx, int dy) =>
        dele.Select(t => new Tela { Nome = t.Nome, X = t.X + dx, Y = t.Y + dy, W = t.W, H = t.H }).ToArray();

    /// <summary>Os pares (daqui, de lá) cujas bordas se tocam, menos os desligados ("daqui|lá").</summary>
    internal static List<(Tela Aqui, Tela La)> Elos(Tela[] aqui, Tela[] la, ICollection<string>? desligadas)
    {
        var r = new List<(Tela, Tela)>();
        foreach (var a in aqui)
            foreach (var b in la)
            {
                Ret p = a.Ret, q = b.Ret;
                bool lado = (p.Direita == q.X || q.Direita == p.X) && p.Y < q.Baixo && q.Y < p.Baixo;
                bool cima = (p.Baixo == q.Y || q.Baixo == p.Y) && p.X < q.Direita && q.X < p.Direita;
                if ((lado || cima) && desligadas?.Contains(a.Nome + "|" + b.Nome) != true) r.Add((a, b));
            }
        return r;
    }

    /// <summary>
    /// Um pixel de (x, y) no sentido de (mx, my), primeiro em x e depois em y, que passa por um elo:
    /// o ponto do outro lado. ida: daqui para lá.
    /// </summary>
    internal static (int X, int Y)? Atravessar(List<(Tela Aqui, Tela La)> elos, bool ida, int x, int y, int mx, int my)
    {
        for (int eixo = 0; eixo < 2; eixo++)
        {
            int sx = eixo == 0 ? Math.Sign(mx) : 0, sy = eixo == 1 ? Math.Sign(my) : 0;
            if (sx == 0 && sy == 0) continue;
            foreach (var (a, b) in elos)
            {
                var (de, para) = ida ? (a, b) : (b, a);
                if (de.Ret.Contem(x, y) && para.Ret.Contem(x + sx, y + sy)) return (x + sx, y + sy);
            }
        }
        return null;
    }

    /// <summary>
    /// O cursor lá em (x, y) anda (mx, my): o novo ponto, preso às telas de lá, ou o ponto daqui
    /// se saiu por um elo.
    /// </summary>
    internal static (int X, int Y, bool Voltou) Andar(Tela[] la, List<(Tela Aqui, Tela La)> elos, int x, int y, int mx, int my)
    {
        int qx = x + mx, qy = y + my;
        if (la.Any(t => t.Ret.Contem(qx, qy))) return (qx, qy, false);
        var t = la.FirstOrDefault(t => t.Ret.Contem(x, y)) ?? la.FirstOrDefault();
        if (t == null) return (qx, qy, false);
        int cx = Math.Clamp(qx, t.X, t.X + t.W - 1), cy = Math.Clamp(qy, t.Y, t.Y + t.H - 1);
        if (Atravessar(elos, false, cx, cy, qx - cx, qy - cy) is { } v) return (v.X, v.Y, true);
        return (cx, cy, false);
    }

    // Janela escondida (de nível de topo, para receber WM_DISPLAYCHANGE) que recebe o raw input.
    sealed class Janela : NativeWindow
    {
        readonly Entrada e;

        public Janela(Entrada e)
        {
            this.e = e;
            CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref Message msg)
        {
            if (msg.Msg == N.WM_INPUT) e.Bruto(msg.LParam);
            else if (msg.Msg == N.WM_DISPLAYCHANGE)
            {
                e.Telas = LerTelas();
                e.m.TelasMudaram();
            }
            base.WndProc(ref msg);
        }
    }
}
