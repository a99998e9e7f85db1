/*
 * Checks against the database that a string stored under a name in a new parameter list comes back
 * unchanged, and that a name never set reads as null. The transaction is never committed, so
 * disposing it rolls the list back.
 */
using Dalrazo.Bd.Llamadas.Paquetes;
using Xunit;

namespace Dalrazo.Bd.Llamadas.Tests
{
    public class Cs_lisparam_pkgTests
    {
        [Fact]
        public void UnTextoPuestoEnUnaListaSeLeeDeVuelta()
        {
            using (var v_conexion = BaseDatos.Abrir())
            using (var v_transaccion = v_conexion.BeginTransaction())
            {
                decimal? v_lista = Cs_lisparam_pkg.CREA_LISPARAM(v_transaccion);
                Cs_lisparam_pkg.PON_PARAM_CAR(v_transaccion, v_lista, "NOMBRE", "Dalrazo");

                Assert.Equal("Dalrazo", Cs_lisparam_pkg.DAME_PARAM_CAR(v_transaccion, v_lista, "NOMBRE"));
                Assert.Null(Cs_lisparam_pkg.DAME_PARAM_CAR(v_transaccion, v_lista, "OTRO"));
            }
        }
    }
}
