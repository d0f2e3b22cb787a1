/*
 * Manages the main window's device side, the folder buttons and the sign-out link. It fills the
 * device list from account data, keeps the `_selecionados` set that scopes searches, and redraws
 * the card strip and the scope text below it. Cards take their color and captions from the
 * `_semaforo` presence map, which `AtualizarSemaforo` swaps in before it redraws. Rename, remove
 * and the authorization screen all finish by reloading or refilling the device list. Removing a
 * device writes the revocation to the ledger first and only then removes it from the account.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Valvotra.App.Visual;
using Valvotra.Core.Apresentacao;
using LorsaNex.Conta;
using LorsaNex.Index;
using LorsaNex.Indexing;
using LorsaNex.Ipc;
using LorsaNex.Relay;
using Valvotra.App.Controls;
using Valvotra.Autorizacao;
using LorsaNex.E2EE;

namespace Valvotra.App
{
    /// <summary>
    /// A janela principal.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Replaces the list contents and redraws. The selection is seeded with this computer only
        /// when it is empty, then trimmed to ids present in the new list. Example: selected {A, B}
        /// and list [A, C] gives {A}. If this computer's id is missing from the list, the seed is
        /// dropped at once and the selection stays empty.
        /// </summary>
        private void PreencherAparelhos(IReadOnlyList<AparelhoRegistrado> lista)
        {
            if (_conta?.ValvotraId is { } meu && _selecionados.Count == 0)
            {
                // Se ainda não havia nenhum selecionado, começa por ele mesmo.
                _selecionados.Add(meu);
            }
            // Drops any selected id that no longer has a registered device, so later lookups by id
            // never see stale entries.
            _selecionados.IntersectWith(lista.Select(a => a.ValvotraId));

            // Repainting is suspended while the items are cleared and re-added, so the list is not
            // redrawn once per item.
            _aparelhos.BeginUpdate();
            _aparelhos.Items.Clear();
            foreach (var a in lista)
            {
                _aparelhos.Items.Add(a);
            }
            _aparelhos.EndUpdate();
            // Both helpers read `_aparelhos.Items` and `_selecionados`, so they must run after the
            // list and the selection are settled.
            AtualizarFaixaDeAparelhos();
            AtualizarEscopoEscrito();
        }

        /// Liga ou desliga um aparelho no escopo da busca.
        private void AlternarAparelhoNoEscopo(Guid id)
        {
            // `Remove` returns false when the id was absent, so one call toggles: a present id is
            // removed and an absent id is added.
            if (!_selecionados.Remove(id))
            {
                _selecionados.Add(id);
            }
            AtualizarFaixaDeAparelhos();
            AtualizarEscopoEscrito();
        }

        private void AbrirMenuDoCartao(AparelhoRegistrado aparelho, Point tela)
        {
            // Guarda qual aparelho foi escolhido e mostra o menu ali. O mesmo
            // menu serve para todos os cartões
            _aparelhoDoMenu = aparelho;
            // The menu is built lazily on first use and reused; `_aparelhoDoMenu` is what the
            // rename and remove handlers read afterwards.
            _menuDeAparelho ??= ConstruirMenuDeAparelho();
            _menuDeAparelho.Show(tela);
        }

        /// <summary>
        /// Puts this computer first and keeps the rest in list order, because `OrderBy` is stable.
        /// Example: [B, me, C] becomes [me, B, C]. With no account `meu` is null, every key is 1
        /// and the order is unchanged. The strip then gets the plan-filtered cards, the selection
        /// test and the four per-card callbacks.
        /// </summary>
        private void AtualizarFaixaDeAparelhos()
        {
            var meu = _conta?.ValvotraId;
            var lista = new List<AparelhoRegistrado>();
            lista.AddRange(_aparelhos.Items
                .OfType<AparelhoRegistrado>()
                .OrderBy(a => a.ValvotraId == meu ? 0 : 1));
            var ordenados = lista;
            _faixaDeAparelhos.Sincronizar(
                SoOsVisiveisPeloPlano(ordenados),
                a => _selecionados.Contains(a.ValvotraId),
                CorDoSemaforo, LegendaDoCartao, DetalheDoCartao, RodapeDoCartao,
                _conta?.ValvotraId);
        }

        /// A legenda do cartão: a plataforma e o que se sabe da presença.
        /// Quem ainda não respondeu fica sem informação em vez de vermelho.
        private string LegendaDoCartao(AparelhoRegistrado aparelho)
        {
            // This computer gets its own summary, with no presence checks.
            if (aparelho.ValvotraId == _conta?.ValvotraId)
            {
                return aparelho.Resumo(ehEstePc: true);
            }

            var plataformaLegivel = aparelho.PlataformaLegivel;
            // Pending authorization, being outside the plan and being offline are checked first;
            // any non-null caption from that helper wins over the presence-based one.
            var antesDaPresenca = PlanoNaTela.LegendaAntesDaPresenca(
                plataformaLegivel,
                SegurancaDe(aparelho) is SegurancaDoPar.PendenteDeAutorizacao,
                ParForaDoPlano(aparelho.ValvotraId),
                ForaDoAr(aparelho),
                "Offline");
            if (antesDaPresenca is not null)
            {
                return antesDaPresenca;
            }

            // The first matching arm wins. Green with no security info, or unable to talk
            // encrypted, shows only "online". Green that is flagged not ready shows that searches
            // are not answered. Any other green shows ready to search. A null or unknown color
            // falls to the platform arms. Example: green, encryption possible and a not-ready flag
            // of false gives "· pronto para buscar".
            return CorDoAgente(aparelho) switch
            {
                "verde" when SegurancaDe(aparelho) is null or { PodeFalarCifrado: false } =>
                    plataformaLegivel + " · online",
                "verde" when _buscaNaoPronta is { } prontidao &&
                             prontidao.TryGetValue(aparelho.ValvotraId.ToString(), out var naoPronto) && naoPronto =>
                    plataformaLegivel + " · online, não está respondendo buscas agora",
                "verde" =>
                    plataformaLegivel + " · pronto para buscar",
                "vermelho" =>
                    plataformaLegivel + " · não está respondendo",
                _ when aparelho.Plataforma is "ios" or "android" =>
                    plataformaLegivel + " · app fechado ou em segundo plano",
                _ =>
                    plataformaLegivel + " · sem informação agora",
            };
        }

        /// A cor do semáforo deste aparelho, ou nada se ainda não chegou.
        private string? CorDoAgente(AparelhoRegistrado aparelho)
            => _semaforo is null || !_semaforo.TryGetValue(aparelho.ValvotraId.ToString(), out var cor)
                ? null : cor;

        /// <summary>
        /// Presence counts as reliable only when a map has arrived and `_canalDePresenca` is true;
        /// a null channel state counts as false.
        /// </summary>
        private bool ForaDoAr(AparelhoRegistrado aparelho)
            => RegraDaBuscaVisual.ForaDoAr(
                CorDoAgente(aparelho),
                aparelho.Plataforma,
                _semaforo is not null && _canalDePresenca == true);

        /// A linha de baixo do cartão: a última atividade conhecida, ou nada.
        private string? DetalheDoCartao(AparelhoRegistrado aparelho)
        {
            // This computer shows no last-activity line.
            if (aparelho.ValvotraId == _conta?.ValvotraId)
            {
                return null;
            }
            // The detail text depends on whether the device is green now, its last recorded
            // activity and the current local time.
            return TextoDaUltimaAtividade.DetalheNoCartao(
                CorDoAgente(aparelho) == "verde",
                _ultimaAtividade.De(aparelho.ValvotraId.ToString()),
                DateTimeOffset.Now);
        }

        /// <summary>
        /// Searching takes precedence over selection. When neither applies the footer is an empty
        /// string, not null.
        /// </summary>
        private string? RodapeDoCartao(AparelhoRegistrado aparelho)
        {
            // Enquanto este aparelho busca, o rodapé diz isso; senão, se ele
            // está selecionado.
            if (_ultimosEstados.TryGetValue(aparelho.ValvotraId, out var ultimo) && ultimo.Buscando)
            {
                return "Buscando aqui…";
            }
            return _selecionados.Contains(aparelho.ValvotraId) ? "Selecionado" : "";
        }

        /// <summary>
        /// Lists the selected devices, keeping only this computer when `UsoRemotoNegado` is set.
        /// This computer comes first and is labeled "Este computador". Example: this computer and
        /// "Notebook" selected gives "Pesquisar em: Este computador · Notebook".
        /// </summary>
        private void AtualizarEscopoEscrito()
        {
            var nomes = _aparelhos.Items
                .OfType<AparelhoRegistrado>()
                .Where(a => _selecionados.Contains(a.ValvotraId))
                .Where(a => !UsoRemotoNegado || a.ValvotraId == _conta?.ValvotraId)
                .OrderBy(a => a.ValvotraId == _conta?.ValvotraId ? 0 : 1)
                .Select(a => a.ValvotraId == _conta?.ValvotraId ? "Este computador" : a.NomeExibido)
                .ToArray();
            // The folder warning is refreshed on every scope change, before the text below is set.
            AtualizarAvisoDasPastas();
            // Nenhuma caixa escreve nada por isto. O texto da caixa de busca
            // e este escrito de baixo são estados diferentes de propósito.

            if (nomes.Length == 0)
            {
                _escopoDaBusca.Text = "Nenhum aparelho selecionado.";
            }
            else
            {
                // The prefix turns to "Buscando em" when any device's last state is searching, not
                // only a selected one.
                var buscando = _ultimosEstados.Values.Any(e => e.Buscando);
                _escopoDaBusca.Text = (buscando ? "Buscando em: " : "Pesquisar em: ")
                    + string.Join(" · ", nomes);
            }
        }

        /// <summary>
        /// Any of these pieces may be null; the overload's gate decides what is missing. The signer
        /// exists only when there is a user id. `using` disposes it after the overload returns,
        /// which is after its modal dialog closes.
        /// </summary>
        private void AbrirTelaDeAutorizacao()
        {
            var conta = _conta;
            var meuTalvez = _conta?.ValvotraId;
            var userIdTalvez = _conta?.UserId;
            var armazemTalvez = CasaDoLivro.AbrirDaContaOuNulo(userIdTalvez);
            using var assinador = userIdTalvez is { } u
                ? AssinaturaDoAparelho.AbrirOuCriar(u) : null;
            AbrirTelaDeAutorizacao(conta, meuTalvez, userIdTalvez, armazemTalvez, assinador);
        }

        /// <summary>
        /// Checks readiness, then wires the ledger authority, the mailbox and the orchestrator into
        /// the modal authorization screen, and reloads the devices afterwards.
        /// </summary>
        private void AbrirTelaDeAutorizacao(
            ServicoDeConta? conta,
            Guid? meuTalvez,
            string? userIdTalvez,
            ArmazemComWAL<EstadoDoLivro>? armazemTalvez,
            AssinaturaDoAparelho? assinador)
        {
            // O registro deste aparelho na lista, se houver.
            var registroDeste = meuTalvez is { } quem
                ? _aparelhos.Items.OfType<AparelhoRegistrado>().FirstOrDefault(a => a.ValvotraId == quem)
                : null;

            // A identidade só é montada quando há este aparelho e quem assine.
            IdentidadeDaConta? identidade = meuTalvez is { } meuId && assinador is not null
                ? IdentidadeDoRegistro.MontarPreferindoLocal(meuId,
                    conta?.MaterialLocal(), registroDeste?.Epoca, registroDeste?.ChavePublica,
                    assinador.ParaOLivro())
                : null;

            // The last flag is false when `identidade` is null, so an open gate also means an
            // identity was built. Every non-open reason shows its message and returns before the
            // null-forgiving reads below.
            var motivoDaPorta = PortaDaAutorizacao.Decidir(
                conta is not null, meuTalvez.HasValue && userIdTalvez is not null,
                armazemTalvez is not null, assinador is not null,
                identidade?.MaterialCoerente() ?? false);
            if (motivoDaPorta != MotivoDaPorta.Aberta)
            {
                var (titulo, corpo) = PortaDaAutorizacao.Frase(motivoDaPorta);
                MessageBox.Show(this, corpo, titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // These `!` reads depend on the gate above having returned `Aberta`.
            var conta_ = conta!;
            var meu = meuTalvez!.Value;
            var userId = userIdTalvez!;
            var armazem = armazemTalvez!;
            // The mailbox built next reads its server from `VALVOTRA_SERVIDOR` and takes the
            // access token through a lambda at each use, so a refreshed token is picked up.
            var ds = FabricaDaAutoridade.Abrir(armazem, identidade,
                userId);

            // A caixa postal: a fonte do livro, pelo Supabase.
            var caixaPostal = new CaixaPostalDoSupabase(
                new CorreioDeEventos(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto.supabase.example", "SUPABASE_PUBLISHABLE_KEY"),
                new CorreioDeSolicitacoes(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto.supabase.example", "SUPABASE_PUBLISHABLE_KEY"),
                () => conta_.AccessTokenAgora);

            // The nickname comes from the live list first, then from the device cache matched by
            // id in "d" format, ignoring case. It may end up null, and `NomeLegivel` still
            // receives the id.
            var nomeDoMeu = _aparelhos.Items.OfType<AparelhoRegistrado>()
                .FirstOrDefault(a => a.ValvotraId == meu)?.Apelido
                ?? _cacheDeAparelhos?.Ler().Aparelhos
                    .FirstOrDefault(a => string.Equals(a.ValvotraId, meu.ToString("d"),
                        StringComparison.OrdinalIgnoreCase))?.Apelido;
            var orquestrador = new OrquestradorDoLivro(ds, caixaPostal, userId,
                userId)
            {
                Apresentacao = new ArquivoDaApresentacao(
                    // A pasta da apresentação sai da mesma função que fica
                    // com o livro; cada conta tem o seu arquivo.
                    CasaDoLivro.PastaPadrao(), userId),
                NomeParaApresentar = IdentidadeDoAparelho.NomeLegivel(meu, nomeDoMeu),
            };

            // The screen resolves names from the live list and then from the cache, reports ledger
            // changes to the account, reloads the list through `CarregarAparelhos`, and asks
            // whether a first device still awaits confirmation.
            using var tela = new FormAutorizacao(ds, orquestrador,
                id => _aparelhos.Items.OfType<AparelhoRegistrado>()
                    .FirstOrDefault(a => string.Equals(a.ValvotraId.ToString("d"), id,
                        StringComparison.OrdinalIgnoreCase))?.NomeExibido,
                id => _cacheDeAparelhos is { } cache
                    ? CacheDeAparelhos.NomePorId(id, Array.Empty<AparelhoLembrado>(),
                        () => cache.Ler().Aparelhos)
                    : null,
                // A conta precisa saber na hora em que o livro muda.
                () => AvisarQueOLivroMudouAsync(conta_),
                // ao fechar, a lista daqui reflete a conta de agora
                () => CarregarAparelhos("tela_abriu"),
                // se ainda há um primeiro aparelho por confirmar
                () => conta_.PrimeiroAparelhoPorConfirmar);
            // The call blocks until the screen closes; the reload that follows reflects whatever
            // was done there.
            tela.ShowDialog(this);
            // depois da tela, relê os aparelhos da conta
            CarregarAparelhos("acao_na_conta");
        }

        /// Recalcula a confiança em segundo plano e pede ao agente que
        /// reconcilie o livro; depois limpa as miniaturas remotas.
        private async Task AvisarQueOLivroMudouAsync(ServicoDeConta conta)
        {
            // The items are copied on the UI thread before `Task.Run`, so the worker never touches
            // the list control's collection.
            var aparelhos = new List<AparelhoRegistrado>();
            aparelhos.AddRange(_aparelhos.Items.OfType<AparelhoRegistrado>());
            var paraAvisar = aparelhos;
            await Task.Run(() =>
            {
                conta.RecalcularConfianca(paraAvisar);
                new AgentClient().ReconciliarLivro();
            });
            // The window may have closed during the await; the thumbnails are then left alone.
            if (IsDisposed || Disposing)
            {
                return;
            }
            _miniaturasRemotas?.Limpar();
        }

        /// <summary>
        /// An `async void` event handler: it needs an account and the device the card menu was
        /// opened on.
        /// </summary>
        private async void OnRenomearAparelhoClick(object? sender, EventArgs e)
        {
            if (_conta is null || _aparelhoDoMenu is not { } apelhado)
            {
                return;
            }
            using var caixa = new FormRenomear(apelhado);
            if (caixa.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // `Renomear` returns the updated device list; an empty list leaves the window as it
            // is.
            var lista = await _conta.Renomear(apelhado.ValvotraId, caixa.ApelidoEscolhido);
            if (IsDisposed || Disposing)
            {
                return;
            }
            if (lista.Count > 0)
            {
                PreencherAparelhos(lista);
            }
        }

        /// <summary>
        /// Confirmation defaults to Cancel (`Button2`). The ledger revocation comes first, and the
        /// device is removed from the account only once the ledger accepted it.
        /// </summary>
        private async void OnRemoverAparelhoClick(object? sender, EventArgs e)
        {
            if (_conta is null || _aparelhoDoMenu is not { } aparelho)
            {
                return;
            }
            if (MessageBox.Show(
                    this,
                    "Ele perde a autorização nesta conta e deixa de acessar os seus outros aparelhos.\n\n" +
                    "Nenhum arquivo é apagado — nem neste computador, nem naquele.\n\n" +
                    "Para voltar, é preciso pedir autorização de novo nele e aprovar em um aparelho já autorizado.",
                    "Remover " + aparelho.NomeExibido + "?",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }

            // Primeiro o livro: a revogação registrada por este aparelho.
            var recado = await _conta.RevogarNoLivroAsync(aparelho.ValvotraId.ToString("d"),
                AcaoHumanaLocal.APENAS_TESTE_ToqueNaTela());
            // The reply may carry this not-yet-sent suffix; the text before it is the status
            // marker. Example: "ok-removido" followed by the suffix gives `marca` "ok-removido"
            // and takes the pending branch below.
            var pendencia = " · ainda não enviado aos outros aparelhos; será reenviado na próxima sincronização: ";
            var marca = recado.Split(pendencia, StringSplitOptions.None)[0];
            // A revocation written here but not yet sent stops before `Remover`, so the device
            // stays in the account until a later removal attempt succeeds.
            if (recado.Contains(pendencia) &&
                marca is "ok-removido" or "recusado-alvo-lapidado")
            {
                // Gravada aqui, mas ainda não enviada aos outros aparelhos.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                MessageBox.Show(
                    this,
                    "A remoção ficou gravada neste computador, mas ainda não chegou aos seus outros aparelhos. " +
                    "Ela será reenviada automaticamente. " +
                    "Até lá, ele continua na lista; remova de novo com a conexão funcionando para concluir.",
                    "Remoção não concluída",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Only these three markers go on to account removal; any other marker is shown as a
            // refusal.
            if (marca is not ("ok-removido" or "recusado-solicitacao-desconhecida"
                              or "recusado-alvo-lapidado"))
            {
                // O livro recusou: mostra a razão dele.
                if (IsDisposed || Disposing)
                {
                    return;
                }
                // The two markers meaning this computer cannot act get a fixed sentence; all
                // others take the title `RecadoDoLivro` gives for the full reply.
                var aviso = marca is "recusado-nao-sou-autorizado" or "recusado-sem-conta"
                    ? "Este computador ainda não está autorizado nesta conta, e só um aparelho autorizado pode remover outro."
                    : RecadoDoLivro.Para(recado).Titulo;
                MessageBox.Show(this, aviso, "Remoção não concluída",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Depois do livro, remove da conta.
            var lista = await _conta.Remover(aparelho.ValvotraId);
            if (IsDisposed || Disposing)
            {
                return;
            }
            // An empty returned list keeps the cards already shown.
            if (lista.Count > 0)
            {
                PreencherAparelhos(lista);
            }
        }

        /// <summary>
        /// Without an account no sign-out link is added.
        /// </summary>
        private void MontarSair()
        {
            if (_conta is null)
            {
                return;
            }
            var sair = new LinkLabel
            {
                Text = "Sair da conta",
                LinkColor = ValvotraTheme.TextoTerciario,
                ActiveLinkColor = Color.White,
                BackColor = ValvotraTheme.Superficie,
                Dock = DockStyle.Right,
                Width = LarguraDoSair,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            // The handler reads `_conta` when clicked, not when the link is built.
            sair.LinkClicked += (_, _) => {
                if (MessageBox.Show(
                        this, "Suas pastas e o índice deste computador continuam aqui.\nVocê só precisará entrar de novo.",
                        "Sair da conta?",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                {
                    return;
                }
                // Order matters: the session ends, the agent is asked to stop downloads, the
                // reason is recorded and thumbnails are cleared before the window closes. Only
                // I/O, timeout and access errors from the agent are ignored.
                _conta.Sair();
                // Sair encerra os downloads em curso no agente; se o agente
                // não responde, segue assim mesmo.
                try { _service.Cliente().SairDaContaEncerraDownloads(); }
                catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
                _motivoDoFimDaSessao = "saída da conta";
                _miniaturasRemotas?.Limpar();
                MessageBox.Show(this, "Sessão encerrada. O Valvotra será fechado.",
                                "Valvotra", MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                Close();
            };
            _rodape.Controls.Add(sair);
        }

        private void OnAddClick(object? sender, EventArgs e)
        {
            AbrirAssistente(automatico: false);
        }

        /// <summary>
        /// Checks run in order: a folder is chosen, the agent is running, the user confirms, and
        /// only then is the removal requested.
        /// </summary>
        private void OnRemoveClick(object? sender, EventArgs e)
        {
            if (SelectedFolder() is not { } folder)
            {
                ShowStatus("Escolha uma pasta na lista antes de remover.");
                return;
            }
            // Remover é um pedido ao agente; ele precisa estar de pé.
            if (!EnsureAgent(dono: null))
            {
                return;
            }

            if (!ConfirmarRemocao(this, folder.DisplayName))
            {
                return;
            }

            int? removed = null;
            // The block runs only when `Guard` returns true. A null `removed` means the call
            // returned no count, which is reported as the folder already being gone from the
            // index.
            if (Guard(() => { removed = _service.RemoveFolder(folder.AbsolutePath); }))
            {
                ReloadFolders();
                _results.Items.Clear();
                ShowStatus(removed is null
                    ? "Essa pasta já não estava no índice."
                    : $"Pasta removida. {removed} arquivo(s) saíram do índice.");
            }
        }

        /// Pergunta antes de tirar a pasta da busca. Cancelar é o botão
        /// padrão; só o "Remover" confirma.
        /// Método `internal static` para o teste exercitar o mesmo caminho que
        /// quem clica no "Remover" usa, sem precisar montar a janela inteira.
        internal static bool ConfirmarRemocao(IWin32Window dono, string nome)
        {
            // The result compares against this exact button, so Cancel, Esc and closing the dialog
            // all return false.
            var remover = new TaskDialogButton("Remover", allowCloseDialog: true);
            var pergunta = new TaskDialogPage
            {
                Caption = "Remover do índice",
                Heading = "Remover esta pasta da busca?",
                Text = "“" + nome + "” será removida da busca. Os arquivos originais serão mantidos.",
                Icon = TaskDialogIcon.Warning,
                AllowCancel = true,
                Buttons = { TaskDialogButton.Cancel, remover },
                DefaultButton = TaskDialogButton.Cancel,
            };
            return TaskDialog.ShowDialog(dono, pergunta) == remover;
        }

        /// <summary>
        /// `_atualizando` holds the paths being refreshed; the `finally` frees the path even when
        /// indexing throws.
        /// </summary>
        private async void OnIndexClick(object? sender, EventArgs e)
        {
            if (SelectedFolder() is not { } folder)
            {
                ShowStatus("Escolha uma pasta na lista antes de atualizar.");
                return;
            }
            // Atualizar percorre o disco pelo agente.
            if (!EnsureAgent(dono: null))
            {
                return;
            }

            // Duas atualizações da mesma pasta ao mesmo tempo dariam dois
            // relatórios um em cima do outro e dois indexadores mexendo no
            // mesmo arquivo do índice.
            if (!_atualizando.Add(folder.AbsolutePath))
            {
                ShowStatus($"“{folder.DisplayName}” já está sendo atualizada.");
                return;
            }

            ShowStatus($"Atualizando “{folder.DisplayName}”…");
            try
            {
                // Percorrer um disco inteiro leva tempo; fora do loop da
                // interface para a janela não congelar. O progresso vem por
                // retorno de chamada.
                var (report, walk) = await Task.Run(() => _service.Index(
                    folder.AbsolutePath,
                    progress: v =>
                    {
                        // The progress callback runs on the worker thread; it posts to the UI
                        // thread only while the window handle exists.
                        if (!IsHandleCreated || IsDisposed)
                        {
                            return;
                        }
                        BeginInvoke(() => ShowStatus(
                            $"Atualizando “{folder.DisplayName}”… {v.Found} arquivo(s) vistos."));
                    }));

                // The folder list is reloaded before the summary, so the counts shown match the
                // report.
                ReloadFolders();
                ShowStatus(Describe(report, walk));
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                // Só mostra o erro se a pasta ainda está na lista.
                if (_folders.Items.OfType<IndexedFolder>()
                    .Any(f => string.Equals(f.AbsolutePath, folder.AbsolutePath,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    // The error is shown only if the folder is still listed, compared ignoring
                    // case; a folder removed mid-update fails quietly.
                    ShowError("Não foi possível atualizar esta pasta.", ex);
                }
            }
            finally
            {
                _atualizando.Remove(folder.AbsolutePath);
            }
        }

        /// <summary>
        /// An identical map causes no redraw. A new map replaces the reference and redraws only the
        /// strip, not the scope text.
        /// </summary>
        private void AtualizarSemaforo(IReadOnlyDictionary<string, string> novo)
        {
            if (MesmoSemaforo(_semaforo, novo))
            {
                return;
            }
            _semaforo = novo;
            AtualizarFaixaDeAparelhos();
        }
    }
}
