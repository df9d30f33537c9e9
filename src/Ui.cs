using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Obviro.Motor;

// Contrato com a interface (interface/2026-05-24-interface-protocolo.md):
// stdin → comandos JSON · stdout → eventos JSON (um por linha).
internal static class Ui
{
    // Serializa o stdout: um único thread escreve, na ordem de chegada.
    // Simultaneidade total daria linhas "atravessadas" e derrubaria alguém.
    private static readonly BlockingCollection<byte[]> fila = new(4096);
    /// <summary>
    /// Only the writer thread touches this stream, so writes never interleave.
    /// </summary>
    private static readonly Stream saida = Console.OpenStandardOutput();
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static Ui()
    {
        // The background thread ends the consuming loop only when the process exits. The queue is
        // never completed.
        new Thread(() =>
        {
            foreach (var linha in fila.GetConsumingEnumerable())
            {
                try { saida.Write(linha); saida.WriteByte((byte)'\n'); saida.Flush(); }
                catch { /* se o stdout fechou, o app está encerrando */ }
            }
        })
        { IsBackground = true, Name = "ui" }.Start();
    }

    // Serializa o evento pelo seu tipo real e o põe na fila do stdout.
    public static void Enviar(object evento)
    {
        byte[] b;
        // Serializing with the runtime type writes the fields of anonymous and derived events, not
        // just those of object.
        try { b = JsonSerializer.SerializeToUtf8Bytes(evento, evento.GetType(), Json); }
        catch (Exception e) { b = JsonSerializer.SerializeToUtf8Bytes(new { t = "log", mensagem = "evento invalido: " + e.Message }); }
        // TryAdd without a timeout drops the event when 4096 lines are already waiting, rather
        // than blocking the caller.
        fila.TryAdd(b);
    }

    // Arquivo de log: sem ele, o diagnóstico se perdia quando o motor não está vivo.
    private static string arquivoLog;
    private static readonly object travaLog = new();
    public static void IniciarArquivo(string pasta)
    {
        arquivoLog = Path.Combine(pasta, "motor.log");
        // Rotation only happens at startup, so the file can grow beyond 2 MiB during a single run.
        // At most one older copy is kept, since each rotation overwrites it.
        try // Ele só cresce: passado o limite, é feito um rodízio.
        {
            var info = new FileInfo(arquivoLog);
            if (info.Exists && info.Length > 2_097_152)
                File.Move(arquivoLog, arquivoLog + ".anterior", true);   // um rodízio: guarda o atual, começa arquivo novo
        }
        catch { }
    }

    // Os eventos recentes, para o diagnóstico mandado pelo app.
    private static readonly ConcurrentQueue<string> recentes = new();
    public static string[] Recentes() => recentes.ToArray();

    public static void Log(string msg)
    {
        var linha = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg;
        recentes.Enqueue(linha);
        while (recentes.Count > 60) recentes.TryDequeue(out _);
        // Before IniciarArquivo is called, lines go only to memory and stdout.
        if (arquivoLog != null)
            try { lock (travaLog) File.AppendAllText(arquivoLog, DateTime.Now.ToString("yyyy-MM-dd ") + linha + Environment.NewLine); }
            catch { }
        Enviar(new { t = "log", mensagem = msg });
    }
}
