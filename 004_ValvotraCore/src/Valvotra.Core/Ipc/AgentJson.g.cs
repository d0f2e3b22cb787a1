#nullable enable annotations

namespace LorsaNex.Ipc
{
#nullable disable
    internal sealed partial class AgentJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void AgentAtualizacaoPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentAtualizacaoPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            string? temp_localCanal = value.Canal;
            if (temp_localCanal != null)
            {
                writer.WriteString(PropName_canal, temp_localCanal);
            }
            string? temp_localTipo = value.Tipo;
            if (temp_localTipo != null)
            {
                writer.WriteString(PropName_tipo, temp_localTipo);
            }
            writer.WriteNumber(PropName_buildInstalado, value.BuildInstalado);
            global::System.Nullable<int> temp_localBuildDisponivel = value.BuildDisponivel;
            if (temp_localBuildDisponivel is not null)
            {
                writer.WritePropertyName(PropName_buildDisponivel);
                global::System.Text.Json.JsonSerializer.Serialize(writer, temp_localBuildDisponivel, NullableInt32);
            }
            string? temp_localVersaoDisponivel = value.VersaoDisponivel;
            if (temp_localVersaoDisponivel != null)
            {
                writer.WriteString(PropName_versaoDisponivel, temp_localVersaoDisponivel);
            }
            global::System.Collections.Generic.IReadOnlyList<string>? temp_localNotas = value.Notas;
            if (temp_localNotas != null)
            {
                writer.WritePropertyName(PropName_notas);
                IReadOnlyListStringSerializeHandler(writer, temp_localNotas);
            }
            writer.WriteBoolean(PropName_remotoBloqueado, value.RemotoBloqueado);
            writer.WriteBoolean(PropName_aplicativoBloqueado, value.AplicativoBloqueado);
            string? temp_localMotivo = value.Motivo;
            if (temp_localMotivo != null)
            {
                writer.WriteString(PropName_motivo, temp_localMotivo);
            }
            string? temp_localMensagem = value.Mensagem;
            if (temp_localMensagem != null)
            {
                writer.WriteString(PropName_mensagem, temp_localMensagem);
            }
            global::System.Nullable<global::System.DateTimeOffset> temp_localObrigatoriaDesde = value.ObrigatoriaDesde;
            if (temp_localObrigatoriaDesde is not null)
            {
                writer.WritePropertyName(PropName_obrigatoriaDesde);
                global::System.Text.Json.JsonSerializer.Serialize(writer, temp_localObrigatoriaDesde, NullableDateTimeOffset);
            }
            writer.WriteBoolean(PropName_podeAdiar, value.PodeAdiar);
            writer.WriteBoolean(PropName_podeInstalar, value.PodeInstalar);
            string? temp_localPorQueNaoPodeInstalar = value.PorQueNaoPodeInstalar;
            if (temp_localPorQueNaoPodeInstalar != null)
            {
                writer.WriteString(PropName_porQueNaoPodeInstalar, temp_localPorQueNaoPodeInstalar);
            }
            writer.WriteBoolean(PropName_mostrarAviso, value.MostrarAviso);
            global::System.Nullable<global::System.DateTimeOffset> temp_localAdiadoAte = value.AdiadoAte;
            if (temp_localAdiadoAte is not null)
            {
                writer.WritePropertyName(PropName_adiadoAte);
                global::System.Text.Json.JsonSerializer.Serialize(writer, temp_localAdiadoAte, NullableDateTimeOffset);
            }
            string? temp_localFase = value.Fase;
            if (temp_localFase != null)
            {
                writer.WriteString(PropName_fase, temp_localFase);
            }
            writer.WriteNumber(PropName_baixado, value.Baixado);
            writer.WriteNumber(PropName_total, value.Total);
            string? temp_localErro = value.Erro;
            if (temp_localErro != null)
            {
                writer.WriteString(PropName_erro, temp_localErro);
            }
            global::System.Nullable<global::System.DateTimeOffset> temp_localUltimaConsulta = value.UltimaConsulta;
            if (temp_localUltimaConsulta is not null)
            {
                writer.WritePropertyName(PropName_ultimaConsulta);
                global::System.Text.Json.JsonSerializer.Serialize(writer, temp_localUltimaConsulta, NullableDateTimeOffset);
            }
            writer.WriteBoolean(PropName_instaladorPronto, value.InstaladorPronto);
            string? temp_localInstalador = value.Instalador;
            if (temp_localInstalador != null)
            {
                writer.WriteString(PropName_instalador, temp_localInstalador);
            }
            string? temp_localArgumentos = value.Argumentos;
            if (temp_localArgumentos != null)
            {
                writer.WriteString(PropName_argumentos, temp_localArgumentos);
            }
            string? temp_localRecusa = value.Recusa;
            if (temp_localRecusa != null)
            {
                writer.WriteString(PropName_recusa, temp_localRecusa);
            }
            string? temp_localRecurso = value.Recurso;
            if (temp_localRecurso != null)
            {
                writer.WriteString(PropName_recurso, temp_localRecurso);
            }
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentAtualizacaoPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Canal",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Tipo",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "BuildInstalado",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "BuildDisponivel",
                ParameterType = typeof(int?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "VersaoDisponivel",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Notas",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RemotoBloqueado",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AplicativoBloqueado",
                ParameterType = typeof(bool),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Motivo",
                ParameterType = typeof(string),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Mensagem",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ObrigatoriaDesde",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PodeAdiar",
                ParameterType = typeof(bool),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PodeInstalar",
                ParameterType = typeof(bool),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PorQueNaoPodeInstalar",
                ParameterType = typeof(string),
                Position = 13,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "MostrarAviso",
                ParameterType = typeof(bool),
                Position = 14,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AdiadoAte",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 15,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Fase",
                ParameterType = typeof(string),
                Position = 16,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Baixado",
                ParameterType = typeof(long),
                Position = 17,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Total",
                ParameterType = typeof(long),
                Position = 18,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Erro",
                ParameterType = typeof(string),
                Position = 19,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "UltimaConsulta",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 20,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "InstaladorPronto",
                ParameterType = typeof(bool),
                Position = 21,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Instalador",
                ParameterType = typeof(string),
                Position = 22,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Argumentos",
                ParameterType = typeof(string),
                Position = 23,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Recusa",
                ParameterType = typeof(string),
                Position = 24,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Recurso",
                ParameterType = typeof(string),
                Position = 25,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::LorsaNex.Ipc.AgentBuscaPeloParPayload"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentBuscaPeloParPayload> AgentBuscaPeloParPayload
        {
            get => _AgentBuscaPeloParPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentBuscaPeloParPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentBuscaPeloParPayload> Create_AgentBuscaPeloParPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentBuscaPeloParPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentBuscaPeloParPayload> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentBuscaPeloParPayload> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentBuscaPeloParPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentBuscaPeloParPayload((string)args[0], (string)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => AgentBuscaPeloParPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentBuscaPeloParPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = AgentBuscaPeloParPayloadSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentBuscaPeloParPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentBuscaPeloParPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentBuscaPeloParPayload)obj).Estado,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Estado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload).GetProperty("Estado", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentBuscaPeloParPayload)obj).Resposta,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Resposta",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload).GetProperty("Resposta", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentBuscaPeloParPayload)obj).Caminho,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Caminho",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload).GetProperty("Caminho", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentBuscaPeloParPayload)obj).Motivo,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Motivo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentBuscaPeloParPayload).GetProperty("Motivo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            return properties;
        }

        private void AgentBuscaPeloParPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentBuscaPeloParPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? temp_localEstado = value.Estado;
            if (temp_localEstado != null)
            {
                writer.WriteString(PropName_estado, temp_localEstado);
            }

            string? temp_localResposta = value.Resposta;
            if (temp_localResposta != null)
            {
                writer.WriteString(PropName_resposta, temp_localResposta);
            }

            string? temp_localCaminho = value.Caminho;
            if (temp_localCaminho != null)
            {
                writer.WriteString(PropName_caminho, temp_localCaminho);
            }

            string? temp_localMotivo = value.Motivo;
            if (temp_localMotivo != null)
            {
                writer.WriteString(PropName_motivo, temp_localMotivo);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentBuscaPeloParPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Estado",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Resposta",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Caminho",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Motivo",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::LorsaNex.Ipc.AgentCandidatoDeEnvio"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentCandidatoDeEnvio> AgentCandidatoDeEnvio
        {
            get => _AgentCandidatoDeEnvio ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentCandidatoDeEnvio));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentCandidatoDeEnvio> Create_AgentCandidatoDeEnvio(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentCandidatoDeEnvio> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentCandidatoDeEnvio> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentCandidatoDeEnvio((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => AgentCandidatoDeEnvioPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentCandidatoDeEnvioCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentCandidatoDeEnvio).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(string)}, null),
                    SerializeHandler = AgentCandidatoDeEnvioSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::LorsaNex.Ipc.AgentCandidatoDeEnvio>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentCandidatoDeEnvioPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentCandidatoDeEnvio),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentCandidatoDeEnvio)obj).ValvotraId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValvotraId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentCandidatoDeEnvio).GetProperty("ValvotraId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentCandidatoDeEnvio),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentCandidatoDeEnvio)obj).Nome,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nome",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentCandidatoDeEnvio).GetProperty("Nome", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void AgentCandidatoDeEnvioSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentCandidatoDeEnvio? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? temp_localValvotraId = value.ValvotraId;
            if (temp_localValvotraId != null)
            {
                writer.WriteString(PropName_valvotraId, temp_localValvotraId);
            }

            string? temp_localNome = value.Nome;
            if (temp_localNome != null)
            {
                writer.WriteString(PropName_nome, temp_localNome);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentCandidatoDeEnvioCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "ValvotraId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Nome",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::LorsaNex.Ipc.AgentCopiaRecebida"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentCopiaRecebida> AgentCopiaRecebida
        {
            get => _AgentCopiaRecebida ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentCopiaRecebida>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentCopiaRecebida));
        }

    }
#nullable restore
}
