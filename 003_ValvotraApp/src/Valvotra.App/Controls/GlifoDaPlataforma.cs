/*
 * Draws a platform outline with a single rounded pen, scaling shapes laid out on a 32-unit grid
 * into the given area. The phone ids share one shape, and any other string, including null, falls
 * to the default shape.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valvotra.App.Controls
{
    /// <summary>
    /// Desenha o glifo de cada plataforma em um <c>Graphics</c>.
    /// Um id desconhecido cai no glifo de monitor, em vez de falhar.
    /// </summary>
    internal static class GlifoDaPlataforma
    {
        internal static void Desenhar(
            Graphics g, string plataforma, Rectangle selo, Color cor)
        {
            // Only the width sets the scale; e.g. a 48 px area gives k = 1.5 and a 2.55 px pen.
            float k = selo.Width / 32f;

            // Maps grid coordinates to pixels, offset by the area's origin.
            PointF P(float x, float y) => new PointF(selo.X + x * k, selo.Y + y * k);

            using Pen caneta = new Pen(cor, 1.7f * k)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };

            // The string match is ordinal and case-sensitive, so "iOS" falls to the default shape.
            switch (plataforma)
            {
                case "ios":
                case "android":
                    g.DrawRectangle(caneta, P(11, 6).X, P(11, 6).Y, 10 * k, 20 * k);
                    g.DrawLine(caneta, P(14.5f, 9.5f), P(17.5f, 9.5f));
                    break;
                case "mac":
                    g.DrawRectangle(caneta, P(6, 9).X, P(6, 9).Y, 20 * k, 13 * k);
                    g.DrawLine(caneta, P(4, 25), P(28, 25));
                    break;
                case "windows":
                    // Four quadrilaterals; each one is closed by repeating its first point.
                    g.DrawLines(caneta, [P(6, 9.5f), P(15, 8.2f), P(15, 15.5f), P(6, 15.5f), P(6, 9.5f)]);
                    g.DrawLines(caneta, [P(17, 7.9f), P(26, 6.6f), P(26, 15.5f), P(17, 15.5f), P(17, 7.9f)]);
                    g.DrawLines(caneta, [P(6, 17.5f), P(15, 17.5f), P(15, 24.8f), P(6, 23.5f), P(6, 17.5f)]);
                    g.DrawLines(caneta, [P(17, 17.5f), P(26, 17.5f), P(26, 26.4f), P(17, 25.1f), P(17, 17.5f)]);
                    break;
                default:
                    g.DrawRectangle(caneta, P(5, 8).X, P(5, 8).Y, 22 * k, 14 * k);
                    g.DrawLine(caneta, P(12, 26), P(20, 26));
                    g.DrawLine(caneta, P(16, 22), P(16, 26));
                    break;
            }
        }
    }
}
