/*
 * Demonstrates the library inside one transaction. It takes an optional upper bound (default 3)
 * and text (default "Dalrazo") from the arguments, calls the routine named on CrearLista, and runs
 * a SQL query with both values as parameters. It then sends the text through a server parameter
 * list that reports its length back. DALRAZO_CONEXION overrides the built-in connection string.
 * Commit is the last step, so an exception earlier leaves the using blocks without committing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using Dalrazo.Bd.Llamadas.Paquetes;
using Dalrazo.Bd.Llamadas.Utilidades;

namespace Dalrazo.Bd.Llamadas.Ejemplo
{
    /// <summary>
    ///     Uso: dotnet run --project ejemplo -- HASTA TEXTO. Llama a CS_LISPARAM_PKG, ejecuta una consulta sobre los
    ///     argumentos y pasa TEXTO por una lista de parámetros, todo en una transacción.
    /// </summary>
    public static class Programa
    {
        /// <summary>
        /// Names the routine for this delegate type; Cs_lisparam_pkg's private Crea_lisparam
        /// carries the same name.
        /// </summary>
        [Nombre("CS_LISPARAM_PKG.CREA_LISPARAM")]
        public delegate decimal? CrearLista(IDbTransaction p_transaccion);

        public static void Main(string[] p_argumentos)
        {
            // Parsed with the invariant culture, so "2.5" means two and a half on any locale; a
            // non-numeric argument throws before any connection is opened.
            decimal v_hasta = p_argumentos.Length > 0 ? decimal.Parse(p_argumentos[0], CultureInfo.InvariantCulture) : 3m;
            string v_texto = p_argumentos.Length > 1 ? p_argumentos[1] : "Dalrazo";

            // Las trazas de la biblioteca van a la consola.
            Trace.Listeners.Add(new ConsoleTraceListener());

            using (var v_conexion = new OleDbConnection(Environment.GetEnvironmentVariable("DALRAZO_CONEXION") ?? "Host=localhost;Username=dalrazo;Password=dalrazo;Database=dalrazo"))
            {
                v_conexion.Open();
                using (IDbTransaction v_transaccion = v_conexion.BeginTransaction())
                {
                    decimal? v_lista = Funcion.Crear<CrearLista>(v_conexion)(v_transaccion);
                    Console.WriteLine("Nueva lista de CS_LISPARAM_PKG: {0}", v_lista);

                    // Only the first two lambda parameters are named, and they match @p_hasta and
                    // @p_texto in the SQL; the rest are discarded here and get null at the call.
                    // With the defaults this yields rows 1 to 3, each paired with text such as
                    // "Dalrazo x 1".
                    var v_consulta = Funcion.CrearSql<IEnumerable<IDataRecord>, decimal?, string, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object, object>(v_conexion, (p_hasta, p_texto, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _, _) => "SELECT n, @p_texto || ' x ' || n FROM generate_series(1, @p_hasta) n");
                    // The transaction comes first, then one value per type argument in the same
                    // order.
                    foreach (IDataRecord v_fila in v_consulta(v_transaccion, v_hasta, v_texto, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null))
                    {
                        Console.WriteLine("Fila {0}: {1}", v_fila[0], v_fila[1]);
                    }

                    ParamNum v_longitud = ParamNum.Out("LONGITUD");
                    ListaParametros.Ejecutar(v_transaccion, p_listaParametros =>
                    {
                        string v_leido = Cs_lisparam_pkg.DAME_PARAM_CAR(v_transaccion, p_listaParametros, "TEXTO");
                        // With the default text "Dalrazo" this stores 7, which is printed later
                        // from v_longitud.Valor.
                        Cs_lisparam_pkg.PON_PARAM_NUM(v_transaccion, p_listaParametros, "LONGITUD", v_leido.Length);
                    }, ParamCar.In("TEXTO", v_texto), v_longitud);
                    Console.WriteLine("Longitud de '{0}' leída de la lista: {1}", v_texto, v_longitud.Valor);

                    v_transaccion.Commit();
                }
            }
        }
    }
}
