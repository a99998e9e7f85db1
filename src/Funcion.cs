using Dalrazo.Bd.Llamadas.OleDb;
using Dalrazo.Bd.Llamadas.OleDb.Descriptores;
using Dalrazo.Bd.Llamadas.OracleClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Dalrazo.Bd.Llamadas
{
	public static partial class Funcion
	{
		#region Tipos anidados

		/// <summary>
		/// Holds the connection type name, the delegate type and the trace flag together. Two keys
		/// are equal only when all three fields match.
		/// </summary>
		private struct ClaveCache
		{
			public string TipoConexion;
			public Type TipoDelegado;
			public bool Traza;

			public override bool Equals(object p_otro)
			{
				if (p_otro == null || GetType() != p_otro.GetType()) return false;

				var v_otraClaveCache = (ClaveCache) p_otro;

				// The reference comparison short-circuits the common case where both keys hold the
				// same Type instance.
				return string.Equals(TipoConexion, v_otraClaveCache.TipoConexion) && (TipoDelegado == v_otraClaveCache.TipoDelegado || Equals(TipoDelegado, v_otraClaveCache.TipoDelegado)) && Traza == v_otraClaveCache.Traza;
			}

			public override int GetHashCode()
			{
				// The three hashes are combined with XOR. Equal keys always produce equal hashes
				// because the same fields drive Equals.
				return TipoConexion.GetHashCode() ^ TipoDelegado.GetHashCode() ^ Traza.GetHashCode();
			}
		}

		/// <summary>
		/// Only the two static instances exist, because the constructor is private. Callers choose
		/// tracing by picking one of them or passing null.
		/// </summary>
		public class Config
		{
			public bool Traza { get; private set; }

			private Config(bool p_traza)
			{
				Traza = p_traza;
			}

			public static readonly Config Predeterminada = new Config(true);
			public static readonly Config SinTraza = new Config(false);
		}

		/// <summary>
		/// The element of an IEnumerable<IDataRecord> query: it wraps the open reader, so it is valid only
		/// until the next row is read.
		/// </summary>
		public interface IProxyDataRecord
		{
			IDataRecord DataRecord { get; }
		}

		#endregion

		#region Registro de factorías

		private const string conexionOleDb = "System.Data.OleDb.OleDbConnection";
		private const string conexionOracle = "Oracle.ManagedDataAccess.Client.OracleConnection";

		/// <summary>
		/// How each .NET type that the delegates and the rows use travels to and from the database.
		/// </summary>
		private static readonly IDictionary<Type, IDescriptorTipo> tipos = new Dictionary<Type, IDescriptorTipo>
		{
			{ typeof(decimal?), new DescriptorOleDb(DbType.Decimal, "{0}", "ComoDecimal") },
			{ typeof(string), new DescriptorOleDb(DbType.String, "'{0}'", "ComoTexto") },
			{ typeof(DateTime?), new DescriptorOleDb(DbType.DateTime, "'{0}'", "ComoFecha") },
			{ typeof(bool?), new DescriptorOleDb(DbType.Decimal, "{0}", "ComoBooleano") }
		};

		/// <summary>
		/// The stored procedure factories, keyed by the full name of the connection's type.
		/// </summary>
		private static readonly Dictionary<string, Func<Type, Config, Delegate>> factorias = new Dictionary<string, Func<Type, Config, Delegate>>
		{
			{ conexionOleDb, FactoriaMetodosOleDb.CrearFactoria(tipos, conexionOleDb) },
			{ conexionOracle, FactoriaMetodosOracleClient.CrearFactoria(tipos, conexionOracle) }
		};

		/// <summary>
		/// The Sql factories, keyed by the full name of the connection's type.
		/// </summary>
		private static readonly Dictionary<string, Func<Delegate, Type, Config, Delegate>> factoriasSql = new Dictionary<string, Func<Delegate, Type, Config, Delegate>>
		{
			{ conexionOleDb, FactoriaMetodosOleDb.CrearFactoriaSql(tipos, conexionOleDb) },
			{ conexionOracle, FactoriaMetodosOracleClient.CrearFactoriaSql(tipos, conexionOracle) }
		};

		/// <summary>
		/// Each delegate is built once per connection type, delegate type and trace flag.
		/// </summary>
		private static readonly ConcurrentDictionary<ClaveCache, Delegate> cache = new ConcurrentDictionary<ClaveCache, Delegate>();

		/// <summary>
		/// A named placeholder "@name" of a Sql template; group 1 is the name.
		/// </summary>
		private static readonly Regex parametroNombradoSql = new Regex(@"@(\w+)");

		/// <summary>
		/// The Sql literal of a value of each type that a template may declare.
		/// </summary>
		private static readonly Dictionary<Type, Func<object, string>> escapaValorSql = new Dictionary<Type, Func<object, string>>
		{
			{ typeof(decimal?), EscapaValor<decimal>(p_valor => p_valor.ToString(CultureInfo.InvariantCulture)) },
			{ typeof(string), EscapaValor<string>(p_valor => "'" + p_valor.Replace("'", "''") + "'") },
			{ typeof(DateTime?), EscapaValor<DateTime>(p_valor => string.Format(CultureInfo.InvariantCulture, "TO_DATE('{0:yyyy-MM-dd HH:mm:ss}', 'YYYY-MM-DD HH24:MI:SS')", p_valor)) },
			{ typeof(bool?), EscapaValor<bool>(p_valor => p_valor ? "1" : "0") }
		};

		#endregion

		/// <summary>
		/// Crea un delegado que ejecuta el procedimiento almacenado del nombre indicado por el atributo <see cref="NombreAttribute"/> del tipo delegado, o por el nombre del tipo si no lo tiene. El primer parámetro del delegado es la transacción.
		/// </summary>
		/// <typeparam name="TDelegado">Tipo delegado que describe el procedimiento.</typeparam>
		/// <param name="p_conexion">Una conexión a la base de datos.</param>
		/// <param name="p_config">Opciones de comportamiento asignadas al delegado.</param>
		public static TDelegado Crear<TDelegado>(IDbConnection p_conexion, Config p_config = null)
		{
			if (p_conexion == null) throw new ArgumentNullException("p_conexion");

			p_config = p_config ?? Config.Predeterminada;

			var v_factoria = ObtenerFactoria(factorias, p_conexion);
			return (TDelegado) (object) cache.GetOrAdd(CrearClave(p_conexion, typeof(TDelegado), p_config), p_clave => v_factoria(typeof(TDelegado), p_config));
		}

		/// <summary>
		/// Builds, or takes from the cache, the delegate that runs a resolved Sql text.
		/// </summary>
		private static Delegate CrearSql<TResultado>(IDbConnection p_conexion, Delegate p_sql, Type p_tipoDelegado, Config p_config)
		{
			var v_factoria = ObtenerFactoria(factoriasSql, p_conexion);
			return cache.GetOrAdd(CrearClave(p_conexion, p_tipoDelegado, p_config), p_clave => v_factoria(p_sql, p_tipoDelegado, p_config));
		}

		private static T ObtenerFactoria<T>(Dictionary<string, T> p_factorias, IDbConnection p_conexion)
		{
			T v_factoria;
			if (!p_factorias.TryGetValue(p_conexion.GetType().FullName, out v_factoria)) throw new NotSupportedException(p_conexion.GetType().FullName);

			return v_factoria;
		}

		private static ClaveCache CrearClave(IDbConnection p_conexion, Type p_tipoDelegado, Config p_config)
		{
			return new ClaveCache { TipoConexion = p_conexion.GetType().FullName, TipoDelegado = p_tipoDelegado, Traza = p_config.Traza };
		}

		/// <summary>
		/// Null is written as NULL; any other value through the escaper of its type.
		/// </summary>
		private static Func<object, string> EscapaValor<T>(Func<T, string> p_escapa)
		{
			return p_valor => p_valor == null ? "NULL" : p_escapa((T) p_valor);
		}

		/// <summary>
		/// Crea un generador de delegados a funciones a partir de una consulta Sql. Los argumenos de la sentencia Sql deberán estar prefijados por caracteres '@'. Existirá un argumento por cada uno de los argumentos del delegado.Ejemplo: DECLARE FUNCTION PruebaSql(pNumeroEntero Number, pNumeroReal BINARY_FLOAT, pTexto NVARCHAR2) RETURN Number IS v_numero NUMBER := pNumeroEntero * pNumeroReal; BEGIN return v_numero + TO_NUMBER(pTexto); END PruebaSql;  DECLARE v_resul CHAR(255) := :pResultado; BEGIN :pResultado := PruebaSql(@{0}, @{1}, @{2}); END;
		/// </summary>
		/// <typeparam name="TResultado">Tipo del resultado de la función. El tipo "Data.IDataRecord" es un tipo especial que devolverá un resultado de tipo DataReader.</typeparam>
		/// <typeparam name="TArg1">Tipo del argumento 1.</typeparam>
		/// <typeparam name="TArg2">Tipo del argumento 2.</typeparam>
		/// <typeparam name="TArg3">Tipo del argumento 3.</typeparam>
		/// <typeparam name="TArg4">Tipo del argumento 4.</typeparam>
		/// <typeparam name="TArg5">Tipo del argumento 5.</typeparam>
		/// <typeparam name="TArg6">Tipo del argumento 6.</typeparam>
		/// <typeparam name="TArg7">Tipo del argumento 7.</typeparam>
		/// <typeparam name="TArg8">Tipo del argumento 8.</typeparam>
		/// <typeparam name="TArg9">Tipo del argumento 9.</typeparam>
		/// <typeparam name="TArg10">Tipo del argumento 10.</typeparam>
		/// <typeparam name="TArg11">Tipo del argumento 11.</typeparam>
		/// <typeparam name="TArg12">Tipo del argumento 12.</typeparam>
		/// <typeparam name="TArg13">Tipo del argumento 13.</typeparam>
		/// <typeparam name="TArg14">Tipo del argumento 14.</typeparam>
		/// <typeparam name="TArg15">Tipo del argumento 15.</typeparam>
		/// <typeparam name="TArg16">Tipo del argumento 16.</typeparam>
		/// <typeparam name="TArg17">Tipo del argumento 17.</typeparam>
		/// <typeparam name="TArg18">Tipo del argumento 18.</typeparam>
		/// <typeparam name="TArg19">Tipo del argumento 19.</typeparam>
		/// <typeparam name="TArg20">Tipo del argumento 20.</typeparam>
		/// <typeparam name="TArg21">Tipo del argumento 21.</typeparam>
		/// <typeparam name="TArg22">Tipo del argumento 22.</typeparam>
		/// <typeparam name="TArg23">Tipo del argumento 23.</typeparam>
		/// <typeparam name="TArg24">Tipo del argumento 24.</typeparam>
		/// <typeparam name="TArg25">Tipo del argumento 25.</typeparam>
		/// <typeparam name="TArg26">Tipo del argumento 26.</typeparam>
		/// <typeparam name="TArg27">Tipo del argumento 27.</typeparam>
		/// <typeparam name="TArg28">Tipo del argumento 28.</typeparam>
		/// <typeparam name="TArg29">Tipo del argumento 29.</typeparam>
		/// <typeparam name="TArg30">Tipo del argumento 30.</typeparam>
		/// <typeparam name="TArg31">Tipo del argumento 31.</typeparam>
		/// <typeparam name="TArg32">Tipo del argumento 32.</typeparam>
		/// <typeparam name="TArg33">Tipo del argumento 33.</typeparam>
		/// <typeparam name="TArg34">Tipo del argumento 34.</typeparam>
		/// <typeparam name="TArg35">Tipo del argumento 35.</typeparam>
		/// <typeparam name="TArg36">Tipo del argumento 36.</typeparam>
		/// <typeparam name="TArg37">Tipo del argumento 37.</typeparam>
		/// <typeparam name="TArg38">Tipo del argumento 38.</typeparam>
		/// <typeparam name="TArg39">Tipo del argumento 39.</typeparam>
		/// <typeparam name="TArg40">Tipo del argumento 40.</typeparam>
		/// <typeparam name="TArg41">Tipo del argumento 41.</typeparam>
		/// <typeparam name="TArg42">Tipo del argumento 42.</typeparam>
		/// <typeparam name="TArg43">Tipo del argumento 43.</typeparam>
		/// <typeparam name="TArg44">Tipo del argumento 44.</typeparam>
		/// <typeparam name="TArg45">Tipo del argumento 45.</typeparam>
		/// <typeparam name="TArg46">Tipo del argumento 46.</typeparam>
		/// <typeparam name="TArg47">Tipo del argumento 47.</typeparam>
		/// <typeparam name="TArg48">Tipo del argumento 48.</typeparam>
		/// <typeparam name="TArg49">Tipo del argumento 49.</typeparam>
		/// <typeparam name="TArg50">Tipo del argumento 50.</typeparam>
		/// <typeparam name="TArg51">Tipo del argumento 51.</typeparam>
		/// <typeparam name="TArg52">Tipo del argumento 52.</typeparam>
		/// <typeparam name="TArg53">Tipo del argumento 53.</typeparam>
		/// <typeparam name="TArg54">Tipo del argumento 54.</typeparam>
		/// <typeparam name="TArg55">Tipo del argumento 55.</typeparam>
		/// <typeparam name="TArg56">Tipo del argumento 56.</typeparam>
		/// <typeparam name="TArg57">Tipo del argumento 57.</typeparam>
		/// <typeparam name="TArg58">Tipo del argumento 58.</typeparam>
		/// <typeparam name="TArg59">Tipo del argumento 59.</typeparam>
		/// <typeparam name="TArg60">Tipo del argumento 60.</typeparam>
		/// <typeparam name="TArg61">Tipo del argumento 61.</typeparam>
		/// <typeparam name="TArg62">Tipo del argumento 62.</typeparam>
		/// <typeparam name="TArg63">Tipo del argumento 63.</typeparam>
		/// <param name="p_conexion">Una conexión a la base de datos.</param>
		/// <param name="p_sql">Sentencia Sql parametrizada. Los parámetros se definen precediendo con arroba (carácter '@') el nombre del parámetro de la función.</param>
		/// <param name="p_config">Opciones de comportamiento asignadas al delegado.</param>
		/// <returns>Devuelve una función que al ejecutarla devolverá un valor del tipo indicado en los argumentos del tipo de la función.</returns>
		public static _Func<IDbTransaction, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7, TArg8, TArg9, TArg10, TArg11, TArg12, TArg13, TArg14, TArg15, TArg16, TArg17, TArg18, TArg19, TArg20, TArg21, TArg22, TArg23, TArg24, TArg25, TArg26, TArg27, TArg28, TArg29, TArg30, TArg31, TArg32, TArg33, TArg34, TArg35, TArg36, TArg37, TArg38, TArg39, TArg40, TArg41, TArg42, TArg43, TArg44, TArg45, TArg46, TArg47, TArg48, TArg49, TArg50, TArg51, TArg52, TArg53, TArg54, TArg55, TArg56, TArg57, TArg58, TArg59, TArg60, TArg61, TArg62, TArg63, TResultado> CrearSql<TResultado, TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7, TArg8, TArg9, TArg10, TArg11, TArg12, TArg13, TArg14, TArg15, TArg16, TArg17, TArg18, TArg19, TArg20, TArg21, TArg22, TArg23, TArg24, TArg25, TArg26, TArg27, TArg28, TArg29, TArg30, TArg31, TArg32, TArg33, TArg34, TArg35, TArg36, TArg37, TArg38, TArg39, TArg40, TArg41, TArg42, TArg43, TArg44, TArg45, TArg46, TArg47, TArg48, TArg49, TArg50, TArg51, TArg52, TArg53, TArg54, TArg55, TArg56, TArg57, TArg58, TArg59, TArg60, TArg61, TArg62, TArg63>(IDbConnection p_conexion, _Func<TArg1, TArg2, TArg3, TArg4, TArg5, TArg6, TArg7, TArg8, TArg9, TArg10, TArg11, TArg12, TArg13, TArg14, TArg15, TArg16, TArg17, TArg18, TArg19, TArg20, TArg21, TArg22, TArg23, TArg24, TArg25, TArg26, TArg27, TArg28, TArg29, TArg30, TArg31, TArg32, TArg33, TArg34, TArg35, TArg36, TArg37, TArg38, TArg39, TArg40, TArg41, TArg42, TArg43, TArg44, TArg45, TArg46, TArg47, TArg48, TArg49, TArg50, TArg51, TArg52, TArg53, TArg54, TArg55, TArg56, TArg57, TArg58, TArg59, TArg60, TArg61, TArg62, TArg63, string> p_sql, Config p_config = null)
		{
			Delegate v_delegado;
			// The connection is checked here, when the function is created, rather than when the
			// returned function is first called.
			if (p_conexion == null) throw new ArgumentNullException("p_conexion");

			// A missing configuration falls back to Predeterminada, which has tracing enabled.
			p_config = p_config ?? Config.Predeterminada;

			// A result type of IEnumerable<IDataRecord> is handled by its own branch. All other
			// result types go straight to the generic builder below.
			if (typeof(TResultado) == typeof(IEnumerable<IDataRecord>))
			{
				// The inner delegate only takes the transaction and the final SQL text, because
				// all substitution happens in this wrapper before it is called. It is built for
				// IProxyDataRecord, and the result is unwrapped below.
				v_delegado = CrearSql<IEnumerable<IProxyDataRecord>>(p_conexion, p_sql, typeof(_Func<IDbTransaction, string, IEnumerable<IProxyDataRecord>>), p_config);
				return (p_transaccion, p_arg1, p_arg2, p_arg3, p_arg4, p_arg5, p_arg6, p_arg7, p_arg8, p_arg9, p_arg10, p_arg11, p_arg12, p_arg13, p_arg14, p_arg15, p_arg16, p_arg17, p_arg18, p_arg19, p_arg20, p_arg21, p_arg22, p_arg23, p_arg24, p_arg25, p_arg26, p_arg27, p_arg28, p_arg29, p_arg30, p_arg31, p_arg32, p_arg33, p_arg34, p_arg35, p_arg36, p_arg37, p_arg38, p_arg39, p_arg40, p_arg41, p_arg42, p_arg43, p_arg44, p_arg45, p_arg46, p_arg47, p_arg48, p_arg49, p_arg50, p_arg51, p_arg52, p_arg53, p_arg54, p_arg55, p_arg56, p_arg57, p_arg58, p_arg59, p_arg60, p_arg61, p_arg62, p_arg63) =>
				       {
				       	// Parameter names are read from the caller's template delegate on each
				       	// call. They are the only link between "@name" and the argument value.
				       	var v_parametros = p_sql.Method.GetParameters();
				       	// The template runs first to build the raw SQL from the arguments. The
				       	// "@name" placeholders are resolved afterwards, so the template may also
				       	// vary the SQL itself.
				       	string v_sql = p_sql(p_arg1, p_arg2, p_arg3, p_arg4, p_arg5, p_arg6, p_arg7, p_arg8, p_arg9, p_arg10, p_arg11, p_arg12, p_arg13, p_arg14, p_arg15, p_arg16, p_arg17, p_arg18, p_arg19, p_arg20, p_arg21, p_arg22, p_arg23, p_arg24, p_arg25, p_arg26, p_arg27, p_arg28, p_arg29, p_arg30, p_arg31, p_arg32, p_arg33, p_arg34, p_arg35, p_arg36, p_arg37, p_arg38, p_arg39, p_arg40, p_arg41, p_arg42, p_arg43, p_arg44, p_arg45, p_arg46, p_arg47, p_arg48, p_arg49, p_arg50, p_arg51, p_arg52, p_arg53, p_arg54, p_arg55, p_arg56, p_arg57, p_arg58, p_arg59, p_arg60, p_arg61, p_arg62, p_arg63);
				       	v_sql = ResuelveParametros(v_sql, v_parametros, p_arg1, p_arg2, p_arg3, p_arg4, p_arg5, p_arg6, p_arg7, p_arg8, p_arg9, p_arg10, p_arg11, p_arg12, p_arg13, p_arg14, p_arg15, p_arg16, p_arg17, p_arg18, p_arg19, p_arg20, p_arg21, p_arg22, p_arg23, p_arg24, p_arg25, p_arg26, p_arg27, p_arg28, p_arg29, p_arg30, p_arg31, p_arg32, p_arg33, p_arg34, p_arg35, p_arg36, p_arg37, p_arg38, p_arg39, p_arg40, p_arg41, p_arg42, p_arg43, p_arg44, p_arg45, p_arg46, p_arg47, p_arg48, p_arg49, p_arg50, p_arg51, p_arg52, p_arg53, p_arg54, p_arg55, p_arg56, p_arg57, p_arg58, p_arg59, p_arg60, p_arg61, p_arg62, p_arg63);

				       	var v_resul = (_Func<IDbTransaction, string, IEnumerable<IProxyDataRecord>>) v_delegado;
				       	// Select is lazy, so each proxy is unwrapped to its DataRecord only as the
				       	// caller enumerates. The underlying reader must still be open at that
				       	// point.
				       	IEnumerable<IDataRecord> v_resultado = v_resul(p_transaccion, v_sql).Select(p => p.DataRecord);
				       	// This cast holds because this branch is only taken when TResultado is
				       	// exactly IEnumerable<IDataRecord>.
				       	return (TResultado) v_resultado;
				       };
			}

			// For every other result type, the inner delegate returns TResultado directly from the
			// transaction and the resolved SQL.
			v_delegado = CrearSql<TResultado>(p_conexion, p_sql, typeof(_Func<IDbTransaction, string, TResultado>), p_config);
			return (p_transaccion, p_arg1, p_arg2, p_arg3, p_arg4, p_arg5, p_arg6, p_arg7, p_arg8, p_arg9, p_arg10, p_arg11, p_arg12, p_arg13, p_arg14, p_arg15, p_arg16, p_arg17, p_arg18, p_arg19, p_arg20, p_arg21, p_arg22, p_arg23, p_arg24, p_arg25, p_arg26, p_arg27, p_arg28, p_arg29, p_arg30, p_arg31, p_arg32, p_arg33, p_arg34, p_arg35, p_arg36, p_arg37, p_arg38, p_arg39, p_arg40, p_arg41, p_arg42, p_arg43, p_arg44, p_arg45, p_arg46, p_arg47, p_arg48, p_arg49, p_arg50, p_arg51, p_arg52, p_arg53, p_arg54, p_arg55, p_arg56, p_arg57, p_arg58, p_arg59, p_arg60, p_arg61, p_arg62, p_arg63) =>
			       {
			       	var v_parametros = p_sql.Method.GetParameters();
			       	string v_sql = p_sql(p_arg1, p_arg2, p_arg3, p_arg4, p_arg5, p_arg6, p_arg7, p_arg8, p_arg9, p_arg10, p_arg11, p_arg12, p_arg13, p_arg14, p_arg15, p_arg16, p_arg17, p_arg18, p_arg19, p_arg20, p_arg21, p_arg22, p_arg23, p_arg24, p_arg25, p_arg26, p_arg27, p_arg28, p_arg29, p_arg30, p_arg31, p_arg32, p_arg33, p_arg34, p_arg35, p_arg36, p_arg37, p_arg38, p_arg39, p_arg40, p_arg41, p_arg42, p_arg43, p_arg44, p_arg45, p_arg46, p_arg47, p_arg48, p_arg49, p_arg50, p_arg51, p_arg52, p_arg53, p_arg54, p_arg55, p_arg56, p_arg57, p_arg58, p_arg59, p_arg60, p_arg61, p_arg62, p_arg63);
			       	v_sql = ResuelveParametros(v_sql, v_parametros, p_arg1, p_arg2, p_arg3, p_arg4, p_arg5, p_arg6, p_arg7, p_arg8, p_arg9, p_arg10, p_arg11, p_arg12, p_arg13, p_arg14, p_arg15, p_arg16, p_arg17, p_arg18, p_arg19, p_arg20, p_arg21, p_arg22, p_arg23, p_arg24, p_arg25, p_arg26, p_arg27, p_arg28, p_arg29, p_arg30, p_arg31, p_arg32, p_arg33, p_arg34, p_arg35, p_arg36, p_arg37, p_arg38, p_arg39, p_arg40, p_arg41, p_arg42, p_arg43, p_arg44, p_arg45, p_arg46, p_arg47, p_arg48, p_arg49, p_arg50, p_arg51, p_arg52, p_arg53, p_arg54, p_arg55, p_arg56, p_arg57, p_arg58, p_arg59, p_arg60, p_arg61, p_arg62, p_arg63);

			       	var v_resul = (_Func<IDbTransaction, string, TResultado>) v_delegado;
			       	return v_resul(p_transaccion, v_sql);
			       };
		}

		/// <summary>
		/// Returns the SQL text with each named placeholder replaced by the escaped literal of its
		/// argument. Values are written into the text rather than bound as command parameters.
		/// </summary>
		private static string ResuelveParametros(string p_sql, ParameterInfo[] p_parametros, params object[] p_args)
		{
			return parametroNombradoSql.Replace
				(p_sql,
				 p_coincidencia =>
				 {
				 	// Placeholders are matched by name against the parameters of the template's
				 	// own method, so each "@name" in the SQL must equal a parameter name of the
				 	// delegate passed as p_sql. The index found there is also used to read p_args,
				 	// which works because arguments are passed in the same order as those
				 	// parameters.
				 	int v_indice = Array.FindIndex(p_parametros, p_parametro => p_parametro.Name == p_coincidencia.Groups[1].Value);
				 	object v_arg = p_args[v_indice];
				 	// The declared parameter type selects the escaper, not the runtime type of the
				 	// value. A string argument declared as object is therefore looked up under
				 	// object.
				 	Type v_tipo = p_parametros[v_indice].ParameterType;

				 	Func<object, string> v_escapaValorSql;
				 	if (escapaValorSql.TryGetValue(v_tipo, out v_escapaValorSql)) return v_escapaValorSql(v_arg);

				 	// Reached when the declared type has no entry in escapaValorSql. Every
				 	// argument type used in a template must have an escaper registered.
				 	throw new InvalidOperationException();
				 });
		}
	}
}
