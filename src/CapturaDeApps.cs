using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Obviro.Motor;

/// <summary>
/// Captura HD: o som que os outros programas tocam, sem o do próprio motor e dos
/// processos filhos dele, pela captura por processo do Windows (10 build 20348 em
/// diante). Entrega f32 estéreo a 48 kHz, da thread de captura. Onde o Windows não
/// tem essa captura, o construtor lança.
/// </summary>
internal sealed class CapturaDeApps : IDisposable
{
    const string DispositivoVirtual = @"VAD\Process_Loopback";
    const int BytesPorQuadro = 8;
    static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");

    private readonly Action<byte[], int> aoCapturar;
    private readonly AudioClient cliente;
    private readonly AudioCaptureClient leitor;
    private readonly AutoResetEvent evento = new(false);
    private readonly Thread thread;
    private volatile bool parar;

    public CapturaDeApps(Action<byte[], int> aoCapturar)
    {
        this.aoCapturar = aoCapturar;
        cliente = new AudioClient(Ativar());
        try
        {
            // o dispositivo virtual não tem formato de mixagem: vale o que se pede aqui
            cliente.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
                200_000, 0, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), Guid.Empty);
            cliente.SetEventHandle(evento.SafeWaitHandle.DangerousGetHandle());
            leitor = cliente.AudioCaptureClient;
            cliente.Start();
        }
        catch
        {
            cliente.Dispose();
            evento.Dispose();
            throw;
        }
        thread = new Thread(Laco) { IsBackground = true, Name = "som-captura-hd", Priority = ThreadPriority.Highest };
        thread.Start();
    }

    // exclui a árvore deste processo: o motor e os filhos dele
    private static unsafe IAudioClient Ativar()
    {
        var ativacao = new ParametrosDeAtivacao { Tipo = 1, Processo = (uint)Environment.ProcessId, Modo = 1 };
        var pv = new PropVariant
        {
            vt = (short)VarEnum.VT_BLOB,
            blobVal = new Blob { Length = sizeof(ParametrosDeAtivacao), Data = (nint)(&ativacao) },
        };
        var conclusao = new Conclusao();
        ActivateAudioInterfaceAsync(DispositivoVirtual, IidAudioClient, (nint)(&pv), conclusao, out _);
        if (!conclusao.Pronto.Wait(5000)) throw new TimeoutException("a captura por processo não respondeu");
        Marshal.ThrowExceptionForHR(conclusao.Resultado);
        return conclusao.Cliente!;
    }

    private void Laco()
    {
        N.SemEconomiaNaThread();
        var buf = new byte[48000 * BytesPorQuadro / 10];
        try
        {
            while (!parar)
            {
                evento.WaitOne();
                while (!parar && leitor.GetNextPacketSize() > 0)
                {
                    var dados = leitor.GetBuffer(out int quadros, out var flags);
                    int bytes = quadros * BytesPorQuadro;
                    if (buf.Length < bytes) buf = new byte[bytes];
                    if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buf, 0, bytes);
                    else Marshal.Copy(dados, buf, 0, bytes);
                    leitor.ReleaseBuffer(quadros);
                    aoCapturar(buf, bytes);
                }
            }
        }
        catch (Exception e) { Ui.Log("som (captura HD): " + e.Message); }
    }

    public void Dispose()
    {
        parar = true;
        evento.Set();
        thread.Join();
        try { cliente.Stop(); } catch { }
        cliente.Dispose();
        evento.Dispose();
    }

    // o Windows chama de outra thread; precisa ser ágil
    private sealed class Conclusao : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Pronto = new();
        public int Resultado;
        public IAudioClient? Cliente;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operacao)
        {
            try
            {
                operacao.GetActivateResult(out Resultado, out var obj);
                if (Resultado >= 0) Cliente = (IAudioClient)obj;
            }
            catch (Exception e) { Resultado = e.HResult; }
            Pronto.Set();
        }
    }

    // AUDIOCLIENT_ACTIVATION_PARAMS: tipo 1 = loopback de processo, modo 1 = excluir a árvore
    [StructLayout(LayoutKind.Sequential)]
    private struct ParametrosDeAtivacao
    {
        public int Tipo;
        public uint Processo;
        public int Modo;
    }

    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string caminho, in Guid iid, nint parametros,
        IActivateAudioInterfaceCompletionHandler aoConcluir, out IActivateAudioInterfaceAsyncOperation operacao);
}
