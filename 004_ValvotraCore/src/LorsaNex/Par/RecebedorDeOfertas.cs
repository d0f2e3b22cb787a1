using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace LorsaNex.Par;

/// <summary>
/// O lado que recebe do envio para aparelhos: atende as ofertas que chegam de pares, pergunta ao receptor
/// nas regras dele e só põe na pasta o que bateu com o que foi prometido (§8.3–§8.8 no que é de um pedido só).
/// </summary>
/// <param name="registro">Todos os aceites ficam registrados (§8.6).</param>
/// <param name="pasta">Para onde os parciais e o resultado vão (§8.2).</param>
internal sealed class RecebedorDeOfertas(
    RegistroDeRecebidos registro,
    string pasta,
    Func<bool> permitido,
    Func<string, bool> autorizadoAgora,
    Func<long?> espacoLivre,
    Func<string, string> nomeDoAparelho,
    Action<string>? registrar = null,
    Action? aoMudar = null,
    Action<Guid, long, long>? aoProgredir = null,
    Action<string, string>? aoConcluir = null)
{
    private readonly ConcurrentDictionary<string, byte> _ativos = new();

    /// <summary>Os ids agora na mão, para o ciclo não pôr a mesma oferta em duas mãos.</summary>
    internal ICollection<string> Ativos => _ativos.Keys;

    /// <summary>Atende uma oferta de ponta a ponta: responde, e se aceitar recebe e confere.</summary>
    internal async Task AtenderAsync(EnvioNoPar sessao, ReceptorDeArquivo receptor, OfertaRecebida r)
    {
        var ofertaId = r.OfertaId; var id = ofertaId.ToString();
        if (r.VersaoDesconhecida) { sessao.ResponderOferta(ofertaId, EnvioParaAparelhos.Decisao.VersaoNaoSuportada); return; }
        var oferta = r.Oferta; if (oferta is null) return;
        var sha = RegistroDeRecebidos.Hex(oferta.Sha256);
        var par = sessao.Par;

        // Mesma oferta de novo: reconhecida se for igual, nunca fundida se for diferente (§3 — convergência).
        if (registro.PorId(id) is { } existente)
        {
            if (!string.Equals(existente.RemetenteId, par, StringComparison.OrdinalIgnoreCase)
                || existente.Tamanho != oferta.Tamanho || existente.Sha256 != sha)
            { sessao.ResponderOferta(ofertaId, EnvioParaAparelhos.Decisao.Conflito); return; }
            if (existente.Estado == RegistroDeRecebidos.Estado.Recebido
                && (existente.RemovidoEm is not null || File.Exists(Path.Combine(pasta, existente.NomeGravado))))
            {
                sessao.ResponderOferta(ofertaId, EnvioParaAparelhos.Decisao.JaRecebido);
                // Já está: confirma de novo, sem baixar nada (§8.3).
                sessao.ConfirmarGravacao(ofertaId, EnvioParaAparelhos.Resultado.GravadoIntegro, oferta.Sha256);
                registrar?.Invoke("ENVIO — oferta " + id[..8] + " repetida: já recebida, sem baixar.");
                return;
            }
            if (_ativos.ContainsKey(id)) { sessao.ResponderOferta(ofertaId, EnvioParaAparelhos.Decisao.Ocupado); return; }
            registro.Esquecer(id); // não está na pasta nem em curso: recomeça
        }

        // Decisão (§8.4): pela ordem que o protocolo manda — do que recusa de graça para o que custa.
        var motivo = !permitido() ? EnvioParaAparelhos.Decisao.RecebimentoDesligado
            : !autorizadoAgora(par) ? EnvioParaAparelhos.Decisao.NaoAutorizado
            : oferta.Tamanho > EnvioParaAparelhos.LimiteBytes ? EnvioParaAparelhos.Decisao.GrandeDemais
            : espacoLivre() is { } livre && !PastaDeRecebidos.TemEspaco(livre, oferta.Tamanho)
                ? EnvioParaAparelhos.Decisao.SemEspaco
            : !EnvioParaAparelhos.NomeValido(oferta.Nome) ? EnvioParaAparelhos.Decisao.NomeInvalido
            : (byte?)null;
        if (motivo is { } negativa)
        {
            registrar?.Invoke($"ENVIO — oferta {id[..8]} recusada: decisão={negativa}.");
            sessao.ResponderOferta(ofertaId, negativa); return;
        }

        if (!PastaDeRecebidos.Garantir(pasta)) { sessao.ResponderOferta(ofertaId, EnvioParaAparelhos.Decisao.SemEspaco); return; }

        var registroId = Guid.NewGuid();
        var parcialAbs = PastaDeRecebidos.Parcial(pasta, registroId);
        var parcialRel = Path.GetRelativePath(pasta, parcialAbs);
        _ativos[id] = 0;
        // O desfecho: Gravado quando a cópia em casa bateu o que foi prometido. O resto some o parcial.
        var resultado = EnvioParaAparelhos.Resultado.GravacaoFalhou;
        try
        {
            // Antes de aceitar: persiste «baixando» (§8.3) — depois de um reinício ainda dá para dizer o que estava a correr.
            registro.Baixando(new RegistroDeRecebidos.Item(id, RegistroDeRecebidos.Origem.Aparelho, par, nomeDoAparelho(par),
                oferta.Nome, "" /* preenchido ao promover */, parcialRel,
                oferta.Tamanho, sha, RegistroDeRecebidos.Estado.Baixando, 0, null, null, false, false));

            if (!sessao.ResponderOferta(ofertaId, EnvioParaAparelhos.Decisao.Aceita)) { registro.Esquecer(id); return; }
            var desfecho = await receptor.PedirAsync(EnvioParaAparelhos.ChaveDaOferta(id),
                (p) => aoProgredir?.Invoke(ofertaId, p.Recebidos, p.Totais),
                transferIdDefinido: registroId, promover: false, pastaDeDestino: pasta).ConfigureAwait(false);
            switch (desfecho)
            {
                case DesfechoDaTransferencia.Recebido integro when integro.Tamanho == oferta.Tamanho && integro.Sha256 == sha:
                    resultado = Promover(id, oferta, integro.Caminho);
                    break;
                case DesfechoDaTransferencia.Recebido: resultado = EnvioParaAparelhos.Resultado.IntegridadeFalhou; break;
                case DesfechoDaTransferencia.Falhou f when f.Motivo.Contains("integridade", StringComparison.Ordinal):
                    resultado = EnvioParaAparelhos.Resultado.IntegridadeFalhou; break;
                case DesfechoDaTransferencia.Cancelado: resultado = EnvioParaAparelhos.Resultado.CanceladoPeloReceptor; break;
                default: resultado = EnvioParaAparelhos.Resultado.GravacaoFalhou; break;
            }
        }
        catch (Exception e)
        {
            registrar?.Invoke($"ENVIO — oferta {id[..8]} falhou ({e.GetType().Name}).");
            resultado = EnvioParaAparelhos.Resultado.GravacaoFalhou;
        }
        finally
        {
            // O que não ficou na pasta comum (recusa, cancelado, falha) não conta como recebido (§8.7).
            if (resultado != EnvioParaAparelhos.Resultado.GravadoIntegro)
            {
                try { if (File.Exists(parcialAbs)) File.Delete(parcialAbs); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                registro.Esquecer(id);
                registrar?.Invoke($"ENVIO — oferta {id[..8]} não concluiu: resultado={resultado}.");
            }
            sessao.ConfirmarGravacao(ofertaId, resultado,
                resultado == EnvioParaAparelhos.Resultado.GravadoIntegro ? oferta.Sha256 : new byte[32]);
            _ativos.TryRemove(id, out _);
            aoMudar?.Invoke();
            // O aviso de conclusão fica fora do caminho do arquivo: se ele falhar, nada se desfaz.
            if (resultado == EnvioParaAparelhos.Resultado.GravadoIntegro)
                try { aoConcluir?.Invoke(id, par); }
                catch (Exception e) { registrar?.Invoke("ENVIO — aviso de conclusão falhou (" + e.GetType().Name + ")."); }
        }
    }

    // Do parcial para o nome visível: colisão ganha nome novo, ninguém some por causa do colega (§8.5/§8.10).
    private byte Promover(string id, EnvioParaAparelhos.Oferta oferta, string parcial)
    {
        var alvo = PastaDeRecebidos.ReservarNomeFinal(pasta, NomeSeguroDeArquivo.DoFio(oferta.Nome));
        if (alvo is null) return EnvioParaAparelhos.Resultado.GravacaoFalhou;
        registro.Conferido(id, Path.GetFileName(alvo)); // no índice antes do disco: nunca o oposto
        try { File.Move(parcial, alvo, overwrite: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(alvo); } catch (Exception arq) when (arq is IOException or UnauthorizedAccessException) { }
            return EnvioParaAparelhos.Resultado.GravacaoFalhou;
        }
        registro.Recebido(id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        registrar?.Invoke(string.Create(CultureInfo.InvariantCulture, $"ENVIO — RECEBIDO {Path.GetFileName(alvo)} {oferta.Tamanho} B."));
        return EnvioParaAparelhos.Resultado.GravadoIntegro;
    }
}
