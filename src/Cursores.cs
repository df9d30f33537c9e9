namespace Obviro.Motor;

// "Ocultar cursor do mouse": um cursor de pixels transparentes nas 14 formas do sistema.
static class Cursores
{
    static nint vazio;
    static bool escondido;

    public static void Esconder()
    {
        // Repeated calls return early, so the theme's cursors are not replaced twice before a
        // restore.
        if (escondido) return;
        if (vazio == 0)
        {
            // A 32×32 monochrome mask needs 32·32/8 = 128 bytes; an all-ones AND mask with an
            // all-zero XOR mask leaves every pixel transparent.
            var mascara = new byte[128];
            Array.Fill(mascara, (byte)0xFF); // 1 = "deixa a tela passar" → transparente
            // The blank cursor is created only once and kept for later hides.
            vazio = N.CreateCursor(N.GetModuleHandle(null), 0, 0, 32, 32, mascara, new byte[128]);
        }
        // SetSystemCursor consome a cópia: cada forma pede a sua
        foreach (var id in Ids) N.SetSystemCursor(N.CopyIcon(vazio), id);
        escondido = true;
    }

    public static void Restaurar()
    {
        // This reloads every system cursor from the current theme, which also undoes the 14
        // replacements.
        N.SystemParametersInfo(N.SPI_SETCURSORS, 0, 0, 0); // recarrega os do tema
        escondido = false;
    }

    static readonly uint[] Ids =
    {
        32512, //OCR_NORMAL
        32513, //OCR_IBEAM
        32514, //OCR_WAIT
        32515, //OCR_CROSS
        32516, //OCR_UP
        32642, //OCR_SIZENWSE
        32643, //OCR_SIZENESW
        32644, //OCR_SIZEWE
        32645, //OCR_SIZENS
        32646, //OCR_SIZEALL
        32648, //OCR_NO
        32649, //OCR_HAND
        32650, //OCR_APPSTARTING
        32651, //OCR_HELP
    };
}
