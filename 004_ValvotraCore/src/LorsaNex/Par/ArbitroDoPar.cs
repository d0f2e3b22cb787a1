using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace LorsaNex.Par;

/// <summary>
/// Árbitro da posse do par: cada par é resolvido numa trava própria, e só uma conexão por par fica vigente.
/// A escolha vai pela época (a mais nova vence). Na mesma época, o menor sid vence. Um empate no mesmo sid falha fechado.
/// A conexão que perde é marcada como descartada e fechada fora da trava.
/// Cada par tem uma geração: uma conexão nascida numa geração que já foi invalidada não publica.
/// </summary>
internal sealed class ArbitroDoPar<T> where T : class, ITransporteDoPar
{
    /// <summary>
    /// Locks are never removed, so there is one per canonical pair ever seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lock> _travas = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Vigente> _vigentes = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the connection instance, not by sid. An entry lasts as long as the connection is
    /// alive, and a marked connection never wins Oferecer or Promover.
    /// </summary>
    private readonly ConditionalWeakTable<T, object> _descartadas = new();
    private readonly ConcurrentDictionary<string, long> _geracoes = new(StringComparer.Ordinal);
    /// <summary>
    /// Connections that never went through Nascer have no label and skip the generation check in
    /// Oferecer.
    /// </summary>
    private readonly ConditionalWeakTable<T, StrongBox<long>> _nascidas = new();
    private readonly Action<string>? _registrar;
    private volatile bool _encerrado;

    internal ArbitroDoPar(Action<string>? registrar = null)
    {
        _registrar = registrar;
    }

    /// <summary>Geração do par, pela codificação canônica. Um par nunca invalidado tem geração zero.</summary>
    internal long Geracao(string par) => _geracoes.GetValueOrDefault(IdDoFio.Canonico(par));

    /// <summary>
    /// Amarra uma conexão à geração vigente do seu par no momento em que nasce. Se a posse for invalidada
    /// antes de a conexão ser oferecida, a geração não confere e a oferta é descartada.
    /// </summary>
    internal void Nascer(T conexao)
    {
        // AddOrUpdate means calling Nascer again relabels the connection with the current
        // generation.
        _nascidas.AddOrUpdate(conexao, new StrongBox<long>(Geracao(conexao.Par)));
    }

    /// <summary>
    /// Invalida a posse do par: avança a geração e, se houver posse vigente, remove-a, marca-a como descartada com o motivo
    /// e roda a limpeza opcional, tudo sob a trava do par. O registro é feito fora da trava.
    /// </summary>
    internal bool Invalidar(string par, string motivo, Action<T>? limpar = null)
    {
        string chave = IdDoFio.Canonico(par);
        T? removida = null;
        // A geração avança e o vigente sai neste ato: quem chega depois, com a geração velha, é descartado.
        using (Trava(chave).EnterScope())
        {
            // A pair that was never invalidated reads as zero, so the first invalidation stores 1.
            // For example, a connection born at 0 and offered after one invalidation sees 1 and is
            // discarded with "sem-autorizacao".
            _geracoes.AddOrUpdate(chave, 1, (_, g) => g + 1);
            if (_vigentes.TryRemove(chave, out Vigente? invalidada))
            {
                _descartadas.AddOrUpdate(invalidada.Conexao, motivo);
                removida = invalidada.Conexao;
                try
                {
                    limpar?.Invoke(invalidada.Conexao);
                }
                catch (Exception ex) // a limpeza nunca derruba a decisão (que já está aplicada)
                {
                    _registrar?.Invoke($"Par — limpeza da invalidação falhou ({ex.GetType().Name}).");
                }
            }
        }
        // The generation advances even when no owner existed. The return value only says whether
        // an owner was removed, and the sid is empty in that case.
        Registrar(chave, (removida as ITransporteDoPar)?.Sid ?? string.Empty, "conexao-invalidada", motivo);
        return removida is not null;
    }

    /// <summary>A posse vigente deste par (null se não há).</summary>
    internal T? Atual(string par)
    {
        return _vigentes.TryGetValue(IdDoFio.Canonico(par), out Vigente? v) ? v.Conexao : null;
    }

    /// <summary>A conexão ainda é a posse vigente do seu par?</summary>
    internal bool EhAtual(T conexao)
    {
        // For a class-constrained T, == compares references.
        return Atual(conexao.Par) == conexao;
    }

    internal bool FoiDescartada(T conexao)
    {
        return _descartadas.TryGetValue(conexao, out _);
    }

    internal DecisaoDaArbitragem Oferecer(T nova, uint? epoca, Action<T> publicar, Action<T, string> fechar,
        bool provarSeMaior = false)
    {
        string chave = IdDoFio.Canonico(nova.Par);
        // Logged before the lock, so every offer is recorded, including repeats of the current
        // owner.
        Registrar(chave, nova.Sid, "conexao-recebida", epoca is { } ee ? $"ep{ee}" : "sem-epoca");

        T? descartada = null;
        string motivo;
        DecisaoDaArbitragem decisao;
        using (Trava(chave).EnterScope())
        {
            // The checks run in a fixed order: closed or already discarded, then stale generation,
            // then missing epoch, then invalid sid, and only then the comparison with the current
            // owner.
            _vigentes.TryGetValue(chave, out Vigente? vigente);
            if (vigente?.Conexao == nova)
            {
                // Offering the current owner again does nothing and closes nothing.
                return DecisaoDaArbitragem.JaAtual;
            }

            // Uma conexão já descartada, ou oferecida depois do encerramento, nunca vence a posse.
            if (_encerrado || FoiDescartada(nova))
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Descartada, _encerrado ? "encerrado" : "ja-descartada");
            }
            // A conexão nasceu numa geração que já foi invalidada: não pode publicar.
            else if (_nascidas.TryGetValue(nova, out StrongBox<long>? rotulo) && rotulo.Value != Geracao(chave))
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Descartada, "sem-autorizacao");
            }
            else if (epoca is not { } novaEpoca)
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Descartada, "sem-epoca");
            }
            else if (!OrdemDoSid.Valido(nova.Sid))
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Descartada, "sid-invalido");
            }
            else if (vigente is null)
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Publicada, "primeira");
            }
            else if (novaEpoca > vigente.Epoca)
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Publicada, "epoca-mais-nova");
            }
            else if (novaEpoca < vigente.Epoca)
            {
                (decisao, motivo) = (DecisaoDaArbitragem.Descartada, "epoca-mais-antiga");
            }
            else
            {
                // When the two sids cannot be compared (null), the new one counts as greater, so
                // it goes to proof if asked and is otherwise discarded with "maior-sid".
                int comparacao = OrdemDoSid.Comparar(nova.Sid, vigente.Conexao.Sid) ?? 1;
                // Um sid maior na mesma época, quando pedido, vai para a prova em vez de ser descartado.
                if (comparacao > 0 && provarSeMaior)
                {
                    // Returns before any marking, closing or logging: the new connection stays
                    // neither current nor discarded, and the existing owner keeps the pair until
                    // Promover swaps them.
                    return DecisaoDaArbitragem.EmProva;
                }

                (decisao, motivo) = comparacao switch
                {
                    < 0 => (DecisaoDaArbitragem.Publicada, "menor-sid"),
                    > 0 => (DecisaoDaArbitragem.Descartada, "maior-sid"),
                    _ => (DecisaoDaArbitragem.EmpateFalhaFechado, "mesmo-sid-outra-instancia")
                };
            }

            if (decisao == DecisaoDaArbitragem.Publicada)
            {
                try
                {
                    publicar(nova);
                }
                catch (Exception ex) // falha de publicação não deixa exceção sem registro
                {
                    // If publishing fails, the offer becomes a discard. The previous owner stays
                    // current, and the new one is marked and closed below.
                    motivo = $"publicacao-falhou-{ex.GetType().Name}";
                    decisao = DecisaoDaArbitragem.Descartada;
                }
            }

            if (decisao == DecisaoDaArbitragem.Publicada)
            {
                // Publicada is reachable only after the "sem-epoca" branch has been passed, so
                // epoca has a value here.
                _vigentes[chave] = new Vigente(nova, epoca.Value);
                if (vigente is not null)
                {
                    _descartadas.AddOrUpdate(vigente.Conexao, motivo);
                    descartada = vigente.Conexao;
                }
            }
            else
            {
                // A discard and a fail-closed tie both mark and close the new connection. On a tie
                // the existing owner keeps the pair.
                _descartadas.AddOrUpdate(nova, motivo);
                descartada = nova;
            }
        }

        if (decisao == DecisaoDaArbitragem.Publicada)
        {
            Registrar(chave, nova.Sid, "conexao-escolhida", motivo);
        }
        else if (decisao == DecisaoDaArbitragem.EmpateFalhaFechado)
        {
            Registrar(chave, nova.Sid, "empate-falha-fechado", motivo);
        }

        // Closing runs after the pair's lock is released, so a slow fechar does not hold up other
        // offers for the same pair.
        if (descartada is not null)
        {
            Registrar(chave, descartada.Sid, "conexao-descartada", motivo);
            try
            {
                fechar(descartada, motivo);
            }
            catch (Exception ex) // falha em fechar não deixa exceção sem registro
            {
                _registrar?.Invoke($"Par — fechar a conexão descartada falhou ({ex.GetType().Name}).");
            }
        }

        return decisao;
    }

    /// <summary>A época da posse vigente deste par (null se não há).</summary>
    internal uint? EpocaAtual(string par)
    {
        return _vigentes.TryGetValue(IdDoFio.Canonico(par), out Vigente? v) ? v.Epoca : null;
    }

    /// <summary>
    /// Marca uma conexão como descartada, com o motivo, sem tomar a trava do par.
    /// </summary>
    internal void MarcarDescartada(T conexao, string motivo)
    {
        _descartadas.AddOrUpdate(conexao, motivo);
    }

    /// <summary>
    /// Promove a conexão que venceu a prova a posse vigente. A troca só acontece se a posse vigente ainda for a antiga, com a mesma época.
    /// Caso contrário, ou se a publicação falhar, nada muda e o retorno é false.
    /// </summary>
    internal bool Promover(T nova, T antiga, uint epoca, Action<T> publicar)
    {
        string chave = IdDoFio.Canonico(nova.Par);
        using (Trava(chave).EnterScope())
        {
            // A troca primeiro revalida tudo. Se a promovida foi descartada, tem sid inválido ou a posse vigente deixou de ser
            // a medida pela prova, nada é publicado nem retirado.
            if (_encerrado || FoiDescartada(nova) || !OrdemDoSid.Valido(nova.Sid) ||
                !_vigentes.TryGetValue(chave, out Vigente? vigente) || vigente.Conexao != antiga ||
                !string.Equals(vigente.Conexao.Sid, antiga.Sid, StringComparison.Ordinal) || vigente.Epoca != epoca)
            {
                return false;
            }

            try
            {
                publicar(nova);
            }
            catch (Exception ex)
            {
                _registrar?.Invoke($"Par — publicação da promovida falhou ({ex.GetType().Name}).");
                return false;
            }

            // The old owner is only marked here. Closing it is left to the caller.
            _vigentes[chave] = new Vigente(nova, epoca);
            _descartadas.AddOrUpdate(antiga, "substituida-por-prova");
        }

        return true;
    }

    /// <summary>
    /// A conexão perdeu a posse. Se ela ainda é a vigente do seu par, sai da posse, é marcada como "perdida" e a limpeza roda sob a trava.
    /// Caso contrário, a perda é ignorada e registrada com o motivo.
    /// </summary>
    internal bool Perder(T conexao, Action<T> limpar)
    {
        string chave = IdDoFio.Canonico(conexao.Par);
        string resultado;
        using (Trava(chave).EnterScope())
        {
            // The conditional removal takes out the entry only if it still equals the one just
            // read.
            if (_vigentes.TryGetValue(chave, out Vigente? atual) && atual.Conexao == conexao &&
                string.Equals(atual.Conexao.Sid, conexao.Sid, StringComparison.Ordinal) &&
                _vigentes.TryRemove(new KeyValuePair<string, Vigente>(chave, atual)))
            {
                _descartadas.AddOrUpdate(conexao, "perdida");
                try
                {
                    limpar(conexao);
                }
                catch (Exception ex)
                {
                    _registrar?.Invoke($"Par — limpeza do par falhou ({ex.GetType().Name}).");
                }

                resultado = "atual";
            }
            else
            {
                // Precedence of the reasons: a discard mark first, then no owner at all, then a
                // different owner.
                resultado = FoiDescartada(conexao) ? "descartada" :
                    atual is null ? "sem-atual" : "nao-atual";
            }
        }

        bool aplicada = resultado == "atual";
        Registrar(chave, conexao.Sid, aplicada ? "perda-aplicada" : "perda-ignorada", resultado);
        return aplicada;
    }

    /// <summary>
    /// Encerra o árbitro: novas ofertas passam a ser descartadas. Cada posse vigente sai, é marcada com o motivo "encerrado"
    /// e passa pela limpeza opcional. Pode ser chamado mais de uma vez.
    /// </summary>
    internal void Encerrar(Action<T>? limpar = null)
    {
        // The flag is set before the sweep, so any offer that takes a pair's lock afterwards sees
        // it and is discarded.
        _encerrado = true;
        // Keys is a snapshot. Each pair is checked again under its own lock before removal, so
        // concurrent removals are tolerated.
        foreach (string par in _vigentes.Keys)
        {
            using (Trava(par).EnterScope())
            {
                if (_vigentes.TryRemove(par, out Vigente? atual))
                {
                    _descartadas.AddOrUpdate(atual.Conexao, "encerrado");
                    try
                    {
                        limpar?.Invoke(atual.Conexao);
                    }
                    catch (Exception ex)
                    {
                        _registrar?.Invoke($"Par — limpeza no encerramento falhou ({ex.GetType().Name}).");
                    }
                }
            }
        }
    }

    private Lock Trava(string par)
    {
        return _travas.GetOrAdd(par, _ => new Lock());
    }

    private void Registrar(string par, string sid, string evento, string motivo)
    {
        _registrar?.Invoke(DiagnosticoDoPar.Linha(par, sid, evento, motivo));
    }

    private sealed record Vigente(T Conexao, uint Epoca);
}
