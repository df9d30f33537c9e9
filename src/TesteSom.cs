using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Obviro.Motor;

// Ferramenta de investigação (não é produto): bloqueia a SAÍDA do Windows e
// pergunta ao motor, de dentro dele mesmo, o que a loopback entrega de fato.
internal static class TesteSom
{
    /// <summary>
    /// Mutes the default render endpoint, plays a tone from this process and prints the loopback
    /// peak. The original mute state is always restored, even if the measurement throws.
    /// </summary>
    public static int Rodar()
    {
        using var en = new MMDeviceEnumerator();
        var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        bool mudoOriginal = dev.AudioEndpointVolume.Mute;
        float pico;
        try
        {
            // Muting happens before any sound is played, so the tone is never heard and the
            // reading only shows what loopback returns while the endpoint is muted.
            dev.AudioEndpointVolume.Mute = true;           // a saída oficial fica MUDA
            pico = Medir(dev);
        }
        finally { dev.AudioEndpointVolume.Mute = mudoOriginal; }

        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"dispositivo={dev.FriendlyName} formato={dev.AudioClient.MixFormat} picoComSaidaMuda={pico:0.0000} mudoAntes={mudoOriginal}"));
        return 0;
    }

    // Toca um tom a 440 Hz na saída mesmo estando mutada e mede no loopback.
    private static float Medir(MMDevice dev)
    {
        float pico = 0f;
        using var cap = new WasapiLoopbackCapture(dev);
        var fmtCaptura = cap.WaveFormat;
        cap.DataAvailable += (_, e) =>
        {
            // Only 32-bit samples are read as floats; any other capture format leaves the peak at
            // 0.
            if (fmtCaptura.BitsPerSample != 32) return;
            for (int i = 0; i + 4 <= e.BytesRecorded; i += 4)
            {
                float v = Math.Abs(BitConverter.ToSingle(e.Buffer, i));
                // Values at 10 or above are skipped, so a stray byte pattern that decodes to a
                // huge float cannot pose as a peak.
                if (v > pico && v < 10f) pico = v;
            }
        };
        cap.StartRecording();

        // The generator uses the endpoint's mix rate, so shared mode gets no rate mismatch.
        var gen = new SignalGenerator(dev.AudioClient.MixFormat.SampleRate, 2)
        {
            Frequency = 440, Gain = 0.05,
        };
        using (var so = new WasapiOut(dev, AudioClientShareMode.Shared, true, 50))
        {
            so.Init(gen.Take(TimeSpan.FromMilliseconds(1200)));
            so.Play();
            // The sleep is 300 ms longer than the 1200 ms tone, which leaves the 50 ms latency
            // buffer time to drain before Stop.
            Thread.Sleep(1500);
            so.Stop();
        }

        cap.StopRecording();
        return pico;
    }

    // Bloqueia (mudo) a saída oficial e responde à pergunta que importa: a captura
    // por APP, que é o caminho do hi-fi, devolve o som de outro processo e deixa de
    // fora o som gerado pelo próprio motor? Toca um tom a 440 Hz dentro do motor e
    // depois o mesmo tom num processo externo.
    public static int RodarHd()
    {
        using var en = new MMDeviceEnumerator();
        var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        bool mudoOriginal = dev.AudioEndpointVolume.Mute;
        float volumeOriginal = dev.AudioEndpointVolume.MasterVolumeLevelScalar;

        // Um .wav a 48 kHz, igual ao disparador manda para o backend por app: ou seja,
        // um Media.SoundPlayer → Stream, que é o caminho. (Com o PlaySync().)
        var wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obviro-teste-hd.wav");
        // The external player gets a 1.5 s, 0.25-gain tone at 48 kHz. Phase 2 is measured over 1.5
        // s to match.
        WaveFileWriter.CreateWaveFile16(wav, new SignalGenerator(48000, 2) { Frequency = 440, Gain = 0.25 }.Take(TimeSpan.FromMilliseconds(1500)));

        long quadros = 0;
        int fase = 0;
        var picos = new float[3];
        var n = new long[3];          // amostras em cada fase
        var cos = new double[3];      // soma cosseno/seno da amostra a 440 Hz
        var sen = new double[3];
        double FreqDoPico(int f, double seg)   // quanto de 440 há no que veio
        {
            if (n[f] == 0) return 0;
            double re = cos[f], im = sen[f];
            // This returns the 440 Hz amplitude as 2·|Σ x·e^(iωt)| / N, with N taken as seg·48000
            // and not n[f]. For example, a 0.25 sine over 0.8 s has a sum of about 0.25·38400/2,
            // which gives 0.25. If more samples arrive than seg·48000, the value reads high.
            return 2 * Math.Sqrt(re * re + im * im) / (seg * 48000);
        }
        dev.AudioEndpointVolume.Mute = true;
        try
        {
            using (new CapturaDeApps(
                (dados, bytes) =>
                {
                    // Each frame here is 8 bytes, which is two float channels. Only the first
                    // channel is analysed.
                    quadros += bytes / 8;
                    // The phase is read once per buffer, so a whole buffer always counts toward a
                    // single phase even if the phase changes mid-callback.
                    int f = fase;
                    for (int i = 0; i + 8 <= bytes; i += 8)
                    {
                        float ch = BitConverter.ToSingle(dados, i);
                        if (Math.Abs(ch) > picos[f]) picos[f] = Math.Abs(ch);
                        // n[f] keeps counting across buffers, so the reference sinusoid stays
                        // phase-continuous within each phase.
                        double fase440 = 2 * Math.PI * 440 * n[f]++ / 48000.0;
                        cos[f] += ch * Math.Cos(fase440);
                        sen[f] += ch * Math.Sin(fase440);
                    }
                }))
            {
                Thread.Sleep(800);                      // fase 0: silêncio — mede o fundo

                // Fase 1: 0,25 tocado DAQUI, dentro do motor.
                fase = 1;
                var gen1 = new SignalGenerator(dev.AudioClient.MixFormat.SampleRate, 2)
                { Frequency = 440, Gain = 0.25 };
                using (var so1 = new WasapiOut(dev, AudioClientShareMode.Shared, true, 50))
                {
                    so1.Init(gen1.Take(TimeSpan.FromMilliseconds(1200)));
                    so1.Play();
                    Thread.Sleep(1500);
                }

                // Fase 2: 0,25 tocado por OUTRO processo (PowerShell): este tem de
                // aparecer na captura por app.
                fase = 2;
                var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                    "-NoProfile -Command \"Invoke-CimMethod Win32_Process -MethodName Create -Arguments @{CommandLine=\\\"powershell.exe -NoProfile -WindowStyle Hidden -Command (New-Object Media.SoundPlayer '" + wav.Replace("'", "''") + "').PlaySync()\\\"} | Out-Null\"")
                    { CreateNoWindow = true, UseShellExecute = false };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // The outer PowerShell starts the player through Win32_Process Create and
                    // exits. That makes the player a process outside this one's tree, which is
                    // what per-app capture must include.
                    p.WaitForExit(15_000);      // o pai é só o lançador
                    // The 1.5 s tone plays in the detached child, so this wait covers the child's
                    // startup and playback.
                    Thread.Sleep(4000);         // o som mora no filho: espera ele terminar
                }
            }
        }
        finally { dev.AudioEndpointVolume.Mute = mudoOriginal; try { System.IO.File.Delete(wav); } catch { } }

        double proFundo = FreqDoPico(0, 0.8), proMotor = FreqDoPico(1, 1.2), proOutro = FreqDoPico(2, 1.5);
        // The check passes when the engine's own tone is almost absent (below 0.01) and the other
        // process's tone arrives at about its 0.25 gain, within 0.02.
        bool ok = quadros > 0 && proMotor < 0.01 && Math.Abs(proOutro - 0.25) < 0.02;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"quadros={quadros} picoDeFundo={picos[0]:0.0000} a440: fundo={proFundo:0.0000} tomDoMotor={proMotor:0.0000} tomDeOutroProcesso={proOutro:0.0000} esperado={0.25} volumeDoWindows={volumeOriginal:0.00} saidaMuda=sim {(ok ? "OK" : "FALHOU")}"));
        return ok ? 0 : 1;
    }

    // O terceiro ouvido: bloqueia a saída oficial e a SAÍDA 2, faz outro processo
    // tocar um tom, leva pela ponte o que a captura por app recolhe até a SAÍDA 2 e
    // mede o tom na loopback da 2.
    public static int RodarSaida2()
    {
        using var en = new MMDeviceEnumerator();
        // Every active output except the default one is a candidate. The first of these becomes
        // output 2.
        var outros = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Where(d => d.ID != en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID).ToList();
        // With a single output the check has nothing to compare, so it reports success.
        if (outros.Count == 0) { Console.WriteLine("so ha uma saida de som neste computador: nada a testar"); return 0; }
        var saida2 = outros[0];
        var padrao = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        bool mudoPadrao = padrao.AudioEndpointVolume.Mute, mudoSaida2 = saida2.AudioEndpointVolume.Mute;

        var wav = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obviro-teste-s2.wav");
        WaveFileWriter.CreateWaveFile16(wav, new SignalGenerator(48000, 2) { Frequency = 440, Gain = 0.25 }.Take(TimeSpan.FromMilliseconds(1500)));

        // A medição é feita na loopback da SAÍDA 2: produto interno com 440 Hz,
        // em blocos de 50 ms.
        long n = 0; double cos = 0, sen = 0;
        var blocos = new System.Collections.Generic.List<double>();
        long quadrosEco = 0;
        Som.Anel anel = null;
        int taxa = 0;
        try
        {
            padrao.AudioEndpointVolume.Mute = true;
            saida2.AudioEndpointVolume.Mute = true;            // a oficial e a 2 ficam MUDAS
            using (var cap = new WasapiLoopbackCapture(saida2))
            {
                var fo = cap.WaveFormat; taxa = fo.SampleRate;
                cap.DataAvailable += (_, e) =>
                {
                    if (fo.BitsPerSample != 32) return;
                    // One block is 50 ms, for example 2400 frames at 48 kHz. Each block yields one
                    // amplitude reading.
                    int bloco = fo.SampleRate / 20;
                    // The loop steps one frame (BlockAlign) at a time, so only the first channel
                    // is sampled.
                    for (int i = 0; i + fo.BlockAlign <= e.BytesRecorded; i += fo.BlockAlign)
                    {
                        double v = BitConverter.ToSingle(e.Buffer, i);
                        double a = 2.0 * Math.PI * 440 * n++ / fo.SampleRate;
                        cos += v * Math.Cos(a); sen += v * Math.Sin(a);
                        if (n % bloco == 0)
                        {
                            blocos.Add(2.0 * Math.Sqrt(cos * cos + sen * sen) / bloco);
                            // The sums are reset per block, so each reading covers only its own 50
                            // ms.
                            cos = sen = 0;
                        }
                    }
                };

                // A ponte: o que a captura por app recolhe vai, pelo anel, tocar na SAÍDA 2.
                (var ondaSaida2, anel) = Som.TocarEm(saida2, 48000);
                // The output is disposed when the enclosing using scope ends, after the capture
                // stops.
                using var ondaMudas = ondaSaida2;
                var amostras = new float[48000];
                using (new CapturaDeApps((dados, bytes) =>
                {
                    int q = bytes / 8;
                    // The buffer grows only when a callback delivers more frames than it holds;
                    // after that it is reused.
                    if (amostras.Length < q * 2) amostras = new float[q * 2];
                    System.Buffer.BlockCopy(dados, 0, amostras, 0, q * 8);
                    // Captured frames are pushed into the ring that feeds output 2. This is the
                    // bridge under test.
                    anel.Escrever(amostras, q);
                    quadrosEco += q;
                }))
                {
                    // Loopback starts only after the bridge and app capture exist, so its first
                    // blocks already include the bridged path.
                    cap.StartRecording();
                    // Um .wav a 48 kHz, igual ao que o disparador manda — no caminho do hi-fi.
                    string cmd = "powershell.exe -NoProfile -WindowStyle Hidden -Command (New-Object Media.SoundPlayer '" + wav.Replace("'", "''") + "').PlaySync()";
                    var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                        "-NoProfile -Command \"Invoke-CimMethod Win32_Process -MethodName Create -Arguments @{CommandLine=\\\"" + cmd + "\\\"} | Out-Null\"")
                    { CreateNoWindow = true, UseShellExecute = false };
                    using (var p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(15_000); Thread.Sleep(4000); }
                    cap.StopRecording();
                }
            }
        }
        finally
        {
            padrao.AudioEndpointVolume.Mute = mudoPadrao; saida2.AudioEndpointVolume.Mute = mudoSaida2;
            try { System.IO.File.Delete(wav); } catch { }
        }

        // -1 means the ring was never created.
        int faltas = anel == null ? -1 : anel.Faltas;
        // A leitura limpa é o 11.º maior bloco entre os 20 maiores.
        var ordem = blocos.OrderByDescending(x => x).Take(20).ToList();
        // Taking the median of the top 20 blocks ignores the ramp-in and ramp-out edges and stray
        // spikes. Fewer than 20 blocks (1 s) gives 0, which fails the check.
        double limpo = ordem.Count < 20 ? 0 : ordem[10];
        double vol = saida2.AudioEndpointVolume.MasterVolumeLevelScalar;
        // Loopback may report the level either before or after output 2's own volume, so both 0.25
        // and 0.25·volume are accepted.
        bool noNivel = Math.Abs(limpo - 0.25) < 0.03 || Math.Abs(limpo - 0.25 * vol) < 0.03;
        bool ok = quadrosEco > 0 && noNivel;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"saida2={saida2.FriendlyName} ({taxa} Hz, volume {vol:0.00}) padrao={padrao.FriendlyName} quadrosDaCaptura={quadrosEco} tomNaSaida2={limpo:0.0000} esperado=0.25 (ou {0.25 * vol:0.0000} com o volume) faltas={faltas} saidasMudas=sim {(ok ? "OK" : "FALHOU")}"));
        return ok ? 0 : 1;
    }
}
