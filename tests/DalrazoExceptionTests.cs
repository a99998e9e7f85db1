/*
 * Tests DalrazoException.Crear, which turns a database message and the name of the failing routine
 * into an exception. A message starting with # has its key translated through the resource named
 * after the routine's package. Without a translation it falls back to the text after the first
 * colon, and it is left whole when there is no # or no assembly. The last test has four threads
 * request resources for new package names at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Dalrazo.Bd.Llamadas.Tests
{
    /// <summary>
    ///     Las traducciones de las funciones de CS_PRUEBAS_PKG están en el recurso CS_PRUEBAS_PKG.resx de este ensamblado.
    /// </summary>
    public class DalrazoExceptionTests
    {
        private static readonly Assembly ensamblado = typeof(DalrazoExceptionTests).Assembly;

        [Fact]
        public void UnaClaveConocidaSeTraducePorElRecursoDelPaquete()
        {
            DalrazoException v_excepcion = DalrazoException.Crear("#CLIENTE_BLOQUEADO:bloqueado", "CS_PRUEBAS_PKG.BORRAR", ensamblado);

            Assert.Equal("El cliente está bloqueado", v_excepcion.Message);
            Assert.Equal("CS_PRUEBAS_PKG.BORRAR", v_excepcion.Funcion);
        }

        [Fact]
        public void SinTraduccionQuedaElTextoTrasLaClave()
        {
            Assert.Equal("texto de la base de datos", DalrazoException.Crear("#NO_EXISTE:texto de la base de datos", "CS_PRUEBAS_PKG.BORRAR", ensamblado).Message);
            // The text starts after the first colon only, so "a: b" survives intact. A routine
            // name without a dot still names the package.
            Assert.Equal("a: b", DalrazoException.Crear("#NO_EXISTE:a: b", "CS_PRUEBAS_PKG", ensamblado).Message);
            Assert.Equal("", DalrazoException.Crear("#NO_EXISTE", "CS_PRUEBAS_PKG.BORRAR", ensamblado).Message);
            // CLIENTE_BLOQUEADO translates under CS_PRUEBAS_PKG, but OTRO_PKG has no resource, so
            // the text after the colon is kept.
            Assert.Equal("sin recurso", DalrazoException.Crear("#CLIENTE_BLOQUEADO:sin recurso", "OTRO_PKG.BORRAR", ensamblado).Message);
        }

        [Fact]
        public void SinClaveOSinEnsambladoElMensajeNoSeToca()
        {
            Assert.Equal("ORA-00001: restricción única", DalrazoException.Crear("ORA-00001: restricción única", "CS_PRUEBAS_PKG.BORRAR", ensamblado).Message);
            Assert.Equal("bloqueado", DalrazoException.Crear("#CLIENTE_BLOQUEADO:bloqueado", "CS_PRUEBAS_PKG.BORRAR", null).Message);
            Assert.Equal(new DalrazoException(null, "CS_PRUEBAS_PKG.BORRAR").Message, DalrazoException.Crear(null, "CS_PRUEBAS_PKG.BORRAR", ensamblado).Message);
        }

        [Fact]
        public void VariosHilosCreanExcepcionesDeLosMismosPaquetesALaVez()
        {
            // Cada vuelta, los hilos piden a la vez el recurso de un paquete que aún no se ha pedido.
            var v_barrera = new Barrier(4);
            var v_errores = new ConcurrentQueue<Exception>();
            var v_hilos = Enumerable.Range(0, 4).Select(p_hilo => new Thread(() =>
            {
                for (int v_indice = 0; v_indice < 2000; v_indice++)
                {
                    // The barrier releases all four threads together, so each new package name is
                    // first requested by all of them at once, over 2000 rounds.
                    v_barrera.SignalAndWait();
                    try { DalrazoException.Crear("#CLAVE:texto", "CS_HILOS_" + v_indice + "_PKG.BORRAR", ensamblado); }
                    catch (Exception v_error) { v_errores.Enqueue(v_error); }
                }
            })).ToList();
            v_hilos.ForEach(p_hilo => p_hilo.Start());
            v_hilos.ForEach(p_hilo => p_hilo.Join());

            // Exceptions are queued inside each thread and checked here on the test thread, where
            // Assert can report them.
            Assert.Empty(v_errores);
        }
    }
}
