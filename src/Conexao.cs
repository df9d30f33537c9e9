using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime;
using System.Threading;

namespace Obviro.Motor;

// Uma ligação TLS já aberta. As duas pontas a usam igual, com três threads: leitura, escrita e pulso.
//
//  · PRIORIDADE — movimento, botões, roda, teclado, ping e JSON pequeno. Saem na hora.
//  · VOLUME — mensagens grandes, divididas em pedaços de 64 KB para o movimento entrar no meio.
//
// Um quadro é [tipo:1][tamanho:4 LE][corpo].
internal sealed class Conexao
{
	public const byte T_JSON = 1;
	public const byte T_MOVER = 2;   // i32 x, i32 y
	public const byte T_BOTAO = 3;   // u8 botão, u8 desceu
	public const byte T_RODA = 4;    // i32 quanto, u8 horizontal
	public const byte T_TECLA = 5;   // u16 virtual-key, u16 scancode, u8 bits
	public const byte T_CLIP = 6;
	public const byte T_PING = 7;    // i64 marca
	public const byte T_PONG = 8;    // i64 marca
	public const byte T_PEDACO = 9;  // u32 id, u8 final, bytes
	public const byte T_ECO = 10;    // i64 marca
	public const byte T_ECO_VOLTA = 11;
	public const byte T_PAREDE = 12;
	const int PEDACO = 64 * 1024;
	const int MAX_QUADRO = 16 * 1024 * 1024;
	// teto de uma mensagem montada de pedaços; protege de um par
	// que manda pedaço sem fim até estourar memória
	const int MAX_MENSAGEM = 64 * 1024 * 1024;

	readonly System.Net.Sockets.TcpClient tcp;
	readonly System.Net.Security.SslStream ssl;
	readonly IReceptor receptor;
	int fechada;
	uint proximoId;

	public readonly string ParId, ParNome;
	public readonly bool IniciadaPorMim;
	public readonly string Ip, IpLocal;

	// estrutura, nunca classe: enfileirar é só escrever na memória que já existe, zero alocação
	readonly struct Quadro
	{
		public readonly byte Tipo;
		public readonly int A, B, C;
		public readonly byte[] Dados; // só o JSON carrega um array de byte
		public Quadro(byte tipo, int a, int b, int c, byte[] dados) { Tipo = tipo; A = a; B = b; C = c; Dados = dados; }
	}
	readonly System.Collections.Concurrent.ConcurrentQueue<Quadro> prioridade = new();
	readonly System.Collections.Concurrent.ConcurrentQueue<(byte tipo, byte[] dados)> volume = new();
	readonly System.Threading.AutoResetEvent sinal = new(false);
	readonly System.Collections.Generic.List<Quadro> lote = new(256);
	long ultimoRecebido = Environment.TickCount64;
	public double LatenciaMs = -1;

	public Conexao(System.Net.Sockets.TcpClient tcp, System.Net.Security.SslStream ssl, IReceptor receptor, string parId, string parNome, bool iniciadaPorMim)
	{
		this.tcp = tcp; this.ssl = ssl; this.receptor = receptor;
		ParId = parId; ParNome = parNome; IniciadaPorMim = iniciadaPorMim;
		Ip = (tcp.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.MapToIPv4().ToString() ?? "";
		IpLocal = (tcp.Client.LocalEndPoint as System.Net.IPEndPoint)?.Address.MapToIPv4().ToString() ?? "";
	}

	public bool Viva => Volatile.Read(ref fechada) == 0;
	public void Iniciar()
	{
		new Thread(LacoLeitura) { IsBackground = true, Name = "controle-leitura", Priority = ThreadPriority.Highest }.Start();
		new Thread(LacoEscrita) { IsBackground = true, Name = "controle-escrita", Priority = ThreadPriority.Highest }.Start();
		new Thread(LacoPulso) { IsBackground = true, Name = "controle-pulso" }.Start();
	}

	// ----------- manda (qualquer thread) -----------
	public void Mover(int x, int y) => Por(new(T_MOVER, x, y, 0, null));
	public void Botao(int botao, bool desceu) => Por(new(T_BOTAO, botao, desceu ? 1 : 0, 0, null));
	public void Roda(int delta, bool horizontal) => Por(new(T_RODA, delta, horizontal ? 1 : 0, 0, null));
	public void Tecla(int vk, int scan, int flags) => Por(new(T_TECLA, vk, scan, flags, null));

	public void EcoVolta(long marca) => Por(new(T_ECO_VOLTA, (int)(marca >> 32), (int)marca, 0, null));

	// marca deste lado; a volta traz a marca de volta para calcular o tempo total
	public void Eco()
	{
		long m = Stopwatch.GetTimestamp();
		Por(new(T_ECO, (int)(m >> 32), (int)m, 0, null));
	}
	public void Json(object msg)
	{
		var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(msg, msg.GetType(), Ui.Json);
		// JSON pequeno anda na hora junto com o movimento; os grandes vão como volume, em pedaços
		if (bytes.Length > PEDACO) { Volume(T_JSON, bytes); return; }
		Por(new(T_JSON, 0, 0, 0, bytes));
	}

	public void Volume(byte tipo, byte[] dados)
	{
		if (!Viva) return;
		volume.Enqueue((tipo, dados));
		sinal.Set();
	}

	void Por(in Quadro q)
	{
		if (!Viva) return;
		prioridade.Enqueue(q);
		sinal.Set();
	}

	// ----------- escrita: coalesce e rajada num único Write -----------
	void LacoEscrita()
	{
		// a thread da escrita não pode dar lag no movimento do mouse
		N.SemEconomiaNaThread();
		// Sized to one piece, so the first chunk of a large message fits without growing; the
		// writer still grows as needed when many priority frames queue up.
		var buf = new ArrayBufferWriter<byte>(PEDACO);
		// The message being sent in pieces, its type byte at the front; null when no large message
		// is in flight.
		byte[] atual = null;
		int pos = 0;
		uint idAtual = 0;
		try
		{
			while (Viva)
			{
				// The 250 ms timeout lets the loop notice a closed link even if nobody signals.
				sinal.WaitOne(250);
				// Keep draining while there is work, so a burst of input or a long volume goes out
				// without waiting for another signal.
				while (Viva)
				{
					buf.ResetWrittenCount();
					lote.Clear();
					while (prioridade.TryDequeue(out var q)) lote.Add(q);
					for (int i = 0; i < lote.Count; i++)
					{
						var q = lote[i];
						// movimentos seguidos no mesmo lote: só o último segue
						if (q.Tipo == T_MOVER && i + 1 < lote.Count && lote[i + 1].Tipo == T_MOVER) continue;
						if (q.Tipo == T_MOVER) Interlocked.Increment(ref Diag.MovEnviado);
						Codificar(buf, in q);
					}

					// um volume por vez mas com pedaços intercalados — o movimento entra no meio sem atraso
					if (atual == null && volume.TryDequeue(out var v))
					{
						// The type byte goes in front of the body, so the reader gets it from the
						// first byte of the joined message.
						atual = new byte[v.dados.Length + 1];
						atual[0] = v.tipo;
						v.dados.CopyTo(atual, 1);
						pos = 0;
						// Each large message gets its own id so the reader can tell its pieces
						// apart. After 2^32 messages the id wraps to 0.
						idAtual = ++proximoId;
					}
					if (atual != null)
					{
						// At most one 64 KB piece per pass. For 150 000 bytes that is 65 536, 65
						// 536, then 18 928 with the final flag, with priority frames able to go
						// out between them.
						int n = Math.Min(PEDACO, atual.Length - pos);
						bool final = pos + n >= atual.Length;
						Cabecalho(buf, T_PEDACO, 5 + n);
						var s = buf.GetSpan(5 + n);
						BinaryPrimitives.WriteUInt32LittleEndian(s, idAtual);
						s[4] = final ? (byte)1 : (byte)0;
						atual.AsSpan(pos, n).CopyTo(s[5..]);
						buf.Advance(5 + n);
						pos += n;
						if (final) atual = null;
					}

					// Nothing was queued in either line, so go back to waiting on the signal.
					if (buf.WrittenCount == 0) break;
					// All frames of this pass go out in a single write and flush.
					ssl.Write(buf.WrittenSpan);
					ssl.Flush();
				}
			}
		}
		catch (Exception e) { Fechar("escrita: " + e.Message); }
	}

	static void Cabecalho(ArrayBufferWriter<byte> buf, byte tipo, int tamanho)
	{
		var s = buf.GetSpan(5);
		s[0] = tipo;
		BinaryPrimitives.WriteInt32LittleEndian(s[1..], tamanho);
		buf.Advance(5);
	}

	static void Codificar(ArrayBufferWriter<byte> buf, in Quadro q)
	{
		switch (q.Tipo)
		{
			case T_MOVER: Cabecalho(buf, q.Tipo, 8); var m = buf.GetSpan(8); BinaryPrimitives.WriteInt32LittleEndian(m, q.A); BinaryPrimitives.WriteInt32LittleEndian(m[4..], q.B); buf.Advance(8); break;
			case T_BOTAO: Cabecalho(buf, q.Tipo, 2); var b = buf.GetSpan(2); b[0] = (byte)q.A; b[1] = (byte)q.B; buf.Advance(2); break;
			case T_RODA: Cabecalho(buf, q.Tipo, 5); var r = buf.GetSpan(5); BinaryPrimitives.WriteInt32LittleEndian(r, q.A); r[4] = (byte)q.B; buf.Advance(5); break;
			case T_TECLA: Cabecalho(buf, q.Tipo, 5); var t = buf.GetSpan(5); BinaryPrimitives.WriteUInt16LittleEndian(t, (ushort)q.A); BinaryPrimitives.WriteUInt16LittleEndian(t[2..], (ushort)q.B); t[4] = (byte)q.C; buf.Advance(5); break;
			// The 64-bit mark was split into two ints when queued. B is read as uint so its sign
			// does not spread into the high half. For example A=1, B=-1 gives 0x1_FFFFFFFF.
			case T_PING: case T_PONG: case T_ECO: case T_ECO_VOLTA: Cabecalho(buf, q.Tipo, 8); var k = buf.GetSpan(8); BinaryPrimitives.WriteInt64LittleEndian(k, ((long)q.A << 32) | (uint)q.B); buf.Advance(8); break;
			case T_JSON:
				Cabecalho(buf, q.Tipo, q.Dados.Length);
				buf.Write(q.Dados);
				break;
		}
	}

	// ----------- leitura: monta os quadros, entrega ao receptor -----------
	void LacoLeitura()
	{
		// a thread da leitura não pode dar lag no movimento do mouse
		N.SemEconomiaNaThread();
		var cab = new byte[5];
		// pedaços de um volume que ainda não chegou inteiro, separados por id
		var montando = new System.Collections.Generic.Dictionary<uint, MemoryStream>();
		try
		{
			while (Viva)
			{
				ssl.ReadExactly(cab);
				byte tipo = cab[0];
				int tam = BinaryPrimitives.ReadInt32LittleEndian(cab.AsSpan(1));
				// A negative or oversized length is treated as a broken link and closes it, before
				// any buffer is rented.
				if (tam < 0 || tam > MAX_QUADRO) throw new InvalidDataException("quadro grande demais: " + tam);

				// Rent(0) is avoided by asking for at least one byte. The rented array can be
				// longer than tam, so only the first tam bytes count.
				var corpo = ArrayPool<byte>.Shared.Rent(Math.Max(tam, 1));
				try
				{
					ssl.ReadExactly(corpo, 0, tam);
					// Any complete frame counts as a sign of life for the pulse thread, not only
					// pongs.
					Volatile.Write(ref ultimoRecebido, Environment.TickCount64);

					if (tipo == T_PEDACO)
					{
						uint id = BinaryPrimitives.ReadUInt32LittleEndian(corpo);
						bool final = corpo[4] == 1;
						if (!montando.TryGetValue(id, out var ms)) montando[id] = ms = new MemoryStream();
						// The first 5 bytes are the id and final flag. A piece shorter than 5
						// bytes makes this read or write fail and closes the link.
						ms.Write(corpo, 5, tam - 5);
						// The limit is checked after every piece, so a peer that never sends a
						// final piece cannot grow memory without bound.
						if (ms.Length > MAX_MENSAGEM) throw new InvalidDataException("mensagem grande demais");
						if (final)
						{
							montando.Remove(id);
							var inteiro = ms.ToArray();
							// The first byte of the joined message is its real type, and it is
							// dispatched just like a frame that arrived whole.
							Despachar(inteiro[0], inteiro.AsSpan(1));
						}
						continue;
					}
					Despachar(tipo, corpo.AsSpan(0, tam));
				}
				finally { ArrayPool<byte>.Shared.Return(corpo); }
			}
		}
		catch (Exception e) { Fechar(e is EndOfStreamException ? "o outro lado fechou" : "leitura: " + e.Message); }
	}

	void Despachar(byte tipo, ReadOnlySpan<byte> d)
	{
		switch (tipo)
		{
			case T_MOVER:
				receptor.AoMover(BinaryPrimitives.ReadInt32LittleEndian(d), BinaryPrimitives.ReadInt32LittleEndian(d[4..]));
				break;
			case T_BOTAO: receptor.AoBotao(d[0], d[1] == 1); break;
			case T_RODA: receptor.AoRoda(BinaryPrimitives.ReadInt32LittleEndian(d), d[4] == 1); break;
			case T_TECLA: receptor.AoTecla(BinaryPrimitives.ReadUInt16LittleEndian(d), BinaryPrimitives.ReadUInt16LittleEndian(d[2..]), d[4]); break;
			case T_PING:
			{
				long m = BinaryPrimitives.ReadInt64LittleEndian(d);
				Por(new(T_PONG, (int)(m >> 32), (int)m, 0, null));
				break;
			}
			case T_PONG:
			{
				long m = BinaryPrimitives.ReadInt64LittleEndian(d);
				// The pong carries back our own timestamp, so the round trip is measured on this
				// machine's clock alone.
				double ms = (Stopwatch.GetTimestamp() - m) * 1000.0 / Stopwatch.Frequency;
				// Smoothed average: the first sample is taken as is, then 70% old and 30% new. For
				// example 10 then 20 gives 13.
				LatenciaMs = LatenciaMs < 0 ? ms : LatenciaMs * 0.7 + ms * 0.3;
				if (ms > Diag.RttMax) Diag.RttMax = ms;
				break;
			}
			case T_ECO: receptor.AoEco(this, BinaryPrimitives.ReadInt64LittleEndian(d)); break;
			case T_ECO_VOLTA:
				Diag.Eco((Stopwatch.GetTimestamp() - BinaryPrimitives.ReadInt64LittleEndian(d)) * 1000.0 / Stopwatch.Frequency);
				break;
			case T_JSON:
			{
				var msg = System.Text.Json.Nodes.JsonNode.Parse(d);
				if (msg != null) receptor.AoJson(this, msg);
				break;
			}
			case T_CLIP: receptor.AoClip(d.ToArray()); break;
			case T_PAREDE: receptor.AoParede(this, d.ToArray()); break;
		}
	}

	// ----------- pulso: sabe se o outro continua ali -----------
	void LacoPulso()
	{
		while (Viva)
		{
			// A ping every 500 ms, and the check below only closes the link after 6 s with no
			// frame at all, so many pings must go unanswered first.
			Thread.Sleep(500);
			long m = Stopwatch.GetTimestamp();
			Por(new(T_PING, (int)(m >> 32), (int)m, 0, null));
			if (Environment.TickCount64 - Volatile.Read(ref ultimoRecebido) > 6000) Fechar("sem resposta ha 6 s");
		}
	}

	public void Fechar(string motivo)
	{
		// Only the first call gets past here, so the receiver sees AoFechar once, whichever thread
		// saw the failure.
		if (Interlocked.Exchange(ref fechada, 1) != 0) return;
		// Wakes the writer thread so it sees Viva is false and ends.
		sinal.Set();
		// Disposing the streams unblocks a reader stuck in ReadExactly, which then ends with an
		// exception.
		try { ssl.Dispose(); } catch { }
		try { tcp.Dispose(); } catch { }
		receptor.AoFechar(this, motivo);
	}
}

static class Fio
{
	// JSON com prefixo de tamanho, fora do protocolo de quadros
	public static void EscreverJson(System.IO.Stream s, object msg)
	{
		var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(msg, msg.GetType(), Ui.Json);
		Span<byte> cab = stackalloc byte[4];
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(cab, bytes.Length);
		s.Write(cab);
		s.Write(bytes);
		s.Flush();
	}

	public static System.Text.Json.Nodes.JsonNode LerJson(System.IO.Stream s)
	{
		Span<byte> cab = stackalloc byte[4];
		s.ReadExactly(cab);
		int tam = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(cab);
		// Zero is rejected as well as negative or over 8 MB, since an empty body cannot be a JSON
		// message.
		if (tam <= 0 || tam > 8 * 1024 * 1024) throw new System.IO.InvalidDataException("mensagem invalida");
		var bytes = new byte[tam];
		s.ReadExactly(bytes);
		return System.Text.Json.Nodes.JsonNode.Parse(bytes) ?? throw new System.IO.InvalidDataException("mensagem vazia");
	}
}
