// Stand-in for the OLE DB provider and the Oracle server behind it: the command runs on PostgreSQL
// through Npgsql. A Text command runs as it is. A StoredProcedure command "PKG.PROC" runs the
// routine pkg.proc with its Input and InputOutput values as parameters and its Output arguments as
// NULL: a function when the command has a ReturnValue parameter, a set-returning function when it is
// read, a procedure otherwise. The Output, InputOutput and ReturnValue parameters take, in order, the
// values of the row that the function or the procedure's CALL gives back.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : DbCommand
    {
        /// <summary>
        /// As on Oracle, a failed statement undoes only its own work: it runs behind this savepoint.
        /// </summary>
        private const string puntoSentencia = "sentencia_oledb";

        private readonly NpgsqlCommand comando = new NpgsqlCommand();
        private readonly NpgsqlParameterCollection parametros = new NpgsqlCommand().Parameters;
        private OleDbConnection conexion;
        private OleDbTransaction transaccion;

        #region Propiedades

        public override string CommandText { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override int CommandTimeout
        {
            get { return comando.CommandTimeout; }
            set { comando.CommandTimeout = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return conexion; }
            set { conexion = (OleDbConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaccion; }
            set { transaccion = (OleDbTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return parametros; } }

        #endregion
        #region Métodos de Instancia

        protected override DbParameter CreateDbParameter()
        {
            return new NpgsqlParameter();
        }

        public override int ExecuteNonQuery()
        {
            return Ejecutar(false, p_comando =>
            {
                if (CommandType != CommandType.StoredProcedure)
                {
                    return p_comando.ExecuteNonQuery();
                }

                NpgsqlParameter[] v_salidas = parametros.Where(p_parametro => p_parametro.Direction != ParameterDirection.Input).ToArray();
                using (NpgsqlDataReader v_lector = p_comando.ExecuteReader())
                {
                    if (v_salidas.Length > 0 && v_lector.Read())
                    {
                        for (int i = 0; i < v_salidas.Length; i++)
                        {
                            v_salidas[i].Value = v_lector.GetValue(i);
                        }
                    }
                    return v_lector.RecordsAffected;
                }
            });
        }

        public override object ExecuteScalar()
        {
            return Ejecutar(false, p_comando => p_comando.ExecuteScalar());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior p_comportamiento)
        {
            return Ejecutar(true, p_comando => p_comando.ExecuteReader(p_comportamiento));
        }

        public override void Prepare()
        {
            comando.Prepare();
        }

        public override void Cancel()
        {
            comando.Cancel();
        }

        private T Ejecutar<T>(bool p_lectura, Func<NpgsqlCommand, T> p_ejecucion)
        {
            Preparar(p_lectura);
            if (transaccion != null)
            {
                transaccion.transaccion.Save(puntoSentencia);
            }
            try
            {
                return p_ejecucion(comando);
            }
            catch (PostgresException)
            {
                if (transaccion != null)
                {
                    transaccion.transaccion.Rollback(puntoSentencia);
                }
                throw;
            }
        }

        /// <summary>
        /// Input and InputOutput values go as positional parameters $1, $2...; the text of a stored
        /// procedure's call is built around them.
        /// </summary>
        private void Preparar(bool p_lectura)
        {
            var v_argumentos = new List<string>();

            comando.Parameters.Clear();
            foreach (NpgsqlParameter v_parametro in parametros.Where(p_parametro => p_parametro.Direction != ParameterDirection.ReturnValue))
            {
                if (v_parametro.Direction == ParameterDirection.Output)
                {
                    v_argumentos.Add("NULL");
                    continue;
                }
                var v_valor = new NpgsqlParameter { Value = v_parametro.Value ?? DBNull.Value };
                // An Oracle DATE has no time zone: it travels as a timestamp without one.
                if (v_parametro.DbType == DbType.DateTime)
                {
                    v_valor.NpgsqlDbType = NpgsqlDbType.Timestamp;
                }
                else
                {
                    v_valor.DbType = v_parametro.DbType;
                }
                comando.Parameters.Add(v_valor);
                v_argumentos.Add("$" + comando.Parameters.Count);
            }

            comando.Connection = conexion.conexion;
            comando.Transaction = transaccion == null ? null : transaccion.transaccion;
            comando.CommandText = CommandText;
            if (CommandType == CommandType.StoredProcedure)
            {
                string v_llamada = CommandText + "(" + string.Join(", ", v_argumentos) + ")";
                if (p_lectura)
                {
                    comando.CommandText = "SELECT * FROM " + v_llamada;
                }
                else if (parametros.Any(p_parametro => p_parametro.Direction == ParameterDirection.ReturnValue))
                {
                    comando.CommandText = "SELECT " + v_llamada;
                }
                else
                {
                    comando.CommandText = "CALL " + v_llamada;
                }
            }
        }

        protected override void Dispose(bool p_liberando)
        {
            if (p_liberando)
            {
                comando.Dispose();
            }
            base.Dispose(p_liberando);
        }

        #endregion
    }
}
