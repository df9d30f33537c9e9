using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace Obviro.Motor;

/// <summary>
/// O texto da área de transferência vai e vem com o par. A janela (só de mensagens) mora na
/// thread principal e ouve WM_CLIPBOARDUPDATE.
/// </summary>
sealed class AreaTransferencia
{
    readonly Motor m;
    readonly Janela? janela;
    /// <summary>Número de sequência da última mudança posta por nós, a pedido do par.</summary>
    uint posta;

    public AreaTransferencia(Motor m)
    {
        this.m = m;
        if (m.Op.SemClipboard) return;
        janela = new Janela(this);
        janela.CreateHandle(new CreateParams { Parent = -3 }); // HWND_MESSAGE
        if (!N.AddClipboardFormatListener(janela.Handle)) Ui.Log("area: sem ouvinte, erro " + Marshal.GetLastWin32Error());
    }

    // Aninhada: Montar e Ler ficam de pé sem carregar o WinForms (os testes rodam no Linux).
    sealed class Janela(AreaTransferencia a) : NativeWindow
    {
        protected override void WndProc(ref Message msg)
        {
            if (msg.Msg == N.WM_CLIPBOARDUPDATE) a.Mudou();
            base.WndProc(ref msg);
        }
    }

    void Mudou()
    {
        // A mudança que veio do par não volta para ele.
        if (N.GetClipboardSequenceNumber() == posta) return;
        var c = m.Rede.Controle;
        if (c == null || !m.Cfg.Ajustes.Clipboard) return;
        string texto;
        try { texto = Clipboard.GetText(); }
        catch (Exception e) { Ui.Log("area: ler falhou: " + e.Message); return; }
        if (texto == "") return;
        c.Volume(Conexao.T_CLIP, Montar(new() { ("texto", Encoding.UTF8.GetBytes(texto)) }));
    }

    /// <summary>Chega na thread de leitura do socket.</summary>
    public void Receber(byte[] dados)
    {
        var itens = Ler(dados);
        if (itens == null) { Ui.Log("area: quadro recusado"); return; }
        if (!m.Cfg.Ajustes.Clipboard) return;
        foreach (var (nome, corpo) in itens)
        {
            if (nome != "texto") continue;
            var texto = Encoding.UTF8.GetString(corpo);
            if (m.Op.SemClipboard) Ui.Log($"area (simulado): texto de {texto.Length} caracteres");
            else m.NaPrincipal(() => Colocar(texto));
        }
    }

    void Colocar(string texto)
    {
        try
        {
            Clipboard.SetText(texto);
            posta = N.GetClipboardSequenceNumber();
        }
        catch (Exception e) { Ui.Log("area: escrever falhou: " + e.Message); }
    }

    /// <summary>[quantos:4] e, por item, [nome:4][nome UTF-8][corpo:4][corpo]; tudo LE.</summary>
    public static byte[] Montar(List<(string, byte[])> itens)
    {
        using var s = new MemoryStream();
        using var w = new BinaryWriter(s);
        w.Write(itens.Count);
        foreach (var (nome, corpo) in itens)
        {
            var n = Encoding.UTF8.GetBytes(nome);
            w.Write(n.Length);
            w.Write(n);
            w.Write(corpo.Length);
            w.Write(corpo);
        }
        w.Flush();
        return s.ToArray();
    }

    /// <summary>O gêmeo do Montar; null se o quadro não fecha.</summary>
    internal static List<(string, byte[])>? Ler(byte[] dados)
    {
        ReadOnlySpan<byte> d = dados;
        if (d.Length < 4) return null;
        int quantos = BinaryPrimitives.ReadInt32LittleEndian(d);
        if (quantos < 0) return null;
        d = d[4..];
        var itens = new List<(string, byte[])>();
        for (int i = 0; i < quantos; i++)
        {
            if (!Pedaco(ref d, out var nome) || !Pedaco(ref d, out var corpo)) return null;
            itens.Add((Encoding.UTF8.GetString(nome), corpo.ToArray()));
        }
        return d.Length == 0 ? itens : null;
    }

    static bool Pedaco(ref ReadOnlySpan<byte> d, out ReadOnlySpan<byte> p)
    {
        p = default;
        if (d.Length < 4) return false;
        int n = BinaryPrimitives.ReadInt32LittleEndian(d);
        if (n < 0 || n > d.Length - 4) return false;
        p = d.Slice(4, n);
        d = d[(4 + n)..];
        return true;
    }
}
