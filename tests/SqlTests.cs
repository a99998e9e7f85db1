/*
 * Tests SQL templates built with Funcion.CrearSql. The caller gives the result type, the typed
 * argument slots and a lambda that returns SQL text; the text refers to arguments as @
 * placeholders named like the lambda's parameters. The resulting delegate takes the transaction
 * and then one value for each slot. Slots not needed are typed object, discarded in the lambda and
 * passed null. The tests cover raw and typed rows, nulls, text that depends on the arguments,
 * construction and call errors, and the OleDb helper that turns named parameters into positional
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Dalrazo.Bd.Llamadas.OracleClient;
using Xunit;

namespace Dalrazo.Bd.Llamadas.Tests
{
    public class SqlTests
    {
        [Fact]
        public void UnaPlantillaDaLasFilasDeSuConsulta()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // generate_series(2, 4) gives n = 2, 3 and 4, and the second column is the text
                // fila followed by n.
                var v_consulta = Funcion.CrearSql<IEnumerable<IDataRecord>, decimal?, decimal?, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_desde, p_hasta, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT n, 'fila ' || n FROM generate_series(@p_desde, @p_hasta) n");

                IEnumerable<IDataRecord> v_filas = v_consulta(v_transaccion, 2m, 4m, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

                // GetString(1) reads the second column, so three rows give three labels.
                Assert.Equal(new[] { "fila 2", "fila 3", "fila 4" }, v_filas.Select(p_fila => p_fila.GetString(1)).ToList());
            }
        }

        [Fact]
        public void CadaTipoLlegaALaBaseDeDatosComoSeDioEnUnaFilaTipada()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // The SELECT's columns have no names, yet the assertions expect them to fill Id,
                // Nombre, Alta and Activo in that order.
                var v_consulta = Funcion.CrearSql<IEnumerable<IFila>, decimal?, string, DateTime?, bool?, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_numero, p_texto, p_fecha, p_activo, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT @p_numero, @p_texto, @p_fecha, @p_activo");

                // The apostrophe in the text travels as a parameter value, not as part of the SQL
                // text, and comes back intact.
                IFila v_fila = v_consulta(v_transaccion, 1.25m, "O'Brien", new DateTime(2026, 12, 14, 23, 59, 58), true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Single();
                // A null in each typed slot must come back as null in each property.
                IFila v_nulos = v_consulta(v_transaccion, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Single();

                Assert.Equal(1.25m, v_fila.Id);
                Assert.Equal("O'Brien", v_fila.Nombre);
                Assert.Equal(new DateTime(2026, 12, 14, 23, 59, 58), v_fila.Alta);
                Assert.True(v_fila.Activo);
                Assert.Null(v_nulos.Id);
                Assert.Null(v_nulos.Nombre);
                Assert.Null(v_nulos.Alta);
                Assert.Null(v_nulos.Activo);
                // 0, an empty string and false must give Activo as false, not null, unlike the
                // all-null call above.
                Assert.False(v_consulta(v_transaccion, 0m, "", null, false, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Single().Activo);
            }
        }

        [Fact]
        public void ElTextoDeLaPlantillaPuedeVariarConLosArgumentos()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // The lambda is given the argument values, so its text can change: true for
                // p_descendente appends DESC.
                var v_consulta = Funcion.CrearSql<IEnumerable<IDataRecord>, decimal?, bool?, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_hasta, p_descendente, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT n FROM generate_series(1, @p_hasta) n ORDER BY n" + (p_descendente == true ? " DESC" : ""));

                // With false the series 1 to 3 stays ascending; with true the series 1 to 2 comes
                // back as 2, 1.
                Assert.Equal(new[] { 1m, 2m, 3m }, v_consulta(v_transaccion, 3m, false, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Select(p_fila => p_fila.GetDecimal(0)).ToList());
                Assert.Equal(new[] { 2m, 1m }, v_consulta(v_transaccion, 2m, true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Select(p_fila => p_fila.GetDecimal(0)).ToList());
            }
        }

        [Fact]
        public void LosErroresDeLaPlantillaLleganAlLlamador()
        {
            // A null connection is rejected when the template is built, before any SQL is
            // produced.
            Assert.Throws<ArgumentNullException>(() => Funcion.CrearSql<IEnumerable<IFila>, decimal?, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(null, (p_id, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT @p_id"));

            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // The int slot is accepted at construction, but the test expects
                // InvalidOperationException when the delegate is called.
                var v_sinEscape = Funcion.CrearSql<IEnumerable<IDataRecord>, int, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_entero, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT @p_entero");

                Assert.Throws<InvalidOperationException>(() => v_sinEscape(v_transaccion, 1, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
                // A decimal? result instead of an enumerable of rows is rejected already at
                // construction with NotSupportedException.
                Assert.Throws<NotSupportedException>(() => Funcion.CrearSql<decimal?, decimal?, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_id, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT @p_id"));
            }
        }

        [Fact]
        public void LosParametrosConNombrePasanAPosicionalesEnSuOrden()
        {
            // The command needs no connection, because only its text and parameter collection are
            // rewritten.
            using (IDbCommand v_comando = new OleDbCommand())
            {
                v_comando.CommandText = "SELECT @a, @b, @a";
                foreach (var v_par in new[] { new { Nombre = "a", Valor = 1m }, new { Nombre = "b", Valor = 2m } })
                {
                    IDbDataParameter v_parametro = v_comando.CreateParameter();
                    v_parametro.ParameterName = v_par.Nombre;
                    v_parametro.DbType = DbType.Decimal;
                    v_parametro.Value = v_par.Valor;
                    v_comando.Parameters.Add(v_parametro);
                }

                OleDbCommandExtensions.ConvertNamedParametersToPositionalParameters(v_comando);

                Assert.Equal("SELECT ?, ?, ?", v_comando.CommandText);
                Assert.Equal(new object[] { 1m, 2m, 1m }, v_comando.Parameters.Cast<IDbDataParameter>().Select(p_parametro => p_parametro.Value));
                // The repeated parameter keeps the DbType of the original one.
                Assert.All(v_comando.Parameters.Cast<IDbDataParameter>(), p_parametro => Assert.Equal(DbType.Decimal, p_parametro.DbType));
            }
        }
    }
}
