using System;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;

namespace Dalrazo.Bd.Llamadas.Tests
{
    /// <summary>
    ///     La conexión de la prueba al sustituto de PostgreSQL (stubs/), dada por la variable DALRAZO_CONEXION.
    ///     Cada prueba trabaja en una transacción que no se confirma, y crea sus rutinas en pg_temp, el esquema
    ///     propio de su sesión.
    /// </summary>
    internal static class BaseDatos
    {
        public static OleDbConnection Abrir()
        {
            var v_conexion = new OleDbConnection(Environment.GetEnvironmentVariable("DALRAZO_CONEXION") ?? "Host=localhost;Username=dalrazo;Password=dalrazo;Database=dalrazo");
            v_conexion.Open();
            return v_conexion;
        }

        public static object Ejecutar(IDbTransaction p_transaccion, string p_sql)
        {
            using (IDbCommand v_comando = p_transaccion.Connection.CreateCommand())
            {
                v_comando.Transaction = p_transaccion;
                v_comando.CommandText = p_sql;
                return v_comando.ExecuteScalar();
            }
        }

        /// <summary>
        ///     Lo que la acción escribe en la traza.
        /// </summary>
        public static string Traza(Action p_accion)
        {
            var v_texto = new StringWriter();
            var v_oyente = new TextWriterTraceListener(v_texto);
            Trace.Listeners.Add(v_oyente);
            try
            {
                p_accion();
            }
            finally
            {
                Trace.Listeners.Remove(v_oyente);
            }
            return v_texto.ToString();
        }
    }
}
