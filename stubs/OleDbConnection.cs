// Stand-in for the OLE DB provider and the Oracle server behind it: the connection hands the work to
// this machine's PostgreSQL through Npgsql. Its connection string is Npgsql's.
using System.Data.Common;
using Npgsql;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        internal readonly NpgsqlConnection conexion;

        #region Constructores

        public OleDbConnection(string p_cadenaConexion)
        {
            conexion = new NpgsqlConnection(p_cadenaConexion);
        }

        #endregion
        #region Propiedades

        public override string ConnectionString
        {
            get { return conexion.ConnectionString; }
            set { conexion.ConnectionString = value; }
        }

        public override string Database { get { return conexion.Database; } }

        public override string DataSource { get { return conexion.DataSource; } }

        public override string ServerVersion { get { return conexion.ServerVersion; } }

        public override ConnectionState State { get { return conexion.State; } }

        #endregion
        #region Métodos de Instancia

        public override void Open()
        {
            conexion.Open();
        }

        public override void Close()
        {
            conexion.Close();
        }

        public override void ChangeDatabase(string p_baseDatos)
        {
            conexion.ChangeDatabase(p_baseDatos);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel p_nivel)
        {
            // The connection keeps no record of this transaction, so a command left without a
            // Transaction runs anyway; OLE DB instead throws InvalidOperationException for such a
            // command while the transaction is pending.
            return new OleDbTransaction(this, conexion.BeginTransaction(p_nivel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand { Connection = this };
        }

        protected override void Dispose(bool p_liberando)
        {
            if (p_liberando)
            {
                conexion.Dispose();
            }
            base.Dispose(p_liberando);
        }

        #endregion
    }
}
