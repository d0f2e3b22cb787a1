using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valvotra.App;

// Identidade visual do app desktop: cores da marca (navy/violeta/ciano), superfícies navy suavizadas
// por uma leve luz branca e motivos recorrentes (cantos arredondados, gradiente da marca) definidos
// uma única vez.
internal static class ValvotraTheme
{
    // Cores de marca.
    internal static readonly Color Navy = Color.FromArgb(0, 3, 19);
    internal static readonly Color NavyDeep = Color.FromArgb(0, 7, 48);
    internal static readonly Color Violeta = Color.FromArgb(103, 48, 249);
    internal static readonly Color Ciano = Color.FromArgb(8, 178, 250);

    // Tipografia: Segoe UI (Variable/Semibold), com alternativas caso não esteja instalada.
    private static readonly string FamiliaUi = PrimeiraInstalada("Segoe UI Variable Text", "Segoe UI", "Tahoma");
    /// <summary>
    /// Each list is tried in order. If none is installed, the generic sans-serif family is used.
    /// </summary>
    private static readonly string FamiliaTitulo = PrimeiraInstalada("Segoe UI Variable Display", "Segoe UI Semibold", "Segoe UI", "Tahoma");

    // Texto e estado.
    internal static readonly Color Texto = Color.White;
    /// <summary>
    /// Example for white at 0.72 over Navy (0,3,19): R = 0 + 255·0.72 = 183.6 → 184, G = 3 +
    /// 252·0.72 = 184.44 → 184, B = 19 + 236·0.72 = 188.92 → 189.
    /// </summary>
    internal static readonly Color TextoSecundario = Misturar(Color.White, Navy, 0.72); // 72%
    internal static readonly Color TextoTerciario = Misturar(Color.White, Navy, 0.46); // 46%
    internal static readonly Color Verde = Color.FromArgb(52, 199, 89);
    internal static readonly Color Vermelho = Color.FromArgb(255, 59, 48);
    internal static readonly Color Alerta = Color.FromArgb(255, 159, 10);
    internal static readonly Color AparelhoForaDoAr = Color.FromArgb(255, 176, 96);
    internal static readonly Color FundoDoAvisoDoAparelho = Misturar(AparelhoForaDoAr, Navy, 0.10);

    // Superfícies: navy com um branco bem diluído, nunca mais claro que a própria marca.
    internal static readonly Color Superficie = Misturar(Color.White, Navy, 0.05);
    /// <summary>
    /// At 0.09 over Navy this gives (23, 26, 40): 22.95, 25.68 and 40.24, each rounded.
    /// </summary>
    internal static readonly Color SuperficieAlta = Misturar(Color.White, Navy, 0.09);
    internal static readonly Color Campo = Misturar(Color.White, Navy, 0.06);
    internal static readonly Color Borda = Misturar(Color.White, Navy, 0.10);

    // Seleção/foco.
    internal static readonly Color BordaSelecao = Misturar(Violeta, Navy, 0.55);
    internal static readonly Color FundoSelecao = Misturar(Violeta, Navy, 0.16);

    internal const int Raio = 14;
    internal const int RaioPequeno = 10;

    // Sem tamanho: o 9 pt da fonte padrão do WinForms, para a fonte de base de uma tela.
    internal static Font Fonte(float tamanho = 9f, FontStyle estilo = FontStyle.Regular) => new(FamiliaUi, tamanho, estilo, GraphicsUnit.Point);

    /// <summary>
    /// Like Fonte, each call creates a new Font that the caller owns and disposes.
    /// </summary>
    internal static Font FonteTitulo(float tamanho, FontStyle estilo = FontStyle.Bold) => new(FamiliaTitulo, tamanho, estilo, GraphicsUnit.Point);

    /// <summary>
    /// The caller disposes the returned path. A radius of zero or less, or an empty area, gives a
    /// plain rectangle.
    /// </summary>
    internal static GraphicsPath Arredondado(Rectangle area, int raio)
    {
        var caminho = new GraphicsPath();
        if (raio <= 0 || area.Width <= 0 || area.Height <= 0)
        {
            caminho.AddRectangle(area);
            return caminho;
        }

        // The diameter is capped at the smaller side so opposite arcs never overlap. For a 100×20
        // area with raio 14, the diameter is 20 and the short ends come out fully round.
        var diametro = Math.Min(raio * 2, Math.Min(area.Width, area.Height));
        caminho.AddArc(area.X, area.Y, diametro, diametro, 180, 90);
        caminho.AddArc(area.Right - diametro, area.Y, diametro, diametro, 270, 90);
        caminho.AddArc(area.Right - diametro, area.Bottom - diametro, diametro, diametro, 0, 90);
        caminho.AddArc(area.X, area.Bottom - diametro, diametro, diametro, 90, 90);
        caminho.CloseFigure();
        return caminho;
    }

    // Gradiente da marca, violeta → ciano na horizontal.
    internal static LinearGradientBrush Gradiente(Rectangle area) => new(
        new Rectangle(area.X, area.Y, Math.Max(area.Width, 1), area.Height),
        Violeta, Ciano, LinearGradientMode.Horizontal);

    // Logo embutida como recurso, carregada uma única vez.
    internal static Image? Marca => _marca ??= CarregarMarca();

    private static Image? CarregarMarca()
    {
        try
        {
            using var recurso = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Valvotra.App.valvotra-mark.png");
            if (recurso is null)
            {
                return null;
            }

            using var imagem = Image.FromStream(recurso);
            // The image is copied into a Bitmap because an Image from FromStream needs its stream
            // open, and this stream closes when the block ends.
            return new Bitmap(imagem);
        }
        // A logo é cosmética: se o PNG embutido faltar ou não decodificar, a tela continua de pé.
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            return null;
        }
    }

    private static Image? _marca;

    // Mistura `frente` sobre `fundo` a `opacidade` (fração de 0 a 1), canal a canal, resultando
    // numa cor opaca.
    private static Color Misturar(Color frente, Color fundo, double opacidade) => Color.FromArgb(
        (int)Math.Round(fundo.R + ((frente.R - fundo.R) * opacidade)),
        (int)Math.Round(fundo.G + ((frente.G - fundo.G) * opacidade)),
        (int)Math.Round(fundo.B + ((frente.B - fundo.B) * opacidade)));

    private static string PrimeiraInstalada(params string[] familias)
    {
        foreach (var familia in familias)
        {
            try
            {
                // The FontFamily constructor throws ArgumentException for a family that is not
                // installed. The instance only serves as a probe and is disposed at once.
                using var fontFamily = new FontFamily(familia);
                return familia;
            }
            catch (ArgumentException)
            {
                // A família não está instalada: tenta a próxima.
            }
        }

        return FontFamily.GenericSansSerif.Name;
    }
}
