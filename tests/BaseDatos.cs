using System;
using System.Data;
using System.Data.OleDb;

namespace Dalrazo.Bd.Llamadas.Tests
{
    /// <summary>
    ///     La conexión de la prueba al sustituto de PostgreSQL (stubs/), dada por la variable DALRAZO_CONEXION.
    ///     Cada prueba trabaja en una transacción que no se confirma.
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
    }
}
