namespace LorsaNex.Par;

internal sealed partial class ReceptorDeArquivo
{
    private sealed partial class TransferenciaEmVoo
    {
        /// <summary>
        /// Avisa o progresso a quem acompanha: forçado, sempre; senão só quando o percentual
        /// mudou e já passou o intervalo mínimo desde o último aviso.
        /// </summary>
        internal void Relatar(bool forcar)
        {
            _velocidade.Registrar(Recebidos, Decorrido);
            if (_aoProgredir is null) return;
            var percentual = Totais > 0 ? (int)(Recebidos * 100 / Totais) : 0;
            var agora = DateTimeOffset.UtcNow;
            if (!forcar && (percentual == _ultimoPercentual || agora - _ultimoRelato < IntervaloMinimo)) return;
            _ultimoPercentual = percentual;
            _ultimoRelato = agora;
            _aoProgredir(new ProgressoDaTransferencia(TransferId, Recebidos, Totais, Nome ?? "", Decorrido,
                _velocidade.BytesPorSegundo, _caminho(), TamanhoAnunciado is not null));
        }
    }
}
