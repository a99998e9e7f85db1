// Stand-in for the OLE DB provider and the Oracle server behind it: the transaction is a PostgreSQL
// transaction of Npgsql.
using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    public sealed class OleDbTransaction : DbTransaction
    {
        private readonly OleDbConnection conexion;
        internal readonly NpgsqlTransaction transaccion;

        #region Constructores

        internal OleDbTransaction(OleDbConnection p_conexion, NpgsqlTransaction p_transaccion)
        {
            conexion = p_conexion;
            transaccion = p_transaccion;
        }

        #endregion
        #region Propiedades

        protected override DbConnection DbConnection { get { return conexion; } }

        public override IsolationLevel IsolationLevel { get { return transaccion.IsolationLevel; } }

        #endregion
        #region Métodos de Instancia

        public override void Commit()
        {
            transaccion.Commit();
        }

        public override void Rollback()
        {
            transaccion.Rollback();
        }

        protected override void Dispose(bool p_liberando)
        {
            if (p_liberando)
            {
                transaccion.Dispose();
            }
            base.Dispose(p_liberando);
        }

        #endregion
    }
}
