using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using Valvotra.App.Controls;
using LorsaNex.Ipc;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

// A lista dos arquivos recebidos neste PC: o que chegou, o que está chegando agora
// e o que é novo. Daqui se abre, se salva uma cópia, se reenvia ou se exclui.
// Nada abre sozinho.
internal sealed class FormArquivosRecebidos : Form
{
    private readonly IndexService _servico;
    private readonly CheckBox _permitir = new();
    private readonly Label _recebendo = new();
    private readonly ListView _lista = new();
    private readonly ValvotraButton _abrir = new("Abrir", PesoDoBotao.Primario);
    private readonly ValvotraButton _mostrar = new("Mostrar na pasta", PesoDoBotao.Superficie);
    private readonly ValvotraButton _marcarTodos = new("Marcar todos como visualizados", PesoDoBotao.Superficie);
    private readonly ValvotraButton _excluir = new("Excluir arquivo", PesoDoBotao.Superficie);
    private readonly ValvotraButton _salvarCopia = new("Salvar uma cópia", PesoDoBotao.Superficie);
    private readonly ValvotraButton _salvarImagens = new("Salvar em Imagens", PesoDoBotao.Superficie);
    private readonly ValvotraButton _reenviar = new("Reenviar para aparelhos", PesoDoBotao.Superficie);
    private readonly RadioButton _filtroTodos = new();
    private readonly RadioButton _filtroNaoVistos = new();
    private readonly ToolStripMenuItem _menuSalvarImagens = new("Salvar em Imagens");
    private readonly Label _recado = new();
    private readonly System.Windows.Forms.Timer _relogio = new() { Interval = 1000 };
    private bool _aplicando;
    private AgentArquivosRecebidosPayload? _ultimo;

    private const int LadoDaMiniatura = 32;

    // As miniaturas vivem num ImageList ao lado da lista, pela chave de
    // ChaveDaMiniatura; os ícones de tipo ficam no mesmo ImageList.
    private readonly ImageList _imagens = new()
    {
        ImageSize = new Size(LadoDaMiniatura, LadoDaMiniatura),
        ColorDepth = ColorDepth.Depth32Bit
    };
    // Chaves com miniatura já gerada ou já tentada (e falha): nunca tenta de novo.
    // OrdinalIgnoreCase porque o Windows não diferencia maiúscula de minúscula no caminho.
    private readonly HashSet<string> _miniaturasTentadas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<(string Chave, string Caminho)> _filaDeMiniaturas = new();
    private bool _gerandoMiniaturas;
    private string? _assinaturaDesenhada;
    private readonly Font _fonteNegrito = ValvotraTheme.Fonte(10F, FontStyle.Bold);

    internal FormArquivosRecebidos(IndexService servico)
    {
        _servico = servico;
        Text = "Arquivos Recebidos";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(640, 420);
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte(10F);
        Padding = new Padding(20, 12, 20, 16);

        var titulo = new Label
        {
            Text = "Arquivos Recebidos",
            Font = ValvotraTheme.FonteTitulo(18F, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _permitir.Text = "Permitir receber arquivos";
        _permitir.Dock = DockStyle.Top;
        _permitir.Height = 30;
        _permitir.ForeColor = Color.White;
        _permitir.CheckedChanged += (_, _) => AoMudarPermissao();

        var pista = new Label
        {
            Text = "Só de aparelhos autorizados desta conta. Arquivos recebidos não abrem sozinhos.",
            ForeColor = ValvotraTheme.TextoSecundario,
            Dock = DockStyle.Top,
            Height = 28,
            AutoEllipsis = true
        };

        _recebendo.Dock = DockStyle.Top;
        _recebendo.Height = 0;
        _recebendo.ForeColor = ValvotraTheme.Ciano;

        var abas = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = ValvotraTheme.Navy,
            Padding = new Padding(0, 4, 0, 4),
            WrapContents = false
        };
        foreach (var (radio, texto) in new (RadioButton Radio, string Par)[]
        {
            (_filtroTodos, "Todos"),
            (_filtroNaoVistos, "Não visualizados"),
        })
        {
            radio.Text = texto;
            radio.Appearance = Appearance.Button;
            radio.FlatStyle = FlatStyle.Flat;
            radio.FlatAppearance.BorderColor = ValvotraTheme.Borda;
            radio.FlatAppearance.CheckedBackColor = ValvotraTheme.FundoSelecao;
            radio.FlatAppearance.MouseOverBackColor = ValvotraTheme.SuperficieAlta;
            radio.BackColor = ValvotraTheme.Superficie;
            radio.ForeColor = Color.White;
            radio.TextAlign = ContentAlignment.MiddleCenter;
            radio.AutoSize = false;
            radio.Size = new Size(150, 30);
            radio.Margin = new Padding(0);
            radio.Cursor = Cursors.Hand;
            radio.CheckedChanged += (_, _) =>
            {
                if (radio.Checked && _ultimo is not null) Aplicar(_ultimo);
            };
            abas.Controls.Add(radio);
        }
        _filtroTodos.Checked = true;

        _lista.SmallImageList = _imagens;
        // Com o handle criado, cada Add copia a imagem na hora (no Mono, sem ele, o ImageList
        // guardaria o bitmap que é descartado logo depois do Add).
        _ = _imagens.Handle;
        _lista.View = View.Details;
        _lista.FullRowSelect = true;
        _lista.MultiSelect = false;
        _lista.HideSelection = false;
        _lista.Dock = DockStyle.Fill;
        _lista.BackColor = ValvotraTheme.Superficie;
        _lista.ForeColor = Color.White;
        _lista.BorderStyle = BorderStyle.None;
        _lista.Columns.Add("Nome", 250);
        _lista.Columns.Add("Origem", 200);
        _lista.Columns.Add("Tamanho", 90, HorizontalAlignment.Right);
        _lista.Columns.Add("Recebido em", 130);
        _lista.DoubleClick += (_, _) => Abrir();
        _lista.SelectedIndexChanged += (_, _) => AtualizarBotoes();

        var botoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = ValvotraTheme.Navy,
            Padding = new Padding(0, 8, 0, 0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true
        };
        foreach (var botao in new[] { _abrir, _mostrar, _salvarCopia, _salvarImagens, _reenviar, _marcarTodos })
        {
            botao.AutoSize = true;
            botoes.Controls.Add(botao);
        }
        // Separador maior antes da exclusão: ela é a única ação irreversível aqui
        // e não pode encostar em "Reenviar" na primeira leitura.
        var separador = new Panel { Width = 18, Height = 1, BackColor = Color.Transparent };
        botoes.Controls.Add(separador);
        _excluir.AutoSize = true;
        _excluir.Destrutivo = true;
        botoes.Controls.Add(_excluir);
        _abrir.Click += (_, _) => Abrir();
        _mostrar.Click += (_, _) => MostrarNaPasta();
        _salvarCopia.Click += (_, _) => SalvarCopia();
        _salvarImagens.Click += (_, _) => SalvarEmImagens();
        _reenviar.Click += (_, _) => Reenviar();
        _excluir.Click += (_, _) => ExcluirArquivo();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, (_, _) => Abrir());
        menu.Items.Add("Mostrar na pasta", null, (_, _) => MostrarNaPasta());
        menu.Items.Add("Salvar uma cópia", null, (_, _) => SalvarCopia());
        _menuSalvarImagens.Click += (_, _) => SalvarEmImagens();
        menu.Items.Add(_menuSalvarImagens);
        menu.Items.Add("Reenviar para aparelhos", null, (_, _) => Reenviar());
        menu.Items.Add(new ToolStripSeparator());
        var itemExcluir = new ToolStripMenuItem("Excluir arquivo", GlifoDeLixeira(16)) { ForeColor = ValvotraTheme.Vermelho };
        itemExcluir.Click += (_, _) => ExcluirArquivo();
        menu.Items.Add(itemExcluir);
        // Sem seleção válida, o menu aqui nem abre.
        menu.Opening += (_, e) =>
        {
            var i = Selecionado();
            e.Cancel = i is null;
            _menuSalvarImagens.Visible = i is not null && MiniaturaDoRecebido.EhImagem(i.Nome);
        };
        _lista.ContextMenuStrip = menu;

        _marcarTodos.Click += (_, _) => Aplicar(_servico.Cliente().MarcarTodosVisualizados());

        _recado.Dock = DockStyle.Bottom;
        _recado.Height = 24;
        _recado.ForeColor = ValvotraTheme.AparelhoForaDoAr;

        // Fill primeiro, Top empilhados de baixo pra cima: o ponto de referência que
        // o Dock cria entre cada controle é o que deixa o título no topo da janela.
        Controls.Add(_lista);
        Controls.Add(abas);
        Controls.Add(_recebendo);
        Controls.Add(pista);
        Controls.Add(_permitir);
        Controls.Add(titulo);
        Controls.Add(_recado);
        Controls.Add(botoes);

        _relogio.Tick += (_, _) => RecarregarAsync();
        Shown += (_, _) => { RecarregarAsync(); _relogio.Start(); };
        FormClosed += (_, _) =>
        {
            _relogio.Dispose();
            // Imagens e fonte saem junto com a janela.
            _lista.SmallImageList = null;
            _imagens.Dispose();
            _fonteNegrito.Dispose();
        };
        AtualizarBotoes();
    }

    private async Task RecarregarAsync()
    {
        AgentArquivosRecebidosPayload? p;
        try
        {
            // Fora da main thread, ou a janela congela enquanto o Agent responde.
            // Desenhar continua aqui.
            p = await Task.Run(() => _servico.Cliente().ArquivosRecebidos()).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // Ninguém espera esta tarefa (tick e Shown): toda exceção morre aqui dentro.
            MostrarErroDaLista(e.Message);
            return;
        }

        // A janela pode ter fechado enquanto o Agent respondia: _imagens já foi
        // descartado em FormClosed, então não há o que desenhar.
        if (IsDisposed || Disposing) return;

        Aplicar(p);
    }

    // Falha de leitura vira aviso na faixa de recado, nunca lista vazia parecendo
    // ausência de arquivos.
    private void MostrarErroDaLista(string porque)
    {
        if (IsDisposed || Disposing) return;
        Recado("Não deu para mostrar os arquivos recebidos: " + porque, erro: true);
    }

    private void Aplicar(AgentArquivosRecebidosPayload? p)
    {
        // Agent desligado: o cliente responde nulo, não vazio. Lista vazia sem esse
        // aviso pareceria ausência de arquivos; a lista anterior fica como está.
        if (p is null)
        {
            MostrarErroDaLista("o Agent não respondeu agora.");
            return;
        }
        // Um dado inesperado do Agent pode jogar exceção no meio do desenho:
        // vira recado em vez de derrubar a janela.
        try
        {
            AplicarLista(p);
        }
        catch (Exception e)
        {
            MostrarErroDaLista(e.Message);
        }
    }

    private void AplicarLista(AgentArquivosRecebidosPayload p)
    {
        _ultimo = p;
        _aplicando = true;
        _permitir.Checked = p.PermitirReceber;
        _aplicando = false;

        _recebendo.Text = string.Join("   ", p.Recebendo.Select(r =>
            $"Recebendo {r.Nome} de {Vazio(r.RemetenteNome)} · " +
            $"{Tamanho(r.Recebidos)} de {Tamanho(r.Total)}"));
        _recebendo.Height = p.Recebendo.Count > 0 ? 26 : 0;

        var naoVistos = _filtroNaoVistos.Checked;
        var itens = FiltroDosRecebidos.Aplicar(p.Itens, naoVistos);

        // Assinatura do que seria desenhado: igual à da última rodada, a lista
        // fica como está.
        var assinatura = (naoVistos ? "N|" : "T|") + string.Join("|", itens.Select(i =>
            $"{i.Id}:{(i.Visualizado ? 1 : 0)}:{(i.Temporario ? 1 : 0)}:{i.RemetenteNome}:{i.Tamanho}:{ChaveDaImagem(i)}"));
        if (assinatura != _assinaturaDesenhada)
        {
            // A reconstrução de Items perde a seleção: guarda o Id e reaplica
            // Selected nas linhas novas.
            var selecionado = Selecionado()?.Id;
            var criados = new List<ListViewItem>();
            foreach (var item in itens)
            {
                var noBadge = FiltroDosRecebidos.ContaNoBadge(item);
                var origem = (item.Origem == "envio" ? "Enviado por " : "Baixado de ") +
                    Vazio(item.RemetenteNome);
                if (item.Temporario) origem += " · Temporário nesta sessão";
                var linha = new ListViewItem(new[]
                {
                    (noBadge ? "● " : "") + item.Nome,
                    origem,
                    Tamanho(item.Tamanho),
                    FormatacaoPtBr.DataCurta(item.RecebidoEm)
                })
                {
                    Tag = item,
                    ImageKey = ChaveDaImagem(item),
                    Selected = item.Id == selecionado,
                    UseItemStyleForSubItems = false
                };
                if (noBadge)
                {
                    // Ciano e negrito só no nome: a origem e a data não disputam atenção.
                    linha.SubItems[0].ForeColor = ValvotraTheme.Ciano;
                    linha.SubItems[0].Font = _fonteNegrito;
                }
                if (item.Temporario)
                {
                    // Laranja para o temporário, em contraste com o ciano do novo.
                    linha.SubItems[1].ForeColor = Color.FromArgb(255, 159, 10);
                }
                criados.Add(linha);
            }
            if (itens.Count == 0)
                criados.Add(new ListViewItem(FiltroDosRecebidos.TextoDeVazio(naoVistos))
                {
                    ForeColor = ValvotraTheme.TextoSecundario
                });

            _lista.BeginUpdate();
            _lista.Items.Clear();
            _lista.Items.AddRange(criados.ToArray());
            _lista.EndUpdate();
            _assinaturaDesenhada = assinatura;
        }

        // Uma leitura bem-sucedida derruba o recado de falha de leitura; os outros
        // recados ficam.
        if (_recado.Text.StartsWith("Não deu para mostrar", StringComparison.Ordinal))
            _recado.Text = "";

        _marcarTodos.Visible = p.NaoVisualizados > 0;
        AtualizarBotoes();
        PedirMiniaturas(itens);
    }

    // Chave do ImageList para uma linha: a miniatura, se já foi gerada, ou o ícone
    // do tipo (chave "tipo:" + extensão), criado na primeira vez que aparece.
    private string ChaveDaImagem(AgentRecebidoItem i)
    {
        var mini = ChaveDaMiniatura(i.Caminho);
        if (mini is not null && _imagens.Images.ContainsKey(mini)) return mini;
        var extensao = Path.GetExtension(i.Nome).ToLowerInvariant();
        var chave = "tipo:" + extensao;
        if (!_imagens.Images.ContainsKey(chave))
        {
            using var icone = IconeDoTipo(extensao, LadoDaMiniatura);
            _imagens.Images.Add(chave, icone);
        }
        return chave;
    }

    // "mini:" + caminho + "|" + instante de modificação: o mesmo original reusa a
    // miniatura, uma cópia refeita (mesmo caminho, outro conteúdo) gera outra.
    // Arquivo que não dá para decodificar: null (fica o ícone do tipo).
    private static string? ChaveDaMiniatura(string caminho)
    {
        if (!MiniaturaDoRecebido.Decodificavel(caminho)) return null;
        try
        {
            return "mini:" + caminho + "|" +
                File.GetLastWriteTimeUtc(caminho).Ticks.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    // Cada chave é tentada no máximo uma vez, decodificando fora da thread da
    // interface: o item aparece na hora com o ícone do tipo e as miniaturas vão
    // chegando uma a uma.
    private void PedirMiniaturas(IEnumerable<AgentRecebidoItem> itens)
    {
        foreach (var item in itens)
        {
            var chave = ChaveDaMiniatura(item.Caminho);
            if (chave is not null && _miniaturasTentadas.Add(chave))
                _filaDeMiniaturas.Enqueue((chave, item.Caminho));
        }
        if (!_gerandoMiniaturas && _filaDeMiniaturas.Count > 0) GerarMiniaturasAsync();
    }

    private async Task GerarMiniaturasAsync()
    {
        _gerandoMiniaturas = true;
        try
        {
            while (_filaDeMiniaturas.Count > 0)
            {
                var (chave, caminho) = _filaDeMiniaturas.Dequeue();
                var miniatura = await Task.Run(() => Miniatura(caminho, LadoDaMiniatura)).ConfigureAwait(true);
                // Janela fechada enquanto a miniatura era gerada: só descarta.
                if (IsDisposed || Disposing)
                {
                    miniatura?.Dispose();
                    return;
                }
                if (miniatura is not null)
                {
                    // O ImageList guarda sua própria cópia: o bitmap é descartado logo depois.
                    using (miniatura)
                        _imagens.Images.Add(chave, miniatura);
                    // Toda linha com o mesmo original passa para a miniatura.
                    foreach (ListViewItem linha in _lista.Items)
                    {
                        if (linha.Tag is AgentRecebidoItem i &&
                            string.Equals(i.Caminho, caminho, StringComparison.OrdinalIgnoreCase))
                            linha.ImageKey = chave;
                    }
                    // A próxima rodada redesenha a lista (a assinatura inclui ChaveDaImagem).
                    _assinaturaDesenhada = null;
                }
            }
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            // Falha de miniatura não afeta a lista: a linha fica com o ícone do tipo.
        }
        finally
        {
            _gerandoMiniaturas = false;
        }
    }

    // Reduz a imagem ao quadrado da miniatura mantendo a proporção, centralizada,
    // e aplica a rotação do EXIF (fotos de celular vêm de lado). Roda fora da
    // thread da interface.
    internal static Bitmap? Miniatura(string caminho, int lado) =>
        MiniaturaDoRecebido.Gerar(caminho, s =>
        {
            using var img = Image.FromStream(s, false, false);
            if (img.Width <= 0 || img.Height <= 0) return null;

            var b = new Bitmap(lado, lado, PixelFormat.Format32bppArgb);
            try
            {
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    var fator = Math.Min((double)lado / img.Width, (double)lado / img.Height);
                    var w = Math.Max(1, (int)Math.Round(img.Width * fator));
                    var h = Math.Max(1, (int)Math.Round(img.Height * fator));
                    g.DrawImage(img, new Rectangle((lado - w) / 2, (lado - h) / 2, w, h));
                }
                var rotacao = Orientacao(img);
                if (rotacao is not null) b.RotateFlip(rotacao.Value);
                return b;
            }
            catch
            {
                b.Dispose();
                throw;
            }
        });

    // Tag 274 do EXIF é a orientação; cada valor da especificação vira o
    // RotateFlipType que o desfaz. Sem a propriedade (PNG, JPG sem EXIF) não há rotação.
    private static RotateFlipType? Orientacao(Image img)
    {
        if (Array.IndexOf(img.PropertyIdList, 0x0112) < 0) return null;
        var v = img.GetPropertyItem(0x0112)?.Value;
        if (v is null || v.Length < 2) return null;
        return BitConverter.ToUInt16(v, 0) switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => null,
        };
    }

    // Ícone de tipo desenhado à mão: página com a dobra no canto e uma faixa com a
    // extensão curta, na cor do tipo. Geometria numa base de 32, escalada para o lado pedido.
    private static Bitmap IconeDoTipo(string extensao, int lado)
    {
        var rotulo = extensao.TrimStart('.').ToUpperInvariant();
        if (rotulo.Length == 0) rotulo = "ARQ";
        if (rotulo.Length > 4) rotulo = rotulo[..4];
        var cor = extensao switch
        {
            ".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".heic" or ".heif"
                or ".webp" or ".tiff" => ValvotraTheme.Ciano,
            ".pdf" => ValvotraTheme.Vermelho,
            ".txt" or ".doc" or ".odt" or ".rtf" or ".docx" or ".md" => ValvotraTheme.Violeta,
            ".ods" or ".xls" or ".csv" or ".xlsx" => ValvotraTheme.Verde,
            ".ppt" or ".odp" or ".pptx" => ValvotraTheme.Alerta,
            _ => ValvotraTheme.TextoTerciario
        };

        var b = new Bitmap(lado, lado, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var k = lado / 32f;
        PointF P(float x, float y) => new(x * k, y * k);

        // Página com a dobra no ângulo, na base de 32, escalada por k.
        var pagina = new[] { P(6, 2), P(20, 2), P(27, 9), P(27, 30), P(6, 30) };
        using (var fundo = new SolidBrush(ValvotraTheme.SuperficieAlta))
            g.FillPolygon(fundo, pagina);
        using var contorno = new Pen(cor, 1.2f * k);
        g.DrawPolygon(contorno, pagina);
        g.DrawLines(contorno, [P(20, 2), P(20, 9), P(27, 9)]);
        // Faixa da extensão na parte de baixo: a cor do tipo fica visível sem a
        // página precisar de fundo da cor do tipo.
        var faixa = new RectangleF(2 * k, 16 * k, 28 * k, 10 * k);
        using (var tarja = new SolidBrush(cor)) g.FillRectangle(tarja, faixa);
        using var fonte = new Font("Segoe UI", 6.2f * k, FontStyle.Bold, GraphicsUnit.Point);
        using var formato = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        g.DrawString(rotulo, fonte, Brushes.White, faixa, formato);
        return b;
    }

    // Lixeira em traços para o item Excluir do menu: vetor, sem arquivo de ícone à parte.
    private static Bitmap GlifoDeLixeira(int lado)
    {
        var b = new Bitmap(lado, lado, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var k = lado / 32f;
        PointF P(float x, float y) => new(x * k, y * k);
        using var pincel = new Pen(ValvotraTheme.Vermelho, 2.2f * k)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        // Tampa + alça + caixa + canaletas.
        g.DrawLine(pincel, P(5, 8), P(27, 8));
        g.DrawLines(pincel, [P(12, 8), P(12, 4), P(20, 4), P(20, 8)]);
        g.DrawLines(pincel, [P(8, 8), P(9.5f, 28), P(22.5f, 28), P(24, 8)]);
        g.DrawLine(pincel, P(13.5f, 12), P(14, 24));
        g.DrawLine(pincel, P(18.5f, 12), P(18, 24));
        return b;
    }

    private AgentRecebidoItem? Selecionado() =>
        _lista.SelectedItems.Count > 0 ? _lista.SelectedItems[0].Tag as AgentRecebidoItem : null;

    private void AtualizarBotoes()
    {
        var i = Selecionado();
        var tem = i is not null;
        _abrir.Enabled = tem;
        _mostrar.Enabled = tem;
        _salvarCopia.Enabled = tem;
        _salvarImagens.Enabled = tem && MiniaturaDoRecebido.EhImagem(i!.Nome);
        _reenviar.Enabled = tem;
        _excluir.Enabled = tem;
    }

    private void AoMudarPermissao()
    {
        if (_aplicando) return;
        Aplicar(_servico.Cliente().PermitirReceber(_permitir.Checked));
    }

    private void Abrir()
    {
        var item = Selecionado();
        if (item is null) return;
        // O original some se a pasta for movida ou apagada depois: dizer é melhor
        // que deixar o Windows devolver um erro.
        if (!File.Exists(item.Caminho))
        {
            Recado("O arquivo não está mais neste computador.", erro: true);
            return;
        }
        try
        {
            using var _ = AberturaPeloSistema.Abrir(item.Caminho);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Sem programa associado ao tipo: nada abre.
            Recado("Não há neste computador um programa que abra esse tipo de arquivo.", erro: true);
            return;
        }
        _recado.Text = "";
        Aplicar(_servico.Cliente().MarcarRecebidoVisualizado(item.Id));
    }

    // Exclui só a cópia recebida neste computador, depois de confirmar.
    private void ExcluirArquivo()
    {
        var item = Selecionado();
        if (item is null) return;
        var resposta = MessageBox.Show(this,
            "\"" + item.Nome + "\" será excluído deste computador. " +
            "O original e as cópias em outros aparelhos não são afetados.",
            "Excluir arquivo?", MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (resposta != DialogResult.OK) return;

        var (lista, erro) = _servico.Cliente().ExcluirArquivoRecebido(item.Id);
        if (erro is not null)
        {
            Recado("Não foi excluído: " + erro + ".", erro: true);
            return;
        }
        _recado.Text = "";
        Aplicar(lista);
    }

    // Cópia do arquivo recebido no lugar escolhido, sem abrir nada. Quais origens
    // servem fica com ExportacaoDaCopia; aqui cada desfecho ganha sua mensagem.
    private void SalvarCopia()
    {
        var item = Selecionado();
        if (item is null) return;

        // O motivo da falha de gravação (sem permissão, disco cheio, pasta sumida) é
        // guardado pela cópia e dito na mensagem.
        string? motivo = null;
        var desfecho = ExportacaoDaCopia.Exportar(
            item.Caminho,
            sugerido =>
            {
                var ext = Path.GetExtension(sugerido);
                using var d = new SaveFileDialog
                {
                    FileName = sugerido,
                    OverwritePrompt = true,
                    Title = "Salvar uma cópia",
                    Filter = ext.Length > 1
                        ? $"Arquivo {ext.TrimStart('.').ToUpperInvariant()} (*{ext})|*{ext}|Todos os arquivos (*.*)|*.*"
                        : "Todos os arquivos (*.*)|*.*"
                };
                return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
            },
            (origem, destino) =>
            {
                try { File.Copy(origem, destino, overwrite: true); }
                // O motivo sai do tipo da exceção, nunca da mensagem do sistema.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    motivo = Motivo(e);
                    throw;
                }
            });

        switch (desfecho)
        {
            case DesfechoDaExportacao.Exportada:
                Recado("Cópia salva.", erro: false);
                break;
            case DesfechoDaExportacao.OrigemInvalida:
                Recado("Não foi salvo: o arquivo não está mais neste computador.", erro: true);
                break;
            case DesfechoDaExportacao.Cancelada:
                break;
            default:
                Recado("Não foi salvo: " + (motivo ?? "não deu para gravar no local escolhido") + ".", erro: true);
                break;
        }
    }

    // Cópia do recebido na pasta Imagens do usuário, sem sobrescrever nada que já
    // esteja lá.
    private void SalvarEmImagens()
    {
        var item = Selecionado();
        if (item is null || !MiniaturaDoRecebido.EhImagem(item.Nome)) return;
        if (!ExportacaoDaCopia.OrigemServe(item.Caminho))
        {
            Recado("Não foi salvo: o arquivo não está mais neste computador.", erro: true);
            return;
        }
        var pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrEmpty(pasta))
        {
            Recado("Não foi salvo: a pasta Imagens não foi encontrada.", erro: true);
            return;
        }
        try
        {
            _ = CopiaSemSobrescrever.Salvar(item.Caminho, pasta);
            Recado("Cópia salva.", erro: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Recado("Não foi salvo: " + Motivo(e) + ".", erro: true);
        }
    }

    // O motivo da falha de gravação em português, pelo tipo da exceção, com o
    // genérico por último.
    private static string Motivo(Exception erro) => erro switch
    {
        UnauthorizedAccessException => "sem permissão para gravar nesse local",
        FileNotFoundException => "o arquivo não está mais neste computador",
        DirectoryNotFoundException => "a pasta de destino não existe",
        PathTooLongException => "o caminho é longo demais",
        IOException io when (io.HResult & 0xFFFF) is 39 or 112
            => "não há espaço livre no disco",
        _ => "não deu para gravar o arquivo",
    };

    private void Recado(string texto, bool erro)
    {
        _recado.ForeColor = erro ? ValvotraTheme.AparelhoForaDoAr : ValvotraTheme.TextoSecundario;
        _recado.Text = texto;
    }

    private void Reenviar()
    {
        var item = Selecionado();
        if (item is null) return;
        // Reenvia o próprio arquivo recebido; se ele sumiu, a janela de envio diz por quê.
        var caminho = item.Caminho;
        using var janela = new FormEnviarParaAparelhos(_servico, item.Nome, _ =>
            Task.FromResult<(string?, string?)>(File.Exists(caminho)
                ? (caminho, null)
                : (null, "O arquivo não está mais neste aparelho.")));
        janela.ShowDialog(this);
    }

    private void MostrarNaPasta()
    {
        var item = Selecionado();
        if (item is null || !File.Exists(item.Caminho)) return;
        try
        {
            using var _ = Process.Start("explorer.exe", "/select,\"" + item.Caminho + "\"");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }

    private static string Vazio(string nome) => string.IsNullOrWhiteSpace(nome) ? "outro aparelho" : nome;

    internal static string Tamanho(long b) => FormatacaoPtBr.TamanhoDeArquivo(b);
}
