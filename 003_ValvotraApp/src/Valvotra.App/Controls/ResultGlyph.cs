/*
 * Draws vector icons into a Graphics, each fitted and centred in the given rectangle. The sheet
 * icon's inner mark and colour follow the type Classificar picks from the file extension. The
 * other two icons are a large magnifier and a folder with a plus. Each drawing method saves the
 * Graphics state, turns on anti-aliasing and restores the state at the end, so the caller's
 * settings are untouched. The sheet and folder are drawn on fixed grids (18×22 and 32×26) mapped
 * to pixels by a local P function with a single uniform scale.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valvotra.App.Controls;

/// <summary>
/// Os glifos dos cartões de resultado e dos estados vazios, desenhados em
/// um <c>Graphics</c>: a folha do arquivo pelo tipo, a lupa grande da busca
/// vazia e a pasta com "+" da lista de pastas vazia.
/// </summary>
internal static class ResultGlyph
{
    /// <summary>
    /// The comparer is case-insensitive, so ".XLSX" also counts as a spreadsheet.
    /// </summary>
    private static readonly HashSet<string> Planilhas = new(StringComparer.OrdinalIgnoreCase)
        { ".xls", ".xlsx", ".xlsm", ".csv", ".ods", ".numbers", ".tsv" };

    private static readonly HashSet<string> Imagens = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".heic", ".heif", ".webp", ".tif", ".tiff" };

    /// <summary>O gabarito pelo nome do arquivo; o que não se reconhece é documento.</summary>
    internal static TipoDeResultado Classificar(string? caminho)
    {
        // A null path becomes "". GetExtension returns the extension with its dot, or "" when
        // there is none, which falls through to Documento.
        var extensao = Path.GetExtension(caminho ?? "");
        if (string.Equals(extensao, ".pdf", StringComparison.OrdinalIgnoreCase)) return TipoDeResultado.Pdf;
        if (Planilhas.Contains(extensao)) return TipoDeResultado.Planilha;
        if (Imagens.Contains(extensao)) return TipoDeResultado.Imagem;
        return TipoDeResultado.Documento;
    }

    /// <summary>A folha com a dobra no canto e, dentro, a marca do tipo.</summary>
    internal static void Desenhar(Graphics g, Rectangle area, TipoDeResultado tipo)
    {
        var estado = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The scale is the smaller of the two fits. Example: a 36×44 area gives k=2, and a 36×22
        // area gives k=1, drawing an 18×22 sheet offset (36-18)/2=9 px from the left.
        float k = Math.Min(area.Width / 18f, area.Height / 22f);
        float x0 = area.X + (area.Width - 18 * k) / 2, y0 = area.Y + (area.Height - 22 * k) / 2;
        PointF P(float x, float y) => new(x0 + x * k, y0 + y * k);

        using var caneta = new Pen(ValvotraTheme.TextoSecundario, 1.4f * k) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        // One polyline draws the outline: from the fold down the left side, along the bottom, up
        // the right side to the fold, back to the start, then the fold's inner corner.
        g.DrawLines(caneta, [P(12, 1), P(2, 1), P(2, 21), P(16, 21), P(16, 5), P(12, 1), P(12, 5), P(16, 5)]);

        // Documento and any other value take the default tertiary colour.
        var cor = tipo switch
        {
            TipoDeResultado.Pdf => ValvotraTheme.Vermelho,
            TipoDeResultado.Planilha => ValvotraTheme.Verde,
            TipoDeResultado.Imagem => ValvotraTheme.Ciano,
            _ => ValvotraTheme.TextoTerciario,
        };
        using var marca = new Pen(cor, 1.4f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (tipo)
        {
            case TipoDeResultado.Planilha:
                // An 8×8-unit box split by a horizontal and a vertical line into four cells.
                g.DrawRectangle(marca, P(5, 9).X, P(5, 9).Y, 8 * k, 8 * k);
                g.DrawLine(marca, P(5, 13), P(13, 13));
                g.DrawLine(marca, P(9, 9), P(9, 17));
                break;
            case TipoDeResultado.Imagem:
                g.DrawLines(marca, [P(5, 17), P(8, 12), P(10, 15), P(11.5f, 13.5f), P(13, 17)]);
                // A 2-unit circle above the mountain polyline.
                g.DrawEllipse(marca, P(10.5f, 8).X, P(10.5f, 8).Y, 2 * k, 2 * k);
                break;
            case TipoDeResultado.Pdf:
                g.DrawLine(marca, P(5, 11), P(13, 11));
                g.DrawLine(marca, P(5, 14), P(13, 14));
                g.DrawLine(marca, P(5, 17), P(10, 17));
                break;
            default:
                g.DrawLine(marca, P(5, 9), P(13, 9));
                g.DrawLine(marca, P(5, 12), P(13, 12));
                g.DrawLine(marca, P(5, 15), P(13, 15));
                g.DrawLine(marca, P(5, 18), P(10, 18));
                break;
        }
        // Restoring the saved state undoes the anti-aliasing set above.
        g.Restore(estado);
    }

    /// <summary>A lupa grande do estado vazio da busca.</summary>
    internal static void DesenharLupaGrande(Graphics g, Rectangle area)
    {
        var estado = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Works on a square whose side is the shorter dimension, centred in the area.
        float lado = Math.Min(area.Width, area.Height);
        float x0 = area.X + (area.Width - lado) / 2, y0 = area.Y + (area.Height - lado) / 2;
        // The pen width grows with size but never drops below 2 px: a side of 48 gives about 3.4
        // px.
        using var caneta = new Pen(ValvotraTheme.TextoTerciario, Math.Max(2f, lado / 14f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var raio = lado * 0.3f;
        var centro = new PointF(x0 + lado * 0.42f, y0 + lado * 0.42f);
        g.DrawEllipse(caneta, centro.X - raio, centro.Y - raio, 2 * raio, 2 * raio);
        // 0.7071 is about cos 45°, so the handle starts on the circle's rim at its lower-right
        // diagonal and runs to 0.88 of the side.
        var d = raio * 0.7071f;
        g.DrawLine(caneta, centro.X + d, centro.Y + d, x0 + lado * 0.88f, y0 + lado * 0.88f);
        g.Restore(estado);
    }

    /// <summary>A pasta com "+" do estado vazio da lista de pastas.</summary>
    internal static void DesenharPastaComMais(Graphics g, Rectangle area)
    {
        var estado = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Example: a 48×48 area gives k=min(1.5, 1.85)=1.5, a 48×39 drawing placed 4.5 px down.
        float k = Math.Min(area.Width / 32f, area.Height / 26f);
        float x0 = area.X + (area.Width - 32 * k) / 2, y0 = area.Y + (area.Height - 26 * k) / 2;
        PointF P(float x, float y) => new(x0 + x * k, y0 + y * k);
        using var caneta = new Pen(ValvotraTheme.TextoTerciario, 1.8f * k) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLines(caneta, [P(2, 4), P(11, 4), P(14, 7), P(30, 7), P(30, 24), P(2, 24), P(2, 4)]);
        using var mais = new Pen(ValvotraTheme.Violeta, 2f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The plus is centred at (16, 15.5), inside the folder body that spans y 7..24.
        g.DrawLine(mais, P(16, 11), P(16, 20));
        g.DrawLine(mais, P(11.5f, 15.5f), P(20.5f, 15.5f));
        g.Restore(estado);
    }
}
