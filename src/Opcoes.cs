/*
 * Holds the engine's command-line options, the shapes of its saved state, and the JSON file
 * storage for that state. Opcoes.Ler walks the arguments once: each flag sets one field, and value
 * flags take the next argument. Config groups the paired peer, its own id and name, the settings
 * and the layout, all read and written through Disco. Disco reads a file or falls back to a
 * default. It writes through a temporary file, and both operations share one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Obviro.Motor;

// Opções de linha de comando do motor.
internal sealed class Opcoes
{
	/// <summary>
	/// Default data folder sits under the user's roaming application data; --dados replaces it.
	/// </summary>
	public string Dados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obviro", "motor");
	public int Porta = 47632, PortaDescoberta = 47631;
	public List<IPEndPoint> Vizinhos = new();
	public bool SemEntrada, SemClipboard, SemParede;
	public string Nome, Downloads;

	public static Opcoes Ler(string[] args)
	{
		var r = new Opcoes();
		for (int i = 0; i < args.Length; i++)
		{
			// Prox moves i past the flag and returns the value, so the loop then skips that value.
			// Example: ["--porta","5000"] gives i=0, Prox returns "5000" and sets i=1, and the
			// loop's i++ ends at 2. A flag given last throws ArgumentException naming the flag.
			string Prox() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("falta valor para " + args[i]);
			// Arguments matching no case are silently ignored. A non-numeric port makes int.Parse
			// throw.
			switch (args[i])
			{
				case "--dados": r.Dados = Prox(); break;
				case "--porta": r.Porta = int.Parse(Prox()); break;
				case "--porta-descoberta": r.PortaDescoberta = int.Parse(Prox()); break;
				// May be repeated; each occurrence adds one endpoint.
				case "--vizinho": r.Vizinhos.Add(IPEndPoint.Parse(Prox())); break;
				case "--sem-entrada": r.SemEntrada = true; break;
				case "--sem-clipboard": r.SemClipboard = true; break;
				case "--sem-parede": r.SemParede = true; break;
				case "--nome": r.Nome = Prox(); break;
				case "--downloads": r.Downloads = Prox(); break;
			}
		}
		return r;
	}
}

internal sealed class ParSalvo
{
	public string Id { get; set; } = "";
	public string Nome { get; set; } = "";
	public int Porta { get; set; }
	public List<string> Ips { get; set; } = new();
	public string Thumb { get; set; } = "";
}
internal sealed class Layout
{
	public int Dx { get; set; }
	public int Dy { get; set; }
	public List<string> Desligadas { get; set; } = new();
	public long Em { get; set; }
	/// <summary>
	/// Swaps the two sides of every "a|b" entry and drops entries that don't split into exactly two
	/// parts. Example: ["A|B","C"] gives ["B|A"]. A null list gives an empty list.
	/// </summary>
	public static List<string> Inverter(IEnumerable<string> lista) => lista == null ? new() : lista.Select(x => x.Split('|')).Where(p => p.Length == 2).Select(p => p[1] + "|" + p[0]).ToList();
}
internal sealed class Ajustes
{
	public bool ReceberSom { get; set; }
	public EqAjustes Eq { get; set; } = new();
	public bool SomHd { get; set; } = true;
	public int Resistencia { get; set; } = 25;
	public bool BtBoost { get; set; }
	public bool Clipboard { get; set; } = true;
	public bool SilenciarOutro { get; set; } = true;
	public string SaidaDoOutro { get; set; } = "";
	public CameraAjustes Camera { get; set; } = new();
	public bool ReceberParede { get; set; } = true;
}
internal sealed class EqAjustes
{
	public bool Ligado { get; set; } = true;
	public double Graves { get; set; }
	public double Medios { get; set; }
	public double Agudos { get; set; }
}
internal sealed class CameraAjustes
{
	public bool Ligada { get; set; } = true;
	public string Camera { get; set; } = "";
	public double Zoom { get; set; } = 1.0;
	public double PanX { get; set; }
	public double PanY { get; set; }
	public int Rotacao { get; set; }
	public bool Espelhar { get; set; }
	public double Brilho { get; set; }
	public double Contraste { get; set; }
	public double Saturacao { get; set; }
	public double Temperatura { get; set; }
	public double Gama { get; set; }
	public Dictionary<string, ControleSalvo> Controles { get; set; } = new();
	public int Resolucao { get; set; } = 1080;
	public string Ampliacao { get; set; } = "nitida";
	public double Nitidez { get; set; } = 50;
	public double Ruido { get; set; } = 30;
	public string Captura { get; set; } = "";
	public int QualidadeJpeg { get; set; } = 92;
	public string Modo { get; set; } = "normal";
	public double Intensidade { get; set; } = 70;
	public bool ExposicaoPeloRosto { get; set; } = true;
	public string Efeito { get; set; } = "";
	public bool OlhosEBoca { get; set; } = true;
	public double Tamanho { get; set; } = 100;
	public double Desfoque { get; set; } = 60;
	public List<string> Acessorios { get; set; } = new();
	public bool SemSobrancelhas { get; set; }
	public string Batom { get; set; } = "";
	public string Blush { get; set; } = "";
	public string Sombra { get; set; } = "";
	public double Maquiagem { get; set; } = 60;
	/// <summary>
	/// MemberwiseClone copies fields shallowly, so the copy shares the Controles dictionary and the
	/// Acessorios list with the original.
	/// </summary>
	public CameraAjustes Copia() => (CameraAjustes)MemberwiseClone();
}
internal sealed class ControleSalvo
{
	public int Valor { get; set; }
	public bool Auto { get; set; }
}
// Tudo o que o motor guarda: o par pareado e os ajustes.
internal sealed class Config
{
	public ParSalvo Par { get; set; }
	public string Id { get; set; } = "";
	public string Nome { get; set; } = "";
	public Ajustes Ajustes { get; set; } = new();
	public Layout Layout { get; set; }
	public bool SomSilenciado { get; set; }
}

static class Disco
{
	/// <summary>
	/// One lock for every file, so a read never sees another thread's half-finished write inside
	/// this process.
	/// </summary>
	static readonly object trava = new();

	// Arquivo que falta devolve o padrão; arquivo que não abre é guardado com outro nome e também devolve o padrão.
	public static T Ler<T>(string arquivo, Func<T> padrao)
	{
		lock (trava)
		{
			// A missing file creates nothing on disk; only the default is returned.
			if (!File.Exists(arquivo)) return padrao();
			// A file that deserializes to null is treated as unreadable, so it is set aside too.
			try { return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(arquivo), Ui.Json) ?? throw new InvalidDataException("vazio"); }
			catch (Exception e)
			{
				// The old file is renamed with a local timestamp to the second, keeping the bad
				// content for inspection.
				var guardado = arquivo + ".ilegivel-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
				File.Move(arquivo, guardado, false);
				Ui.Log($"{Path.GetFileName(arquivo)} ilegivel ({e.Message}); guardado em {Path.GetFileName(guardado)}");
				return padrao();
			}
		}
	}

	// Escreve no temporário e troca: uma queda do processo ou da energia no meio já não deixa o arquivo pela metade.
	public static void Gravar<T>(string arquivo, T valor)
	{
		lock (trava)
		{
			var temp = arquivo + ".tmp";
			File.WriteAllBytes(temp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(valor, Ui.Json));
			// Overwrites the target in one move, so readers see either the old file or the
			// complete new one.
			File.Move(temp, arquivo, true);
		}
	}
}
