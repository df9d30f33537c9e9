namespace Obviro.Motor.Testes;

public class CameraEscalaTestes
{
    static byte[] Cinza(int w, int h, byte v)
    {
        var b = new byte[w * h * 4];
        for (int i = 0; i < b.Length; i += 4) { b[i] = b[i + 1] = b[i + 2] = v; b[i + 3] = 255; }
        return b;
    }

    [Theory]
    [InlineData("nitida")]
    [InlineData("rapida")]
    public void CinzaContinuaCinza(string ampliacao)
    {
        // 160×90 at zoom 1.5 scaled down to 64×36; a flat 128 must stay flat in both modes, with
        // luma allowed from 120 to 128 and chroma exactly 128.
        var nv12 = new byte[CameraEscala.BytesNv12(64, 36)];
        new CameraEscala().ParaNv12(Cinza(160, 90, 128), 160, 90, new CameraAjustes { Ampliacao = ampliacao, Zoom = 1.5 }, 64, 36, 1, nv12);
        int y = nv12[0];
        Assert.InRange(y, 120, 128);
        Assert.All(nv12.Take(64 * 36), v => Assert.Equal(y, v));
        Assert.All(nv12.Skip(64 * 36), v => Assert.Equal(128, v));
    }

    [Fact]
    public void ParaNv12DaImagemMantemOCinza()
    {
        var nv12 = new byte[CameraEscala.BytesNv12(8, 4)];
        CameraImagem.ParaNv12(Cinza(8, 4, 255), 8, 4, nv12);
        // The first 32 bytes are the 8×4 luma plane; full white maps to 235.
        Assert.All(nv12.Take(32), v => Assert.Equal(235, v));
        Assert.All(nv12.Skip(32), v => Assert.Equal(128, v));
    }

    [Fact]
    public void JanelaSegueZoomEPan()
    {
        // Square output crops the centre, (1920 − 1080) / 2 = 420; zoom 2 with PanX 1 gives
        // 960×540 against the right edge; zoom 9 still gives 480×270, and the out-of-range pans
        // pin it to the top left.
        Assert.Equal((420, 0, 1080, 1080), CameraEscala.Janela(1920, 1080, new CameraAjustes(), 1080, 1080));
        Assert.Equal((960, 270, 960, 540), CameraEscala.Janela(1920, 1080, new CameraAjustes { Zoom = 2, PanX = 1 }, 1920, 1080));
        Assert.Equal((0, 0, 480, 270), CameraEscala.Janela(1920, 1080, new CameraAjustes { Zoom = 9, PanX = -3, PanY = -1 }, 1920, 1080));
    }
}
