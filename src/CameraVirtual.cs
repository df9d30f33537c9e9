using System.ComponentModel;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.MediaFoundation;

namespace Obviro.Motor;

/// <summary>
/// A câmera virtual do Windows 11 (MFCreateVirtualCamera): os apps a veem como webcam, e a fonte
/// de mídia registrada (a DLL de fora, carregada pelo Frame Server) mostra os quadros que o motor
/// escreve na memória compartilhada.
/// </summary>
/// <remarks>
/// O que a fonte de mídia combina com o motor:
/// - CLSID <see cref="Clsid"/>, registrado em HKLM por <see cref="Registrar"/>;
/// - lê a altura de <see cref="ArquivoAltura"/> ao carregar e oferece Camera.Resolucoes até ela;
/// - cria a memória <see cref="NomeMemoria"/> (no global: o serviço pode, o motor não) com
///   <see cref="Cabecalho"/> + um quadro NV12 de 3840×2160. Cabeçalho, em little-endian:
///   0 largura, 4 altura do quadro (int32, motor); 8 sequência (int64, motor: ímpar enquanto
///   escreve); 16 em uso (int32, fonte: 1 com um app lendo); 20 largura, 24 altura pedidas pelo app
///   (int32, fonte); a partir de 64 o NV12.
/// </remarks>
internal sealed class CameraVirtual : IDisposable
{
    private const string Clsid = "{9D9D1BD8-B158-4DBD-9FD4-606CB5C2E4C2}";
    private const string NomeMemoria = @"Global\Obviro.Camera";
    private const int Cabecalho = 64;
    private const string ChaveClsid = @"SOFTWARE\Classes\CLSID\" + Clsid + @"\InprocServer32";
    private static readonly string ArquivoAltura = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obviro", "camera-altura");
    private static readonly string ArquivoFonte = Path.Combine(AppContext.BaseDirectory, "Obviro.Camera.dll");

    private readonly object trava = new();
    private IMFVirtualCamera? camera;
    private MemoryMappedFile? memoria;
    private MemoryMappedViewAccessor? vista;
    private long seq;

    public string Nome { get; }

    private CameraVirtual(string nome, IMFVirtualCamera camera)
    {
        Nome = nome;
        this.camera = camera;
    }

    public static string SituacaoDoRegistro()
    {
        if (Environment.OSVersion.Version.Build < 22000) return "incompativel";
        using var k = Registry.LocalMachine.OpenSubKey(ChaveClsid);
        return k?.GetValue("") is string dll && File.Exists(dll) ? "ok" : "ausente";
    }

    public static bool PedirRegistro(out string erro) =>
        Elevado($"--registrar-camera \"{ArquivoFonte}\"", out erro);

    public static bool PedirRemocao(out string erro) => Elevado("--remover-camera", out erro);

    /// <summary>Roda este programa como administrador (o Windows pergunta) e espera.</summary>
    private static bool Elevado(string argumentos, out string erro)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, argumentos)
                { UseShellExecute = true, Verb = "runas" })!;
            p.WaitForExit();
            erro = p.ExitCode == 0 ? "" : p.ExitCode == 2 ? "a fonte da câmera não está junto do programa"
                : "o registro falhou (código " + p.ExitCode + ")";
            return p.ExitCode == 0;
        }
        // 1223: o usuário recusou o pedido de administrador
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { erro = "o administrador não foi autorizado"; return false; }
        catch (Exception ex) { erro = ex.Message; return false; }
    }

    /// <summary>Registro da fonte de mídia para a máquina toda; roda elevado.</summary>
    public static int Registrar(string arg)
    {
        string dll = Path.GetFullPath(arg);
        if (!File.Exists(dll)) return 2;
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(ChaveClsid);
            k.SetValue("", dll);
            k.SetValue("ThreadingModel", "Both");
            return 0;
        }
        catch { return 1; }
    }

    public static int RemoverRegistro()
    {
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\CLSID\" + Clsid, false);
            return 0;
        }
        catch { return 1; }
    }

    public static void GravarAltura(int altura)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ArquivoAltura)!);
        File.WriteAllText(ArquivoAltura, altura.ToString());
    }

    public static CameraVirtual Criar(string nome)
    {
        MediaFoundationApi.Startup();
        // Sessão e usuário atual: some quando o motor solta a câmera, e não pede administrador.
        MFCreateVirtualCamera(0, 0, 0, nome, Clsid, 0, 0, out var cam);
        try { cam.Start(0); }
        catch
        {
            Marshal.ReleaseComObject(cam);
            throw;
        }
        return new CameraVirtual(nome, cam);
    }

    /// <summary>Se um app está lendo a câmera agora, e em que tamanho (o que a fonte anotou).</summary>
    public bool EmUso(out int l, out int a)
    {
        l = a = 0;
        lock (trava)
        {
            if (vista == null)
            {
                // A fonte cria a memória quando o Frame Server a carrega.
                try { memoria = MemoryMappedFile.OpenExisting(NomeMemoria, MemoryMappedFileRights.ReadWrite); }
                catch (FileNotFoundException) { return false; }
                vista = memoria.CreateViewAccessor();
            }
            if (vista.ReadInt32(16) == 0) return false;
            l = vista.ReadInt32(20);
            a = vista.ReadInt32(24);
            return l > 0 && a > 0;
        }
    }

    public void Escrever(byte[] nv12, int l, int a)
    {
        int n = l * a * 3 / 2;
        lock (trava)
        {
            if (vista == null || Cabecalho + n > vista.Capacity) return;
            //- sequência ímpar durante a escrita: a fonte não copia um quadro pela metade
            vista.Write(8, ++seq);
            vista.Write(0, l);
            vista.Write(4, a);
            vista.WriteArray(Cabecalho, nv12, 0, n);
            vista.Write(8, ++seq);
        }
    }

    public void Dispose()
    {
        lock (trava)
        {
            if (camera != null)
            {
                // Com a vida de sessão, Shutdown tira a câmera do Windows.
                try { camera.Shutdown(); } catch { }
                Marshal.ReleaseComObject(camera);
                camera = null;
            }
            vista?.Dispose();
            memoria?.Dispose();
            vista = null;
            memoria = null;
        }
    }

    [DllImport("mfsensorgroup.dll", PreserveSig = false)]
    private static extern void MFCreateVirtualCamera(int tipo, int vida, int acesso,
        [MarshalAs(UnmanagedType.LPWStr)] string nome, [MarshalAs(UnmanagedType.LPWStr)] string fonte,
        nint categorias, uint quantas, out IMFVirtualCamera camera);

    // IMFVirtualCamera herda de IMFAttributes: os 30 métodos dela vêm antes, na ordem, só para
    // ocupar o lugar na vtable.
    [ComImport, Guid("1C08A864-EF6C-4C75-AF59-5F2D68DA9563"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFVirtualCamera
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32();
        void GetUINT64(); void GetDouble(); void GetGUID(); void GetStringLength(); void GetString();
        void GetAllocatedString(); void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
        void SetItem(); void DeleteItem(); void DeleteAllItems(); void SetUINT32(); void SetUINT64();
        void SetDouble(); void SetGUID(); void SetString(); void SetBlob(); void SetUnknown();
        void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex(); void CopyAllItems();
        void AddDeviceSourceInfo(); void AddProperty(); void AddRegistryEntry();
        void Start(nint callback);
        void Stop(); void Remove(); void GetMediaSource(); void SendCameraProperty();
        void CreateSyncEvent(); void CreateSyncSemaphore();
        void Shutdown();
    }
}
