using System.Runtime.InteropServices;
using LorsaNex.Par;

namespace LorsaNex.Impressao;

/// <summary>
/// Imprime pelo spooler do Windows, desenhando cada página renderizada por GDI.
///
/// <para>Impressoras que pedem uma janela, gravam num arquivo, descartam o que recebem
/// ou são fax são recusadas: não dá para imprimir nelas sem alguém no computador.</para>
///
/// <para><b>Não existe desistência depois do EndDoc</b>: o spooler é assíncrono. Por isso a
/// desistência <i>limpa</i> (aborta e diz "não foi") só vale enquanto se pode afirmar que
/// nada saiu — fora disso a falha sai como dúvida.</para>
/// </summary>
internal sealed class ExecutorDeImpressaoDoWindows : IExecutorDeImpressao
{
    /// <summary>
    /// Rejection bytes this class passes to ResultadoDaSubmissao.Falha. Failures from the renderer
    /// carry their own Codigo byte instead, through falha.Erro.
    /// </summary>
    private const byte RejeicaoImpressoraAusente = 3;
    private const byte RejeicaoFormatoInvalido = 8;
    private const byte RejeicaoArquivoCorrompido = 9;
    private const byte RejeicaoErroDeEmpilhar = 10;
    private const byte RejeicaoCopiasInvalidas = 13;
    private const byte RejeicaoPermissaoNegada = 14;
    private const byte RejeicaoCopiasInimpressiveis = 18;

    private readonly Action<string>? _registrar;

    internal ExecutorDeImpressaoDoWindows(Action<string>? registrar = null)
    {
        _registrar = registrar;
    }

    /// <summary>
    /// A printer counts as usable exactly when PorQueNaoServe finds no reason to refuse it. The
    /// offered list and the check at submit time therefore share one rule.
    /// </summary>
    private static bool SaiEmPapel(Impressora p) => PorQueNaoServe(p) is null;

    // A porta de uma impressora que pede um diálogo a cada trabalho.
    private const string PortaQuePedeDialogo = "PORTPROMPT:";

    /// <summary>
    /// Refusal is decided by the port name alone, compared case-insensitively. XPSPort matches as a
    /// prefix, the others only as the whole name, and any other port is accepted.
    /// </summary>
    private static string? PorQueNaoServe(Impressora p)
    {
        if (string.Equals(p.Porta, PortaQuePedeDialogo, StringComparison.OrdinalIgnoreCase))
        {
            return "esta impressora pede uma janela no computador";
        }

        if (string.Equals(p.Porta, "FILE:", StringComparison.OrdinalIgnoreCase))
        {
            return "esta impressora grava num arquivo e pede o caminho";
        }

        if (p.Porta.StartsWith("XPSPort", StringComparison.OrdinalIgnoreCase))
        {
            return "esta impressora é virtual e pede onde salvar";
        }

        if (string.Equals(p.Porta, "nul:", StringComparison.OrdinalIgnoreCase))
        {
            return "esta impressora descarta tudo o que recebe";
        }

        if (string.Equals(p.Porta, "SHRFAX:", StringComparison.OrdinalIgnoreCase))
        {
            return "isto é um fax, não uma impressora";
        }

        return null;
    }

    /// <summary>
    /// Os nomes que o host pode oferecer, com as marcas de padrão do usuário e de estado duvidoso.
    /// Devolve o nome do driver no lugar do identificador, para que seja o mesmo nome confirmado no envio.
    /// </summary>
    public IReadOnlyList<ImpressoraOferecida> Impressoras()
    {
        var encontradas = Enumerar();
        var padrao = Gdi.PadraoDoUsuario();

        var resultado = new List<ImpressoraOferecida>(encontradas.Count);
        foreach (var p in encontradas)
        {
            if (!SaiEmPapel(p))
            {
                continue;
            }

            byte flags = 0;

            // This is an exact, case-sensitive match against the name GetDefaultPrinter returned.
            // When there is no default, padrao is null and no printer gets flag 1.
            if (string.Equals(p.Nome, padrao, StringComparison.Ordinal))
            {
                // Padrão do usuário.
                flags |= 1;
            }

            if (EstadoDuvidoso(p))
            {
                // Estado duvidoso.
                flags |= 8;
            }

            // The name is passed as both fields, so the identifier the host sends back is the same
            // name that Submeter later looks up.
            resultado.Add(new ImpressoraOferecida(p.Nome, p.Nome, flags));
        }

        return resultado;
    }

    /// <summary>
    /// Todos os nomes do computador, cada um com a marca de padrão, o estado duvidoso e o
    /// motivo de não servir — sem esconder nenhuma.
    /// </summary>
    public IReadOnlyList<ImpressoraDoComputador> TodasComMotivo()
    {
        // Unlike Impressoras, refused printers stay in this list, each with the reason
        // PorQueNaoServe gives.
        try
        {
            var padrao = Gdi.PadraoDoUsuario();
            var resultado = new List<ImpressoraDoComputador>();
            resultado.AddRange(
                Enumerar().Select(p => new ImpressoraDoComputador(
                   p.Nome,
                   string.Equals(p.Nome, padrao, StringComparison.Ordinal),
                   EstadoDuvidoso(p),
                   PorQueNaoServe(p))));
            return resultado;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Falha do subsistema de impressão = lista vazia.
            return Array.Empty<ImpressoraDoComputador>();
        }
    }

    /// <summary>
    /// A impressora está pausada, em erro, sem papel ou offline — pelo status — ou foi
    /// marcada para trabalhar offline.
    /// </summary>
    private static bool EstadoDuvidoso(Impressora p)
    {
        // 147 = pausada | erro | sem papel | offline; 1024 = atributo de trabalhar offline.
        return (p.Status & 147u) != 0
            || (p.Atributos & 1024u) != 0;
    }

    /// <summary>Todas as impressoras locais e conectadas deste computador.</summary>
    private static List<Impressora> Enumerar()
    {
        // EnumPrinters quer dois pedidos: o primeiro, com o tamanho que falta.
        // 6 = locais e conexões.
        Gdi.EnumPrinters(6u, null, 2, IntPtr.Zero, 0, out var precisa, out _);
        // precisa stays 0 when there is nothing to list, and that gives an empty list, not an
        // exception.
        if (precisa == 0)
        {
            return [];
        }

        // The buffer is sized by what the first call asked for. If printers appear between the two
        // calls, the second call fails and an empty list is returned.
        var ponteiro = Marshal.AllocHGlobal((int)precisa);
        try
        {
            if (!Gdi.EnumPrinters(6u, null, 2, ponteiro, precisa, out _, out var devolvidas))
            {
                return [];
            }

            var resultado = new List<Impressora>((int)devolvidas);
            var tamanho = Marshal.SizeOf<Gdi.PrinterInfo2>();

            // The PRINTER_INFO_2 entries sit back to back at the start of the buffer. The strings
            // they point to live later in the same buffer, so each one must be copied out before
            // FreeHGlobal runs in finally.
            for (var i = 0; i < (int)devolvidas; i++)
            {
                var bruto = Marshal.PtrToStructure<Gdi.PrinterInfo2>(ponteiro + (i * tamanho));
                var nome = Marshal.PtrToStringUni(bruto.PPrinterName) ?? "";
                // Entries without a name are skipped, because every caller matches printers by
                // name.
                if (nome.Length == 0)
                {
                    continue;
                }

                resultado.Add(new Impressora(
                    nome,
                    Marshal.PtrToStringUni(bruto.PPortName) ?? "",
                    Marshal.PtrToStringUni(bruto.PDriverName) ?? "",
                    bruto.Attributes,
                    bruto.Status));
            }

            return resultado;
        }
        finally
        {
            Marshal.FreeHGlobal(ponteiro);
        }
    }

    /// <summary>
    /// Imprime um trabalho, de forma síncrona. Os caminhos de falha viram <c>ResultadoDaSubmissao</c>.
    /// </summary>
    public ResultadoDaSubmissao Submeter(TrabalhoParaOSpooler trabalho)
    {
        // The cheap checks on the job come before enumerating the spooler or touching the file.
        if (string.IsNullOrWhiteSpace(trabalho.Impressora))
        {
            return ResultadoDaSubmissao.Falha(RejeicaoImpressoraAusente, "nenhuma impressora foi escolhida");
        }

        if (!ImpressaoRemota.CopiasValidas(trabalho.Copias))
        {
            return ResultadoDaSubmissao.Falha(RejeicaoCopiasInvalidas, "a quantidade de cópias está fora do permitido");
        }

        if (!ImpressaoRemota.Formato.Suportado(trabalho.Formato))
        {
            return ResultadoDaSubmissao.Falha(RejeicaoFormatoInvalido, "este tipo de arquivo não é impresso");
        }

        // The printer is looked up again, case-insensitively, on the live list instead of trusting
        // what was offered earlier, since it may have gone away since.
        var escolhida = Enumerar().FirstOrDefault(p =>
            string.Equals(p.Nome, trabalho.Impressora, StringComparison.OrdinalIgnoreCase));

        if (escolhida is null)
        {
            return ResultadoDaSubmissao.Falha(RejeicaoImpressoraAusente, "esta impressora não existe neste computador");
        }

        // A recusa é conferida de novo, aqui, na hora da impressão.
        var recusa = PorQueNaoServe(escolhida);
        if (recusa is not null)
        {
            _registrar?.Invoke($"IMPRESSAO — recusada: {recusa} (porta {escolhida.Porta}).");
            return ResultadoDaSubmissao.Falha(RejeicaoPermissaoNegada, recusa);
        }

        var (sessao, falha) = RenderizadorDePaginas
            .AbrirAsync(trabalho.Caminho, trabalho.Formato)
            .GetAwaiter().GetResult();

        if (sessao is null)
        {
            // AbrirAsync always returns a falha when it returns no session.
            return ResultadoDaSubmissao.Falha(falha.Erro, falha.Motivo);
        }

        return Imprimir(trabalho, escolhida, sessao);
    }

    /// <summary>Um <c>DEVMODE</c> pronto para passar a trabalho, com a decisão de copias já tomada.</summary>
    private static DevModePreparado? PrepararDevMode(string impressora)
    {
        if (!Gdi.OpenPrinter(impressora, out var handle, IntPtr.Zero))
        {
            return null;
        }

        var bufferDevMode = IntPtr.Zero;
        try
        {
            // With mode 0 and no buffers, DocumentProperties returns the full size the DEVMODE
            // needs, including the driver's private bytes. The buffer therefore can't be sized
            // from the struct alone.
            var tamanho = Gdi.DocumentProperties(IntPtr.Zero, handle, impressora, IntPtr.Zero, IntPtr.Zero, 0);
            if (tamanho <= 0)
            {
                return null;
            }

            // From here on this method owns the buffer until it is handed over inside
            // DevModePreparado, and every early exit frees it.
            bufferDevMode = Marshal.AllocHGlobal(tamanho);

            // 2 = DM_OUT_BUFFER.
            if (Gdi.DocumentProperties(IntPtr.Zero, handle, impressora, bufferDevMode, IntPtr.Zero, 2u) < 0)
            {
                Marshal.FreeHGlobal(bufferDevMode);
                return null;
            }

            // dmFields diz ao driver quais campos valem; 256 = DM_COPIES, com uma cópia.
            var camposAntes = (uint)Marshal.ReadInt32(bufferDevMode, Gdi.DevModeOffsetDmFields);
            // The OR keeps the fields the driver already set and only adds the copies bit. Copies
            // are pinned to 1 because ImprimirComDevMode repeats the pages itself once per
            // requested copy. If the driver multiplied as well, 3 requested copies would come out
            // as 9.
            Marshal.WriteInt32(bufferDevMode, Gdi.DevModeOffsetDmFields, (int)(camposAntes | 256u));
            Marshal.WriteInt16(bufferDevMode, Gdi.DevModeOffsetDmCopies, 1);

            // 10 = DM_IN_BUFFER | DM_OUT_BUFFER.
            if (Gdi.DocumentProperties(IntPtr.Zero, handle, impressora, bufferDevMode, bufferDevMode, 10u) < 0)
            {
                Marshal.FreeHGlobal(bufferDevMode);
                return null;
            }

            // O echo: o driver devolve os campos que ACEITOU; se o bit caiu, ignorou.
            var echo = (uint)Marshal.ReadInt32(bufferDevMode, Gdi.DevModeOffsetDmFields);
            var copiasEco = Marshal.ReadInt16(bufferDevMode, Gdi.DevModeOffsetDmCopies);

            // 18 = DC_COPIES.
            var maxima = Gdi.DeviceCapabilities(impressora, null, 18, IntPtr.Zero, IntPtr.Zero);

            // Whether one copy per job is guaranteed is left to DecisaoDeCopias. It decides from
            // the echoed bit, the echoed count and the driver's maximum.
            var decisao = DecisaoDeCopias.Avaliar(
                (echo & 256u) != 0,
                copiasEco,
                maxima);

            // The buffer leaves this method still allocated; Imprimir frees it in its finally.
            return new DevModePreparado(bufferDevMode, decisao);
        }
        catch (Exception ex) when (ex is OutOfMemoryException or COMException)
        {
            if (bufferDevMode != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(bufferDevMode);
            }

            return null;
        }
        finally
        {
            // This runs on every path after a successful OpenPrinter. The DEVMODE buffer outlives
            // the printer handle.
            Gdi.ClosePrinter(handle);
        }
    }

    private ResultadoDaSubmissao Imprimir(TrabalhoParaOSpooler trabalho, Impressora escolhida, RenderizadorDePaginas.Sessao sessao)
    {
        var paginas = sessao.Paginas;

        var preparado = PrepararDevMode(escolhida.Nome);
        if (preparado is null)
        {
            return ResultadoDaSubmissao.Falha(RejeicaoErroDeEmpilhar, "não deu para ler as opções da impressora");
        }

        try
        {
            var decisao = preparado.Veredito;

            // The job is refused before any DC or spool job exists, so nothing reaches the
            // spooler.
            if (decisao == DecisaoDeCopias.Veredito.NaoGarantido)
            {
                _registrar?.Invoke("IMPRESSAO — o driver não confirmou uma cópia por trabalho; recusado.");
                return ResultadoDaSubmissao.Falha(RejeicaoCopiasInimpressiveis, "esta impressora não deixa fixar uma cópia por trabalho");
            }

            return ImprimirComDevMode(trabalho, escolhida, sessao, paginas, preparado.Buffer);
        }
        finally
        {
            // The buffer is freed only after ImprimirComDevMode returns, by which point CreateDC
            // has used it and DeleteDC has run.
            Marshal.FreeHGlobal(preparado.Buffer);
        }
    }

    private ResultadoDaSubmissao ImprimirComDevMode(
        TrabalhoParaOSpooler trabalho,
        Impressora escolhida,
        RenderizadorDePaginas.Sessao sessao,
        int paginas,
        IntPtr devMode)
    {
        // The DC is created with the edited DEVMODE, so the one-copy setting applies to this job.
        var hdc = Gdi.CreateDC("WINSPOOL", escolhida.Nome, null, devMode);
        if (hdc == IntPtr.Zero)
        {
            return ResultadoDaSubmissao.Falha(RejeicaoErroDeEmpilhar, "não deu para abrir a impressora");
        }

        var handleNome = IntPtr.Zero;
        // Diz se há um trabalho aberto no spooler que a saída tem que abortar.
        var trabalhoIniciado = false;

        try
        {
            var area = AreaImprimivel.De(hdc);
            if (!area.Valida)
            {
                return ResultadoDaSubmissao.Falha(RejeicaoErroDeEmpilhar, "a impressora não informou a área de impressão");
            }

            // 4 = HALFTONE.
            Gdi.SetStretchBltMode(hdc, 4);

            // The job name is "Valvotra " plus the first 8 characters of PrintId.ToString(). That
            // string must have at least 8 characters. The HGLOBAL is freed in finally.
            handleNome = Marshal.StringToHGlobalUni("Valvotra " + trabalho.PrintId.ToString().Substring(0, 8));
            var docInfo = new Gdi.DocInfo
            {
                CbSize = Marshal.SizeOf<Gdi.DocInfo>(),
                LpszDocName = handleNome,
                LpszOutput = IntPtr.Zero,
                LpszDatatype = IntPtr.Zero,
                FwType = 0,
            };

            // StartDoc returns the spool job id, which is positive on success.
            var jobId = Gdi.StartDoc(hdc, ref docInfo);
            if (jobId <= 0)
            {
                return ResultadoDaSubmissao.Falha(RejeicaoErroDeEmpilhar, "o Windows recusou o trabalho");
            }

            // A partir daqui há um trabalho de fato na fila.
            trabalhoIniciado = true;

            // This turns true once a page has been rendered. Desistir uses it to decide whether a
            // failure can be reported as a plain rejection.
            var algumaPaginaIniciada = false;

            // Copies are produced here by repeating every page, because the DEVMODE pins the
            // driver to one copy. For example, 3 pages × 2 copies make 6 StartPage/EndPage pairs.
            for (var copia = 0; copia < trabalho.Copias; copia++)
            {
                for (var pagina = 0; pagina < paginas; pagina++)
                {
                    // Each page is rendered again for every copy, so only one page's pixels are
                    // held at a time.
                    var (renderizada, erroPagina) = RenderizadorDePaginas.RenderizarAsync(sessao, pagina).GetAwaiter().GetResult();
                    if (renderizada is null)
                    {
                        // The flag is cleared first because Desistir already calls AbortDoc, and
                        // finally must not abort the job a second time.
                        trabalhoIniciado = false;
                        return Desistir(hdc, algumaPaginaIniciada, erroPagina?.Erro ?? RejeicaoArquivoCorrompido, erroPagina?.Motivo ?? "não deu para preparar a página");
                    }

                    algumaPaginaIniciada = true;

                    // Only the first page of the first copy reports the fit, which gives one
                    // report per job.
                    if (!DesenharPagina(hdc, area, renderizada, copia == 0 && pagina == 0))
                    {
                        trabalhoIniciado = false;
                        return Desistir(hdc, algumaPaginaIniciada, RejeicaoErroDeEmpilhar, "a impressora recusou a página");
                    }
                }
            }

            // After EndDoc the job belongs to the asynchronous spooler and can't be withdrawn. A
            // failure here is therefore reported as doubt, not as a rejection.
            if (Gdi.EndDoc(hdc) <= 0)
            {
                trabalhoIniciado = false;
                return ResultadoDaSubmissao.TalvezTenhaIdo("Não deu para confirmar — verifique a impressora");
            }

            // The flag is cleared before returning so that finally doesn't abort a job that was
            // already delivered.
            trabalhoIniciado = false;
            _registrar?.Invoke($"IMPRESSAO — entregue à fila: trabalho {jobId}, {paginas} pág. × {trabalho.Copias}.");
            return ResultadoDaSubmissao.Ok((uint)jobId);
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException or COMException or InvalidOperationException)
        {
            _registrar?.Invoke($"IMPRESSAO — falha na submissão ({ex.GetType().Name}).");
            // Once StartDoc has succeeded, a failure can't prove that nothing printed, so it is
            // reported as doubt. Before that point it is a plain rejection.
            return trabalhoIniciado
                ? ResultadoDaSubmissao.TalvezTenhaIdo("Não deu para confirmar — verifique a impressora")
                : ResultadoDaSubmissao.Falha(RejeicaoErroDeEmpilhar, "o Windows recusou o trabalho");
        }
        finally
        {
            // This is true here only when an exception escaped after StartDoc, because every
            // normal return clears the flag first.
            if (trabalhoIniciado)
            {
                // Saída por exceção com o trabalho ainda aberto: cancela-o.
                Gdi.AbortDoc(hdc);
            }

            if (handleNome != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(handleNome);
            }

            // DeleteDC comes last, since AbortDoc above still needs the DC.
            Gdi.DeleteDC(hdc);
        }
    }

    /// <summary>
    /// Cancela o trabalho aberto e diz a verdade: "não saiu" só quando se pode afirmar que
    /// nada saiu; fora disso, a resposta é a dúvida.
    /// </summary>
    private ResultadoDaSubmissao Desistir(nint hdc, bool algumaPaginaIniciada, byte erro, string motivo)
    {
        // A successful AbortDoc only cancels the spool job, and pages already handed to the
        // printer may still come out. So the result is logged but doesn't decide the verdict.
        var abortou = Gdi.AbortDoc(hdc);
        _registrar?.Invoke(abortou > 0
            ? "IMPRESSAO — cancelamento aceito pelo Windows (não prova ausência de papel)."
            : "IMPRESSAO — o cancelamento não foi aceito.");

        // The verdict rests only on whether any page had been started.
        if (EvidenciaDeSaida.PodeAfirmarQueNadaSaiu(algumaPaginaIniciada))
        {
            return ResultadoDaSubmissao.Falha(erro, motivo);
        }

        return ResultadoDaSubmissao.TalvezTenhaIdo("Não deu para confirmar — verifique a impressora antes de tentar de novo");
    }

    private bool DesenharPagina(IntPtr hdc, AreaImprimivel area, PaginaEmPixels pagina, bool relatar)
    {
        // If StartPage fails, false is returned with no page open. The caller then aborts the job
        // through Desistir.
        if (Gdi.StartPage(hdc) <= 0)
        {
            return false;
        }

        // A página sai girada 90 graus quando assim cabe melhor na área imprimível.
        var (sai, cabe, girar) = area.ComoCabeMelhor(pagina.Largura, pagina.Altura);

        // The page is fitted to the area with its aspect kept. For example, a 1700×2200 page on a
        // 4800×6600 area gets min(2.82, 3.0) = 2.82, becoming 4800×6211 with (6600 − 6211) / 2 =
        // 194 px above it.
        var escala = Math.Min((double)area.Largura / sai, (double)area.Altura / cabe);
        // Math.Max keeps at least one pixel on each axis even when the scale is tiny.
        var larguraDestino = Math.Max(1, (int)Math.Floor(sai * escala));
        var alturaDestino = Math.Max(1, (int)Math.Floor(cabe * escala));

        // Coordinates are relative to the printable area, whose origin AreaImprimivel.De sets to
        // 0,0.
        var destinoX = area.Esquerda + ((area.Largura - larguraDestino) / 2);
        var destinoY = area.Topo + ((area.Altura - alturaDestino) / 2);

        if (relatar)
        {
            RelatarAjuste(area, pagina, larguraDestino, alturaDestino, girar);
        }

        var cabecalho = new Gdi.BitmapInfoHeader
        {
            BiSize = (uint)Marshal.SizeOf<Gdi.BitmapInfoHeader>(),
            BiWidth = pagina.Largura,
            // Negativo: a origem do DIB é o CANTO SUPERIOR ESQUERDO, em linhas de cima pra
            // baixo, como a PaginaEmPixels já entrega.
            BiHeight = -pagina.Altura,
            BiPlanes = 1,
            BiBitCount = 32,
            // BI_RGB.
            BiCompression = 0u,
            BiSizeImage = 0,
            BiXPelsPerMeter = 0,
            BiYPelsPerMeter = 0,
            BiClrUsed = 0,
            BiClrImportant = 0,
        };

        // Dimensões e pixels giram juntos, ou o DIB sai com largura e linhas trocadas.
        var pixels = pagina.Bgra;
        // Girar90 produces an image Altura wide and Largura tall, which matches the (sai, cabe)
        // pair that ComoCabeMelhor returned.
        if (girar)
        {
            cabecalho.BiWidth = pagina.Altura;
            cabecalho.BiHeight = -pagina.Largura;
            pixels = Girar90(pagina);
        }

        // DIB_RGB_COLORS e SRCCOPY.
        var desenhou = Gdi.StretchDIBits(
            hdc,
            destinoX, destinoY, larguraDestino, alturaDestino,
            0, 0, sai, cabe,
            pixels,
            ref cabecalho,
            0u,
            0x00CC0020);

        // A failed draw skips EndPage, and the caller then aborts the whole job.
        if (desenhou == 0 || Gdi.EndPage(hdc) <= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>A área imprimível do dispositivo e a folha, em pixels do dispositivo.</summary>
    private readonly record struct AreaImprimivel(
        int Esquerda,
        int Topo,
        int Largura,
        int Altura,
        int DpiX,
        int DpiY,
        int FolhaLargura,
        int FolhaAltura,
        int MargemX,
        int MargemY)
    {
        /// <summary>
        /// This is checked once after CreateDC. RelatarAjuste divides by DpiX and DpiY, and a zero
        /// area would shrink every page to 1 pixel.
        /// </summary>
        internal bool Valida => Largura > 0 && Altura > 0 && DpiX > 0 && DpiY > 0;

        /// <summary>
        /// HORZRES and VERTRES describe the printable area, whose origin is the DC origin. The
        /// physical offsets are only reported, never used for placement.
        /// </summary>
        internal static AreaImprimivel De(nint hdc)
        {
            var largura = Gdi.GetDeviceCaps(hdc, 8);   // HORZRES
            var altura = Gdi.GetDeviceCaps(hdc, 10);   // VERTRES

            return new AreaImprimivel(
                0, 0,
                largura,
                altura,
                Gdi.GetDeviceCaps(hdc, 88),   // LOGPIXELSX
                Gdi.GetDeviceCaps(hdc, 90),   // LOGPIXELSY
                Gdi.GetDeviceCaps(hdc, 110),  // PHYSICALWIDTH
                Gdi.GetDeviceCaps(hdc, 111),  // PHYSICALHEIGHT
                Gdi.GetDeviceCaps(hdc, 112),  // PHYSICALOFFSETX
                Gdi.GetDeviceCaps(hdc, 113)); // PHYSICALOFFSETY
        }

        /// <summary>
        /// As dimensões como a página sai de fato, e se ela cabe melhor girada.
        ///
        /// <para>Só gira quando a escala girada passa a em pé por mais de 1 %.</para>
        /// </summary>
        internal (int Largura, int Altura, bool Girou) ComoCabeMelhor(int larguraFonte, int alturaFonte)
        {
            // The 1 % margin keeps near-square pages from turning for a negligible gain. For
            // example, a 2200×1700 page on 4800×6600 scales by 2.18 upright and by min(2.82, 3.0)
            // = 2.82 rotated, so it is rotated.
            var emPe = Math.Min((double)Largura / larguraFonte, (double)Altura / alturaFonte);
            var deitada = Math.Min((double)Largura / alturaFonte, (double)Altura / larguraFonte);

            return deitada > emPe * 1.01
                ? (alturaFonte, larguraFonte, true)
                : (larguraFonte, alturaFonte, false);
        }
    }

    /// <summary>
    /// Device pixels become millimetres through each axis's own DPI. For example, 4800 px at 600
    /// dpi is 4800 × 25.4 / 600 = 203.2 mm.
    /// </summary>
    private void RelatarAjuste(AreaImprimivel area, PaginaEmPixels pagina, int destinoLargura, int destinoAltura, bool girou)
    {
        if (_registrar is null)
        {
            return;
        }

        void Diga(FormattableString linha)
        {
            _registrar(FormattableString.Invariant(linha));
        }

        var mmX = 25.4;
        var larguraFolha = area.FolhaLargura * mmX / area.DpiX;
        var alturaFolha = area.FolhaAltura * mmX / area.DpiY;
        var larguraUtil = area.Largura * mmX / area.DpiX;
        var alturaUtil = area.Altura * mmX / area.DpiY;
        var margemX = area.MargemX * mmX / area.DpiX;
        var margemY = area.MargemY * mmX / area.DpiY;
        var larguraSaida = destinoLargura * mmX / area.DpiX;
        var alturaSaida = destinoAltura * mmX / area.DpiY;

        // A redução em relação a uma folha A4 (210x297 mm), deitada quando a página girou.
        var reducaoX = larguraSaida / (girou ? 297.0 : 210.0);
        var reducaoY = alturaSaida / (girou ? 210.0 : 297.0);

        Diga($"IMPRESSAO — dispositivo: {area.DpiX}x{area.DpiY} dpi");
        Diga($"IMPRESSAO — folha: {area.FolhaLargura}x{area.FolhaAltura} px = {larguraFolha:F1}x{alturaFolha:F1} mm");
        Diga($"IMPRESSAO — area imprimivel: {area.Largura}x{area.Altura} px = {larguraUtil:F1}x{alturaUtil:F1} mm");
        Diga($"IMPRESSAO — margem nao imprimivel: {margemX:F1} mm esq, {margemY:F1} mm topo");
        Diga($"IMPRESSAO — pagina renderizada: {pagina.Largura}x{pagina.Altura} px{(girou ? " (GIRADA 90 graus)" : "")}");
        Diga($"IMPRESSAO — sai no papel: {destinoLargura}x{destinoAltura} px = {larguraSaida:F1}x{alturaSaida:F1} mm");
        Diga($"IMPRESSAO — REDUCAO: {100 * reducaoX:F2}% na largura, {100 * reducaoY:F2}% na altura");
        // A ratio away from 1 means the two axes were scaled unequally.
        Diga($"IMPRESSAO — PROPORCAO das reducoes: {reducaoX / reducaoY:F4}  (1,0000 = proporcional; longe disso = DEFORMACAO)");
        Diga($"IMPRESSAO — o quadrado de {50:F0} mm deve sair com {50 * reducaoX:F1} x {50 * reducaoY:F1} mm");
    }

    /// <summary>
    /// Gira os pixels BGRA da página 90 graus no sentido do relógio.
    /// </summary>
    private static byte[] Girar90(PaginaEmPixels pagina)
    {
        // Rotation is clockwise: source (x, y) lands at row x, column Altura − 1 − y. For example,
        // on a 3-wide, 2-tall page, (0,0) goes to byte (0·2 + 1)·4 = 4, the top-right pixel.
        var origem = pagina.Largura;
        var saida = pagina.Altura;
        // Rotation only reorders pixels, so the byte count is unchanged.
        var resultado = new byte[pagina.Bgra.Length];

        for (var y = 0; y < saida; y++)
        {
            for (var x = 0; x < origem; x++)
            {
                var de = (y * origem + x) * 4;
                var para = (x * saida + (saida - 1 - y)) * 4;

                resultado[para] = pagina.Bgra[de];
                resultado[para + 1] = pagina.Bgra[de + 1];
                resultado[para + 2] = pagina.Bgra[de + 2];
                resultado[para + 3] = pagina.Bgra[de + 3];
            }
        }

        return resultado;
    }

    /// <summary>
    /// These fields are copied out of PRINTER_INFO_2 by Enumerar.
    /// </summary>
    private sealed record Impressora(string Nome, string Porta, string Driver, uint Atributos, uint Status);

    /// <summary>O <c>DEVMODE</c> pronto para passar — e o que o driver confirmou dele.</summary>
    private sealed record DevModePreparado(nint Buffer, DecisaoDeCopias.Veredito Veredito);
}
