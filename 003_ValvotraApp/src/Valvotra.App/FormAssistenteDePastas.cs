using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LorsaNex.Walking;
using Valvotra.App.Controls;
using Valvotra.Core.AssistenteDePastas;

namespace Valvotra.App;

/// <summary>
/// A janelinha do Assistente de pastas, em duas telas.
/// A <b>tela 1</b> mostra as pastas conhecidas para marcar. A <b>tela 2</b> mostra as pastas escolhidas e o botão
/// "Começar a indexação", que inclui a lista inteira de uma vez.
///
/// A regra de quais pastas oferecer e como veta as que não posso entregar é o <see cref="RegraDoAssistente"/> do Core;
/// esta janela só monta os desenhos em volta dela.
/// </summary>
internal sealed class FormAssistenteDePastas : Form
{
    const int Largura = 540;

    readonly IReadOnlyList<LocalConhecido> _locais;
    readonly IReadOnlyList<string> _existentes;
    readonly RascunhoNoDisco _disco;
    readonly System.Func<string, bool> _podeSerPasta;
    readonly System.Func<IReadOnlyList<string>, IReadOnlyList<string>> _incluir;
    IReadOnlyList<string> _rascunho;

    /// <summary>Por qual botão a janela fechou.</summary>
    internal FimDoAssistente Fim { get; private set; } = FimDoAssistente.Voltar;

    /// <summary>Quantas das pastas escolhidas de fato entraram na indexação.</summary>
    internal int PastasIncluidas { get; private set; }

    readonly Panel _tela1 = NovaTela();
    readonly Panel _tela2 = NovaTela();
    readonly FlowLayoutPanel _caixas = NovaLista();
    readonly FlowLayoutPanel _escolhidas = NovaLista();
    readonly Label _mensagem1 = NovaMensagem();
    readonly Label _mensagem2 = NovaMensagem();
    readonly List<(LinhaDeMarcar Caixa, string Caminho)> _marcas = new();
    readonly ValvotraButton _comecar = new ValvotraButton("Começar a indexação", PesoDoBotao.Primario);

    internal FormAssistenteDePastas(bool automatico, IReadOnlyList<LocalConhecido> locais, IReadOnlyList<string> existentes,
        RascunhoNoDisco disco, System.Func<string, bool> podeSerPasta, System.Func<IReadOnlyList<string>, IReadOnlyList<string>> incluir)
    {
        _locais = locais;
        _existentes = existentes;
        _disco = disco;
        _podeSerPasta = podeSerPasta;
        _incluir = incluir;

        var guardado = disco.Ler();
        _rascunho = RegraDoAssistente.Retomar(guardado, existentes, System.IO.Directory.Exists);
        if (_rascunho.Count != guardado.Count)
        {
            _disco.Gravar(_rascunho); // re-sincroniza no disco o que de fato ficou (descartados de outro dia) enquanto a tela abre
        }

        Text = "Escolher pastas";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte();
        ClientSize = new System.Drawing.Size(Largura, 520);
        Padding = new Padding(20, 16, 20, 12);

        MontarTela1();
        MontarTela2();
        Controls.Add(_tela1);
        Controls.Add(_tela2);
        if (RegraDoAssistente.TelaInicial(automatico, _rascunho) == TelaDoAssistente.Lista)
        {
            MostrarTela2();
        }
        else
        {
            MostrarTela1();
        }
    }

    // --- A tela 1: as pastas conhecidas, com "Escolher outra pasta…", "Continuar" e "Pular por enquanto" ---

    void MontarTela1()
    {
        var outra = new ValvotraButton("Escolher outra pasta…", PesoDoBotao.Superficie) { Dock = DockStyle.Bottom };
        outra.Click += (_, _) => EscolherOutraNaTela1();

        var continuar = new ValvotraButton("Continuar", PesoDoBotao.Primario) { Dock = DockStyle.Bottom };
        continuar.Click += (_, _) => Continuar();

        var pular = new ValvotraButton("Pular por enquanto", PesoDoBotao.Fantasma) { Dock = DockStyle.Bottom };
        pular.Click += (_, _) => Pular();

        _tela1.Controls.Add(_caixas);
        _tela1.Controls.Add(Espaco());
        _tela1.Controls.Add(outra);
        _tela1.Controls.Add(_mensagem1);
        _tela1.Controls.Add(continuar);
        _tela1.Controls.Add(Espaco());
        _tela1.Controls.Add(pular);
        _tela1.Controls.Add(Linha("Você pode escolher depois em Pastas deste computador.", ValvotraTheme.TextoTerciario, 8.25f, DockStyle.Bottom, 24));
        _tela1.Controls.Add(Linha("Escolha as pastas em que o Valvotra vai procurar. Ele lê os arquivos para encontrá-los, mas não copia, não muda e não apaga nada.", ValvotraTheme.TextoSecundario, 9.75f, DockStyle.Top, 50));
        _tela1.Controls.Add(Titulo("Onde estão seus arquivos?"));
    }

    void MostrarTela1(string? mensagem = null)
    {
        var opcoes = RegraDoAssistente.Opcoes(_locais, _existentes, _rascunho.Count > 0 ? _rascunho : null);
        _caixas.SuspendLayout();
        LimparLista(_caixas);
        _marcas.Clear();
        foreach (var opcao in opcoes)
        {
            var caixa = Caixa(TextosDoAssistente.Rotulo(opcao), opcao.Caminho, opcao.Marcada, opcao.Habilitada);
            _caixas.Controls.Add(caixa);
            if (opcao.Habilitada) { _marcas.Add((caixa, opcao.Caminho)); }
        }
        foreach (var rascunho in RegraDoAssistente.Outras(_rascunho, opcoes))
        {
            var caixa = Caixa(RegraDoAssistente.NomeDaPasta(rascunho), rascunho, marcada: true, habilitada: true);
            _caixas.Controls.Add(caixa);
            _marcas.Add((caixa, rascunho));
        }
        _caixas.ResumeLayout();
        _mensagem1.Text = mensagem ?? string.Empty;
        _tela2.Visible = false;
        _tela1.Visible = true;
    }

    IEnumerable<string> Marcadas() => _marcas.Where(m => m.Caixa.Checked).Select(m => m.Caminho);

    // Atualiza o rascunho com as pastas marcadas, sincroniza no disco e passa para a tela 2.
    void Continuar()
    {
        var (novoRascunho, resultado) = RegraDoAssistente.AoContinuar(_rascunho, Marcadas());
        if (resultado != ResultadoDaEscolha.Pronto)
        {
            _mensagem1.Text = RegraDoAssistente.Mensagem(resultado) ?? string.Empty;
            return;
        }

        // Atualiza o rascunho no disco para não perder as pastas escolhidas caso o computador trave.
        Guardar(novoRascunho);

        MostrarTela2();
    }

    void EscolherOutraNaTela1()
    {
        var croqui = AbrirSeletor();
        var (atualizada, resultado) = RegraDoAssistente.Adicionar(
            RegraDoAssistente.AoContinuar(System.Array.Empty<string>(), Marcadas()).Rascunho,
            croqui, _existentes, _podeSerPasta);
        if (resultado != ResultadoDaEscolha.Pronto)
        {
            _mensagem1.Text = RegraDoAssistente.Mensagem(resultado) ?? string.Empty;
            return;
        }

        Guardar(atualizada);
        MostrarTela2();
    }

    // Esvazia o rascunho no disco e fecha sem indexar nada.
    void Pular()
    {
        _disco.Apagar();
        Fim = FimDoAssistente.Pulou;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    // --- A tela 2: as pastas escolhidas, com "Começar a indexação" e a volta para a tela 1 ---

    void MontarTela2()
    {
        var outra = new ValvotraButton("Adicionar outra pasta", PesoDoBotao.Superficie) { Dock = DockStyle.Bottom };
        outra.Click += (_, _) => AdicionarOutraNaTela2();

        _comecar.Dock = DockStyle.Bottom;
        _comecar.Click += (_, _) => Comecar();

        var voltar = new ValvotraButton("Voltar e alterar a seleção", PesoDoBotao.Fantasma) { Dock = DockStyle.Bottom };
        voltar.Click += (_, _) => MostrarTela1();

        _tela2.Controls.Add(_escolhidas);
        _tela2.Controls.Add(Linha("As subpastas também entram.", ValvotraTheme.TextoSecundario, 9.75f, DockStyle.Bottom, 28));
        _tela2.Controls.Add(outra);
        _tela2.Controls.Add(_mensagem2);
        _tela2.Controls.Add(_comecar);
        _tela2.Controls.Add(Espaco());
        _tela2.Controls.Add(voltar);
        _tela2.Controls.Add(Titulo("Pastas escolhidas"));
    }

    void MostrarTela2(string? mensagem = null)
    {
        _escolhidas.SuspendLayout();
        LimparLista(_escolhidas);
        var linha = LarguraDaLinha();
        foreach (var rascunho in _rascunho)
        {
            _escolhidas.Controls.Add(new Label
            {
                Text = TextosDoAssistente.LinhaDoRascunho(rascunho),
                AutoSize = false,
                AutoEllipsis = true,
                Width = linha,
                Height = 26,
                ForeColor = ValvotraTheme.Texto,
                BackColor = ValvotraTheme.Navy,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 2, 0, 2),
            });
        }
        _escolhidas.ResumeLayout();
        _mensagem2.Text = mensagem ?? string.Empty;
        _comecar.Enabled = _rascunho.Count > 0;
        _tela1.Visible = false;
        _tela2.Visible = true;
    }

    void AdicionarOutraNaTela2()
    {
        var croqui = AbrirSeletor();
        var (atualizada, resultado) = RegraDoAssistente.Adicionar(_rascunho, croqui, _existentes, _podeSerPasta);
        if (resultado == ResultadoDaEscolha.Pronto)
        {
            Guardar(atualizada);
        }
        MostrarTela2(RegraDoAssistente.Mensagem(resultado));
    }

    void Comecar()
    {
        if (_rascunho.Count == 0)
        {
            return;
        }
        _comecar.Enabled = false;
        Cursor = Cursors.WaitCursor;
        IReadOnlyList<string> recusadas;
        try
        {
            recusadas = _incluir(_rascunho);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        if (IsDisposed)
        {
            return;
        }
        PastasIncluidas += _rascunho.Count - recusadas.Count;
        if (recusadas.Count == 0)
        {
            _disco.Apagar();
            Fim = FimDoAssistente.Comecou;
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        Guardar(recusadas); // no disco tem que estar só o que de fato voltou sem entrar
        MostrarTela2();
    }

    // Sempre atualiza o rascunho na memória e no disco antes de trocar de tela: o arquivo guarda a escolha mesmo que o computador trave.
    void Guardar(IReadOnlyList<string> rascunho)
    {
        _rascunho = rascunho;
        _disco.Gravar(rascunho);
    }

    string? AbrirSeletor()
    {
        using var seletor = new FolderBrowserDialog
        {
            Description = "Escolha uma pasta para o Valvotra acompanhar",
#if !NETFRAMEWORK
            UseDescriptionForTitle = true,
#endif
            ShowNewFolderButton = false,
        };
        return seletor.ShowDialog(this) == DialogResult.OK ? seletor.SelectedPath : null;
    }

    static Panel NovaTela()
    {
        return new Panel { Dock = DockStyle.Fill, BackColor = ValvotraTheme.Navy, Visible = false };
    }

    static FlowLayoutPanel NovaLista()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = ValvotraTheme.Navy,
            Padding = new Padding(0, 6, 0, 6),
        };
    }

    static Label NovaMensagem()
    {
        return new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 30,
            ForeColor = ValvotraTheme.AparelhoForaDoAr,
            BackColor = ValvotraTheme.Navy,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Text = string.Empty,
        };
    }

    static Label Titulo(string texto)
    {
        return new Label
        {
            Text = texto,
            Font = ValvotraTheme.FonteTitulo(13f, System.Drawing.FontStyle.Bold),
            ForeColor = ValvotraTheme.Texto,
            BackColor = ValvotraTheme.Navy,
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 34,
        };
    }

    static Label Linha(string texto, System.Drawing.Color cor, float tamanho, DockStyle dock, int altura)
    {
        return new Label
        {
            Text = texto,
            Font = ValvotraTheme.Fonte(tamanho),
            ForeColor = cor,
            BackColor = ValvotraTheme.Navy,
            Dock = dock,
            AutoSize = false,
            Height = altura,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };
    }

    static Panel Espaco()
    {
        return new Panel { Dock = DockStyle.Bottom, Height = 6, BackColor = ValvotraTheme.Navy };
    }

    LinhaDeMarcar Caixa(string nome, string caminho, bool marcada, bool habilitada)
    {
        var caixa = new LinhaDeMarcar(nome, caminho, marcada, habilitada)
        {
            Width = LarguraDaLinha(),
            Height = 50,
            Margin = new Padding(0, 1, 0, 1),
        };
        return caixa;
    }

    int LarguraDaLinha()
    {
        return System.Math.Max(200, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
    }

    static void LimparLista(FlowLayoutPanel lista)
    {
        foreach (Control controle in lista.Controls.Cast<Control>().ToList())
        {
            controle.Dispose();
        }
        lista.Controls.Clear();
    }
}
