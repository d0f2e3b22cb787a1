namespace LorsaNex.Ipc
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    internal sealed partial class AgentJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void IReadOnlyListAgentDestinoDeImpressaoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeImpressao> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (global::LorsaNex.Ipc.AgentDestinoDeImpressao i in value)
            {
                AgentDestinoDeImpressaoSerializeHandler(writer, i);
            }
    
            writer.WriteEndArray();
        }
    
        /// <summary>The JsonTypeInfo for System.Collections.Generic.IReadOnlyList{AgentImpressoraDoDestino}.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>> IReadOnlyListAgentImpressoraDoDestino
        {
            get => _IReadOnlyListAgentImpressoraDoDestino ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>> Create_IReadOnlyListAgentImpressoraDoDestino(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>> jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAgentImpressoraDoDestinoSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>, global::LorsaNex.Ipc.AgentImpressoraDoDestino>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
    
        private void IReadOnlyListAgentImpressoraDoDestinoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (global::LorsaNex.Ipc.AgentImpressoraDoDestino i in value)
            {
                AgentImpressoraDoDestinoSerializeHandler(writer, i);
            }
    
            writer.WriteEndArray();
        }
    
        /// <summary>The JsonTypeInfo for System.Collections.Generic.IReadOnlyList{AgentImpressoraDoPar}.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>> IReadOnlyListAgentImpressoraDoPar
        {
            get => _IReadOnlyListAgentImpressoraDoPar ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>> Create_IReadOnlyListAgentImpressoraDoPar(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>> jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAgentImpressoraDoParSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar>, global::LorsaNex.Ipc.AgentImpressoraDoPar>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
    
        private void IReadOnlyListAgentImpressoraDoParSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoPar> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (global::LorsaNex.Ipc.AgentImpressoraDoPar i in value)
            {
                AgentImpressoraDoParSerializeHandler(writer, i);
            }
    
            writer.WriteEndArray();
        }
    
        /// <summary>The JsonTypeInfo for System.Collections.Generic.IReadOnlyList{AgentRecebendoItem}.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>> IReadOnlyListAgentRecebendoItem
        {
            get => _IReadOnlyListAgentRecebendoItem ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>> Create_IReadOnlyListAgentRecebendoItem(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>> jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAgentRecebendoItemSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem>, global::LorsaNex.Ipc.AgentRecebendoItem>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
    
        private void IReadOnlyListAgentRecebendoItemSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebendoItem> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (global::LorsaNex.Ipc.AgentRecebendoItem i in value)
            {
                AgentRecebendoItemSerializeHandler(writer, i);
            }
    
            writer.WriteEndArray();
        }
    
        /// <summary>The JsonTypeInfo for System.Collections.Generic.IReadOnlyList{AgentRecebidoItem}.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>> IReadOnlyListAgentRecebidoItem
        {
            get => _IReadOnlyListAgentRecebidoItem ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>> Create_IReadOnlyListAgentRecebidoItem(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>> jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAgentRecebidoItemSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem>, global::LorsaNex.Ipc.AgentRecebidoItem>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
    
        private void IReadOnlyListAgentRecebidoItemSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentRecebidoItem> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (global::LorsaNex.Ipc.AgentRecebidoItem i in value)
            {
                AgentRecebidoItemSerializeHandler(writer, i);
            }
    
            writer.WriteEndArray();
        }
    
        /// <summary>The JsonTypeInfo for System.Collections.Generic.IReadOnlyList{AgentVisualAcerto}.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>> IReadOnlyListAgentVisualAcerto
        {
            get => _IReadOnlyListAgentVisualAcerto ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>> Create_IReadOnlyListAgentVisualAcerto(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>> jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAgentVisualAcertoSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>, global::LorsaNex.Ipc.AgentVisualAcerto>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
    
        private void IReadOnlyListAgentVisualAcertoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (global::LorsaNex.Ipc.AgentVisualAcerto i in value)
            {
                AgentVisualAcertoSerializeHandler(writer, i);
            }
    
            writer.WriteEndArray();
        }
    
        /// <summary>The JsonTypeInfo for System.Collections.Generic.IReadOnlyList{string}.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            get => _IReadOnlyListString ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(System.Collections.Generic.IReadOnlyList<string>));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.IReadOnlyList<string>>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Generic.IReadOnlyList<string>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
    
        private void IReadOnlyListStringSerializeHandler(System.Text.Json.Utf8JsonWriter writer, System.Collections.Generic.IReadOnlyList<string> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartArray();
    
            foreach (string i in value)
            {
                writer.WriteStringValue(i);
            }
    
            writer.WriteEndArray();
        }
    
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset>)Options.GetTypeInfo(typeof(System.DateTimeOffset));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset> Create_DateTimeOffset(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.DateTimeOffset>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<System.DateTimeOffset>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset?> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset?>)Options.GetTypeInfo(typeof(System.DateTimeOffset?));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset?> Create_NullableDateTimeOffset(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.DateTimeOffset?>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.DateTimeOffset?> jsonTypeInfo))
            {
                System.Text.Json.Serialization.JsonConverter converter = System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<System.DateTimeOffset>(options);
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<System.DateTimeOffset?>(options, converter);
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Indexing.IndexingReport> IndexingReport
        {
            get => _IndexingReport ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Indexing.IndexingReport>)Options.GetTypeInfo(typeof(global::LorsaNex.Indexing.IndexingReport));
        }
    
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Indexing.IndexingReport> Create_IndexingReport(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Indexing.IndexingReport>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Indexing.IndexingReport> jsonTypeInfo))
            {
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Indexing.IndexingReport>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Indexing.IndexingReport
                    {
                        Found = (int)args[0],
                        WithoutExtractor = (int)args[1],
                        Unchanged = (int)args[2],
                        Extracted = (int)args[3],
                        MarkedWithoutText = (int)args[4],
                        Unreadable = (int)args[5],
                        CloudOnly = (int)args[6],
                        Removed = (int)args[7],
                    },
                    PropertyMetadataInitializer = _ => IndexingReportPropInit(options),
                    ConstructorParameterMetadataInitializer = IndexingReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Indexing.IndexingReport).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = IndexingReportSerializeHandler
                };
    
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
