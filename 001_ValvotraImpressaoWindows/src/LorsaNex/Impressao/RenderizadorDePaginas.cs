using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace LorsaNex.Impressao;

/// <summary>
/// Abre um arquivo (<see cref="Sessao"/>) e entrega cada página como pixels BGRA
/// 32 bits por linha de varredura, achatada sobre um fundo branco.
///
/// <para>Um PDF é renderizado página a página, sob demanda. Uma imagem (PNG, JPG, BMP…)
/// é lida inteira como uma única página. Os dois caminhos acabam na mesma forma:
/// um <see cref="PaginaEmPixels"/>.</para>
/// </summary>
internal static class RenderizadorDePaginas
{
    /// <summary>Páginas que aceitaremos entregar ao driver.</summary>
    internal const int PaginasMaximas = 200;

    /// <summary>Pixels por página (~80 megapixels).</summary>
    internal const long PixelsMaximosPorPagina = 80_000_000;

    /// <summary>Bytes BGRA por página (~320 MB).</summary>
    internal const long BytesMaximosPorPagina = 320_000_000;

    /// <summary>
    /// O maior arquivo que aceitamos abrir (512 MB). Barra o alocador.
    /// </summary>
    internal const long ArquivoMaximoEmBytes = 512L * 1024 * 1024;

    /// <summary>
    /// A resolução em que as páginas de PDF são renderizadas.
    /// </summary>
    internal const double DpiAlvo = 200;

    /// <summary>Para os pontos do PDF em pixels, na escala fixa do renderizador.</summary>
    internal const double UnidadesPorPolegada = 96;

    /// <summary>
    /// A página recebe fundo branco: uma imagem com canal alfa chegaria no
    /// spooler com transparência, e cada driver decide de um jeito como tratá-la.
    /// Achatar aqui tira a decisão de lá.
    /// </summary>
    private const byte BrancoTotal = 255;

    /// <summary>Uma abertura do arquivo de origem — a forma <see cref="PdfDocument"/> ou o bruto.</summary>
    internal sealed class Sessao
    {
        /// <summary>
        /// The PdfDocument stays referenced by the session, so pages can be rendered on demand
        /// after AbrirAsync returns.
        /// </summary>
        public Sessao(
            string caminho,
            byte formato,
            PdfDocument? pdf,
            int paginas)
        {
            Caminho = caminho;
            Formato = formato;
            Paginas = paginas;
            _pdf = pdf;
        }

        internal string Caminho { get; }
        internal byte Formato { get; }
        /// <summary>
        /// A quantidade de páginas com que o laço dispara — <c>1</c> para uma imagem,
        /// que é uma página só por definição.
        /// </summary>
        internal int Paginas { get; }

        private readonly PdfDocument? _pdf;
        /// <summary>O <c>PdfDocument</c> dessa abertura, <c>null</c> num arquivo de imagem.</summary>
        internal PdfDocument? Pdf
        {
            get { return _pdf; }
        }
    }

    /// <summary>
    /// Abre o <paramref name="caminho"/> do arquivo que o agente baixou. <paramref name="formato"/>
    /// (<c>Formato.Pdf</c> ou outro) decide para que caminho a página vai.
    /// </summary>
    internal static async Task<(Sessao? Sessao, FalhaDaRenderizacao Falha)> AbrirAsync(
        string caminho,
        byte formato)
    {
        try
        {
            // Existence, emptiness and size are checked before any decoder reads the file.
            var info = new FileInfo(caminho);
            if (!info.Exists)
                return (null, new FalhaDaRenderizacao(
                    Codigo.ProblemaNoArquivo, "o arquivo não está mais aqui"));

            if (info.Length == 0)
                return (null, new FalhaDaRenderizacao(
                    Codigo.PdfInvalido, "o arquivo está vazio"));

            if (info.Length > ArquivoMaximoEmBytes)
                return (null, new FalhaDaRenderizacao(
                    Codigo.PdfInvalido, "o arquivo é grande demais para imprimir"));

            // An image is only checked for size here. Decoding problems show up per page in
            // RenderizarAsync.
            if (formato != Formato.Pdf)
            {
                // Uma imagem é uma página só; ela é lida somente na hora de renderizar.
                return (new Sessao(caminho, formato, null, 1), null);
            }

            var arquivo = await StorageFile.GetFileFromPathAsync(caminho);
            PdfDocument doc = await PdfDocument.LoadFromFileAsync(arquivo);

            if (doc.IsPasswordProtected)
                return (null, new FalhaDaRenderizacao(
                    Codigo.PdfProtegido, "este PDF está protegido por senha"));

            // The page limit is checked before any page is rendered, so 201 pages fail the whole
            // job instead of printing the first 200.
            int total = (int)doc.PageCount;
            if (total <= 0)
                return (null, new FalhaDaRenderizacao(
                    Codigo.PdfInvalido, "o PDF não tem páginas"));
            if (total > PaginasMaximas)
                return (null, new FalhaDaRenderizacao(
                    Codigo.PdfInvalido,
                    $"o documento tem {total} páginas; o limite é {PaginasMaximas}"));

            // On success the falha is null, and callers test the session first.
            return (new Sessao(caminho, formato, doc, total), null);
        }
        catch (Exception e)
            when (e is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or COMException)
        {
            // Every failure to open, including denied access, becomes PdfInvalido with the same
            // message.
            return (null, new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "não deu para abrir o arquivo"));
        }
    }

    /// <summary>Renderiza a página <paramref name="indice"/> (base 0) para pixels.</summary>
    internal static async Task<(PaginaEmPixels? Pagina, FalhaDaRenderizacao Falha)> RenderizarAsync(
        Sessao sessao,
        int indice)
    {
        try
        {
            // The image path ignores indice, and the image is decoded again on every call.
            PdfDocument? doc = sessao.Pdf;
            // Arquivo de imagem: caminho dos pixels é o seu, sem o PdfDocument na frente.
            return doc is null
                ? await UmaImagemAsync(sessao.Caminho).ConfigureAwait(false)
                : await UmaPaginaDePdfAsync(doc, indice).ConfigureAwait(false);
        }
        catch (Exception e)
            when (e is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or OutOfMemoryException
                or COMException)
        {
            return (null, new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "não deu para preparar a página"));
        }
    }

    /// <summary>
    /// Renderiza uma página do PDF em <see cref="DpiAlvo"/> num fluxo em memória e
    /// decodifica o resultado em <see cref="PaginaEmPixels"/>. Nada encosta em disco.
    /// </summary>
    private static async Task<(PaginaEmPixels? Pagina, FalhaDaRenderizacao Falha)>
        UmaPaginaDePdfAsync(PdfDocument doc, int indice)
    {
        if (indice < 0 || indice >= (int)doc.PageCount)
        {
            return (null, new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "a página pedida não existe"));
        }
        using PdfPage pagina = doc.GetPage((uint)indice);

        // O tamanho da página nas unidades do renderizador.
        double pontosL = pagina.Size.Width;
        double pontosA = pagina.Size.Height;
        if (pontosL <= 0 || pontosA <= 0)
        {
            return (null, new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "a página tem tamanho inválido"));
        }

        // DpiAlvo / UnidadesPorPolegada = 200/96 = 2,0833…
        double porPonto = DpiAlvo / UnidadesPorPolegada;

        // Example: an 8.5×11 in page is 816×1056 units, which at 200/96 gives 1700×2200 pixels.
        long larguraEmPixels = (long)Math.Round(pontosL * porPonto);
        long alturaEmPixels = (long)Math.Round(pontosA * porPonto);

        // The limits are enforced before RenderToStreamAsync allocates the rendered page.
        if (Excede(larguraEmPixels, alturaEmPixels) is { } falha)
            return (null, falha);

        var opcoes = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)larguraEmPixels,
            DestinationHeight = (uint)alturaEmPixels,
        };

        using var memoria = new InMemoryRandomAccessStream();
        await pagina.RenderToStreamAsync(memoria, opcoes);
        // The decoder must read the encoded page from its start.
        memoria.Seek(0);

        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(memoria);

        // A freshly rendered page has no EXIF orientation to apply.
        return await EmPixelsAsync(
            decoder,
            BitmapTransform(),
            respeitarExif: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Uma transformação vazia: a imagem é decodificada no tamanho em que chegou.
    /// </summary>
    private static BitmapTransform BitmapTransform()
        => new();

    /// <summary>
    /// Abre um arquivo de imagem (PNG/JPG/BMP/GIF/TIFF) com o leitor nativo do Windows e entrega
    /// os pixels na mesma forma de uma página de PDF, respeitando a orientação EXIF.
    /// </summary>
    private static async Task<(PaginaEmPixels? Pagina, FalhaDaRenderizacao Falha)>
        UmaImagemAsync(string caminho)
    {
        StorageFile arquivo = await StorageFile.GetFileFromPathAsync(caminho);

        using IRandomAccessStream stream = await arquivo.OpenAsync(FileAccessMode.Read);

        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        // The limits are checked from the header dimensions, before any pixels are decoded.
        if (Excede(decoder.PixelWidth, decoder.PixelHeight) is { } falha)
            return (null, falha);

        return await EmPixelsAsync(
            decoder,
            BitmapTransform(),
            respeitarExif: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Decodifica os pixels de <paramref name="leitor"/> como BGRA 8 bits com alfa não
    /// pré-multiplicado, convertidos para sRGB, e os achata sobre branco.
    /// </summary>
    private static async Task<(PaginaEmPixels? Pagina, FalhaDaRenderizacao Falha)> EmPixelsAsync(
        BitmapDecoder leitor,
        BitmapTransform transformacao,
        bool respeitarExif)
    {
        PixelDataProvider provedor = await leitor.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            transformacao,
            respeitarExif
                ? ExifOrientationMode.RespectExifOrientation
                : ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.ColorManageToSRgb);

        byte[] pixels = provedor.DetachPixelData();

        // Os tamanhos vêm do próprio decodificado — assim a conta da página bate com os bytes
        // que chegaram, sem depender de conta de DPI feito aqui
        uint largura = leitor.OrientedPixelWidth;
        uint alturaImagem = leitor.OrientedPixelHeight;
        // With the empty transform the buffer must be exactly width × height × 4. For example,
        // 1700×2200 needs 14,960,000 bytes.
        if (pixels.Length != (long)largura * alturaImagem * 4)
        {
            return (null, new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "a imagem chegou com tamanho inconsistente"));
        }

        AchatarSobreBranco(pixels);
        return (new PaginaEmPixels((int)largura, (int)alturaImagem, pixels), null);
    }

    /// <summary>
    /// Percorre o BGRA de <paramref name="bgra"/> e, onde achar transparência, mistura
    /// a cor com branco conforme o alfa (não pré-multiplicado). Todo pixel sai opaco.
    /// </summary>
    private static void AchatarSobreBranco(byte[] bgra)
    {
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int alpha = bgra[i + 3];
            if (alpha == 0xFF)
                continue;

            // A fully transparent pixel becomes pure white whatever color it stored.
            if (alpha == 0)
            {
                bgra[i] = BrancoTotal;
                bgra[i + 1] = BrancoTotal;
                bgra[i + 2] = BrancoTotal;
            }
            else
            {
                // Straight-alpha blend over white. For example, blue 0 at alpha 128 becomes (0·128
                // + 255·127) / 255 = 127.
                int traco = 255 - alpha;
                bgra[i] = (byte)((bgra[i] * alpha + BrancoTotal * traco) / 255);
                bgra[i + 1] = (byte)((bgra[i + 1] * alpha + BrancoTotal * traco) / 255);
                bgra[i + 2] = (byte)((bgra[i + 2] * alpha + BrancoTotal * traco) / 255);
            }
            // Every pixel leaves the loop opaque, so the driver never sees transparency.
            bgra[i + 3] = BrancoTotal;
        }
    }

    /// <summary>
    /// Confere se a página tem tamanho válido e cabe nos limites de pixels e bytes.
    /// Devolve a falha, ou <c>null</c> se a página pode ser usada.
    /// </summary>
    private static FalhaDaRenderizacao? Excede(long largura, long altura)
    {
        if (largura <= 0 || altura <= 0)
        {
            return new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "a página tem tamanho inválido");
        }

        // The product is taken in long so it cannot overflow. At 4 bytes per pixel both limits are
        // the same bound: 80,000,000 × 4 = 320,000,000.
        long pixels = largura * altura;
        if (pixels > PixelsMaximosPorPagina || pixels * 4 > BytesMaximosPorPagina)
        {
            return new FalhaDaRenderizacao(
                Codigo.PdfInvalido, "a página é grande demais para imprimir");
        }
        return null;
    }
}
