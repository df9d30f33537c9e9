using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Obviro.Motor;

/// <summary>
/// O laboratório: uma passada sobre o quadro, etapa a etapa, cada uma com o
/// seu cronômetro. O quadro chega em BGRA e sai em NV12 para o canal:
///
///   Ruído (CameraLuz)  -&gt;  IA (CameraIA)  -&gt;  Nivelar (CameraLuz)  -&gt;  Estilo (CameraEfeitos)  -&gt;  Escala + NV12 (CameraEscala)
/// </summary>
internal sealed class CameraProcesso : IDisposable
{
    public readonly CameraLuz Luz = new();
    public readonly CameraIA Ia = new();
    public readonly CameraEfeitos Efeitos = new();
    private readonly CameraEscala escala = new();

    // Fios dos laços paralelos de imagem: OBVIRO_CAMERA_FIOS, ou metade
    // dos núcleos (no mínimo 2).
    public static readonly ParallelOptions Paralelo = new()
    {
        MaxDegreeOfParallelism = int.TryParse(
            Environment.GetEnvironmentVariable("OBVIRO_CAMERA_FIOS"),
            out var f) && f > 0 ? f : Math.Max(2, Environment.ProcessorCount / 2)
    };

    /// <summary>
    /// Quanta limpeza o ruído pede: o ajuste manual, com reforço nos modos de
    /// pouca luz e contraluz e na ampliação máxima.
    /// </summary>
    public static double ForcaRuido(CameraAjustes aj)
    {
        double ruido = Math.Clamp(aj.Ruido, 0, 100) / 100.0;
        double intens = Math.Clamp(aj.Intensidade, 0, 100) / 100.0;
        // Low-light and backlight modes add noise cleanup in proportion to intensity, because
        // local gain boosts the noise in shadows.
        if (aj.Modo == "poucaLuz") ruido += 0.35 * intens;
        else if (aj.Modo == "contraluz") ruido += 0.2 * intens;
        if (aj.Ampliacao == "maxima") ruido += 0.1;
        return Math.Clamp(ruido, 0, 1);
    }

    /// <summary>
    /// Se o quadro precisa do rosto: qualquer modo de luz além do normal
    /// nivela pelo rosto, e alguns efeitos também o usam.
    /// </summary>
    public static bool PrecisaRosto(CameraAjustes aj) =>
        aj.Modo != "normal" || CameraEfeitos.PrecisaRosto(aj);

    public CameraIA.Rosto? Rosto;

    /// <summary>
    /// Liga a medida do tempo de processador por etapa, em <see cref="CpuEtapa"/>.
    /// </summary>
    public static bool MedirProcessador;

    /// <summary>Milissegundos do último quadro, por etapa.</summary>
    public double MsRuido, MsIa, MsLuz, MsEfeito, MsEscala;
    /// <summary>Milissegundos de processador (CPU) acumulados por etapa.</summary>
    public readonly double[] CpuEtapa = new double[5];
    private int etapa;
    private TimeSpan cpuAntes;

    public void Processar(byte[] bgra, int W, int H, CameraAjustes aj,
                          int L, int A, byte[] nv12)
    {
        long t = Stopwatch.GetTimestamp();
        // Setting etapa to 1 makes the first Ms call charge the noise stage. CPU time is counted
        // for the whole process, so other threads are included too.
        if (MedirProcessador) { cpuAntes = Process.GetCurrentProcess().TotalProcessorTime; etapa = 1; }
        Luz.LimparRuido(bgra, W, H, ForcaRuido(aj)); MsRuido = Ms(ref t);

        Rosto = PrecisaRosto(aj)
            ? Ia.AcharRosto(bgra, W, H)
            : null;
        float[]? pessoa = CameraEfeitos.PrecisaPessoa(aj)
            ? Ia.AcharPessoa(bgra, W, H)
            : null;
        // A máscara antiga não vale um quadro depois: desligado,
        // a memória sai junto com o motivo de usá-la
        if (pessoa is null) Ia.EsquecerPessoa();                             MsIa = Ms(ref t);

        Luz.Aplicar(bgra, W, H, aj, Rosto);                                MsLuz = Ms(ref t);
        Efeitos.Aplicar(bgra, W, H, aj, Rosto, pessoa);                  MsEfeito = Ms(ref t);

        // Saturação pedida pela cena + o que o ganho alimentado pelo rosto
        // lavou de cor: a correção de cor não pode sumir do quadro
        double saturacaoFinal = 1 + Math.Clamp(aj.Saturacao, -100, 100) / 100.0;
        // Extra saturation is added only above gain 1.05 and is capped at +10%. For example, gain
        // 2 gives 1 + 0.06.
        if (Luz.Ganho > 1.05)
            saturacaoFinal *= 1 + Math.Min(0.10, (Luz.Ganho - 1) * 0.06);

        escala.ParaNv12(bgra, W, H, aj, L, A, saturacaoFinal, nv12);        MsEscala = Ms(ref t);
    }

    /// <summary>
    /// Fecha uma etapa: devolve os milissegundos de parede desde <paramref name="t"/>
    /// e, com <see cref="MedirProcessador"/> ligado, soma à etapa que fechou o
    /// tempo de processador gasto desde a leitura anterior.
    /// </summary>
    private double Ms(ref long t)
    {
        if (MedirProcessador)
        {
            var cpu = Process.GetCurrentProcess().TotalProcessorTime;
            if (etapa > 0) CpuEtapa[etapa - 1] += (cpu - cpuAntes).TotalMilliseconds;
            cpuAntes = cpu;
            // Cycles 1→5→1. This assumes exactly five Ms calls per frame, matching the five slots
            // in CpuEtapa.
            etapa = etapa % 5 + 1;
        }
        long n = Stopwatch.GetTimestamp();
        double ms = (n - t) * 1000.0 / Stopwatch.Frequency;
        t = n;
        return ms;
    }
    public double MsTotal => MsRuido + MsIa + MsLuz + MsEfeito + MsEscala;

    public void Dispose() => Ia.Dispose();
}
