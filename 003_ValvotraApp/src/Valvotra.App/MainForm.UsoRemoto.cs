using LorsaNex.Conta;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

// O uso entre aparelhos na janela: a decisão que o agente manda no estado, a faixa do plano, os pares
// que ficaram fora do plano e o aviso de quando o acesso volta.
internal sealed partial class MainForm
{
    /// <summary>O plano recusou o uso entre aparelhos a este computador: só a busca daqui vale.</summary>
    internal bool UsoRemotoNegado => _usoRemoto is { Conectar: false };

    /// <summary>A faixa do plano e o aviso da volta respondem às ações deles.</summary>
    private void LigarUsoRemoto()
    {
        _faixaDoPlano.PediuAcao += ExecutarAcaoDoUsoRemoto;
        _avisoDoPlanoAtualizadoRelogio.Tick += (_, _) =>
        {
            _avisoDoPlanoAtualizadoRelogio.Stop();
            _avisoDoPlanoAtualizado.Visible = false;
        };
    }

    /// <summary>A faixa curta de "Seu plano foi atualizado", escondida até o acesso voltar.</summary>
    private Panel ConstruirAvisoDoPlanoAtualizado()
    {
        _avisoDoPlanoAtualizado.Dock = DockStyle.Top;
        _avisoDoPlanoAtualizado.Height = 34;
        _avisoDoPlanoAtualizado.Visible = false;
        _avisoDoPlanoAtualizado.TabStop = false;
        _avisoDoPlanoAtualizado.BackColor = ValvotraTheme.SuperficieAlta;
        _avisoDoPlanoAtualizado.Padding = new Padding(12, 0, 8, 0);

        _avisoDoPlanoAtualizadoTexto.Dock = DockStyle.Fill;
        _avisoDoPlanoAtualizadoTexto.TextAlign = ContentAlignment.MiddleLeft;
        _avisoDoPlanoAtualizadoTexto.ForeColor = ValvotraTheme.Texto;
        _avisoDoPlanoAtualizadoTexto.AutoEllipsis = true;
        _avisoDoPlanoAtualizadoTexto.TabStop = false;
        _avisoDoPlanoAtualizado.Controls.Add(_avisoDoPlanoAtualizadoTexto);
        return _avisoDoPlanoAtualizado;
    }

    /// <summary>
    /// O que o agente diz do uso remoto a cada estado: a decisão vira a faixa do plano, os pares fora do plano
    /// mudam as legendas dos cartões, e uma volta nova do acesso mostra o aviso por alguns segundos.
    /// Sem pacote (agente antigo), nada muda.
    /// </summary>
    private void AtualizarUsoRemoto(AgentUsoRemotoPayload? pacote)
    {
        if (pacote is null) return;
        var decisao = pacote.ParaDecisao();
        var fora = new HashSet<string>(pacote.ParesForaDoPlano ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        bool mudou = _usoRemoto is null || _usoRemoto.Conectar != decisao.Conectar || !fora.SetEquals(_paresForaDoPlano);
        _usoRemoto = decisao;
        _paresForaDoPlano = fora;
        _faixaDoPlano.Mostrar(decisao);

        if (_voltaDoAcesso.Observar(pacote.VoltasDoAcesso) is { } texto)
        {
            _avisoDoPlanoAtualizadoTexto.Text = texto;
            _avisoDoPlanoAtualizado.Visible = true;
            _avisoDoPlanoAtualizadoRelogio.Stop();
            _avisoDoPlanoAtualizadoRelogio.Start();
        }

        if (mudou)
        {
            AtualizarFaixaDeAparelhos();
            AtualizarEscopoEscrito();
        }
    }

    /// <summary>O uso remoto perguntado ao agente agora, com o gatilho dito; sem agente, nada.</summary>
    private AgentUsoRemotoPayload? UsoRemotoDoAgente(string gatilho) => _service.Cliente().UsoRemoto(gatilho);

    /// <summary>O par ficou de fora dos aparelhos escolhidos no plano, pela última lista que o agente leu.</summary>
    private bool ParForaDoPlano(Guid aparelho) => _paresForaDoPlano.Contains(aparelho.ToString("d"));

    /// <summary>
    /// Sem o uso entre aparelhos, o aparelho remoto recebe a frase do plano no lugar da pergunta; com ele, nada.
    /// </summary>
    private EstadoDaBuscaRemota? EstadoPeloPlano() =>
        _usoRemoto is { Conectar: false } negado
            ? new EstadoDaBuscaRemota(Array.Empty<LorsaNex.Relay.ResultadoRemoto>(), false, negado.Texto ?? PlanoNaTela.TextoSemRemoto)
            : null;

    /// <summary>Sem o uso entre aparelhos, a faixa mostra só este computador.</summary>
    private IReadOnlyList<AparelhoRegistrado> SoOsVisiveisPeloPlano(IReadOnlyList<AparelhoRegistrado> aparelhos) =>
        UsoRemotoNegado ? aparelhos.Where(a => a.ValvotraId == _conta?.ValvotraId).ToList() : aparelhos;

    /// <summary>
    /// O botão sob o aviso de um aparelho: só a frase que veio do plano (recusa do servidor ou par fora do plano)
    /// leva a uma ação.
    /// </summary>
    private AcaoDoUsoRemoto AcaoDoAvisoPeloPlano(string? erro)
    {
        if (erro is null) return AcaoDoUsoRemoto.Nenhuma;
        if (_usoRemoto is { Conectar: false } negado && string.Equals(negado.Texto, erro, StringComparison.Ordinal))
            return negado.Acao;
        if (string.Equals(erro, PlanoNaTela.TextoSemRemoto, StringComparison.Ordinal))
            return AcaoDoUsoRemoto.VerPlanos;
        if (string.Equals(erro, PlanoNaTela.TextoParForaDoPlano, StringComparison.Ordinal))
            return AcaoDoUsoRemoto.EscolherAparelhos;
        foreach (var motivo in new[] { PermissaoDoUsoRemoto.PlanoSemRemoto, PermissaoDoUsoRemoto.LimiteDeAparelhos,
                     PermissaoDoUsoRemoto.EscolhaPendente, PermissaoDoUsoRemoto.ForaDoPlano })
        {
            var (texto, acao) = PermissaoDoUsoRemoto.Frase(motivo, false);
            if (string.Equals(texto, erro, StringComparison.Ordinal)) return acao;
        }
        return AcaoDoUsoRemoto.Nenhuma;
    }

    /// <summary>"Ver planos" abre o plano e a assinatura; "Escolher aparelhos", a escolha, avisando o agente.</summary>
    private void ExecutarAcaoDoUsoRemoto(AcaoDoUsoRemoto acao)
    {
        switch (acao)
        {
            case AcaoDoUsoRemoto.VerPlanos:
                AbrirPlanoEAssinatura();
                break;
            case AcaoDoUsoRemoto.EscolherAparelhos when _conta is not null:
                using (var escolha = new FormEscolherAparelhos(_conta, g => _ = Task.Run(() => UsoRemotoDoAgente(g))))
                    escolha.ShowDialog(this);
                break;
        }
    }
}
