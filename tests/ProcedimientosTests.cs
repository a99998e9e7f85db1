/*
 * Tests delegates that Funcion.Crear builds from a delegate type to call PostgreSQL routines, each
 * created inside the test's transaction. The delegate's signature after the transaction gives the
 * parameters: plain ones go in, ref ones go in and out, out ones only come back, and an
 * IEnumerable<IFila> return reads a set of rows. The tests check how numbers, text, timestamps and
 * booleans convert in both directions, that errors reach the caller, and how a configuration
 * chooses what BaseDatos.Traza captures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using Xunit;

namespace Dalrazo.Bd.Llamadas.Tests
{
    public class ProcedimientosTests
    {
        #region Delegados

        /// <summary>
        /// bool? arrives at the function as a numeric parameter.
        /// </summary>
        [Nombre("PG_TEMP.DESCRIBIR")]
        public delegate string Describir(IDbTransaction p_transaccion, decimal? p_numero, string p_texto, DateTime? p_fecha, bool? p_activo);

        [Nombre("PG_TEMP.TRANSFORMAR")]
        public delegate void Transformar(IDbTransaction p_transaccion, decimal? p_numero, ref string p_texto, out decimal? p_doble, out DateTime? p_fecha, out bool? p_par);

        /// <summary>
        /// The rows expose the routine's id, nombre, alta and activo columns as Id, Nombre, Alta
        /// and Activo.
        /// </summary>
        [Nombre("PG_TEMP.FILAS")]
        public delegate IEnumerable<IFila> Filas(IDbTransaction p_transaccion, decimal? p_desde);

        [Nombre("PG_TEMP.FALLAR")]
        public delegate void Fallar(IDbTransaction p_transaccion);

        /// <summary>
        /// Returns rows, so its error can only appear when the result is enumerated.
        /// </summary>
        [Nombre("PG_TEMP.FALLAR_CURSOR")]
        public delegate IEnumerable<IFila> FallarCursor(IDbTransaction p_transaccion);

        /// <summary>
        ///     Sin atributo Nombre: la rutina es la del nombre del tipo.
        /// </summary>
        public delegate IEnumerable<IFila> Trazado(IDbTransaction p_transaccion, decimal? p_desde);

        #endregion

        [Fact]
        public void UnaFuncionDevuelveSuValorDesdeParametrosDeCadaTipo()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // The function joins its arguments with a bar, so the result shows how each one
                // arrived: 2.5m as 2.5, the timestamp to the second, and true as 1.
                BaseDatos.Ejecutar(v_transaccion, "CREATE FUNCTION pg_temp.describir(p_numero numeric, p_texto text, p_fecha timestamp, p_activo numeric) RETURNS text LANGUAGE sql AS $$ SELECT p_numero || '|' || p_texto || '|' || to_char(p_fecha, 'YYYY-MM-DD HH24:MI:SS') || '|' || p_activo $$");

                Describir v_describir = Funcion.Crear<Describir>(v_conexion);

                Assert.Equal("2.5|hola|2026-12-14 10:30:15|1", v_describir(v_transaccion, 2.5m, "hola", new DateTime(2026, 12, 14, 10, 30, 15), true));
            }
        }

        [Fact]
        public void UnProcedimientoDevuelveSusParametrosOutYRef()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // With 21 the procedure sets p_doble to 42 and, since 21 % 2 = 1, sets p_par to 0,
                // which comes back as false.
                BaseDatos.Ejecutar(v_transaccion, "CREATE PROCEDURE pg_temp.transformar(p_numero numeric, INOUT p_texto text, OUT p_doble numeric, OUT p_fecha timestamp, OUT p_par numeric) LANGUAGE plpgsql AS $$ BEGIN p_texto := upper(p_texto); p_doble := p_numero * 2; p_fecha := timestamp '2026-01-31 23:59:58'; p_par := CASE WHEN p_numero % 2 = 0 THEN 1 ELSE 0 END; END $$");
                string v_texto = "ida";

                // The ref argument sends ida and receives IDA; the out arguments are filled from
                // the procedure's OUT values.
                Funcion.Crear<Transformar>(v_conexion)(v_transaccion, 21m, ref v_texto, out decimal? v_doble, out DateTime? v_fecha, out bool? v_par);

                Assert.Equal("IDA", v_texto);
                Assert.Equal(42m, v_doble);
                Assert.Equal(new DateTime(2026, 1, 31, 23, 59, 58), v_fecha);
                Assert.False(v_par);
            }
        }

        [Fact]
        public void UnCursorDaFilasTipadasYCadaEnumeracionLoEjecutaDeNuevo()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                BaseDatos.Ejecutar(v_transaccion, "CREATE TABLE pg_temp.personas (id numeric, nombre text, alta timestamp, activo numeric)");
                // The second row has NULL text and date and activo 0, so nulls and false are
                // checked alongside the filled row.
                BaseDatos.Ejecutar(v_transaccion, "INSERT INTO pg_temp.personas VALUES (1, 'Ana', '2020-05-06 07:08:09', 1), (2, NULL, NULL, 0)");
                BaseDatos.Ejecutar(v_transaccion, "CREATE FUNCTION pg_temp.filas(p_desde numeric) RETURNS SETOF pg_temp.personas LANGUAGE sql AS $$ SELECT * FROM pg_temp.personas WHERE id >= p_desde ORDER BY id $$");

                IEnumerable<IFila> v_filas = Funcion.Crear<Filas>(v_conexion)(v_transaccion, 1m);
                // ToList runs the function once. The insert after it must leave v_primera
                // unchanged but must appear in the next enumeration, because that runs the
                // function again.
                List<IFila> v_primera = v_filas.ToList();
                BaseDatos.Ejecutar(v_transaccion, "INSERT INTO pg_temp.personas VALUES (3, 'Eva', NULL, NULL)");

                Assert.Equal(2, v_primera.Count);
                Assert.Equal(1m, v_primera[0].Id);
                Assert.Equal("Ana", v_primera[0].Nombre);
                Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), v_primera[0].Alta);
                Assert.True(v_primera[0].Activo);
                Assert.Null(v_primera[1].Nombre);
                Assert.Null(v_primera[1].Alta);
                Assert.False(v_primera[1].Activo);
                // Enumerating the same v_filas after the insert gives ids 1, 2 and 3.
                Assert.Equal(new decimal?[] { 1m, 2m, 3m }, v_filas.Select(p_fila => p_fila.Id));
            }
        }

        [Fact]
        public void LosErroresLleganAlLlamador()
        {
            // Construction rejects a null connection and a bare NpgsqlConnection, while the
            // connection from BaseDatos.Abrir is accepted.
            Assert.Throws<ArgumentNullException>(() => Funcion.Crear<Fallar>(null));
            Assert.Throws<NotSupportedException>(() => Funcion.Crear<Fallar>(new NpgsqlConnection()));

            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                BaseDatos.Ejecutar(v_transaccion, "CREATE PROCEDURE pg_temp.fallar() LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'no se puede'; END $$");
                BaseDatos.Ejecutar(v_transaccion, "CREATE FUNCTION pg_temp.fallar_cursor() RETURNS SETOF numeric LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'tampoco'; END $$");
                Fallar v_fallar = Funcion.Crear<Fallar>(v_conexion);
                PostgresException v_error = null;

                // A failing procedure lets PostgresException reach the caller, and the trace marks
                // the failed call with !!! and the upper-case routine name.
                string v_traza = BaseDatos.Traza(() => v_error = Assert.Throws<PostgresException>(() => v_fallar(v_transaccion)));
                // The cursor routine fails only when enumerated, here at ToList. Its error comes
                // wrapped in an exception that names the routine in Funcion and keeps the server
                // message.
                var v_excepcion = Assert.Throws<DalrazoException>(() => Funcion.Crear<FallarCursor>(v_conexion)(v_transaccion).ToList());

                Assert.Contains("no se puede", v_error.Message);
                Assert.Contains("!!! PG_TEMP.FALLAR()", v_traza);
                Assert.Equal("PG_TEMP.FALLAR_CURSOR", v_excepcion.Funcion);
                Assert.Contains("tampoco", v_excepcion.Message);
            }
        }

        [Fact]
        public void LaConfiguracionDecideLaTrazaYCadaUnaTieneSuDelegado()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // Created without a schema, so the delegate with no Nombre attribute reaches it
                // through its type name, Trazado.
                BaseDatos.Ejecutar(v_transaccion, "CREATE FUNCTION trazado(p_desde numeric) RETURNS TABLE (id numeric, nombre text, alta timestamp, activo numeric) LANGUAGE sql AS $$ SELECT p_desde, 'Traza', NULL::timestamp, 1::numeric $$");
                Trazado v_trazado = Funcion.Crear<Trazado>(v_conexion);
                Trazado v_sinTraza = Funcion.Crear<Trazado>(v_conexion, Funcion.Config.SinTraza);

                // Each trace is captured separately so that the two configurations can be
                // compared.
                string v_traza = BaseDatos.Traza(() => v_trazado(v_transaccion, 7m).ToList());
                string v_trazaSinTraza = BaseDatos.Traza(() => v_sinTraza(v_transaccion, 8m).ToList());

                // Asking for the default configuration explicitly returns the very instance built
                // without one, while SinTraza gives another instance.
                Assert.Same(v_trazado, Funcion.Crear<Trazado>(v_conexion, Funcion.Config.Predeterminada));
                Assert.NotSame(v_trazado, v_sinTraza);
                // The default trace logs the call with its argument, a tab-separated header of the
                // row's property names and each row's values, with the NULL Alta left empty.
                Assert.Contains(">>> Trazado(7)", v_traza);
                Assert.Contains("    Id\tNombre\tAlta\tActivo", v_traza);
                Assert.Contains("    7\tTraza\t\t1", v_traza);
                // With SinTraza the call is still logged and marked as untraced, but no row lines
                // appear.
                Assert.Contains(">>> Trazado(8)", v_trazaSinTraza);
                Assert.Contains(">>> Sin trazas", v_trazaSinTraza);
                Assert.DoesNotContain("Traza\t", v_trazaSinTraza);
            }
        }
    }
}
