/*
 * Describes agent IPC payload types to System.Text.Json so that they can be written to JSON and
 * rebuilt through their constructors. Each public type-info property resolves its metadata through
 * Options on first access and caches it in a field. The Create_ methods build that metadata for a
 * given options instance: a constructor delegate, a property initializer, a constructor-parameter
 * table and a fast-path serialize handler. The serialize handlers write properties to a
 * Utf8JsonWriter in a fixed order, leaving out null strings and nullables without a value. The
 * parameter tables tell deserialization which constructor slot each JSON value fills and what it
 * falls back to when absent.
 */
#pragma warning disable CS8618, CS9113 // Non-nullable field is uninitialized. Consider declaring as nullable; Parameter is unread.
namespace LorsaNex.Ipc {
    /// <summary>Metadados gerados estaticamente para o protocolo do agente.</summary>
    internal sealed partial class AgentJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        /// <summary>
        /// Fast-path writer for AgentVisualEstadoPayload. It emits one JSON object whose property
        /// names come from the PropName_ fields, so renaming a property on the wire means changing
        /// those fields and not this method. Reference-type and nullable members are written only
        /// when they hold a value. Plain value-type members are written every time. A reader of
        /// this JSON therefore always sees the counters and flags, but must treat a missing string
        /// or nullable entry as "no value".
        /// </summary>
        private void AgentVisualEstadoPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentVisualEstadoPayload? value)
        {
            // A null payload becomes the JSON literal null rather than an empty object. The early
            // return is required because every later line dereferences value.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Properties are written in this exact order. Order does not matter to a JSON reader,
            // but anything comparing raw output text depends on it.
            writer.WriteStartObject();

            {
                // Each string member is first read into a local, so the getter runs once. It is
                // then written only if non-null. For example, Estado = null produces no "estado"
                // key at all instead of "estado": null. The other string members follow the same
                // rule.
                string? __value_Estado = value.Estado;
                if (__value_Estado is not null)
                {
                    writer.WriteString(PropName_estado, __value_Estado);
                }
            }

            // The bool members are value types and are never skipped. A false value still appears
            // in the output as false.
            writer.WriteBoolean(PropName_ativado, value.Ativado);
            writer.WriteBoolean(PropName_modelosProntos, value.ModelosProntos);
            writer.WriteBoolean(PropName_podeBuscar, value.PodeBuscar);

            {
                string? __value_Motivo = value.Motivo;
                if (__value_Motivo is not null)
                {
                    writer.WriteString(PropName_motivo, __value_Motivo);
                }
            }

            // The byte counters are always written, so a payload that has downloaded nothing still
            // carries a value of 0. Deserializing that payload gives 0 back, which matches the 0L
            // defaults in the parameter table.
            writer.WriteNumber(PropName_bytesBaixados, value.BytesBaixados);
            writer.WriteNumber(PropName_bytesTotais, value.BytesTotais);

            {
                string? __value_ArtefatoEmCurso = value.ArtefatoEmCurso;
                if (__value_ArtefatoEmCurso is not null)
                {
                    writer.WriteString(PropName_artefatoEmCurso, __value_ArtefatoEmCurso);
                }
            }

            // The int counters go out unconditionally with WriteNumber. A zero count is therefore
            // indistinguishable from a count that was simply never set.
            writer.WriteNumber(PropName_indexadas, value.Indexadas);
            writer.WriteNumber(PropName_falhas, value.Falhas);
            writer.WriteNumber(PropName_naoSuportados, value.NaoSuportados);
            writer.WriteNumber(PropName_vistos, value.Vistos);
            writer.WriteBoolean(PropName_indexando, value.Indexando);

            {
                string? __value_TorreAtual = value.TorreAtual;
                if (__value_TorreAtual is not null)
                {
                    writer.WriteString(PropName_torreAtual, __value_TorreAtual);
                }
            }

            writer.WriteNumber(PropName_sessoesVivas, value.SessoesVivas);
            writer.WriteNumber(PropName_maximoDeSessoes, value.MaximoDeSessoes);
            writer.WriteNumber(PropName_trocasDeTorre, value.TrocasDeTorre);
            // The two most recent tower-swap timings are long values in whatever unit the payload
            // stores. They are written as plain JSON numbers with no conversion.
            writer.WriteNumber(PropName_ultimaTrocaDescarteMs, value.UltimaTrocaDescarteMs);
            writer.WriteNumber(PropName_ultimaTrocaCargaMs, value.UltimaTrocaCargaMs);

            {
                string? __value_MotivoDaCessao = value.MotivoDaCessao;
                if (__value_MotivoDaCessao is not null)
                {
                    writer.WriteString(PropName_motivoDaCessao, __value_MotivoDaCessao);
                }
            }

            writer.WriteNumber(PropName_ramMb, value.RamMb);
            // MsPorImagem and the two third-timings are doubles. Utf8JsonWriter.WriteNumber
            // rejects NaN and infinite doubles with an ArgumentException, so the producer of the
            // payload must keep these finite for serialization to succeed.
            writer.WriteNumber(PropName_msPorImagem, value.MsPorImagem);
            writer.WriteNumber(PropName_primeiroTercoMs, value.PrimeiroTercoMs);
            writer.WriteNumber(PropName_ultimoTercoMs, value.UltimoTercoMs);
            writer.WriteNumber(PropName_buscaFriaMs, value.BuscaFriaMs);
            writer.WriteNumber(PropName_buscaQuenteMs, value.BuscaQuenteMs);

            {
                string? __value_MotivoDoInicio = value.MotivoDoInicio;
                if (__value_MotivoDoInicio is not null)
                {
                    writer.WriteString(PropName_motivoDoInicio, __value_MotivoDoInicio);
                }
            }

            writer.WriteNumber(PropName_varredurasConcluidas, value.VarredurasConcluidas);
            writer.WriteNumber(PropName_totalDescoberto, value.TotalDescoberto);
            writer.WriteNumber(PropName_apresentacao, value.Apresentacao);
            writer.WriteBoolean(PropName_houveUsoAnterior, value.HouveUsoAnterior);

            {
                // For a long? member, the key is written only when HasValue is true. The number
                // itself is then serialized through the NullableInt64 type info instead of
                // WriteNumber. A payload with BytesDosModelos = 1024 yields
                // "bytesDosModelos":1024, while a null yields no key. On reading, the missing key
                // falls back to the null default in the parameter table.
                global::System.Int64? __value_BytesDosModelos = value.BytesDosModelos;
                if (__value_BytesDosModelos.HasValue)
                {
                    writer.WritePropertyName(PropName_bytesDosModelos);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_BytesDosModelos, NullableInt64);
                }
            }

            {
                global::System.Int64? __value_BytesDoIndice = value.BytesDoIndice;
                if (__value_BytesDoIndice.HasValue)
                {
                    writer.WritePropertyName(PropName_bytesDoIndice);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_BytesDoIndice, NullableInt64);
                }
            }

            {
                global::System.Int64? __value_BytesTotal = value.BytesTotal;
                if (__value_BytesTotal.HasValue)
                {
                    writer.WritePropertyName(PropName_bytesTotal);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_BytesTotal, NullableInt64);
                }
            }

            {
                string? __value_PreferenciaEstado = value.PreferenciaEstado;
                if (__value_PreferenciaEstado is not null)
                {
                    writer.WriteString(PropName_preferenciaEstado, __value_PreferenciaEstado);
                }
            }

            {
                // The bool? members follow the long? pattern, using NullableBoolean. When one has
                // no value, it is absent from the output, which is different from writing false.
                global::System.Boolean? __value_PreferenciaRestaurada = value.PreferenciaRestaurada;
                if (__value_PreferenciaRestaurada.HasValue)
                {
                    writer.WritePropertyName(PropName_preferenciaRestaurada);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_PreferenciaRestaurada, NullableBoolean);
                }
            }

            {
                global::System.Boolean? __value_MostrarMiniaturasRemotas = value.MostrarMiniaturasRemotas;
                if (__value_MostrarMiniaturasRemotas.HasValue)
                {
                    writer.WritePropertyName(PropName_mostrarMiniaturasRemotas);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_MostrarMiniaturasRemotas, NullableBoolean);
                }
            }

            {
                global::System.Boolean? __value_MiniaturasRemotasSuportadas = value.MiniaturasRemotasSuportadas;
                if (__value_MiniaturasRemotasSuportadas.HasValue)
                {
                    writer.WritePropertyName(PropName_miniaturasRemotasSuportadas);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value_MiniaturasRemotasSuportadas, NullableBoolean);
                }
            }

            // Closes the object opened above. Every path after the null check reaches this point,
            // so the writer is left balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor-parameter table for AgentVisualEstadoPayload, with 38 entries at positions 0
        /// through 37. Deserialization uses Position to place each JSON value into the constructor
        /// argument array. Position must therefore match the constructor's declared order, and Name
        /// must match the member it feeds. Only the first four entries carry no default value. Each
        /// of the other 34 entries states the value used when its JSON key is absent.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentVisualEstadoPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Estado is declared non-nullable and has no default. Together with Ativado,
                // ModelosProntos and PodeBuscar, it forms the leading group of parameters with no
                // fallback value.
                Name = "Estado",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Ativado",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ModelosProntos",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "PodeBuscar",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Motivo is nullable with a null default. A payload written with Motivo = null
                // omits the key, and reading it back restores null.
                Name = "Motivo",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // BytesBaixados falls back to 0L when absent. The boxed default must be a long to
                // match ParameterType typeof(long), so 0 written as an int literal would not fit
                // here.
                Name = "BytesBaixados",
                ParameterType = typeof(long),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "BytesTotais",
                ParameterType = typeof(long),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ArtefatoEmCurso",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The int counters default to 0 as int. The boxed type of DefaultValue again
                // follows ParameterType.
                Name = "Indexadas",
                ParameterType = typeof(int),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Falhas",
                ParameterType = typeof(int),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "NaoSuportados",
                ParameterType = typeof(int),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Vistos",
                ParameterType = typeof(int),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Indexando falls back to false when the key is missing, which matches how a
                // freshly constructed, idle payload would look.
                Name = "Indexando",
                ParameterType = typeof(bool),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // TorreAtual is the one string parameter whose default is not null. A JSON object
                // without "torreAtual" is rebuilt with "Nenhuma". Yet the writer omits the key
                // whenever TorreAtual is null, so a null value written out comes back as "Nenhuma"
                // rather than null.
                Name = "TorreAtual",
                ParameterType = typeof(string),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = "Nenhuma",
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SessoesVivas",
                ParameterType = typeof(int),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MaximoDeSessoes",
                ParameterType = typeof(int),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TrocasDeTorre",
                ParameterType = typeof(int),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "UltimaTrocaDescarteMs",
                ParameterType = typeof(long),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "UltimaTrocaCargaMs",
                ParameterType = typeof(long),
                Position = 18,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MotivoDaCessao",
                ParameterType = typeof(string),
                Position = 19,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "RamMb",
                ParameterType = typeof(long),
                Position = 20,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The double parameters default to 0d. A JSON integer such as 12 is still accepted
                // here and read as 12.0.
                Name = "MsPorImagem",
                ParameterType = typeof(double),
                Position = 21,
                HasDefaultValue = true,
                DefaultValue = 0d,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "PrimeiroTercoMs",
                ParameterType = typeof(double),
                Position = 22,
                HasDefaultValue = true,
                DefaultValue = 0d,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "UltimoTercoMs",
                ParameterType = typeof(double),
                Position = 23,
                HasDefaultValue = true,
                DefaultValue = 0d,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "BuscaFriaMs",
                ParameterType = typeof(long),
                Position = 24,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "BuscaQuenteMs",
                ParameterType = typeof(long),
                Position = 25,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MotivoDoInicio",
                ParameterType = typeof(string),
                Position = 26,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "VarredurasConcluidas",
                ParameterType = typeof(int),
                Position = 27,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TotalDescoberto",
                ParameterType = typeof(int),
                Position = 28,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Apresentacao",
                ParameterType = typeof(int),
                Position = 29,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "HouveUsoAnterior",
                ParameterType = typeof(bool),
                Position = 30,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The long? byte sizes default to null and are nullable. An omitted key therefore
                // means "unknown", not zero, which keeps it apart from the plain long counters
                // above.
                Name = "BytesDosModelos",
                ParameterType = typeof(long?),
                Position = 31,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "BytesDoIndice",
                ParameterType = typeof(long?),
                Position = 32,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "BytesTotal",
                ParameterType = typeof(long?),
                Position = 33,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "PreferenciaEstado",
                ParameterType = typeof(string),
                Position = 34,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // The bool? preference flags default to null. Combined with the writer skipping
                // empty nullables, a value that was never set round-trips as null.
                Name = "PreferenciaRestaurada",
                ParameterType = typeof(bool?),
                Position = 35,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MostrarMiniaturasRemotas",
                ParameterType = typeof(bool?),
                Position = 36,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MiniaturasRemotasSuportadas",
                ParameterType = typeof(bool?),
                Position = 37,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Typed metadata for AgentVisualMiniaturaPayload. The ??= assignment asks Options for the
        /// metadata only while the backing field is null, and later reads return the cached
        /// instance. The cast is needed because GetTypeInfo returns the non-generic JsonTypeInfo.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualMiniaturaPayload> AgentVisualMiniaturaPayload
        {
            get => _AgentVisualMiniaturaPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualMiniaturaPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload));
        }

        /// <summary>
        /// Builds metadata for AgentVisualMiniaturaPayload against the given options. If the
        /// options already supply a custom converter for this type,
        /// TryGetTypeInfoForRuntimeCustomConverter returns type info built around that converter,
        /// and none of the constructor, property or handler wiring below is used.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualMiniaturaPayload> Create_AgentVisualMiniaturaPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.AgentVisualMiniaturaPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.AgentVisualMiniaturaPayload> jsonTypeInfo))
            {
                // The object is created only through its four-argument constructor, so
                // ObjectCreator is null. Properties are set through constructor arguments rather
                // than setters.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.AgentVisualMiniaturaPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.AgentVisualMiniaturaPayload((string)args[0], (string)args[1], (int)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => AgentVisualMiniaturaPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentVisualMiniaturaPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, default, new global::System.Type[] { typeof(string), typeof(string), typeof(int), typeof(string) }, default),
                    SerializeHandler = AgentVisualMiniaturaPayloadSerializeHandler,
                };

                // Combines the pieces above into the final object metadata for this options
                // instance.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling means the type adds no number-handling override of its
                // own. The options-level setting applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, including the custom-converter one, so that the metadata records
            // this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the four property descriptors in the same order as the constructor parameters.
        /// The array length of 4 must grow along with any new property.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AgentVisualMiniaturaPayloadPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // Each descriptor has a getter for writing and a setter that always throws. The
            // members are init-only, so values can only arrive through the constructor delegate.
            // Deserialization succeeds only because each property maps to a constructor parameter
            // of the same name.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualMiniaturaPayload)obj).FolderId,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FolderId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload).GetProperty("FolderId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, default, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // FolderId is marked non-nullable on both get and set, matching its non-nullable
            // constructor parameter. These flags come into play when the options enforce
            // nullability annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualMiniaturaPayload)obj).CaminhoRelativo,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CaminhoRelativo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload).GetProperty("CaminhoRelativo", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, default, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // CaminhoRelativo gets the same non-nullable flags as FolderId.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualMiniaturaPayload)obj).Lado,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Lado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload).GetProperty("Lado", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, default, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Lado is an int, so it needs no nullability flags and goes straight on to the next
            // descriptor.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload),
                Converter = null,
                Getter = static obj => ((global::LorsaNex.Ipc.AgentVisualMiniaturaPayload)obj).PngBase64,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PngBase64",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.AgentVisualMiniaturaPayload).GetProperty("PngBase64", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, default, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // PngBase64 is left without nullability flags, which fits its constructor parameter
            // being the only nullable one in this type.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            return properties;
        }

        /// <summary>
        /// Fast-path writer for AgentVisualMiniaturaPayload, following the same rules as the estado
        /// writer. A null payload becomes JSON null, null strings are left out, and the int Lado is
        /// always written. A thumbnail without image data therefore serializes as an object with
        /// folderId, caminhoRelativo and lado but no pngBase64 key.
        /// </summary>
        private void AgentVisualMiniaturaPayloadSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LorsaNex.Ipc.AgentVisualMiniaturaPayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                string? __value_FolderId = value.FolderId;
                if (__value_FolderId is not null)
                {
                    writer.WriteString(PropName_folderId, __value_FolderId);
                }
            }

            {
                string? __value_CaminhoRelativo = value.CaminhoRelativo;
                if (__value_CaminhoRelativo is not null)
                {
                    writer.WriteString(PropName_caminhoRelativo, __value_CaminhoRelativo);
                }
            }

            // Lado is written unconditionally, so a zero value still appears as "lado":0.
            writer.WriteNumber(PropName_lado, value.Lado);

            {
                string? __value_PngBase64 = value.PngBase64;
                // A null PngBase64 drops the key entirely. The reader then gets null back through
                // the nullable constructor parameter.
                if (__value_PngBase64 is not null)
                {
                    writer.WriteString(PropName_pngBase64, __value_PngBase64);
                }
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter table for the four-argument thumbnail constructor. No entry carries a default
        /// value. The Position values 0 to 3 are the indices that the creator delegate in
        /// Create_AgentVisualMiniaturaPayload reads from the argument array.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AgentVisualMiniaturaPayloadCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "FolderId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "CaminhoRelativo",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Lado",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // PngBase64 is the only nullable parameter of the four. FolderId, CaminhoRelativo
                // and Lado are declared non-nullable.
                Name = "PngBase64",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// Typed metadata for WalkPayload, cached in its backing field on first access in the same
        /// way as the thumbnail property above.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.WalkPayload> WalkPayload
        {
            get => _WalkPayload ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.WalkPayload>)Options.GetTypeInfo(typeof(global::LorsaNex.Ipc.WalkPayload));
        }

        /// <summary>
        /// Builds WalkPayload metadata with the same structure as
        /// Create_AgentVisualMiniaturaPayload. A runtime custom converter takes precedence.
        /// Otherwise object info is assembled from a five-int constructor, a property initializer,
        /// a parameter table and a serialize handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.WalkPayload> Create_WalkPayload(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LorsaNex.Ipc.WalkPayload>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LorsaNex.Ipc.WalkPayload> jsonTypeInfo))
            {
                // As with the thumbnail type, there is no parameterless creator, so every
                // WalkPayload is built through its constructor.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LorsaNex.Ipc.WalkPayload> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::LorsaNex.Ipc.WalkPayload((int)args[0], (int)args[1], (int)args[2], (int)args[3], (int)args[4]),
                    PropertyMetadataInitializer = _ => WalkPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = WalkPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LorsaNex.Ipc.WalkPayload).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, default, new global::System.Type[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int) }, default),
                    SerializeHandler = WalkPayloadSerializeHandler,
                };

                // Produces the WalkPayload object metadata from the assembled values.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling to the options rather than setting
                // it per type.
                jsonTypeInfo.NumberHandling = null;
            }

            // As in the other Create_ method, this context is recorded as the origin of the
            // metadata whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
