namespace Obviro.Motor;

using System.Diagnostics;
using System.Runtime;
using System.Text;

// Ponto de entrada. Os comandos chegam pelo stdin, uma linha por comando; quando o stdin fecha, o motor encerra.
internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Test and registration switches run and exit before option parsing, without starting the
        // engine.
        if (args.Contains("--teste-som")) return TesteSom.Rodar();
        if (args.Contains("--teste-som-hd")) return TesteSom.RodarHd();
        if (args.Contains("--teste-eq")) return Equalizador.Testar();
        if (args.Contains("--teste-saida2")) return TesteSom.RodarSaida2();
        if (args.Contains("--teste-bt")) return BluetoothBoost.Testar();
        int ri = Array.IndexOf(args, "--registrar-camera");
        // --registrar-camera without a following argument falls through to a normal start.
        if (ri >= 0 && ri + 1 < args.Length) return CameraVirtual.Registrar(args[ri + 1]);
        if (args.Contains("--remover-camera")) return CameraVirtual.RemoverRegistro();
        if (args.Contains("--teste-camera")) return TesteCamera.Rodar(args);
        Opcoes op;
        try { op = Opcoes.Ler(args); }
        catch (Exception e) { Ui.Log(e.Message); Thread.Sleep(200); return 2; }
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        if (!op.SemEntrada) Cursores.Restaurar(); // deixa o cursor do sistema, caso a execução anterior tenha caído
        // Caiu de qualquer jeito: devolve o cursor do sistema.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => {
            if (!op.SemEntrada) Cursores.Restaurar();
            Ui.Log("erro fatal: " + e.ExceptionObject);
            Thread.Sleep(300); // dá tempo do stderr do pipe chegar
        };
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        Diag.SemEcoQos = NativeMethods.SemEconomiaNoProcesso();
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
        // Cria o HWND na thread de mensagens.
        var apoio = new Control();
        apoio.CreateControl();
        // Reading Handle forces the window to be created now, on the thread that later runs
        // Application.Run.
        _ = apoio.Handle;
        Motor? motor = null;
        try { motor = new Motor(op, apoio); motor.Iniciar(); }
        catch (Exception e) { Ui.Enviar(new { t = "falha", msg = e.Message, detalhe = e.ToString() }); Thread.Sleep(300); return 1; }
        // Reading stdin blocks, so it runs off the main thread, which must keep pumping messages.
        // Commands run one at a time, in arrival order.
        new Thread(() => {
            try {
                using var leitor = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                string? linha;
                while ((linha = leitor.ReadLine()) != null)
                    motor.Comando(linha);
            } catch { }
            // Reached both when stdin closes and when reading throws.
            motor.Encerrar();
        }) { IsBackground = true, Name = "stdin" }.Start();
        Application.Run();
        // Runs only after the message loop ends, which is the normal shutdown path.
        if (!op.SemEntrada) Cursores.Restaurar();
        return 0;
    }
}
