#pragma warning disable CS0162

namespace LorsaNex.Ipc
{
    internal sealed partial class AgentJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentDownloadPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "TransferId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Estado",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Recebidos",
                ParameterType = typeof(global::System.Int64),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Totais",
                ParameterType = typeof(global::System.Int64),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Nome",
                ParameterType = typeof(global::System.String),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "CaminhoFinal",
                ParameterType = typeof(global::System.String),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Motivo",
                ParameterType = typeof(global::System.String),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "DecorridoMs",
                ParameterType = typeof(global::System.Int64),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new()
            {
                Name = "BytesPorSegundo",
                ParameterType = typeof(global::System.Int64),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new()
            {
                Name = "Caminho",
                ParameterType = typeof(global::System.String),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentEnvioPayload> AgentEnvioPayload
        {
            get => _AgentEnvioPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentEnvioPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentEnvioPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentEnvioPayload> Create_AgentEnvioPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentEnvioPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentEnvioPayload> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentEnvioPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentEnvioPayload((string)args[0], (global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeEnvio>)args[1], (global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>?)args[2]),
                    PropertyMetadataInitializer = _ => AgentEnvioPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentEnvioPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentEnvioPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeEnvio>), typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>) }, null),
                    SerializeHandler = AgentEnvioPayloadSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentEnvioPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentEnvioPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentEnvioPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentEnvioPayload)obj).EnvioId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EnvioId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentEnvioPayload).GetProperty("EnvioId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeEnvio>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentEnvioPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentEnvioPayload)obj).Destinos,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Destinos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentEnvioPayload).GetProperty("Destinos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeEnvio>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentEnvioPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentEnvioPayload)obj).Candidatos,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Candidatos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentEnvioPayload).GetProperty("Candidatos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void AgentEnvioPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentEnvioPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                global::System.String? typedMemberValue = value.EnvioId;
                if (typedMemberValue != null)
                {
                    writer.WriteString(PropName_envioId, typedMemberValue);
                }
            }

            {
                global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeEnvio?>? typedMemberValue = value.Destinos;
                if (typedMemberValue is not null)
                {
                    writer.WritePropertyName(PropName_destinos);
                    IReadOnlyListAgentDestinoDeEnvioSerializeHandler(writer, typedMemberValue);
                }
            }

            {
                global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentCandidatoDeEnvio?>? typedMemberValue = value.Candidatos;
                if (typedMemberValue is not null)
                {
                    writer.WritePropertyName(PropName_candidatos);
                    IReadOnlyListAgentCandidatoDeEnvioSerializeHandler(writer, typedMemberValue);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentEnvioPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "EnvioId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Destinos",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentDestinoDeEnvio>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Candidatos",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload> AgentImpressaoConfiguracaoPayload
        {
            get => _AgentImpressaoConfiguracaoPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload> Create_AgentImpressaoConfiguracaoPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload((bool)args[0], (global::System.Collections.Generic.IReadOnlyList<string>)args[1], (global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => AgentImpressaoConfiguracaoPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentImpressaoConfiguracaoPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(bool), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>), typeof(string) }, null),
                    SerializeHandler = AgentImpressaoConfiguracaoPayloadSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentImpressaoConfiguracaoPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload)obj).Ligada,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ligada",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload).GetProperty("Ligada", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload)obj).Escolhidas,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Escolhidas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload).GetProperty("Escolhidas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload)obj).Todas,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Todas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload).GetProperty("Todas", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload)obj).Procedencia,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Procedencia",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload).GetProperty("Procedencia", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        private void AgentImpressaoConfiguracaoPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentImpressaoConfiguracaoPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                global::System.Boolean typedMemberValue = value.Ligada;
                writer.WriteBoolean(PropName_ligada, typedMemberValue);
            }

            {
                global::System.Collections.Generic.IReadOnlyList<string?>? typedMemberValue = value.Escolhidas;
                if (typedMemberValue is not null)
                {
                    writer.WritePropertyName(PropName_escolhidas);
                    IReadOnlyListStringSerializeHandler(writer, typedMemberValue);
                }
            }

            {
                global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino?>? typedMemberValue = value.Todas;
                if (typedMemberValue is not null)
                {
                    writer.WritePropertyName(PropName_todas);
                    IReadOnlyListAgentImpressoraDoDestinoSerializeHandler(writer, typedMemberValue);
                }
            }

            {
                global::System.String? typedMemberValue = value.Procedencia;
                if (typedMemberValue != null)
                {
                    writer.WriteString(PropName_procedencia, typedMemberValue);
                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentImpressaoConfiguracaoPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Ligada",
                ParameterType = typeof(global::System.Boolean),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Escolhidas",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Todas",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::LorsaNex.Ipc.AgentImpressoraDoDestino>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Procedencia",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload> AgentImpressaoTrabalhoPayload
        {
            get => _AgentImpressaoTrabalhoPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload> Create_AgentImpressaoTrabalhoPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload((string)args[0], (string)args[1], (string)args[2], (bool)args[3], (bool)args[4], (uint)args[5]),
                    PropertyMetadataInitializer = _ => AgentImpressaoTrabalhoPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentImpressaoTrabalhoPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(uint) }, null),
                    SerializeHandler = AgentImpressaoTrabalhoPayloadSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentImpressaoTrabalhoPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
