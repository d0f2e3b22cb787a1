namespace LorsaNex.Conta
{
    /// <summary>
    /// Texto do aviso de Termos de Uso e Política de Privacidade exibido durante o cadastro.
    /// </summary>
    public static class AvisoDosTermos
    {
        /// <summary>Texto antes do link dos termos, no caminho comum.</summary>
        public const string Inicio = "Li e aceito os ";
        /// <summary>Rótulo do link dos termos, no caminho comum.</summary>
        public const string Termos = "Termos de Uso";
        /// <summary>Texto entre os dois links, no caminho comum.</summary>
        public const string Meio = " e a ";
        /// <summary>Rótulo do link da política de privacidade, no caminho comum.</summary>
        public const string Privacidade = "Política de Privacidade";
        /// <summary>Texto de fechamento do aviso.</summary>
        public const string Fim = ".";
        /// <summary>Endereço do documento de Termos de Uso.</summary>
        public const string EnderecoDosTermos = "https://www.produto.example/termos.html";
        /// <summary>Endereço do documento de Política de Privacidade.</summary>
        public const string EnderecoDaPrivacidade = "https://www.produto.example/privacidade.html";

        /// <summary>Texto completo sem marcação, útil quando a interface não sabe renderizar os links.</summary>
        public static string Texto => Inicio + Termos + Meio + Privacidade + Fim;
    }
}
