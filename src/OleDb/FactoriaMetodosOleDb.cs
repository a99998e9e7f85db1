/*
 * Turns delegate types into database calls by emitting code at run time. A factory closure passes
 * each delegate type to Crear or CrearSql, and these read the delegate's Invoke signature. An
 * IEnumerable<T> result produces a generated item class plus an enumerator class, and the
 * enumerator runs a reader lazily on its first MoveNext. Any other result, which only Crear
 * accepts, produces a method that runs a stored procedure with ExecuteNonQuery and copies back
 * output and return values. The first delegate argument is always the IDbTransaction whose
 * connection creates the command. Trace text is assembled once while the code is generated and
 * filled with values when it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.OracleClient;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas.OleDb {
	/// <summary>
	/// Keeps no state of its own. Every generated type, field and method is built from the delegate
	/// type, the descriptor dictionary and the config passed into each call.
	/// </summary>
	internal static class FactoriaMetodosOleDb {
		/// <summary>
		/// Captures the descriptor dictionary and the connection-type string once. The returned
		/// function builds a new delegate on every call, so asking twice for the same
		/// sequence-returning delegate type emits a separate dynamic assembly each time.
		/// </summary>
		public static Func<Type, Funcion.Config, Delegate> CrearFactoria( IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion ) {
			return ( p_tipoDelegado, p_config ) => Crear( p_tipos, p_tipoDelegado, p_config, p_tipoConexion );
		}

		/// <summary>
		/// Chooses the generator from the Invoke signature: IEnumerable&lt;T&gt; results go to
		/// CrearMetodoEnumerable, and every other return type, void included, goes to
		/// CrearMetodoNonQuery. The name used as CommandText is the NombreAttribute value when
		/// present, otherwise the delegate type's simple name. SingleOrDefault throws if more than
		/// one such attribute is found.
		/// </summary>
		private static Delegate Crear( IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipoDelegado, Funcion.Config p_config, string p_tipoConexion ) {
			MethodInfo v_metodoDelegado = p_tipoDelegado.GetMethod( "Invoke" );
			NombreAttribute v_atributoNombre = (NombreAttribute)p_tipoDelegado.GetCustomAttributes( typeof( NombreAttribute ), false ).SingleOrDefault();
			string v_nombreFuncion = v_atributoNombre == null ? p_tipoDelegado.Name : v_atributoNombre.Nombre;
			Type v_tipoResultado = v_metodoDelegado.ReturnType;
			ParameterInfo[] v_parametros = v_metodoDelegado.GetParameters();
			MetodoDinamico v_metodoDinamico;
			// Only a constructed IEnumerable<> matches. A return type such as List<T> or
			// IEnumerator<T> falls to the non-query branch, which then needs a descriptor for that
			// whole type.
			if(v_tipoResultado.IsGenericType && v_tipoResultado.GetGenericTypeDefinition() == typeof( IEnumerable<> )) {
				v_metodoDinamico = CrearMetodoEnumerable( p_tipos, v_nombreFuncion, p_tipoDelegado, v_metodoDelegado, v_tipoResultado, v_parametros, p_config );
			}
			else {
				v_metodoDinamico = CrearMetodoNonQuery( p_tipos, v_nombreFuncion, v_metodoDelegado, v_parametros, p_config );
			}
			// Turns the built method into a delegate of the requested type p_tipoDelegado.
			return v_metodoDinamico.GenerarDelegado( p_tipoDelegado );
		}

		/// <summary>
		/// Same closure pattern as CrearFactoria, but the caller also supplies p_sql, a delegate
		/// whose method parameter names become the parameter names used with the SQL text.
		/// </summary>
		public static Func<Delegate, Type, Funcion.Config, Delegate> CrearFactoriaSql( IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion ) {
			return ( p_sql, p_tipoDelegado, p_config ) => CrearSql( p_tipos, p_sql, p_tipoDelegado, p_config, p_tipoConexion );
		}

		/// <summary>
		/// Only sequence-returning delegates are supported for ad hoc SQL; any other return type
		/// throws NotSupportedException before anything is emitted. No NombreAttribute is read
		/// here, because the command text arrives as the second argument at call time.
		/// </summary>
		private static Delegate CrearSql( IDictionary<Type, IDescriptorTipo> p_tipos, Delegate p_sql, Type p_tipoDelegado, Funcion.Config p_config, string p_tipoConexion ) {
			MethodInfo v_metodoDelegado = p_tipoDelegado.GetMethod( "Invoke" );
			Type v_tipoResultado = v_metodoDelegado.ReturnType;
			ParameterInfo[] v_parametros = v_metodoDelegado.GetParameters();
			MetodoDinamico v_metodoDinamico;
			if(v_tipoResultado.IsGenericType && v_tipoResultado.GetGenericTypeDefinition() == typeof( IEnumerable<> )) {
				v_metodoDinamico = CrearMetodoEnumerableSql( p_tipos, p_sql, p_tipoDelegado, v_metodoDelegado, v_tipoResultado, v_parametros, p_config );
			}
			else {
				throw new NotSupportedException();
			}
			return v_metodoDinamico.GenerarDelegado( p_tipoDelegado );
		}

		/// <summary>
		/// Maps a CLR type to its descriptor after unwrapping ref and out parameter types, so
		/// int&amp; uses the descriptor of int. A type missing from p_tipos makes the dictionary
		/// indexer throw while the code is being generated, not when the database is called.
		/// </summary>
		private static IDescriptorTipo ObtenerDescriptor( IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipo ) {
			if(p_tipo.IsByRef) {
				p_tipo = p_tipo.GetElementType();
			}
			return p_tipos[p_tipo];
		}

		/// <summary>
		/// Emits two types into one collectable (RunAndCollect) dynamic assembly named after the
		/// delegate. The item class comes first; then, through the nested callbacks, the enumerator
		/// class; and finally the MetodoDinamico that constructs the enumerator. v_metodoDinamico
		/// is assigned only inside the innermost callback, so the value returned after Generar
		/// stays null unless that callback has run.
		/// </summary>
		private static MetodoDinamico CrearMetodoEnumerable( IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Funcion.Config p_config ) {
			Ensamblado v_ensamblado = new Ensamblado( p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect );

			Modulo v_modulo = v_ensamblado.DefinirModulo( p_tipoDelegado.Name + "_Modulo" );

			MetodoDinamico v_metodoDinamico = null;
			CrearTipoElemento(
				v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento => CrearTipoEnumerador(
					p_tipos, v_modulo, p_nombreFuncion, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_config, ( p_tipoEnumerador ) => {
						// The generated method forwards its arguments to the enumerator
						// constructor in their original order. The first goes through
						// ParametroTransaccion, and Skip(1) keeps it out of the plain parameters,
						// so Invoke(tx, a, b) becomes new Enumerador(tx, a, b) with tx in field 0.
						// No database work happens here; calling the delegate only creates the
						// enumerator.
						ParametroTransaccion v_parametroTransaccion = new ParametroTransaccion();
						IParametro[] v_parametros = new IParametro[] { v_parametroTransaccion }.Concat( p_especificacionMetodo.GetParameters().Skip( 1 ).Select( p_info => Expresion.Parametro( p_info ) ) ).ToArray();
						v_metodoDinamico = new MetodoDinamico(
							p_especificacionMetodo,
							(This p_this) => Sentencia.Return( Expresion.Instancia( p_tipoEnumerador, v_parametros ) )
						);
					}
				)
			);

			// Generar completes the dynamic assembly. Because it was created with RunAndCollect,
			// its types can be unloaded once nothing references them.
			v_ensamblado.Generar();
			return v_metodoDinamico;
		}

		/// <summary>
		/// Builds the public sealed class that is both the sequence and its enumerator. The
		/// delegate's arguments are kept in fields so MoveNext can run the query lazily and
		/// GetEnumerator can create a fresh copy. estado_ is 0 before the query runs and 1
		/// afterwards. command_ and dataReader_ keep the open command and reader alive between
		/// MoveNext calls until Dispose.
		/// </summary>
		private static void CrearTipoEnumerador(
			IDictionary<Type, IDescriptorTipo> p_tipos,
			Modulo p_modulo, string p_nombreFuncion, Type p_tipoDelegado, ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Funcion.Config p_config, Action<Type> p_callback
		) {
			// Both interfaces are closed over the single element type T taken from the delegate's
			// IEnumerable<T> return.
			Type v_interfazEnumerador = typeof( IEnumerator<> ).MakeGenericType( p_tipoResultado.GetGenericArguments() );
			Type v_interfazEnumerable = typeof( IEnumerable<> ).MakeGenericType( p_tipoResultado.GetGenericArguments() );

			Type[] v_tiposImplementados = new Type[] {
				v_interfazEnumerador, typeof( IEnumerator ),
				v_interfazEnumerable, typeof( IEnumerable ),
				typeof( IDisposable )
			};

			Tipo v_enumerador = p_modulo.DefinirTipo( p_tipoDelegado.Name + "_Enumerador", TypeAttributes.AutoClass | TypeAttributes.Public | TypeAttributes.Sealed, typeof( object ), v_tiposImplementados, p_callback );

			// One field per delegate parameter, named after the parameter plus an underscore and
			// kept in parameter order. Index 0 holds the transaction, and MoveNext relies on that
			// position.
			Campo[] v_campos = p_parametros.Select( p_parametro => v_enumerador.DefinirCampo( p_parametro.Name + "_", p_parametro.ParameterType, FieldAttributes.Private ) ).ToArray();
			Campo v_estado = v_enumerador.DefinirCampo( "estado_", typeof( int ), FieldAttributes.Private );
			// v_tipoElemento is the interface T; it types the current_ field and the generic
			// Current. p_tipoElemento is the generated item class that MoveNext instantiates and
			// stores in that field.
			Type v_tipoElemento = p_tipoResultado.GetGenericArguments()[ 0 ];
			Campo v_current = v_enumerador.DefinirCampo( "current_", v_tipoElemento, FieldAttributes.Private ); // Puede estar a nulo!
			Campo v_comando = v_enumerador.DefinirCampo( "command_", typeof( IDbCommand ), FieldAttributes.Private );
			Campo v_dataReader = v_enumerador.DefinirCampo( "dataReader_", typeof( IDataReader ), FieldAttributes.Private );

			// Argument k is loaded as Position + 1 because argument 0 of an instance constructor
			// is this. Resetting estado_ to 0 and clearing current_, command_ and dataReader_
			// leaves every new instance, including those made by GetEnumerator, in a state where
			// the next MoveNext runs the query.
			Constructor v_constructor = new Constructor(
				MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig,
				CallingConventions.Standard,
				v_enumerador.builder,
				p_parametros.Select( p_parametro => p_parametro.ParameterType ).ToArray(),
				(This p_this) => Sentencia.Luego(
					Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Nop(),
										p_parametros.Zip<ParameterInfo, Campo, ISentencia>( v_campos, ( p_parametro, p_campo ) => Sentencia.Asignacion( Expresion.Campo( p_this, p_campo ), Expresion.Parametro( p_parametro, p_parametro.Position + 1 ) ) )
									),
									Sentencia.Asignacion( Expresion.Campo( p_this, v_estado ), Expresion.Entero( 0 ) )
								),
								Sentencia.Asignacion( Expresion.Campo( p_this, v_current ), Expresion.Nulo )
							),
							Sentencia.Asignacion( Expresion.Campo( p_this, v_comando ), Expresion.Nulo )
						),
						Sentencia.Asignacion( Expresion.Campo( p_this, v_dataReader ), Expresion.Nulo )
					),
					Sentencia.Return()
				)
			);
			v_enumerador.Insertar( v_constructor );

			// Explicit implementation of the non-generic IEnumerator.Current. The private getter
			// is bound to the interface method through Sobrecarga and returns the same current_
			// field, which holds null before the first successful MoveNext.
			v_enumerador.Insertar(
				new Propiedad(
					"Current", PropertyAttributes.None,
					new Metodo(
						"get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Virtual, typeof( object ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Campo( p_this, v_current ) )
					)
						.Sobrecarga( typeof( IEnumerator ).GetProperty( "Current" ).GetGetMethod() )
				)
			);

			// Reset always throws NotSupportedException. To read the results again you need a new
			// enumerator from GetEnumerator, which runs the command again.
			v_enumerador.Insertar(
				new Metodo( 
					"Reset", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( void ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Luego( Sentencia.Throw( Expresion.Instancia( typeof( NotSupportedException ) ) ), Sentencia.Return() )
				)
			);

			// Generic Current, also an explicit implementation bound through Sobrecarga. It
			// returns current_ typed as the element interface T.
			v_enumerador.Insertar(
				new Propiedad(
					"Current", PropertyAttributes.None,
					new Metodo(
						"get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Virtual, v_tipoElemento, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Campo( p_this, v_current ) )
					)
						.Sobrecarga( v_interfazEnumerador.GetProperty( "Current" ).GetGetMethod() )
				)
			);

			// MoveNext is the only member that reads the stored arguments, opens the command and
			// reader, and fills current_.
			CrearMetodo__IEnumerator_MoveNext( p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_dataReader, p_config );

			// The non-generic GetEnumerator throws NotSupportedException, so the sequence can only
			// be consumed through IEnumerable<T>. That works, because foreach and LINQ over the
			// typed sequence call the generic overload.
			v_enumerador.Insertar(
				new Metodo( 
					"GetEnumerator", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( IEnumerator ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Luego( Sentencia.Throw( Expresion.Instancia( typeof( NotSupportedException ) ) ), Sentencia.Return() )
				)
			);
			// Returns a new enumerator built from the current field values, not this instance.
			// Each enumeration therefore starts at estado_ 0 and executes the procedure again with
			// the same arguments and transaction: enumerating twice means two database calls.
			v_enumerador.Insertar(
				new Metodo( 
					"GetEnumerator", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, v_interfazEnumerador, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Instancia( v_constructor, v_campos.Select( p_campo => Expresion.Campo( p_this, p_campo ) ).ToArray() ) )
				)
					.Sobrecarga( v_interfazEnumerable.GetMethod( "GetEnumerator" ) )
			);

			// Disposes the reader before the command that produced it and nulls each field, so a
			// second Dispose skips both disposals. The closing <<< trace line is still written on
			// every call, even when MoveNext never ran.
			v_enumerador.Insertar(
				new Metodo( 
					"Dispose", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( void ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Si(
									Expresion.No( Expresion.Igual( Expresion.Campo( p_this, v_dataReader ), Expresion.Nulo ) ),
									Sentencia.Luego( Sentencia.Llamada( Expresion.Campo( p_this, v_dataReader ), "Dispose", typeof( IDisposable ) ), Sentencia.Asignacion( Expresion.Campo( p_this, v_dataReader ), Expresion.Nulo ) )
								),
								Sentencia.Si(
									Expresion.No( Expresion.Igual( Expresion.Campo( p_this, v_comando ), Expresion.Nulo ) ),
									Sentencia.Luego( Sentencia.Llamada( Expresion.Campo( p_this, v_comando ), "Dispose", typeof( IDisposable ) ), Sentencia.Asignacion( Expresion.Campo( p_this, v_comando ), Expresion.Nulo ) )
								)
							),
							Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "<<< {0}()", p_nombreFuncion ) ) } )
						),
						Sentencia.Return()
					)
				)
			);
		}

		/// <summary>
		/// Emits MoveNext. The transaction lookup and all preparation happen only in the estado_ 0
		/// branch; later calls reuse the reader kept in dataReader_. Each row becomes a new item
		/// whose constructor receives reader columns 0..n-1, each converted by the descriptor of
		/// the matching property. Result columns must therefore arrive in the order that
		/// GetProperties returns the element interface's properties.
		/// </summary>
		private static void CrearMetodo__IEnumerator_MoveNext(
			IDictionary<Type, IDescriptorTipo> p_tipos,
			string p_nombreFuncion, Type p_tipoResultado,
			ParameterInfo[] p_parametros,
			Type p_tipoElemento, Tipo p_enumerador, Campo[] p_campos, Campo p_estado, Campo p_current, Campo p_comando, Campo p_dataReader,
			Funcion.Config p_config
		) {
			// These locals live only for one MoveNext call. That is why the later-call branch
			// reloads v_comando and v_dataReader from the fields before a row is read.
			Variable v_comando = new Variable( typeof( IDbCommand ) );
			Variable v_transaccion = new Variable( typeof( IDbTransaction ) );
			Variable v_coleccionParametros = new Variable( typeof( IDataParameterCollection ) );
			Variable v_crono = new Variable( typeof( Stopwatch ) );
			PropertyInfo[] v_propiedades = p_tipoResultado.GetGenericArguments().SelectMany( p_interfazElemento => p_interfazElemento.GetProperties() ).ToArray();
			Variable v_dataReader = new Variable( typeof( IDataReader ) );
			// Pairs each non-transaction argument with its field and a fresh local for its
			// IDataParameter. Descriptors are looked up now, so an argument type without a
			// descriptor fails when the type is generated.
			var v_parametros = p_parametros.Skip( 1 ).Zip( p_campos.Skip( 1 ), ( p_parametro, p_campo ) => new {
				Parametro = p_parametro,
				Campo = p_campo,
				ParametroBd = new Variable( typeof( IDataParameter ) ),
				Descriptor = ObtenerDescriptor( p_tipos, p_parametro.ParameterType )
			} ).ToArray();
			// Posicion is the property's index and is used as the reader ordinal; the second
			// property, for example, reads reader[1].
			var v_columnas = v_propiedades.Select( ( p_propiedad, p_indice ) => new {
				Descriptor = ObtenerDescriptor( p_tipos, p_propiedad.PropertyType ),
				Posicion = p_indice
			} ).ToArray();

			Variable v_resultado = new Variable( typeof( bool ) );

			p_enumerador.Insertar(
				new Metodo( "MoveNext", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( bool ), DefinicionParametroMetodo.ParametrosVacios, (This p_this) => {
					// Builds the command from the transaction's own connection, enlists it in that
					// transaction, and sets CommandType.StoredProcedure with the function name as
					// text. It then adds one parameter per argument, in delegate order and without
					// a ParameterName, filling Value from the stored field through the descriptor.
					// The command is kept in command_ so Dispose can release it. When there are
					// arguments, a >>> line lists out arguments by name and the others as
					// FormatoLiteral wrapped around a {k} placeholder, which the field values fill
					// at run time.
					ISentencia v_preparacion = Sentencia.LuegoSi(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Luego(
											Sentencia.Luego(
												Sentencia.Luego(
													Sentencia.Luego(
														Sentencia.Asignacion( v_transaccion, Expresion.Campo( p_this, p_campos[ 0 ] ) ),
														Sentencia.Asignacion( v_comando, Expresion.Llamada( Expresion.Propiedad( v_transaccion, "Connection", typeof( IDbTransaction ) ), "CreateCommand", typeof( IDbConnection ) ) )
													),
													Sentencia.Asignacion( Expresion.Propiedad( v_comando, "Connection", typeof( IDbCommand ) ), Expresion.Propiedad( v_transaccion, "Connection", typeof( IDbTransaction ) ) )
												),
												Sentencia.Asignacion( Expresion.Propiedad( v_comando, "Transaction", typeof( IDbCommand ) ), v_transaccion )
											),
											Sentencia.Asignacion( Expresion.Propiedad( v_comando, "CommandType", typeof( IDbCommand ) ), Expresion.Entero( (int)CommandType.StoredProcedure ) )
										),
										Sentencia.Asignacion( Expresion.Propiedad( v_comando, "CommandText", typeof( IDbCommand ) ), Expresion.Texto( p_nombreFuncion ) )
									),
									Sentencia.Asignacion( v_coleccionParametros, Expresion.Propiedad( v_comando, "Parameters", typeof( IDbCommand ) ) )
								),
								v_parametros.Select( p_parametro => Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Luego(
											Sentencia.Asignacion( p_parametro.ParametroBd, Expresion.Llamada( v_comando, "CreateParameter", typeof( IDbCommand ) ) ),
											Sentencia.Llamada( v_coleccionParametros, "Add", typeof( IList ), p_parametro.ParametroBd )
										),
										DescriptorTipo.InicializacionParametroBd( p_parametro.Descriptor, p_parametro.ParametroBd, p_parametro.Parametro )
									),
									Sentencia.Asignacion( Expresion.Propiedad( p_parametro.ParametroBd, "Value", typeof( IDataParameter ) ), p_parametro.Descriptor.ComoValorBd( Expresion.Campo( p_this, p_parametro.Campo ) ) )
								) )
							),
							Sentencia.Asignacion( Expresion.Campo( p_this, p_comando ), v_comando )
						),
						p_parametros.Skip( 1 ).Any(),
						() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
							Expresion.Llamada(
								"Format", typeof( string ),
								Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
								Expresion.Texto( String.Format( ">>> {0}({1})", p_nombreFuncion, p_parametros.Skip( 1 ).Select( ( p_parametro, p_index ) => p_parametro.IsDefined( typeof( OutAttribute ), false ) ? p_parametro.Name : String.Format( ObtenerDescriptor( p_tipos, p_parametro.ParameterType ).FormatoLiteral, "{" + p_index.ToString() + "}" ) ).Aggregate( ( a, b ) => a + ", " + b ) ) ),
								Expresion.Array<object>( p_campos.Skip( 1 ).Select( p_campo => Expresion.ComoReferencia( Expresion.Campo( p_this, p_campo ) ) ).ToArray() )
							)
						} )
					);

					// Without arguments the entry line is just >>> name(). When config.Traza is
					// off, >>> Sin trazas follows it. Both flags are read while the body is built,
					// not each time MoveNext runs.
					ISentencia v_trazas = Sentencia.LuegoSi(
						Sentencia.LuegoSi(
							v_preparacion,
							!p_parametros.Skip( 1 ).Any(),
							() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( ">>> {0}()", p_nombreFuncion ) ) } )
						),
						!p_config.Traza,
						() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( ">>> Sin trazas" ) } )
					);

					// Errors from ExecuteReader are wrapped in DalrazoException, which carries
					// the message and the function name; the reader is stored on the instance
					// before the stopwatch starts, so the measured time leaves out the execution
					// itself.
					ISentencia v_ejecucion = Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Luego(
								v_trazas,
								Sentencia.Try(
									Sentencia.Asignacion( v_dataReader, Expresion.Llamada( v_comando, "ExecuteReader", typeof( IDbCommand ) ) ),
									new Catch[] {
										Sentencia.Catch<Exception>( p_excepcion => Sentencia.Throw( Expresion.Instancia( typeof( DalrazoException ), Expresion.Propiedad( p_excepcion, "Message", typeof( Exception ) ), Expresion.Texto( p_nombreFuncion ) ) ) )
									}
								)
							),
							Sentencia.Asignacion( Expresion.Campo( p_this, p_dataReader ), v_dataReader )
						),
						Sentencia.Asignacion( v_crono, Expresion.Llamada( "StartNew", typeof( Stopwatch ) ) )
					);

					// When Traza is on, two header lines follow execution: the property names
					// joined by tabs, then dashes of the same lengths. For properties Id and
					// Nombre these are '    Id\tNombre' and '    --\t------'.
					ISentencia v_cabecera = Sentencia.LuegoSi(
						Sentencia.LuegoSi(
							v_ejecucion,
							p_config.Traza,
							() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "    {0}", v_propiedades.Select( ( propertyInfo, index ) => propertyInfo.Name ).Aggregate( ( a, b ) => a + "\t" + b ) ) ) } )
						),
						p_config.Traza,
						() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "    {0}", v_propiedades.Select( ( propertyInfo, index ) => new String( '-', propertyInfo.Name.Length ) ).Aggregate( ( a, b ) => a + "\t" + b ) ) ) } )
					);

					// estado_ 0 means the query has not run yet. In that case the whole chain of
					// preparation, tracing, execution and header runs, and estado_ becomes 1;
					// otherwise the locals are refreshed from the fields. Read is then called on
					// the stored reader, and any failure is rethrown as DalrazoException with the
					// function name. A false result ends the sequence by returning 0 and leaves
					// current_ at the last row.
					ISentencia v_lectura = Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Si(
								Expresion.Igual( Expresion.Campo( p_this, p_estado ), Expresion.Entero( 0 ) ),
								Sentencia.Luego( v_cabecera, Sentencia.Asignacion( Expresion.Campo( p_this, p_estado ), Expresion.Entero( 1 ) ) ),
								Sentencia.Luego(
									Sentencia.Asignacion( v_comando, Expresion.Campo( p_this, p_comando ) ),
									Sentencia.Asignacion( v_dataReader, Expresion.Campo( p_this, p_dataReader ) )
								)
							),
							Sentencia.Try(
								Sentencia.Asignacion( v_resultado, Expresion.Llamada( Expresion.Campo( p_this, p_dataReader ), "Read", typeof( IDataReader ) ) ),
								new Catch[] {
									Sentencia.Catch<Exception>( p_excepcion => Sentencia.Throw( Expresion.Instancia( typeof( DalrazoException ), Expresion.Propiedad( p_excepcion, "Message", typeof( Exception ) ), Expresion.Texto( p_nombreFuncion ) ) ) )
								}
							)
						),
						Sentencia.Si( Expresion.No( v_resultado ), Sentencia.Return( Expresion.Entero( 0 ) ) )
					);

					// When Traza is on, the row's raw reader values are written tab-separated
					// before conversion. current_ then receives a new item built from
					// reader[0..n-1], each value passed through ComoValorNet with its property
					// descriptor, and MoveNext returns 1, which is true.
					return Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.LuegoSi(
								v_lectura,
								p_config.Traza,
								() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
									Expresion.Llamada(
										"Format", typeof( string ),
										Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
										Expresion.Texto( String.Format( "    {0}", v_propiedades.Select( ( propertyInfo, index ) => "{" + index.ToString() + "}" ).Aggregate( ( a, b ) => a + "\t" + b ) ) ),
										Expresion.Array<object>( v_propiedades.Select( ( p_propiedad, p_indice ) => Expresion.Llamada( v_dataReader, "get_Item", typeof( IDataRecord ), Expresion.Entero( p_indice ) ) ).ToArray() )
									)
								} )
							),
							Sentencia.Asignacion(
								Expresion.Campo( p_this, p_current ),
								Expresion.Instancia(
									p_tipoElemento,
									v_columnas.Select(
										p_propiedad => Expresion.ComoValorNet( Expresion.Llamada( v_dataReader, "get_Item", typeof( IDataRecord ), Expresion.Entero( p_propiedad.Posicion ) ), p_propiedad.Descriptor )
									).ToArray()
								)
							)
						),
						Sentencia.Return( Expresion.Entero( 1 ) )
					);
				} )
			);
		}

		/// <summary>
		/// Emits the item class, a non-public sealed class implementing the element interface. It
		/// has one private field per interface property, a constructor taking the property values
		/// in GetProperties order, and a getter per property returning its field. p_callback
		/// receives the defined type, and that call creates the enumerator.
		/// </summary>
		private static void CrearTipoElemento( Modulo p_modulo, Type p_tipoDelegado, Type p_tipoResultado, Funcion.Config p_config, Action<Type> p_callback ) {
			Type[] v_tiposElemento = p_tipoResultado.GetGenericArguments();

			Tipo v_tipo = p_modulo.DefinirTipo( p_tipoDelegado.Name + "_Item", TypeAttributes.Sealed, typeof( object ), v_tiposElemento, p_callback );

			// SelectMany flattens the properties of every generic argument. IEnumerable<T> has
			// exactly one argument, so this yields the properties of T.
			PropertyInfo[] v_propiedades = v_tiposElemento.SelectMany( p_tipoElemento => p_tipoElemento.GetProperties() ).ToArray();
			// Each field is named after its property with a leading underscore, so property Id is
			// backed by _Id.
			Campo[] v_campos = v_propiedades.Select( p_propiedad => v_tipo.DefinirCampo( "_" + p_propiedad.Name, p_propiedad.PropertyType, FieldAttributes.Private ) ).ToArray();

			// Constructor parameter i+1 is stored in field i, because parameter 0 is this. This
			// order has to match the order in which MoveNext passes converted reader values; both
			// orders come from GetProperties on the same interface.
			v_tipo.Insertar(
				new Constructor(
					MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
					CallingConventions.HasThis,
					v_tipo.builder,
					v_propiedades.Select( p_propiedad => p_propiedad.PropertyType ).ToArray(),
					p_this => Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Nop(),
							v_campos.Select(
								( p_campo, p_indice ) => new {
									Parametro = Expresion.Parametro( p_indice + 1, p_campo.Nombre, p_campo.Tipo, Direccion.Entrada, default( IDecorable ) ),
									Campo = Expresion.Campo( p_this, p_campo )
								}
							).Select( p_par => Sentencia.Asignacion( p_par.Campo, p_par.Parametro ) )
						),
						Sentencia.Return()
					)
				)
			);

			// propiedades para acceder a los campos del elemento
			v_tipo.Insertar(
				v_propiedades.Zip( v_campos, ( p_info, p_campo ) => new { Nombre = p_info.Name, Campo = p_campo } ).Select( p_par =>
					new Propiedad(
						p_par.Nombre,
						PropertyAttributes.None,
						new Metodo( 
							"get_" + p_par.Nombre, MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Virtual, p_par.Campo.Tipo, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Campo( p_this, p_par.Campo ) )
						)
					)
				)
			);
		}

		/// <summary>
		/// Builds the same two-type assembly as CrearMetodoEnumerable, but for ad hoc SQL. The
		/// trace name is the delegate name plus _Sql, so for a delegate named Buscar the lines read
		/// &gt;&gt;&gt; Buscar_Sql(...).
		/// </summary>
		private static MetodoDinamico CrearMetodoEnumerableSql( IDictionary<Type, IDescriptorTipo> p_tipos, Delegate p_sql, Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Funcion.Config p_config ) {
			// The transaction and SQL-string parameters are required, and this is checked before
			// anything is emitted. A one-parameter delegate fails with InvalidOperationException
			// and no assembly is created.
			if(p_parametros.Length < 2) {
				throw new InvalidOperationException( "No puede crearse función si no tiene al menos los parámetros transacción y sql de tipo IDbTransaction y string respectivamente" );
			}
			string v_nombreFuncion = String.Format( "{0}_Sql", p_tipoDelegado.Name );

			Ensamblado v_ensamblado = new Ensamblado( p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect );

			Modulo v_modulo = v_ensamblado.DefinirModulo( p_tipoDelegado.Name + "_Modulo" );

			MetodoDinamico v_metodoDinamico = null;
			CrearTipoElemento(
				v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento => CrearTipoEnumeradorSql(
					p_tipos, v_modulo, v_nombreFuncion, p_sql, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, ( p_tipoEnumerador ) => {
						// As in CrearMetodoEnumerable, the generated method only constructs the
						// enumerator. Field 1 of that enumerator holds the SQL text that MoveNext
						// reads.
						ParametroTransaccion v_parametroTransaccion = new ParametroTransaccion();
						IParametro[] v_parametros = new IParametro[] { v_parametroTransaccion }.Concat( p_especificacionMetodo.GetParameters().Skip( 1 ).Select( p_info => Expresion.Parametro( p_info ) ) ).ToArray();
						v_metodoDinamico = new MetodoDinamico(
							p_especificacionMetodo,
							(This p_this) => Sentencia.Return( Expresion.Instancia( p_tipoEnumerador, v_parametros ) )
						);
					}
				)
			);

			v_ensamblado.Generar();
			return v_metodoDinamico;
		}

		/// <summary>
		/// Same layout as CrearTipoEnumerador: fields, constructor, both Current getters, Reset,
		/// the GetEnumerator pair and Dispose. Only MoveNext differs. No config is passed here, so
		/// tracing in this MoveNext does not depend on Funcion.Config.
		/// </summary>
		private static void CrearTipoEnumeradorSql(
			IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion, Delegate p_sql, Type p_tipoDelegado, ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Action<Type> p_callback
		) {
			Type v_interfazEnumerador = typeof( IEnumerator<> ).MakeGenericType( p_tipoResultado.GetGenericArguments() );
			Type v_interfazEnumerable = typeof( IEnumerable<> ).MakeGenericType( p_tipoResultado.GetGenericArguments() );

			Type[] v_tiposImplementados = new Type[] {
				v_interfazEnumerador, typeof( IEnumerator ),
				v_interfazEnumerable, typeof( IEnumerable ),
				typeof( IDisposable )
			};

			Tipo v_enumerador = p_modulo.DefinirTipo( p_tipoDelegado.Name + "_Enumerador", TypeAttributes.AutoClass | TypeAttributes.Public | TypeAttributes.Sealed, typeof( object ), v_tiposImplementados, p_callback );

			Campo[] v_campos = p_parametros.Select( p_parametro => v_enumerador.DefinirCampo( p_parametro.Name + "_", p_parametro.ParameterType, FieldAttributes.Private ) ).ToArray();
			Campo v_estado = v_enumerador.DefinirCampo( "estado_", typeof( int ), FieldAttributes.Private );
			Type v_tipoElemento = p_tipoResultado.GetGenericArguments()[ 0 ];
			Campo v_current = v_enumerador.DefinirCampo( "current_", v_tipoElemento, FieldAttributes.Private ); // Puede estar a nulo!
			Campo v_comando = v_enumerador.DefinirCampo( "command_", typeof( IDbCommand ), FieldAttributes.Private );
			Campo v_dataReader = v_enumerador.DefinirCampo( "dataReader_", typeof( IDataReader ), FieldAttributes.Private );

			Constructor v_constructor = new Constructor(
				MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig,
				CallingConventions.Standard,
				v_enumerador.builder,
				p_parametros.Select( p_parametro => p_parametro.ParameterType ).ToArray(),
				(This p_this) => Sentencia.Luego(
					Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Nop(),
										p_parametros.Zip<ParameterInfo, Campo, ISentencia>( v_campos, ( p_parametro, p_campo ) => Sentencia.Asignacion( Expresion.Campo( p_this, p_campo ), Expresion.Parametro( p_parametro, p_parametro.Position + 1 ) ) )
									),
									Sentencia.Asignacion( Expresion.Campo( p_this, v_estado ), Expresion.Entero( 0 ) )
								),
								Sentencia.Asignacion( Expresion.Campo( p_this, v_current ), Expresion.Nulo )
							),
							Sentencia.Asignacion( Expresion.Campo( p_this, v_comando ), Expresion.Nulo )
						),
						Sentencia.Asignacion( Expresion.Campo( p_this, v_dataReader ), Expresion.Nulo )
					),
					Sentencia.Return()
				)
			);
			v_enumerador.Insertar( v_constructor );

			v_enumerador.Insertar(
				new Propiedad(
					"Current", PropertyAttributes.None,
					new Metodo(
						"get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Virtual, typeof( object ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Campo( p_this, v_current ) )
					)
						.Sobrecarga( typeof( IEnumerator ).GetProperty( "Current" ).GetGetMethod() )
				)
			);

			v_enumerador.Insertar(
				new Metodo( 
					"Reset", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( void ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Luego( Sentencia.Throw( Expresion.Instancia( typeof( NotSupportedException ) ) ), Sentencia.Return() )
				)
			);

			v_enumerador.Insertar(
				new Propiedad(
					"Current", PropertyAttributes.None,
					new Metodo(
						"get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName | MethodAttributes.Virtual, v_tipoElemento, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Campo( p_this, v_current ) )
					)
						.Sobrecarga( v_interfazEnumerador.GetProperty( "Current" ).GetGetMethod() )
				)
			);

			// p_sql is passed on to MoveNext so the parameter names can be read from its method.
			CrearMetodo__IEnumerator_MoveNextSql( p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_sql, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_dataReader );

			v_enumerador.Insertar(
				new Metodo( 
					"GetEnumerator", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( IEnumerator ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Luego( Sentencia.Throw( Expresion.Instancia( typeof( NotSupportedException ) ) ), Sentencia.Return() )
				)
			);
			v_enumerador.Insertar(
				new Metodo( 
					"GetEnumerator", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, v_interfazEnumerador, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return( Expresion.Instancia( v_constructor, v_campos.Select( p_campo => Expresion.Campo( p_this, p_campo ) ).ToArray() ) )
				)
					.Sobrecarga( v_interfazEnumerable.GetMethod( "GetEnumerator" ) )
			);

			v_enumerador.Insertar(
				new Metodo( 
					"Dispose", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( void ), DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Si(
									Expresion.No( Expresion.Igual( Expresion.Campo( p_this, v_dataReader ), Expresion.Nulo ) ),
									Sentencia.Luego( Sentencia.Llamada( Expresion.Campo( p_this, v_dataReader ), "Dispose", typeof( IDisposable ) ), Sentencia.Asignacion( Expresion.Campo( p_this, v_dataReader ), Expresion.Nulo ) )
								),
								Sentencia.Si(
									Expresion.No( Expresion.Igual( Expresion.Campo( p_this, v_comando ), Expresion.Nulo ) ),
									Sentencia.Luego( Sentencia.Llamada( Expresion.Campo( p_this, v_comando ), "Dispose", typeof( IDisposable ) ), Sentencia.Asignacion( Expresion.Campo( p_this, v_comando ), Expresion.Nulo ) )
								)
							),
							Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "<<< {0}()", p_nombreFuncion ) ) } )
						),
						Sentencia.Return()
					)
				)
			);
		}

		/// <summary>
		/// Emits MoveNext for SQL text. Unlike the stored-procedure version it uses
		/// CommandType.Text with the SQL from field 1, named parameters and a call to
		/// ConvertNamedParametersToPositionalParameters. ExecuteReader and Read are not wrapped in
		/// DalrazoException, and headers and rows are traced on every call. It also has a proxy
		/// mode, in which the item is constructed from the reader rather than from converted
		/// columns.
		/// </summary>
		private static void CrearMetodo__IEnumerator_MoveNextSql(
			IDictionary<Type, IDescriptorTipo> p_tipos,
			string p_nombreFuncion, Type p_tipoResultado,
			ParameterInfo[] p_parametros,
			Delegate p_sql,
			Type p_tipoElemento, Tipo p_enumerador, Campo[] p_campos, Campo p_estado, Campo p_current, Campo p_comando, Campo p_dataReader
		) {
			Variable v_comando = new Variable( typeof( IDbCommand ) );
			Variable v_transaccion = new Variable( typeof( IDbTransaction ) );
			Variable v_sql = new Variable( typeof( string ) );
			Variable v_coleccionParametros = new Variable( typeof( IDataParameterCollection ) );
			Variable v_crono = new Variable( typeof( Stopwatch ) );
			PropertyInfo[] v_propiedades = p_tipoResultado.GetGenericArguments().SelectMany( p_interfazElemento => p_interfazElemento.GetProperties() ).ToArray();
			Variable v_dataReader = new Variable( typeof( IDataReader ) );
			// Parameter names come from the method behind p_sql, not from the delegate type.
			// Delegate parameters from index 1 onward, which includes the SQL string itself, are
			// paired by position with p_sql's parameters, and Zip stops at the shorter list. For a
			// delegate (tx, sql, a, b) and p_sql parameters (x, y), only sql and a get database
			// parameters, named x and y.
			ParameterInfo[] v_parametrosSql = p_sql.Method.GetParameters();
			var v_parametros = p_parametros.Skip( 1 ).Zip( p_campos.Skip( 1 ), ( p_parametro, p_campo ) => new {
				Parametro = p_parametro,
				Campo = p_campo,
				ParametroBd = new Variable( typeof( IDataParameter ) ),
				Descriptor = ObtenerDescriptor( p_tipos, p_parametro.ParameterType )
			} ).Zip( v_parametrosSql, ( p, p_parametroSql ) => new {
				p.Parametro,
				Nombre = p_parametroSql.Name,
				p.Campo,
				p.ParametroBd,
				p.Descriptor
			} ).ToArray();

			Variable v_resultado = new Variable( typeof( bool ) );

			p_enumerador.Insertar(
				new Metodo( "MoveNext", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual, typeof( bool ), DefinicionParametroMetodo.ParametrosVacios, (This p_this) => {
					// Creates the command from the transaction's connection, enlists it, and sets
					// CommandType.Text with the SQL string. For each paired parameter it creates
					// the parameter, adds it, names it after p_sql's parameter and sets Value from
					// the field. ConvertNamedParametersToPositionalParameters runs only after
					// every parameter is added and named, and before the command is stored in
					// command_.
					ISentencia v_preparacion = Sentencia.LuegoSi(
						Sentencia.LuegoSi(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Luego(
											Sentencia.Luego(
												Sentencia.Luego(
													Sentencia.Luego(
														Sentencia.Luego(
															Sentencia.Luego(
																Sentencia.Luego(
																	Sentencia.Asignacion( v_transaccion, Expresion.Campo( p_this, p_campos[ 0 ] ) ),
																	Sentencia.Asignacion( v_sql, Expresion.Campo( p_this, p_campos[ 1 ] ) )
																),
																Sentencia.Asignacion( v_comando, Expresion.Llamada( Expresion.Propiedad( v_transaccion, "Connection", typeof( IDbTransaction ) ), "CreateCommand", typeof( IDbConnection ) ) )
															),
															Sentencia.Asignacion( Expresion.Propiedad( v_comando, "Connection", typeof( IDbCommand ) ), Expresion.Propiedad( v_transaccion, "Connection", typeof( IDbTransaction ) ) )
														),
														Sentencia.Asignacion( Expresion.Propiedad( v_comando, "Transaction", typeof( IDbCommand ) ), v_transaccion )
													),
													Sentencia.Asignacion( Expresion.Propiedad( v_comando, "CommandType", typeof( IDbCommand ) ), Expresion.Entero( (int)CommandType.Text ) )
												),
												Sentencia.Asignacion( Expresion.Propiedad( v_comando, "CommandText", typeof( IDbCommand ) ), v_sql )
											),
											Sentencia.Asignacion( v_coleccionParametros, Expresion.Propiedad( v_comando, "Parameters", typeof( IDbCommand ) ) )
										),
										v_parametros.Select( p_parametro => Sentencia.Luego(
											Sentencia.Luego(
												Sentencia.Luego(
													Sentencia.Luego(
														Sentencia.Asignacion( p_parametro.ParametroBd, Expresion.Llamada( v_comando, "CreateParameter", typeof( IDbCommand ) ) ),
														Sentencia.Llamada( v_coleccionParametros, "Add", typeof( IList ), p_parametro.ParametroBd )
													),
													Sentencia.Asignacion( Expresion.Propiedad( p_parametro.ParametroBd, "ParameterName", typeof( IDataParameter ) ), Expresion.Texto( p_parametro.Nombre ) )
												),
												DescriptorTipo.InicializacionParametroBd( p_parametro.Descriptor, p_parametro.ParametroBd, p_parametro.Parametro )
											),
											Sentencia.Asignacion( Expresion.Propiedad( p_parametro.ParametroBd, "Value", typeof( IDataParameter ) ), p_parametro.Descriptor.ComoValorBd( Expresion.Campo( p_this, p_parametro.Campo ) ) )
										) )
									),
									Sentencia.Llamada( "ConvertNamedParametersToPositionalParameters", typeof( OleDbCommandExtensions ), new IExpresion[] { v_comando } )
								),
								Sentencia.Asignacion( Expresion.Campo( p_this, p_comando ), v_comando )
							),
							p_parametros.Skip( 1 ).Any(),
							() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
								Expresion.Llamada(
									"Format", typeof( string ),
									Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
									Expresion.Texto( String.Format( ">>> {0}({1})", p_nombreFuncion, p_parametros.Skip( 1 ).Select( ( p_parametro, p_index ) => p_parametro.IsDefined( typeof( OutAttribute ), false ) ? p_parametro.Name : String.Format( ObtenerDescriptor( p_tipos, p_parametro.ParameterType ).FormatoLiteral, "{" + p_index.ToString() + "}" ) ).Aggregate( ( a, b ) => a + ", " + b ) ) ),
									Expresion.Array<object>( p_campos.Skip( 1 ).Select( p_campo => Expresion.ComoReferencia( Expresion.Campo( p_this, p_campo ) ) ).ToArray() )
								)
							} )
						),
						!p_parametros.Skip( 1 ).Any(),
						() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( ">>> {0}()", p_nombreFuncion ) ) } )
					);

					// On the first call (estado_ 0) this prepares the command, executes the
					// reader, stores it, starts the stopwatch and always writes the name and dash
					// header lines, then sets estado_ to 1. Later calls reload the locals from the
					// fields. Exceptions from ExecuteReader and Read propagate unchanged.
					// Aggregate throws on an empty sequence, so an element interface with no
					// properties makes generation itself fail here.
					ISentencia v_lectura = Sentencia.Luego(
						Sentencia.Luego(
							Sentencia.Si(
								Expresion.Igual( Expresion.Campo( p_this, p_estado ), Expresion.Entero( 0 ) ),
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Luego(
											Sentencia.Luego(
												Sentencia.Luego(
													Sentencia.Luego(
														v_preparacion,
														Sentencia.Asignacion( v_dataReader, Expresion.Llamada( v_comando, "ExecuteReader", typeof( IDbCommand ) ) )
													),
													Sentencia.Asignacion( Expresion.Campo( p_this, p_dataReader ), v_dataReader )
												),
												Sentencia.Asignacion( v_crono, Expresion.Llamada( "StartNew", typeof( Stopwatch ) ) )
											),
											Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "    {0}", v_propiedades.Select( ( propertyInfo, index ) => propertyInfo.Name ).Aggregate( ( a, b ) => a + "\t" + b ) ) ) } )
										),
										Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "    {0}", v_propiedades.Select( ( propertyInfo, index ) => new String( '-', propertyInfo.Name.Length ) ).Aggregate( ( a, b ) => a + "\t" + b ) ) ) } )
									),
									Sentencia.Asignacion( Expresion.Campo( p_this, p_estado ), Expresion.Entero( 1 ) )
								),
								Sentencia.Luego(
									Sentencia.Asignacion( v_comando, Expresion.Campo( p_this, p_comando ) ),
									Sentencia.Asignacion( v_dataReader, Expresion.Campo( p_this, p_dataReader ) )
								)
							),
							Sentencia.Asignacion( v_resultado, Expresion.Llamada( Expresion.Campo( p_this, p_dataReader ), "Read", typeof( IDataReader ) ) )
						),
						Sentencia.Si( Expresion.No( v_resultado ), Sentencia.Return( Expresion.Entero( 0 ) ) )
					);

					// Every row is traced as raw reader values 0..n-1 separated by tabs, where n
					// is the property count of the element interface. This happens regardless of
					// any configuration.
					ISentencia v_trazaFila = Sentencia.Luego(
						v_lectura,
						Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
							Expresion.Llamada(
								"Format", typeof( string ),
								Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
								Expresion.Texto( String.Format( "    {0}", v_propiedades.Select( ( propertyInfo, index ) => "{" + index.ToString() + "}" ).Aggregate( ( a, b ) => a + "\t" + b ) ) ),
								Expresion.Array<object>( v_propiedades.Select( ( p_propiedad, p_indice ) => Expresion.Llamada( v_dataReader, "get_Item", typeof( IDataRecord ), Expresion.Entero( p_indice ) ) ).ToArray() )
							)
						} )
					);

					// Exactly one of the two assignments is emitted. For any result other than
					// IEnumerable<Funcion.IProxyDataRecord>, current_ gets a new item built from
					// converted columns, as in the stored-procedure version. For IProxyDataRecord,
					// the item constructor receives the live reader itself.
					return Sentencia.Luego(
						Sentencia.LuegoSi(
							Sentencia.LuegoSi(
								v_trazaFila,
								p_tipoResultado != typeof( IEnumerable<Funcion.IProxyDataRecord> ),
								() => {
									// Descriptors are looked up only inside this branch, so proxy
									// elements need no descriptors for their properties.
									var v_columnas = v_propiedades.Select( ( p_propiedad, p_indice ) => new {
										Descriptor = ObtenerDescriptor( p_tipos, p_propiedad.PropertyType ),
										Posicion = p_indice
									} ).ToArray();
									return Sentencia.Asignacion(
										Expresion.Campo( p_this, p_current ),
										Expresion.Instancia(
											p_tipoElemento,
											v_columnas.Select(
												p_propiedad => Expresion.ComoValorNet( Expresion.Llamada( v_dataReader, "get_Item", typeof( IDataRecord ), Expresion.Entero( p_propiedad.Posicion ) ), p_propiedad.Descriptor )
											).ToArray()
										)
									);
								}
							),
							p_tipoResultado == typeof( IEnumerable<Funcion.IProxyDataRecord> ),
							() => Sentencia.Asignacion(
								Expresion.Campo( p_this, p_current ),
								Expresion.Instancia( p_tipoElemento, v_dataReader )
							)
						),
						Sentencia.Return( Expresion.Entero( 1 ) )
					);
				} )
			);
		}

		/// <summary>
		/// Emits a method that calls the stored procedure with ExecuteNonQuery. Arguments after the
		/// transaction become parameters, with ParameterName and direction taken from their
		/// Expresion.Parametro. A non-void return adds a ReturnValue parameter, and its converted
		/// Value is what the method returns. After execution, output and in-out arguments are
		/// written back from their parameter Values.
		/// </summary>
		private static MetodoDinamico CrearMetodoNonQuery( IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, MethodInfo p_metodo, ParameterInfo[] p_parametros, Funcion.Config p_config ) {
			ParametroTransaccion v_transaccion = new ParametroTransaccion();
			// Each entry keeps the Parametro expression, which supplies the name, the direction
			// flags and the argument value, plus a local for its IDataParameter and the descriptor
			// for its type.
			var v_parametros = p_parametros.Skip( 1 ).Select( p_parametro => new {
				Parametro = Expresion.Parametro( p_parametro ),
				ParametroBd = new Variable( typeof( IDataParameter ) ),
				Descriptor = ObtenerDescriptor( p_tipos, p_parametro.ParameterType )
			} ).ToArray();

			// Arguments flagged DeSalida or DeEntradaSalida are read back after execution and get
			// one trace line each on exit.
			var v_parametrosDeSalida = v_parametros.Where( p_parametro => p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida ).ToArray();

			Variable v_resultado = null;
			IDescriptorTipo v_descriptorResultado = null;
			Variable v_parametroResultado = null;
			// For void methods these three stay null. Every later use is guarded by the same
			// ReturnType check, and Return receives the null v_resultado.
			if(!p_metodo.ReturnType.Equals( typeof( void ) )) {
				v_descriptorResultado = ObtenerDescriptor( p_tipos, p_metodo.ReturnType );
				v_resultado = new Variable( p_metodo.ReturnType );

				v_parametroResultado = new Variable( typeof( IDataParameter ) );
			}
			// v_comando is created from the transaction's connection near the start of the body
			// and disposed near its end; it is not kept beyond one call.
			Variable v_comando = new Variable( typeof( IDbCommand ) );
			Variable v_coleccionParametros = new Variable( typeof( IDataParameterCollection ) );
			Variable v_crono = new Variable( typeof( Stopwatch ) );

			Func<This, ISentencia> v_cuerpo = (This p_this) => {
				// Entry trace: out arguments appear by name, in-out ones as name:= plus their
				// formatted value, and inputs as their formatted value. Take arguments a (input),
				// b (in-out) and c (out), with Fk meaning FormatoLiteral applied to {k}. The text
				// is >>> P(F0, b:=F1, c), and the value array holds a, b and null.
				ISentencia v_trazaEntrada = Sentencia.LuegoSi(
					Sentencia.LuegoSi(
						Sentencia.Nop(),
						v_parametros.Any(),
						() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
							Expresion.Llamada(
								"Format", typeof( string ),
								Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
								Expresion.Texto( String.Format( ">>> {0}({1})", p_nombreFuncion, v_parametros.Select( ( p_parametro, p_index ) => p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida ? p_parametro.Parametro.Nombre + ( p_parametro.Parametro.DeEntradaSalida ? ":=" + String.Format( p_parametro.Descriptor.FormatoLiteral, "{" + p_index.ToString() + "}" ) : "" ) : String.Format( p_parametro.Descriptor.FormatoLiteral, "{" + p_index.ToString() + "}" ) ).Aggregate( ( a, b ) => a + ", " + b ) ) ),
								Expresion.Array<object>( v_parametros.Select( p_parametro => {
									IExpresion v_valor;
									// Output-only arguments have no value yet, so null fills their
									// slot to keep array indices aligned with the {k}
									// placeholders. Placeholder {2} for c never appears in the
									// text.
									if(!p_parametro.Parametro.DeEntrada && !p_parametro.Parametro.DeEntradaSalida) {
										v_valor = Expresion.Nulo;
									}
									else {
										v_valor = p_parametro.Descriptor.ComoValorBd( p_parametro.Parametro );
									}
									return v_valor;
								} ).ToArray() )
							)
						} )
					),
					!v_parametros.Any(),
					() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( ">>> {0}()", p_nombreFuncion ) ) } )
				);

				// Prepares the command that already exists: connection and transaction come from
				// the transaction argument, with CommandType.StoredProcedure and the function name
				// as text. The return-value parameter, if any, is added before all others, so it
				// sits at index 0 of Parameters. Each argument then gets a parameter with its
				// name, descriptor setup and direction; Value is set only for input and in-out
				// arguments.
				ISentencia v_preparacion = Sentencia.Luego(
					Sentencia.LuegoSi(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Asignacion( Expresion.Propiedad( v_comando, "Connection", typeof( IDbCommand ) ), Expresion.Propiedad( v_transaccion, "Connection", typeof( IDbTransaction ) ) ),
										Sentencia.Asignacion( Expresion.Propiedad( v_comando, "Transaction", typeof( IDbCommand ) ), v_transaccion )
									),
									Sentencia.Asignacion( Expresion.Propiedad( v_comando, "CommandType", typeof( IDbCommand ) ), Expresion.Entero( (int)CommandType.StoredProcedure ) )
								),
								Sentencia.Asignacion( Expresion.Propiedad( v_comando, "CommandText", typeof( IDbCommand ) ), Expresion.Texto( p_nombreFuncion ) )
							),
							Sentencia.Asignacion( v_coleccionParametros, Expresion.Propiedad( v_comando, "Parameters", typeof( IDbCommand ) ) )
						),
						!p_metodo.ReturnType.Equals( typeof( void ) ),
						() => Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Asignacion( v_parametroResultado, Expresion.Llamada( v_comando, "CreateParameter", typeof( IDbCommand ) ) ),
									Sentencia.Llamada( v_coleccionParametros, "Add", typeof( IList ), v_parametroResultado )
								),
								DescriptorTipo.InicializacionParametroBd( v_descriptorResultado, v_parametroResultado, p_metodo.ReturnParameter )
							),
							Sentencia.Asignacion( Expresion.Propiedad( v_parametroResultado, "Direction", typeof( IDataParameter ) ), Expresion.Entero( (int)ParameterDirection.ReturnValue ) )
						)
					),
					v_parametros.Select( p_parametro => Sentencia.LuegoSi(
						Sentencia.Luego(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Asignacion( p_parametro.ParametroBd, Expresion.Llamada( v_comando, "CreateParameter", typeof( IDbCommand ) ) ),
										Sentencia.Llamada( v_coleccionParametros, "Add", typeof( IList ), p_parametro.ParametroBd )
									),
									Sentencia.Asignacion( Expresion.Propiedad( p_parametro.ParametroBd, "ParameterName", typeof( IDataParameter ) ), Expresion.Texto( p_parametro.Parametro.Nombre ) )
								),
								p_parametro.Descriptor.InicializacionParametroBd( p_parametro.ParametroBd, p_parametro.Parametro )
							),
							Sentencia.Asignacion( Expresion.Propiedad( p_parametro.ParametroBd, "Direction", typeof( IDataParameter ) ), Expresion.Entero( (int)ObtenerDireccionParametroBd( p_parametro.Parametro ) ) )
						),
						p_parametro.Parametro.DeEntrada || p_parametro.Parametro.DeEntradaSalida,
						() => Sentencia.Asignacion( Expresion.Propiedad( p_parametro.ParametroBd, "Value", typeof( IDataParameter ) ), p_parametro.Descriptor.ComoValorBd( p_parametro.Parametro ) )
					) )
				);

				// If ExecuteNonQuery fails, an Error line is written with the exception type,
				// message and stack trace; for procedure P the format becomes 'Error {0} al
				// ejecutar P:\n{1}\n{2}'. A '!!! P()' line follows, then the original exception is
				// rethrown. On success, output and in-out arguments are assigned from their
				// parameter Value through ComoValorNet, then the return value is converted into
				// v_resultado.
				ISentencia v_ejecucion = Sentencia.LuegoSi(
					Sentencia.Luego(
						Sentencia.Luego(
							v_preparacion,
							Sentencia.Try(
								Sentencia.Llamada( v_comando, "ExecuteNonQuery", typeof( IDbCommand ) ),
								new Catch[] {
									Sentencia.Catch<Exception>(
										p_excepcion => Sentencia.Luego(
											Sentencia.Luego(
												Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
													Expresion.Llamada(
														"Format", typeof( string ),
														Expresion.Texto( String.Format( "Error {{0}} al ejecutar {0}:\n{{1}}\n{{2}}", p_nombreFuncion ) ),
														Expresion.Llamada( p_excepcion, "GetType", typeof( object ) ),
														Expresion.Propiedad( p_excepcion, "Message", typeof( Exception ) ),
														Expresion.Propiedad( p_excepcion, "StackTrace", typeof( Exception ) )
													)
												} ),
												Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] { Expresion.Texto( String.Format( "!!! {0}()", p_nombreFuncion ) ) } )
											),
											Sentencia.Rethrow()
										)
									)
								}
							)
						),
						v_parametrosDeSalida.Select( p_parametro => Sentencia.Asignacion( p_parametro.Parametro, Expresion.ComoValorNet( Expresion.Propiedad( p_parametro.ParametroBd, "Value", typeof( IDataParameter ) ), p_parametro.Descriptor ) ) )
					),
					!p_metodo.ReturnType.Equals( typeof( void ) ),
					() => Sentencia.Asignacion( v_resultado, Expresion.ComoValorNet( Expresion.Propiedad( v_parametroResultado, "Value", typeof( IDataParameter ) ), v_descriptorResultado ) )
				);

				// Run order is: entry trace, stopwatch start, command creation, execution, command
				// disposal, stopwatch stop, one line per output argument, then the exit line with
				// elapsed time. The Catch handler built here disposes and nulls the command before
				// rethrowing. For a non-void P whose FormatoLiteral is X{0}Y, the exit format is
				// '<<< P() = X{0}Y   // Tiempo transcurrido: {1}'.
				return Sentencia.Luego(
					Sentencia.LuegoSi(
						Sentencia.LuegoSi(
							Sentencia.Luego(
								Sentencia.Luego(
									Sentencia.Luego(
										Sentencia.Luego(
											Sentencia.Luego(
												Sentencia.Luego(
													Sentencia.Luego(
														v_trazaEntrada,
														Sentencia.Asignacion( v_crono, Expresion.Llamada( "StartNew", typeof( Stopwatch ) ) )
													),
													Sentencia.Asignacion( v_comando, Expresion.Llamada( Expresion.Propiedad( v_transaccion, "Connection", typeof( IDbTransaction ) ), "CreateCommand", typeof( IDbConnection ) ) )
												),
												Sentencia.Try(
													Sentencia.Luego(
														v_ejecucion,
														Sentencia.Catch<Exception>(
															p_excepcion => Sentencia.Luego(
																Sentencia.Luego(
																	Sentencia.Llamada( v_comando, "Dispose", typeof( IDisposable ) ),
																	Sentencia.Asignacion( v_comando, Expresion.Nulo )
																),
																Sentencia.Rethrow()
															)
														)
													)
												)
											),
											Sentencia.Llamada( v_comando, "Dispose", typeof( IDisposable ) )
										),
										Sentencia.Asignacion( v_comando, Expresion.Nulo )
									),
									Sentencia.Llamada( v_crono, "Stop", typeof( Stopwatch ) )
								),
								v_parametrosDeSalida.Select( p_parametro => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
									Expresion.Llamada(
										"Format", typeof( string ),
										Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
										Expresion.Texto( String.Format( "    {0} = {1}", p_parametro.Parametro.Nombre, String.Format( p_parametro.Descriptor.FormatoLiteral, "{0}" ) ) ),
										Expresion.Array<object>( new IExpresion[] { Expresion.ComoReferencia( Expresion.ComoValorNet( Expresion.Propiedad( p_parametro.ParametroBd, "Value", typeof( IDataParameter ) ), p_parametro.Descriptor ) ) } )
									)
								} ) )
							),
							!p_metodo.ReturnType.Equals( typeof( void ) ),
							() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
								Expresion.Llamada(
									"Format", typeof( string ),
									Expresion.Propiedad( "InvariantCulture", typeof( CultureInfo ) ),
									Expresion.Texto( String.Format( "<<< {0}() = {1}   // Tiempo transcurrido: {{1}}", p_nombreFuncion, String.Format( v_descriptorResultado.FormatoLiteral, "{0}" ) ) ),
									Expresion.Array<object>( new IExpresion[] {
										Expresion.ComoReferencia( Expresion.ComoValorNet( Expresion.Propiedad( v_parametroResultado, "Value", typeof( IDataParameter ) ), v_descriptorResultado ) ),
										Expresion.ComoReferencia( Expresion.Propiedad( v_crono, "Elapsed", typeof( Stopwatch ) ) )
									} )
								)
							} )
						),
						p_metodo.ReturnType.Equals( typeof( void ) ),
						() => Sentencia.Llamada( "WriteLine", typeof( Trace ), new IExpresion[] {
							Expresion.Llamada(
								"Format", typeof( string ),
								Expresion.Texto( String.Format( "<<< {0}()   // Tiempo transcurrido: {{0}}", p_nombreFuncion ) ),
								Expresion.ComoReferencia( Expresion.Propiedad( v_crono, "Elapsed", typeof( Stopwatch ) ) )
							)
						} )
					),
					Sentencia.Return( v_resultado )
				);
			};

			// MetodoDinamico receives the Invoke method and the body builder v_cuerpo.
			// v_transaccion and the argument expressions captured above are shared with that
			// builder.
			return new MetodoDinamico( p_metodo, v_cuerpo );
		}

		/// <summary>
		/// Maps Direccion to ADO.NET: Entrada gives Input, Salida gives Output, and any other value
		/// gives InputOutput. The return value never passes through here; its Direction is set to
		/// ReturnValue directly.
		/// </summary>
		private static ParameterDirection ObtenerDireccionParametroBd( Expresiones.IParametro p_parametro ) {
			return p_parametro.Direccion == Expresiones.Direccion.Entrada ? ParameterDirection.Input : (p_parametro.Direccion == Expresiones.Direccion.Salida ? ParameterDirection.Output : ParameterDirection.InputOutput);
		}
	}
}
