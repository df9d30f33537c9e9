/*
 * Callback contract for received events: handlers for JSON, wall data, echo and close receive the
 * Conexao, while the pointer, key and clipboard handlers receive only their event values.
 */
using System.Text.Json.Nodes;

namespace Obviro.Motor;

/// <summary>
/// Quem recebe o que o Motor escuta.
/// </summary>
internal interface IReceptor
{
    void AoJson(Conexao c, JsonNode msg);
    void AoMover(int x, int y);
    void AoBotao(int botao, bool desceu);
    void AoRoda(int delta, bool horizontal);
    void AoTecla(int vk, int scan, int flags);
    void AoClip(byte[] dados);
    void AoParede(Conexao c, byte[] dados);
    void AoEco(Conexao c, long marca);
    void AoFechar(Conexao c, string motivo);
}
