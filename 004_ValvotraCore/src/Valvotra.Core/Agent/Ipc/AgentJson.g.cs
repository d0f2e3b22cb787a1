#pragma warning disable CS8669

#nullable enable annotations // Annotations for nullable types

namespace LorsaNex.Ipc
{
    internal sealed partial class AgentJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentVisualAcertoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualAcerto),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualAcerto)obj).FolderId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FolderId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualAcerto).GetProperty("FolderId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualAcerto),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualAcerto)obj).CaminhoRelativo,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CaminhoRelativo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualAcerto).GetProperty("CaminhoRelativo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualAcerto),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualAcerto)obj).Similaridade,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Similaridade",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualAcerto).GetProperty("Similaridade", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void AgentVisualAcertoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentVisualAcerto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            {
                string? propVal0 = value.FolderId;
                if (propVal0 != null)
                {
                    writer.WriteString(PropName_folderId, propVal0);
                }
            }

            {
                string? propVal1 = value.CaminhoRelativo;
                if (propVal1 != null)
                {
                    writer.WriteString(PropName_caminhoRelativo, propVal1);
                }
            }

            writer.WriteNumber(PropName_similaridade, value.Similaridade);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentVisualAcertoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "FolderId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "CaminhoRelativo",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Similaridade",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualBuscaPayload> AgentVisualBuscaPayload
        {
            get => _AgentVisualBuscaPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualBuscaPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualBuscaPayload> Create_AgentVisualBuscaPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentVisualBuscaPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualBuscaPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentVisualBuscaPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentVisualBuscaPayload(((global::System.Int64)args[0]), ((global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>)args[1]), ((global::System.Int32)args[2]), ((global::System.Int64)args[3]), ((global::System.String?)args[4]), ((global::System.String?)args[5]), ((global::System.Boolean)args[6])),
                    PropertyMetadataInitializer = _ => AgentVisualBuscaPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentVisualBuscaPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.Int64), typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>), typeof(global::System.Int32), typeof(global::System.Int64), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Boolean) }, null),
                    SerializeHandler = AgentVisualBuscaPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentVisualBuscaPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentVisualBuscaPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).Geracao,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Geracao",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("Geracao", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).Acertos,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Acertos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("Acertos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).TotalComparado,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TotalComparado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("TotalComparado", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).DuracaoMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DuracaoMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("DuracaoMs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).Indisponivel,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Indisponivel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("Indisponivel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).Cursor,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Cursor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("Cursor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualBuscaPayload)obj).HaMais,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HaMais",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualBuscaPayload).GetProperty("HaMais", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        private void AgentVisualBuscaPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentVisualBuscaPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_geracao, value.Geracao);

            {
                global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>? propVal1 = value.Acertos;
                if (propVal1 != null)
                {
                    writer.WritePropertyName(PropName_acertos);
                    IReadOnlyListAgentVisualAcertoSerializeHandler(writer, propVal1);
                }
            }

            writer.WriteNumber(PropName_totalComparado, value.TotalComparado);
            writer.WriteNumber(PropName_duracaoMs, value.DuracaoMs);
            {
                string? propVal4 = value.Indisponivel;
                if (propVal4 != null)
                {
                    writer.WriteString(PropName_indisponivel, propVal4);
                }
            }

            {
                string? propVal5 = value.Cursor;
                if (propVal5 != null)
                {
                    writer.WriteString(PropName_cursor, propVal5);
                }
            }

            writer.WriteBoolean(PropName_haMais, value.HaMais);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentVisualBuscaPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Geracao",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Acertos",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentVisualAcerto>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "TotalComparado",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DuracaoMs",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Indisponivel",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Cursor",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "HaMais",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualEstadoPayload> AgentVisualEstadoPayload
        {
            get => _AgentVisualEstadoPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualEstadoPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentVisualEstadoPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualEstadoPayload> Create_AgentVisualEstadoPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentVisualEstadoPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualEstadoPayload> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentVisualEstadoPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentVisualEstadoPayload(((global::System.String)args[0]), ((global::System.Boolean)args[1]), ((global::System.Boolean)args[2]), ((global::System.Boolean)args[3]), ((global::System.String?)args[4]), ((global::System.Int64)args[5]), ((global::System.Int64)args[6]), ((global::System.String?)args[7]), ((global::System.Int32)args[8]), ((global::System.Int32)args[9]), ((global::System.Int32)args[10]), ((global::System.Int32)args[11]), ((global::System.Boolean)args[12]), ((global::System.String?)args[13]), ((global::System.Int32)args[14]), ((global::System.Int32)args[15]), ((global::System.Int32)args[16]), ((global::System.Int64)args[17]), ((global::System.Int64)args[18]), ((global::System.String?)args[19]), ((global::System.Int64)args[20]), ((global::System.Double)args[21]), ((global::System.Double)args[22]), ((global::System.Double)args[23]), ((global::System.Int64)args[24]), ((global::System.Int64)args[25]), ((global::System.String?)args[26]), ((global::System.Int32)args[27]), ((global::System.Int32)args[28]), ((global::System.Int32)args[29]), ((global::System.Boolean)args[30]), ((global::System.Int64?)args[31]), ((global::System.Int64?)args[32]), ((global::System.Int64?)args[33]), ((global::System.String?)args[34]), ((global::System.Boolean?)args[35]), ((global::System.Boolean?)args[36]), ((global::System.Boolean?)args[37])),
                    PropertyMetadataInitializer = _ => AgentVisualEstadoPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentVisualEstadoPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualEstadoPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.String), typeof(global::System.Int64), typeof(global::System.Int64), typeof(global::System.String), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Boolean), typeof(global::System.String), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int64), typeof(global::System.Int64), typeof(global::System.String), typeof(global::System.Int64), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Int64), typeof(global::System.Int64), typeof(global::System.String), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Boolean), typeof(global::System.Int64?), typeof(global::System.Int64?), typeof(global::System.Int64?), typeof(global::System.String), typeof(global::System.Boolean?), typeof(global::System.Boolean?), typeof(global::System.Boolean?) }, null),
                    SerializeHandler = AgentVisualEstadoPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentVisualEstadoPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
