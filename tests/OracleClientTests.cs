/*
 * Checks that Funcion builds delegates for an OracleConnection that is never opened, and that
 * these differ from the ones built for the test database connection. Calling the row-returning
 * delegates needs no server, because they only return an enumerable. The test then inspects those
 * enumerables by reflection: the Oracle one must hold an Oracle ref cursor and an OracleParameter,
 * and the SQL template's one must come from a dynamic assembly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using Xunit;

namespace Dalrazo.Bd.Llamadas.Tests
{
    /// <summary>
    ///     Los delegados de Oracle.ManagedDataAccess se construyen sin servidor: ejecutarlos necesita un servidor Oracle.
    /// </summary>
    public class OracleClientTests
    {
        #region Delegados

        /// <summary>
        /// The out and ref parameters make the signature use every direction, although only
        /// construction is checked.
        /// </summary>
        [Nombre("PKG_PRUEBAS.CALCULAR")]
        public delegate decimal? Calcular(IDbTransaction p_transaccion, decimal? p_numero, out string p_texto, ref DateTime? p_fecha, bool? p_activo);

        [Nombre("PKG_PRUEBAS.FILAS")]
        public delegate IEnumerable<IFila> Filas(IDbTransaction p_transaccion, decimal? p_desde);

        #endregion

        [Fact]
        public void LosDelegadosDeOracleSeConstruyenConSusPropiosTipos()
        {
            // Never opened: building the delegates must not need a server.
            var v_conexion = new OracleConnection();
            // Disposed at the end of the method; it supplies the delegate whose enumerator is
            // compared with the Oracle one.
            using var v_oleDb = BaseDatos.Abrir();

            Calcular v_calcular = Funcion.Crear<Calcular>(v_conexion);
            Filas v_filas = Funcion.Crear<Filas>(v_conexion);
            // Unused argument slots are typed object and discarded in the template lambda, which
            // returns SQL text that refers to the first argument as @p_id.
            var v_consulta = Funcion.CrearSql<IEnumerable<IFila>, decimal?, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_id, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT @p_id, NULL, NULL, NULL FROM DUAL");

            // Nothing reaches the server until the rows are enumerated.
            Type v_enumerador = v_filas(null, 1m).GetType();
            // Every slot after the first gets null; as with v_filas, the call only returns an
            // enumerable without reaching a server.
            IEnumerable<IFila> v_filasSql = v_consulta(null, 1m, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            Type v_enumeradorOleDb = Funcion.Crear<Filas>(v_oleDb)(null, 1m).GetType();

            Assert.IsType<Calcular>(v_calcular);
            // The enumerator holds a field named oracleRefCursor_ of type OracleRefCursor, and its
            // MoveNext declares an OracleParameter local, so rows are read through an Oracle ref
            // cursor.
            Assert.Equal(typeof(OracleRefCursor), v_enumerador.GetField("oracleRefCursor_", BindingFlags.NonPublic | BindingFlags.Instance).FieldType);
            Assert.Contains(v_enumerador.GetMethod("MoveNext").GetMethodBody().LocalVariables, p_variable => p_variable.LocalType == typeof(OracleParameter));
            // The template's enumerable type lives in a dynamic assembly, so it is generated at
            // run time.
            Assert.True(v_filasSql.GetType().Assembly.IsDynamic);
            // The delegate for the other connection is a separate instance, and its enumerator has
            // no Oracle cursor field, so each connection gets code for its own provider.
            Assert.NotSame(v_filas, Funcion.Crear<Filas>(v_oleDb));
            Assert.Null(v_enumeradorOleDb.GetField("oracleRefCursor_", BindingFlags.NonPublic | BindingFlags.Instance));
        }
    }
}
