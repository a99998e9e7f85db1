/*
 * Tests a parameter list that is passed to PostgreSQL procedures through a numeric handle. Each
 * test first creates a procedure in pg_temp with BaseDatos.Ejecutar, then calls
 * ListaParametros.Ejecutar or the ConListaParametros extension on the open transaction. Their
 * callback receives the list handle and passes it, with the transaction, to a delegate built by
 * Funcion.Crear. The procedures read and write entries of that list through cs_lisparam_pkg calls,
 * and the tests check which values In, Out and InOut parameter objects carry there and back. Each
 * test runs inside one transaction that it never commits.
 */
using System;
using System.Data;
using Dalrazo.Bd.Llamadas.Utilidades;
using Xunit;

namespace Dalrazo.Bd.Llamadas.Tests
{
    public class ListaParametrosTests
    {
        #region Delegados

        /// <summary>
        /// Nombre gives the routine the delegate calls, here the procedure that the medir constant
        /// creates; the only argument after the transaction is the list handle.
        /// </summary>
        [Nombre("PG_TEMP.MEDIR")]
        public delegate void Medir(IDbTransaction p_transaccion, decimal? p_lista);

        /// <summary>
        /// Calls the procedure created by the transformar constant, which reads and rewrites every
        /// typed entry in the list it is given.
        /// </summary>
        [Nombre("PG_TEMP.TRANSFORMAR")]
        public delegate void Transformar(IDbTransaction p_transaccion, decimal? p_lista);

        #endregion

        /// <summary>
        ///     Lee TEXTO de la lista y pone en ella su longitud, LONGITUD.
        /// </summary>
        private const string medir = "CREATE PROCEDURE pg_temp.medir(p_lista numeric) LANGUAGE plpgsql AS $$ BEGIN CALL cs_lisparam_pkg.pon_param_num(p_lista, 'LONGITUD', length(cs_lisparam_pkg.dame_param_car(p_lista, 'TEXTO'))); END $$";

        /// <summary>
        ///     Cambia el valor de cada tipo de la lista, y también SOLO, que la prueba sólo envía.
        /// </summary>
        private const string transformar = "CREATE PROCEDURE pg_temp.transformar(p_lista numeric) LANGUAGE plpgsql AS $$ BEGIN "
            + "CALL cs_lisparam_pkg.pon_param_car(p_lista, 'ECO', cs_lisparam_pkg.dame_param_car(p_lista, 'CAR')); "
            + "CALL cs_lisparam_pkg.pon_param_num(p_lista, 'NUM', cs_lisparam_pkg.dame_param_num(p_lista, 'NUM') + 1); "
            + "CALL cs_lisparam_pkg.pon_param_car(p_lista, 'CAR', upper(cs_lisparam_pkg.dame_param_car(p_lista, 'CAR'))); "
            + "CALL cs_lisparam_pkg.pon_param_fec(p_lista, 'FEC', cs_lisparam_pkg.dame_param_fec(p_lista, 'FEC') + interval '1 day'); "
            + "CALL cs_lisparam_pkg.pon_param_rowid(p_lista, 'ROWID', cs_lisparam_pkg.dame_param_rowid(p_lista, 'ROWID') || '!'); "
            + "CALL cs_lisparam_pkg.pon_param_bool(p_lista, 'BOOL', 1 - cs_lisparam_pkg.dame_param_bool(p_lista, 'BOOL')); "
            + "CALL cs_lisparam_pkg.pon_param_num(p_lista, 'SOLO', 99); END $$";

        /// <summary>
        /// One In parameter and one Out parameter: the procedure stores the length of TEXTO under
        /// LONGITUD, so a seven-character text must come back as 7.
        /// </summary>
        [Fact]
        public void UnaAccionLeeYEscribeLaListaDeParametros()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // The procedure must exist before the delegate runs, so it is created first on the
                // same transaction the call uses.
                BaseDatos.Ejecutar(v_transaccion, medir);
                ParamNum v_longitud = ParamNum.Out("LONGITUD");

                // The lambda only forwards the handle that ListaParametros.Ejecutar supplies,
                // together with the outer transaction; v_longitud is then checked for the Out
                // value read back from the list.
                ListaParametros.Ejecutar(v_transaccion, p_lista => Funcion.Crear<Medir>(v_conexion)(v_transaccion, p_lista), ParamCar.In("TEXTO", "Dalrazo"), v_longitud);

                Assert.Equal(7m, v_longitud.Valor);
            }
        }

        /// <summary>
        /// Sends one parameter of each type and checks each result by the rule the procedure
        /// applies to it, plus an In-only and an Out-only entry.
        /// </summary>
        [Fact]
        public void CadaTipoDeParametroVaYVuelveYLaFuncionDevuelveSuResultado()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                // ECO is written from CAR before CAR is upper-cased, so ECO receives the text as
                // it was sent.
                BaseDatos.Ejecutar(v_transaccion, transformar);
                ParamNum v_num = ParamNum.InOut("NUM", 41m);
                ParamCar v_car = ParamCar.InOut("CAR", "abc");
                ParamFec v_fec = ParamFec.InOut("FEC", new DateTime(2026, 2, 28, 12, 0, 0));
                ParamRowid v_rowid = ParamRowid.InOut("ROWID", "AAAR3s");
                ParamBool v_bool = ParamBool.InOut("BOOL", true);
                // SOLO is In only, so the 99 the procedure writes must not reach v_solo, which
                // keeps 5.
                ParamNum v_solo = ParamNum.In("SOLO", 5m);
                // ECO starts with no value and is filled only by the procedure.
                ParamCar v_eco = ParamCar.Out("ECO");

                // This overload's callback returns a value, and ConListaParametros returns that
                // value to the caller.
                string v_resultado = v_transaccion.ConListaParametros(p_lista =>
                {
                    Funcion.Crear<Transformar>(v_conexion)(v_transaccion, p_lista);
                    return "hecho";
                }, v_num, v_car, v_fec, v_rowid, v_bool, v_solo, v_eco);

                Assert.Equal("hecho", v_resultado);
                // 41 plus 1 gives 42, and upper turns abc into ABC.
                Assert.Equal(42m, v_num.Valor);
                Assert.Equal("ABC", v_car.Valor);
                // Adding one day crosses the end of the month, so the expected value falls in the
                // next month at the same hour.
                Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 0), v_fec.Valor);
                Assert.Equal("AAAR3s!", v_rowid.Valor);
                // true travels as 1, the procedure stores 1 - 1 = 0, and 0 comes back as false.
                Assert.False(v_bool.Valor);
                Assert.Equal(5m, v_solo.Valor);
                Assert.Equal("abc", v_eco.Valor);
            }
        }

        /// <summary>
        /// Every expression in transformar gives NULL for a NULL input (NULL + 1, upper, date plus
        /// interval, concatenation, 1 - NULL). Getting null back for each type shows that a null is
        /// sent as SQL NULL and read back as null, not as a default value.
        /// </summary>
        [Fact]
        public void UnNuloViajaComoNullYVuelveNulo()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                BaseDatos.Ejecutar(v_transaccion, transformar);
                ParamNum v_num = ParamNum.InOut("NUM", null);
                ParamCar v_car = ParamCar.InOut("CAR", null);
                ParamFec v_fec = ParamFec.InOut("FEC", null);
                ParamRowid v_rowid = ParamRowid.InOut("ROWID", null);
                ParamBool v_bool = ParamBool.InOut("BOOL", null);

                ListaParametros.Ejecutar(v_transaccion, p_lista => Funcion.Crear<Transformar>(v_conexion)(v_transaccion, p_lista), v_num, v_car, v_fec, v_rowid, v_bool);

                Assert.Null(v_num.Valor);
                Assert.Null(v_car.Valor);
                Assert.Null(v_fec.Valor);
                Assert.Null(v_rowid.Valor);
                Assert.Null(v_bool.Valor);
            }
        }

        /// <summary>
        /// Checks that the list rows are deleted both after a normal call and after a callback that
        /// throws.
        /// </summary>
        [Fact]
        public void LaListaSeBorraTrasLaLlamadaYTambienSiLaAccionFalla()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                BaseDatos.Ejecutar(v_transaccion, medir);
                // Receives the handle of the successful call so that its rows can be counted
                // afterwards.
                decimal v_lista = 0;
                decimal? v_listaFallida = null;
                // LONGITUD starts at 3, so any other value after the failed call would mean Out
                // values were read back despite the exception.
                ParamNum v_longitud = ParamNum.InOut("LONGITUD", 3m);

                // The callback only records the handle, so this call does nothing more than create
                // a list and remove it.
                v_transaccion.ConListaParametros(p_lista => v_lista = p_lista, ParamCar.In("TEXTO", "uno"));
                var v_error = Assert.Throws<InvalidOperationException>(() => ListaParametros.Ejecutar(v_transaccion, p_lista =>
                {
                    v_listaFallida = p_lista;
                    Funcion.Crear<Medir>(v_conexion)(v_transaccion, p_lista);
                    // The procedure has already written LONGITUD when the exception is thrown, so
                    // only the copy back is skipped.
                    throw new InvalidOperationException("la acción falla");
                }, ParamCar.In("TEXTO", "dos"), v_longitud));

                // The callback's own exception reaches the caller with its message unchanged.
                Assert.Equal("la acción falla", v_error.Message);
                Assert.Equal(3m, v_longitud.Valor);
                // Counts the rows in cs_lisparam_pkg.parametros for both handles; zero means that
                // both lists were deleted.
                Assert.Equal(0L, BaseDatos.Ejecutar(v_transaccion, $"SELECT count(*) FROM cs_lisparam_pkg.parametros WHERE lista IN ({v_lista}, {v_listaFallida})"));
            }
        }

#pragma warning disable CS0612
        [Fact]
        public void LasFormasObsoletasPasanLaTransaccionALaAccion()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                BaseDatos.Ejecutar(v_transaccion, medir);
                ParamNum v_accion = ParamNum.Out("LONGITUD");
                ParamNum v_funcion = ParamNum.Out("LONGITUD");

                // The explicit parameter types select the overload that takes (IDbTransaction,
                // decimal?), and the action uses the transaction it is handed instead of
                // v_transaccion.
                ListaParametros.Ejecutar(v_transaccion, (IDbTransaction p_transaccion, decimal? p_lista) => Funcion.Crear<Medir>(v_conexion)(p_transaccion, p_lista), ParamCar.In("TEXTO", "abcd"), v_accion);
                // The function form returns the handle it received, so a non-null result shows
                // that a handle was passed in and that the result came back out.
                decimal? v_resultado = ListaParametros.Ejecutar(v_transaccion, (IDbTransaction p_transaccion, decimal? p_lista) =>
                {
                    Funcion.Crear<Medir>(v_conexion)(p_transaccion, p_lista);
                    return p_lista;
                }, ParamCar.In("TEXTO", "abcdef"), v_funcion);

                // The two texts have 4 and 6 characters.
                Assert.Equal(4m, v_accion.Valor);
                Assert.Equal(6m, v_funcion.Valor);
                Assert.NotNull(v_resultado);
            }
        }
#pragma warning restore CS0612
    }
}
