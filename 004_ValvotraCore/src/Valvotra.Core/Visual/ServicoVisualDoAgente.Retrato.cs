using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace Valvotra.Core.Visual;

public sealed partial class ServicoVisualDoAgente
{
    /// <summary>
    /// Lê do índice visual sem derrubar quem pergunta: sem índice, com o índice recém-apagado
    /// ou com a leitura falhando, devolve <paramref name="padrao"/>. O índice apagado só volta
    /// a existir quando a varredura o abre de novo.
    /// </summary>
    private T LerDoIndice<T>(Func<IndiceVisualStore, T> ler, T padrao)
    {
        if (_abrirIndice is null) return padrao;
        if (_indice is null && _caminhoApagado is not null) return padrao;
        try { return ler(Indice()); }
        catch (Exception ex) when (ex is IndiceVisualIndisponivelException or SqliteException
                                       or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or ObjectDisposedException)
        { return padrao; }
    }

    /// <summary>O estado do recurso visual para a tela de Configuração e o diagnóstico.</summary>
    public RetratoVisual Retrato()
    {
        if (!Habilitado) return Vazio(EstadosVisuais.Indisponivel, "este Valvotra não tem o módulo visual");

        var portao = Portao();
        bool ativado, modelosProntos, podeBuscar;
        try { (ativado, modelosProntos, podeBuscar) = (portao.Ativado, portao.ModelosProntos, portao.PodeBuscar); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { (ativado, modelosProntos, podeBuscar) = (false, false, false); }
        string preferenciaEstado;
        try { preferenciaEstado = _preferenciaExiste() ? "lido" : "ausente"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { preferenciaEstado = "corrompido"; }

        var (apresentacao, usoAnterior) = Apresentacao();
        var (bytesDosModelos, bytesDoIndice) = Ocupacao();
        var coordenador = _coordenador;
        var troca = coordenador?.UltimaTroca;
        // As fotos que o índice já guarda contam, não só as preparadas nesta execução.
        int noIndice = LerDoIndice(x => x.ContarIndexadas(), 0);
        long ramMb;
        using (var processo = Process.GetCurrentProcess()) ramMb = processo.WorkingSet64 / (1024 * 1024);

        using (_trava.EnterScope())
        {
            bool indexando = _tarefaDeIndexacao is { IsCompleted: false };
            // Depois de reiniciar, o estado em memória começa desligado: a preferência e os
            // modelos no disco dizem se o recurso já estava pronto.
            string estado = _estado;
            if (estado == EstadosVisuais.NaoAtivado && ativado && modelosProntos) estado = EstadosVisuais.Pronto;
            if (!ativado && !_baixando) estado = EstadosVisuais.NaoAtivado;
            else if (indexando && estado == EstadosVisuais.Pronto) estado = EstadosVisuais.Indexando;
            var progresso = _progresso;
            double msPorImagem = progresso.Indexados > 0 ? (double)progresso.DuracaoMs / progresso.Indexados : 0;
            return new RetratoVisual(
                estado, ativado, modelosProntos, podeBuscar,
                _motivo ?? (ativado ? portao.MotivoDeIndisponibilidade() : null)!,
                _bytesBaixados, _bytesTotais, _artefatoEmCurso!,
                Math.Max(progresso.Indexados, noIndice), progresso.Falhas, progresso.NaoSuportados, progresso.Vistos, indexando,
                (coordenador?.Residente ?? TipoDeTorre.Nenhuma).ToString(),
                _fabrica?.SessoesVivas ?? 0, MaximoDeSessoesObservado,
                coordenador?.Trocas ?? 0, troca?.DescarteMs ?? 0, troca?.CargaMs ?? 0,
                _motivoDaUltimaCessao!, ramMb, msPorImagem, 0, 0,
                _buscaFriaMs, _buscaQuenteMs,
                UltimoMotivoDeInicio, VarredurasConcluidas, _totalDescoberto,
                (int)apresentacao, usoAnterior,
                bytesDosModelos, bytesDoIndice, preferenciaEstado, MostrarMiniaturasRemotas());
        }
    }
}
