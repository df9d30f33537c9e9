/*
 * Applies a three-band tone control to an interleaved stereo float stream that it pulls from
 * another sample provider. Each Read first fills the buffer from the source and asks the delegate
 * for the current settings. It rebuilds coefficients only when the settings object or the sample
 * rate changes. Each sample is then scaled by the pre-gain and passed through the active biquads
 * in bass, mid, treble order. A static self-test feeds the same path with generated sines and
 * prints the measured response as JSON.
 */
using System.Globalization;
using NAudio.Wave;

namespace Obviro.Motor;

// EQ de 3 bandas: prateleira de graves, peaking de médios e prateleira de agudos
// (biquads RBJ, forma direta II transposta). dB → amplitude: 10^(dB/40).
// Estéreo entrelaçado; estado por banda e canal. Mudança de coef sem reset do
// estado, a não ser que mude o número de bandas ativas. Antes dos filtros, o
// sinal é atenuado pelo maior ganho positivo, para não saturar.
internal sealed class Equalizador(ISampleProvider fonte, Func<EqAjustes> atual) : ISampleProvider
{
    public WaveFormat WaveFormat => fonte.WaveFormat;

    // RBJ: 0 lowshelf, 1 peaking, 2 highshelf
    public enum Tipo { Graves, Medios, Agudos }

    /// <summary>
    /// The self-test measures at 110, 1000 and 7000 Hz among its points, so each band's own
    /// frequency is covered.
    /// </summary>
    public const double F_GRAVES = 110, F_MEDIOS = 1000, F_AGUDOS = 7000;
    public const double Q_PRATELEIRA = 0.7071;
    public const double Q_MEDIOS = 0.8;
    /// <summary>
    /// Each band is clamped to this by Limitar, so the pre-gain never drops below 10^(-12/20) ≈
    /// 0.251.
    /// </summary>
    public const double LIMITE_DB = 12;

    /// <summary>
    /// This is compared by reference, so a settings object changed in place is not noticed; the
    /// delegate must return a new instance for a change to take effect.
    /// </summary>
    EqAjustes? usado;
    int taxaUsada;
    double[][] coef = [];       //5 por banda ativa, na ordem (b0,b1,b2,a1,a2)/a0
    double[] z = [];            //(banda, canal) ×2
    double ganho = 1;

    public int Read(float[] buffer, int offset, int count)
    {
        var lidos = fonte.Read(buffer, offset, count);
        var ajustes = atual();
        var taxa = fonte.WaveFormat.SampleRate;
        if (!ReferenceEquals(ajustes, usado) || taxa != taxaUsada) Recalcular(ajustes, taxa);
        // With no active band the samples come back untouched, without the pre-gain.
        if (coef.Length == 0) return lidos;

        //Forma direta II transposta: y = b0·x + z1; z1 = b1·x − a1·y + z2; z2 = b2·x − a2·y
        for (int i = 0; i + 1 < lidos; i += 2)
            for (int c = 0; c < 2; c++)
            {
                // A frame is processed only when both of its samples are present, so an odd
                // trailing sample stays unfiltered. Each band's output becomes the next band's
                // input.
                var x = buffer[offset + i + c] * ganho;
                for (int b = 0; b < coef.Length; b++)
                {
                    var k = coef[b];
                    // Each band and channel has two state slots. For example, band 1, channel 0
                    // gives s = (1·2+0)·2 = 4, which uses z[4] and z[5].
                    var s = (b * 2 + c) * 2;
                    var y = k[0] * x + z[s];
                    // a1 and a2 are subtracted here, matching Biquad, which returns them with
                    // their signs unchanged.
                    z[s] = k[1] * x - k[3] * y + z[s + 1];
                    z[s + 1] = k[2] * x - k[4] * y;
                    x = y;
                }
                buffer[offset + i + c] = (float)x;
            }
        return lidos;
    }

    void Recalcular(EqAjustes? p, int taxa)
    {
        usado = p;
        taxaUsada = taxa;
        var lista = new List<double[]>();
        double maiorGanho = 0;
        if (p is { Ligado: true })
        {
            var g = Limitar(p.Graves);
            var m = Limitar(p.Medios);
            var a = Limitar(p.Agudos);
            if (g != 0) lista.Add(Biquad(Tipo.Graves, F_GRAVES, Q_PRATELEIRA, g, taxa));
            if (m != 0) lista.Add(Biquad(Tipo.Medios, F_MEDIOS, Q_MEDIOS, m, taxa));
            if (a != 0) lista.Add(Biquad(Tipo.Agudos, F_AGUDOS, Q_PRATELEIRA, a, taxa));
            // Only boosts count here. With g=6, m=-3, a=2 the largest is 6, so ganho = 10^(-6/20)
            // ≈ 0.501. If every band is a cut, the value stays at 0 and ganho at 1.
            maiorGanho = Math.Max(0, Math.Max(g, Math.Max(m, a)));
        }
        if (lista.Count != coef.Length) z = new double[lista.Count * 4];
        coef = lista.ToArray();
        ganho = Math.Pow(10, -maiorGanho / 20);
    }

    /// <summary>
    /// NaN or infinite values become 0, which switches the band off. A value of 15 becomes 12, and
    /// -20 becomes -12.
    /// </summary>
    static double Limitar(double db) => double.IsFinite(db) ? Math.Clamp(db, -LIMITE_DB, LIMITE_DB) : 0;

    // RBJ Audio EQ Cookbook, 5 coefs normalizados por a0. db = ganho do PICO
    // no shelf/peaking. Pura e pública para a suíte.
    public static double[] Biquad(Tipo tipo, double f0, double q, double db, int taxa)
    {
        // For db = 6, a ≈ 1.413. At 1000 Hz and a rate of 48000, w0 ≈ 0.1309 rad.
        var a = Math.Pow(10, db / 40);             //db>0→impulso, db<0→cut
        var w0 = 2 * Math.PI * f0 / taxa;
        var cosW0 = Math.Cos(w0);
        var alfa = Math.Sin(w0) / (2 * q);
        var alfaPrateleira = 2 * Math.Sqrt(a) * alfa;
        double b0, b1, b2, a0, a1, a2;
        switch (tipo)
        {
            case Tipo.Graves:
                b0 = a * ((a + 1) - (a - 1) * cosW0 + alfaPrateleira);
                b1 = 2 * a * ((a - 1) - (a + 1) * cosW0);
                b2 = a * ((a + 1) - (a - 1) * cosW0 - alfaPrateleira);
                a0 = (a + 1) + (a - 1) * cosW0 + alfaPrateleira;
                a1 = -2 * ((a - 1) + (a + 1) * cosW0);
                a2 = (a + 1) + (a - 1) * cosW0 - alfaPrateleira;
                break;
            case Tipo.Agudos:
                b0 = a * ((a + 1) + (a - 1) * cosW0 + alfaPrateleira);
                b1 = -2 * a * ((a - 1) + (a + 1) * cosW0);
                b2 = a * ((a + 1) + (a - 1) * cosW0 - alfaPrateleira);
                a0 = (a + 1) - (a - 1) * cosW0 + alfaPrateleira;
                a1 = 2 * ((a - 1) - (a + 1) * cosW0);
                a2 = (a + 1) - (a - 1) * cosW0 - alfaPrateleira;
                break;
            default:
                b0 = 1 + alfa * a;
                b1 = -2 * cosW0;
                b2 = 1 - alfa * a;
                a0 = 1 + alfa / a;
                a1 = -2 * cosW0;
                a2 = 1 - alfa / a;
                break;
        }
        // Dividing by a0 leaves an implicit leading 1 in the denominator, which is why Read needs
        // only five values per band.
        return [b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0];
    }

    //`Obviro.Motor.exe --teste-eq`: resposta em frequência em onze pontos (JSON)
    public static int Testar()
    {
        var perfis = new (string nome, EqAjustes eq)[]
        {
            ("plano", new()),
            ("graves+6", new() { Graves = 6 }),
            ("medios-6", new() { Medios = -6 }),
            ("agudos+9", new() { Agudos = 9 }),
            ("misto", new() { Graves = 4.5, Medios = -3, Agudos = 2 }),
            ("desligado", new() { Ligado = false, Graves = 12 }),
        };
        double[] freqs = [30, 60, 110, 250, 500, 1000, 2000, 4000, 7000, 12000, 16000];
        var saida = new Dictionary<string, Dictionary<string, double>>();
        foreach (var (nome, eq) in perfis)
        {
            var resposta = new Dictionary<string, double>();
            foreach (var f in freqs)
            {
                var seno = new Seno(48_000, f);
                var eqz = new Equalizador(seno, () => eq);
                // 19200 samples are 9600 stereo frames, or 0.2 s at 48 kHz. This first block only
                // lets the filter transient settle.
                var amostras = new float[19200];
                eqz.Read(amostras, 0, amostras.Length);           //estado descartado
                double energiaEntrada = 0, energiaSaida = 0;
                for (int b = 0; b < 5; b++)
                {
                    // Pos before the read is the index of the first frame to be written, so the
                    // reference sine rebuilt below lines up with the generated samples. Only the
                    // left channel is summed.
                    var no = seno.Pos;
                    eqz.Read(amostras, 0, amostras.Length);
                    for (int i = 0; i < amostras.Length; i += 2)
                    {
                        var n = Math.Sin(2 * Math.PI * f * (no + i / 2) / 48_000) * 0.5;
                        energiaEntrada += n * n;
                        energiaSaida += (double)amostras[i] * amostras[i];
                    }
                }
                // The ratio includes the pre-attenuation, so a boosted profile reads below 0 dB
                // away from its band. A profile with no active band reads about 0 dB.
                resposta[f.ToString(CultureInfo.InvariantCulture)] =
                    Math.Round(10 * Math.Log10(energiaSaida / energiaEntrada), 3);
            }
            saida[nome] = resposta;
        }
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
            new
            {
                taxa = 48000,
                perfis = perfis.ToDictionary(c=>c.nome, c=>c.eq),
                testes = saida,                           //dB
            }));
        return 0;
    }

    // Seno estéreo de amplitude 0,5; Pos conta os quadros gerados.
    sealed class Seno(int taxa, double f) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(taxa, 2);
        public long Pos;
        public int Read(float[] buffer, int offset, int count)
        {
            // Both channels get the same value and Pos advances once per frame, so it counts
            // frames rather than samples.
            for (int i = 0; i < count; i += 2)
                buffer[offset + i] = buffer[offset + i + 1] = (float)(Math.Sin((2 * Math.PI * f) * Pos++ / taxa) * 0.5);
            return count;
        }
    }
}
