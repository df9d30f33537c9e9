/*
 * Describes displays in virtual pixel coordinates; each Tela's position and size are exposed as a
 * Ret rectangle.
 */
namespace Obviro.Motor;

using System.Text.Json.Serialization;
using System.Windows.Forms;

/// <summary>Retângulo em pixels virtuais.</summary>
readonly record struct Ret(int X, int Y, int W, int H)
{
	public int Direita { get { return X + W; } }
	public int Baixo { get { return Y + H; } }
	public bool Contem(int px, int py)
	{
		// Right and bottom edges are excluded, so with X=0 and W=1920, px=1920 falls outside.
		return px >= X && px < Direita && py >= Y && py < Baixo;
	}
}

sealed class Tela
{
	public string Nome { get; set; } = "";
	public int X { get; set; }
	public int Y { get; set; }
	public int W { get; set; }
	public int H { get; set; }
	public bool Primaria { get; set; }
	public double Escala { get; set; } = 1.0;
	/// <summary>
	/// Built from X, Y, W and H on each read, so serialization leaves it out.
	/// </summary>
	[JsonIgnore]
	public Ret Ret { get { return new Ret(X, Y, W, H); } }
}
