#pragma warning disable CS1591

namespace LorsaNex.Ipc;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[System.Text.Json.Serialization.JsonSerializable(typeof(AgentRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AgentResponse))]
[System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.37416")]
internal sealed partial class AgentJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? _Double;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, bool>>? _IReadOnlyDictionaryStringBoolean;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>>? _IReadOnlyDictionaryStringDateTimeOffset;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, string>>? _IReadOnlyDictionaryStringString;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>>? _IReadOnlyListAgentCandidatoDeEnvio;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>>? _IReadOnlyListAgentCopiaRecebida;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>>? _IReadOnlyListAgentDestinoDeEnvio;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>>? _IReadOnlyListAgentDestinoDeImpressao;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentImpressoraDoDestino>>? _IReadOnlyListAgentImpressoraDoDestino;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentImpressoraDoPar>>? _IReadOnlyListAgentImpressoraDoPar;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentRecebendoItem>>? _IReadOnlyListAgentRecebendoItem;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentRecebidoItem>>? _IReadOnlyListAgentRecebidoItem;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentVisualAcerto>>? _IReadOnlyListAgentVisualAcerto;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset>? _DateTimeOffset;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset?>? _NullableDateTimeOffset;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<LorsaNex.Indexing.IndexingReport>? _IndexingReport;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<LorsaNex.Indexing.IndexingReport?>? _NullableIndexingReport;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentArquivosRecebidosPayload>? _AgentArquivosRecebidosPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentAtualizacaoPayload>? _AgentAtualizacaoPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentBuscaPeloParPayload>? _AgentBuscaPeloParPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentCandidatoDeEnvio>? _AgentCandidatoDeEnvio;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentCopiaRecebida>? _AgentCopiaRecebida;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentDestinoDeEnvio>? _AgentDestinoDeEnvio;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentDestinoDeImpressao>? _AgentDestinoDeImpressao;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentDownloadPayload>? _AgentDownloadPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentEnvioPayload>? _AgentEnvioPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentImpressaoConfiguracaoPayload>? _AgentImpressaoConfiguracaoPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentImpressaoTrabalhoPayload>? _AgentImpressaoTrabalhoPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentImpressoraDoDestino>? _AgentImpressoraDoDestino;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentImpressoraDoPar>? _AgentImpressoraDoPar;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentImpressorasDoParPayload>? _AgentImpressorasDoParPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentMiniaturaRemotaPayload>? _AgentMiniaturaRemotaPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentProgressPayload>? _AgentProgressPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentRecebendoItem>? _AgentRecebendoItem;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentRecebidoItem>? _AgentRecebidoItem;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentRequest>? _AgentRequest;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentResponse>? _AgentResponse;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentStatePayload>? _AgentStatePayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentUsoRemotoPayload>? _AgentUsoRemotoPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentVisualAcerto>? _AgentVisualAcerto;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentVisualBuscaPayload>? _AgentVisualBuscaPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentVisualEstadoPayload>? _AgentVisualEstadoPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AgentVisualMiniaturaPayload>? _AgentVisualMiniaturaPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<WalkPayload>? _WalkPayload;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>? _NullableInt64;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>? _UInt32;

    private const System.Reflection.BindingFlags InstanceMemberBindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
    {
        get => _Boolean ?? (_Boolean = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> info))
        {
            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
    {
        get => _NullableBoolean ?? (_NullableBoolean = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> info))
        {
            System.Text.Json.Serialization.JsonConverter<bool?> numberConverter = System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, numberConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
    {
        get => _Double ?? (_Double = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> info))
        {
            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
        }

        info.OriginatingResolver = this;
        return info;
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, bool>> IReadOnlyDictionaryStringBoolean
    {
        get => _IReadOnlyDictionaryStringBoolean ?? (_IReadOnlyDictionaryStringBoolean = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, bool>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyDictionary<string, bool>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, bool>> Create_IReadOnlyDictionaryStringBoolean(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyDictionary<string, bool>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, bool>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyDictionary<string, bool>>()
            {
                ObjectCreator = static () => new System.Collections.Generic.Dictionary<string, bool>(),
                SerializeHandler = IReadOnlyDictionaryStringBooleanSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<System.Collections.Generic.IReadOnlyDictionary<string, bool>, string, bool>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private void IReadOnlyDictionaryStringBooleanSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyDictionary<string, bool>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        foreach (System.Collections.Generic.KeyValuePair<string, bool> entry in value)
        {
            writer.WriteBoolean(entry.Key, entry.Value);
        }

        writer.WriteEndObject();
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>> IReadOnlyDictionaryStringDateTimeOffset
    {
        get => _IReadOnlyDictionaryStringDateTimeOffset ?? (_IReadOnlyDictionaryStringDateTimeOffset = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>> Create_IReadOnlyDictionaryStringDateTimeOffset(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>>()
            {
                ObjectCreator = static () => new System.Collections.Generic.Dictionary<string, System.DateTimeOffset>(),
                SerializeHandler = IReadOnlyDictionaryStringDateTimeOffsetSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>, string, System.DateTimeOffset>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private void IReadOnlyDictionaryStringDateTimeOffsetSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        foreach (System.Collections.Generic.KeyValuePair<string, System.DateTimeOffset> entry in value)
        {
            writer.WriteString(entry.Key, entry.Value);
        }

        writer.WriteEndObject();
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, string>> IReadOnlyDictionaryStringString
    {
        get => _IReadOnlyDictionaryStringString ?? (_IReadOnlyDictionaryStringString = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, string>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyDictionary<string, string>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, string>> Create_IReadOnlyDictionaryStringString(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyDictionary<string, string>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyDictionary<string, string>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyDictionary<string, string>>()
            {
                ObjectCreator = static () => new System.Collections.Generic.Dictionary<string, string>(),
                SerializeHandler = IReadOnlyDictionaryStringStringSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIReadOnlyDictionaryInfo<System.Collections.Generic.IReadOnlyDictionary<string, string>, string, string>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private void IReadOnlyDictionaryStringStringSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyDictionary<string, string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        foreach (System.Collections.Generic.KeyValuePair<string, string> entry in value)
        {
            writer.WriteString(entry.Key, entry.Value);
        }

        writer.WriteEndObject();
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>> IReadOnlyListAgentCandidatoDeEnvio
    {
        get => _IReadOnlyListAgentCandidatoDeEnvio ?? (_IReadOnlyListAgentCandidatoDeEnvio = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>> Create_IReadOnlyListAgentCandidatoDeEnvio(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>>()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListAgentCandidatoDeEnvioSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>, AgentCandidatoDeEnvio>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private void IReadOnlyListAgentCandidatoDeEnvioSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<AgentCandidatoDeEnvio>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        foreach (AgentCandidatoDeEnvio item in value)
        {
            AgentCandidatoDeEnvioSerializeHandler(writer, item);
        }

        writer.WriteEndArray();
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>> IReadOnlyListAgentCopiaRecebida
    {
        get => _IReadOnlyListAgentCopiaRecebida ?? (_IReadOnlyListAgentCopiaRecebida = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>> Create_IReadOnlyListAgentCopiaRecebida(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>>()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListAgentCopiaRecebidaSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>, AgentCopiaRecebida>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private void IReadOnlyListAgentCopiaRecebidaSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<AgentCopiaRecebida>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        foreach (AgentCopiaRecebida item in value)
        {
            AgentCopiaRecebidaSerializeHandler(writer, item);
        }

        writer.WriteEndArray();
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>> IReadOnlyListAgentDestinoDeEnvio
    {
        get => _IReadOnlyListAgentDestinoDeEnvio ?? (_IReadOnlyListAgentDestinoDeEnvio = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>> Create_IReadOnlyListAgentDestinoDeEnvio(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>>()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListAgentDestinoDeEnvioSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>, AgentDestinoDeEnvio>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }

    private void IReadOnlyListAgentDestinoDeEnvioSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<AgentDestinoDeEnvio>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        foreach (AgentDestinoDeEnvio item in value)
        {
            AgentDestinoDeEnvioSerializeHandler(writer, item);
        }

        writer.WriteEndArray();
    }

    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>> IReadOnlyListAgentDestinoDeImpressao
    {
        get => _IReadOnlyListAgentDestinoDeImpressao ?? (_IReadOnlyListAgentDestinoDeImpressao = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>> Create_IReadOnlyListAgentDestinoDeImpressao(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>> info))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>>()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListAgentDestinoDeImpressaoSerializeHandler
            };

            info = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<AgentDestinoDeImpressao>, AgentDestinoDeImpressao>(options, objectInfo);
            info.NumberHandling = default;
        }

        info.OriginatingResolver = this;
        return info;
    }
}
