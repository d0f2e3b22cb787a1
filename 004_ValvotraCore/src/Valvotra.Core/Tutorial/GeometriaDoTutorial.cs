/*
 * Places a tutorial step's text box next to a highlighted target inside a window area, all in the
 * area's coordinates. Destaque turns the raw target into a padded highlight clipped to the area,
 * or null when too little of it shows. Posicionar shrinks the box to fit within the margins, then
 * tries sides in the order Ordem gives, checking each with Tentar. If no side fits it falls back
 * to the corner that covers the highlight least, and with no highlight it centres the box.
 */
using System.Linq;

namespace Valvotra.Core.Tutorial;

internal readonly record struct PosicaoDoPasso(
    System.Drawing.Rectangle Caixa,
    System.Drawing.Rectangle? Destaque,
    LadoDaCaixa Lado);

internal static class GeometriaDoTutorial
{
    internal const int Folga = 6;

    internal const int Distancia = 14;

    internal const int Margem = 12;

    private const int MinimoVisivel = 4;

    private static readonly LadoDaCaixa[] OrdemPadrao =
    {
        LadoDaCaixa.Abaixo,
        LadoDaCaixa.Acima,
        LadoDaCaixa.Direita,
        LadoDaCaixa.Esquerda
    };

    internal static System.Drawing.Rectangle? Destaque(
        System.Drawing.Rectangle area, System.Drawing.Rectangle? alvo, int folga = Folga)
    {
        // A null target, or one with zero or negative width or height, gives no highlight.
        if (alvo is not { Width: > 0, Height: > 0 } medida)
        {
            return null;
        }

        var visivel = System.Drawing.Rectangle.Intersect(area, medida);
        // Only the part inside the area counts; if that part is under 4 units on either axis, for
        // example a target mostly outside the area, no highlight is drawn.
        if (visivel.Width < MinimoVisivel || visivel.Height < MinimoVisivel)
        {
            return null;
        }

        return System.Drawing.Rectangle.Intersect(
            area,
            System.Drawing.Rectangle.Inflate(visivel, folga, folga));
    }

    internal static PosicaoDoPasso Posicionar(
        System.Drawing.Rectangle area,
        System.Drawing.Rectangle? alvo,
        System.Drawing.Size caixa,
        System.Collections.Generic.IReadOnlyList<LadoDaCaixa>? preferencia = null)
    {
        // The box is capped to the area minus Margem on both sides and is never negative; a
        // 900-wide box in an 800-wide area becomes 776.
        var t = new System.Drawing.Size(
            System.Math.Max(0, System.Math.Min(caixa.Width, area.Width - 2 * Margem)),
            System.Math.Max(0, System.Math.Min(caixa.Height, area.Height - 2 * Margem)));

        if (Destaque(area, alvo) is not { } d)
        {
            return new PosicaoDoPasso(Centralizar(area, t), null, LadoDaCaixa.Centro);
        }

        foreach (var lado in Ordem(preferencia))
        {
            if (Tentar(area, d, t, lado) is { } caixaCabem)
            {
                return new PosicaoDoPasso(caixaCabem, d, lado);
            }
        }

        // No side fit, so the box goes to an inner corner and the side is reported as Centro, as
        // in the no-target case.
        return new PosicaoDoPasso(CantoQueMenosCobre(area, d, t), d, LadoDaCaixa.Centro);
    }

    private static System.Collections.Generic.IEnumerable<LadoDaCaixa> Ordem(
        System.Collections.Generic.IReadOnlyList<LadoDaCaixa>? preferencia)
    {
        var vistos = new System.Collections.Generic.HashSet<LadoDaCaixa>();
        // The caller's preferences come first, then the default order, with Centro and duplicates
        // dropped: [Direita, Abaixo] yields Direita, Abaixo, Acima, Esquerda.
        foreach (var lado in (preferencia ?? System.Array.Empty<LadoDaCaixa>()).Concat(OrdemPadrao))
        {
            if (lado != LadoDaCaixa.Centro && vistos.Add(lado))
            {
                yield return lado;
            }
        }
    }

    private static System.Drawing.Rectangle? Tentar(
        System.Drawing.Rectangle area, System.Drawing.Rectangle d, System.Drawing.Size t, LadoDaCaixa lado)
    {
        var dentro = System.Drawing.Rectangle.Inflate(area, -Margem, -Margem);

        // Each side keeps a Distancia gap from the highlight; above and below start at its left
        // edge, left and right are centred vertically on it.
        var (x, y) = lado switch
        {
            LadoDaCaixa.Abaixo => (d.Left, d.Bottom + Distancia),
            LadoDaCaixa.Acima => (d.Left, d.Top - Distancia - t.Height),
            LadoDaCaixa.Direita => (d.Right + Distancia, d.Top + (d.Height - t.Height) / 2),
            _ => (d.Left - Distancia - t.Width, d.Top + (d.Height - t.Height) / 2),
        };

        // Encosta na borda que já ganha da área útil, e empurrada para dentro pelo outro lado.
        if (lado is LadoDaCaixa.Acima or LadoDaCaixa.Abaixo)
        {
            x = Limitar(x, dentro.Left, dentro.Right - t.Width);
        }
        else
        {
            y = Limitar(y, dentro.Top, dentro.Bottom - t.Height);
        }

        var caixa = new System.Drawing.Rectangle(x, y, t.Width, t.Height);

        // A side is accepted only if the slid box lies inside the margins and does not touch the
        // highlight. In an 800x600 area with highlight (700,100,80,40) and a 200x100 box, Abaixo
        // starts at x 700, slides to 588, sits at y 154, and fits.
        return dentro.Contains(caixa) && !caixa.IntersectsWith(d) ? caixa : null;
    }

    private static System.Drawing.Rectangle CantoQueMenosCobre(
        System.Drawing.Rectangle area, System.Drawing.Rectangle d, System.Drawing.Size t)
    {
        var dentro = System.Drawing.Rectangle.Inflate(area, -Margem, -Margem);

        // The candidates are the four inner corners; MinBy picks the one overlapping the highlight
        // least and keeps the first on ties, so bottom-right wins an even tie.
        return new[]
        {
            new System.Drawing.Rectangle(dentro.Right - t.Width, dentro.Bottom - t.Height, t.Width, t.Height),
            new System.Drawing.Rectangle(dentro.Left, dentro.Bottom - t.Height, t.Width, t.Height),
            new System.Drawing.Rectangle(dentro.Right - t.Width, dentro.Top, t.Width, t.Height),
            new System.Drawing.Rectangle(dentro.Left, dentro.Top, t.Width, t.Height)
        }.MinBy(c => Area(System.Drawing.Rectangle.Intersect(c, d)));
    }

    private static System.Drawing.Rectangle Centralizar(
        System.Drawing.Rectangle area, System.Drawing.Size t)
    {
        return new System.Drawing.Rectangle(
            area.Left + (area.Width - t.Width) / 2,
            area.Top + (area.Height - t.Height) / 2,
            t.Width,
            t.Height);
    }

    private static int Limitar(int valor, int minimo, int maximo)
    {
        // When the range is empty, the lower bound wins and pins the box to the left or top
        // margin.
        return maximo < minimo ? minimo : System.Math.Clamp(valor, minimo, maximo);
    }

    private static long Area(System.Drawing.Rectangle r) =>
        r.IsEmpty ? 0L : (long)r.Width * r.Height;
}
