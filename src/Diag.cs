namespace Obviro.Motor;

using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Diagnóstico do motor em uso real: o que acontece DENTRO do motor, contado na própria fonte.
/// Cada foto devolve os contadores desde a anterior e os zera.
///
/// Custo por movimento: incrementos Interlocked e um Stopwatch por mensagem.
/// </summary>
static class Diag
{
    static readonly object trava = new object();
    static long inicio = Stopwatch.GetTimestamp();
    static readonly Process proc = Process.GetCurrentProcess();
    static TimeSpan cpuAntes = proc.TotalProcessorTime;
    static readonly int[] gcAntes = new int[3];

    // Movimentos do dono
    public static long MovGancho;        // no gancho (hook), antes de entrar na fila
    public static long MovEnviado;       // mandados ao dono (cursor ou roda)
    public static long GanchoLento;      // processamento lento no gancho
    public static long GanchoMaxTicks;
    // Na máquina que aplica (o alvo)
    public static long MovRecebido;
    public static long MovInjetado;      // movimentos injetados
    public static long MovDescartado;
    public static long InjecaoMaxTicks;
    public static long InjecaoTotalTicks;
    public static long FilaMaxTicks;     // a mais velha que ainda não entrou

    // Eco do cursor: ida e volta da ordem de conferir.
    static double ecoSoma, ecoMax;
    static int ecoN;
    public static double RttMax;
    public static bool SemEcoQos;

    public static double Ms(long ticks)
    {
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    public static void Maximo(ref long alvo, long valor)
    {
        long anterior;
        // Lock-free maximum: retries only while the new value is still larger, so a concurrent
        // writer with a bigger value wins and the loop ends without writing.
        while (valor > (anterior = Volatile.Read(ref alvo))
            && Interlocked.CompareExchange(ref alvo, valor, anterior) != anterior)
        {
        }
    }

    public static void Eco(double ms)
    {
        // EcoUltimo is set inside the lock but is never reset by a snapshot.
        lock (trava) { ecoSoma += ms; ecoN++; if (ms > ecoMax) ecoMax = ms; EcoUltimo = ms; }
    }

    // Última ida e volta, sem zerar.
    public static double EcoUltimo = -1;

    public static double? EcoMedio()
    {
        lock (trava) { return ecoN <= 0 ? null : Math.Round(ecoSoma / ecoN, 2); }
    }

    public static object Foto()
    {
        long agora = Stopwatch.GetTimestamp();
        // Floor of 1 ms avoids dividing by zero when two snapshots come back to back; rates are
        // per second over the real interval.
        double seg = Math.Max(Ms(agora - inicio) / 1000.0, 0.001);
        // Snapshots are expected from one caller at a time; inicio, cpuAntes and gcAntes are
        // updated outside the lock.
        inicio = agora;

        double ecoMedio0, ecoMax0;
        int n;
        lock (trava)
        {
            // -1 marks "no echo samples" and is turned into null below, so a true 0 ms average is
            // not lost.
            ecoMedio0 = ecoN > 0 ? ecoSoma / ecoN : -1;
            ecoMax0 = ecoMax;
            n = ecoN;
            ecoSoma = ecoMax = 0;
            ecoN = 0;
        }

        // Taken before the object is built because the same count feeds both the rate and the mean
        // injection time.
        long inj = Interlocked.Exchange(ref MovInjetado, 0);
        long injTotal = Interlocked.Exchange(ref InjecaoTotalTicks, 0);

        proc.Refresh();
        TimeSpan cpu = proc.TotalProcessorTime;
        // Share of all cores: 500 ms of CPU over 1 s on 4 cores gives 12.5%.
        double cpuPct = (cpu - cpuAntes).TotalMilliseconds / (seg * 1000.0 * Environment.ProcessorCount) * 100.0;
        cpuAntes = cpu;

        var gc = new int[3];
        // Collection counts only grow, so each generation reports the difference since the
        // previous snapshot.
        for (int g = 0; g < 3; g++) { int c = GC.CollectionCount(g); gc[g] = c - gcAntes[g]; gcAntes[g] = c; }

        var pwr = System.Windows.Forms.SystemInformation.PowerStatus;

        return new
        {
            seg = Math.Round(seg, 2),
            movGanchoSeg = Math.Round(Interlocked.Exchange(ref MovGancho, 0) / seg),
            movEnviadoSeg = Math.Round(Interlocked.Exchange(ref MovEnviado, 0) / seg),
            ganchoLento = Interlocked.Exchange(ref GanchoLento, 0),
            ganchoMaxMs = Math.Round(Ms(Interlocked.Exchange(ref GanchoMaxTicks, 0)), 2),
            movRecebidoSeg = Math.Round(Interlocked.Exchange(ref MovRecebido, 0) / seg),
            movInjetadoSeg = Math.Round(inj / seg),
            movDescartado = Interlocked.Exchange(ref MovDescartado, 0),
            injetarMedioMs = inj > 0 ? (double?)Math.Round(Ms(injTotal) / inj, 3) : null,
            injetarMaxMs = Math.Round(Ms(Interlocked.Exchange(ref InjecaoMaxTicks, 0)), 2),
            filaMaxMs = Math.Round(Ms(Interlocked.Exchange(ref FilaMaxTicks, 0)), 2),
            ecoAmostras = n,
            ecoMedioMs = ecoMedio0 >= 0 ? (double?)Math.Round(ecoMedio0, 2) : null,
            ecoMaxMs = n > 0 ? (double?)Math.Round(ecoMax0, 2) : null,
            ecoRttMaxMs = Math.Round(Interlocked.Exchange(ref RttMax, 0), 2),
            cpuPct = Math.Round(cpuPct, 1),
            gc,
            semEcoQos = SemEcoQos,
            cursorDireto = Entrada.CursorDireto,
            bateria = pwr.PowerLineStatus.ToString(),
            bateriaPct = Math.Round(pwr.BatteryLifePercent * 100),
        };
    }
}
