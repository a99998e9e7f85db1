/*
 * Exposes the server parameter-list routines as typed static methods. Each private delegate type
 * carries, through its Nombre attribute, the name of the routine it stands for. Each public method
 * builds a callable from its delegate with Funcion.Crear on the transaction's connection, and
 * builds it again on every call. It then invokes the callable with the transaction and its own
 * arguments. Values are typed by suffix: NUM decimal?, CAR and ROWID string, FEC DateTime?, BOOL
 * bool?.
 */
using System;
using System.Data;

namespace Dalrazo.Bd.Llamadas.Paquetes
{
    /// <summary>
    ///     Las listas de parámetros del servidor: cada método ejecuta la rutina de CS_LISPARAM_PKG de su mismo nombre.
    /// </summary>
    public static class Cs_lisparam_pkg
    {
        #region Delegados

        /// <summary>
        /// Takes only the transaction and returns a decimal?, the same type the other routines take
        /// as p_lista.
        /// </summary>
        [Nombre("CS_LISPARAM_PKG.CREA_LISPARAM")]
        private delegate decimal? Crea_lisparam(IDbTransaction p_transaccion);

        /// <summary>
        /// The setters take the list, a parameter name and a value; NUM, CAR, FEC, ROWID and BOOL
        /// differ only in the value type.
        /// </summary>
        [Nombre("CS_LISPARAM_PKG.PON_PARAM_NUM")]
        private delegate void Pon_param_num(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, decimal? p_valor);

        [Nombre("CS_LISPARAM_PKG.PON_PARAM_CAR")]
        private delegate void Pon_param_car(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, string p_valor);

        [Nombre("CS_LISPARAM_PKG.PON_PARAM_FEC")]
        private delegate void Pon_param_fec(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, DateTime? p_valor);

        [Nombre("CS_LISPARAM_PKG.PON_PARAM_ROWID")]
        private delegate void Pon_param_rowid(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, string p_valor);

        /// <summary>
        /// ValoresBd has a bool? overload that sends true as 1 and false as 0, and reads any
        /// nonzero value back as true.
        /// </summary>
        [Nombre("CS_LISPARAM_PKG.PON_PARAM_BOOL")]
        private delegate void Pon_param_bool(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, bool? p_valor);

        /// <summary>
        /// The getters take the list and the name and return the value as the delegate's result
        /// type.
        /// </summary>
        [Nombre("CS_LISPARAM_PKG.DAME_PARAM_NUM")]
        private delegate decimal? Dame_param_num(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre);

        [Nombre("CS_LISPARAM_PKG.DAME_PARAM_CAR")]
        private delegate string Dame_param_car(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre);

        [Nombre("CS_LISPARAM_PKG.DAME_PARAM_FEC")]
        private delegate DateTime? Dame_param_fec(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre);

        [Nombre("CS_LISPARAM_PKG.DAME_PARAM_ROWID")]
        private delegate string Dame_param_rowid(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre);

        [Nombre("CS_LISPARAM_PKG.DAME_PARAM_BOOL")]
        private delegate bool? Dame_param_bool(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre);

        [Nombre("CS_LISPARAM_PKG.BORRA_LISPARAM")]
        private delegate void Borra_lisparam(IDbTransaction p_transaccion, decimal? p_lista);

        #endregion
        #region Métodos de Clase

        public static decimal? CREA_LISPARAM(IDbTransaction p_transaccion)
        {
            // p_transaccion.Connection is read first, so a null transaction throws before any
            // routine is called. The callable is built on that connection, and the transaction is
            // its first argument.
            return Funcion.Crear<Crea_lisparam>(p_transaccion.Connection)(p_transaccion);
        }

        public static void PON_PARAM_NUM(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, decimal? p_valor)
        {
            // The arguments follow the transaction unchanged, in the delegate's order.
            Funcion.Crear<Pon_param_num>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre, p_valor);
        }

        public static void PON_PARAM_CAR(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, string p_valor)
        {
            Funcion.Crear<Pon_param_car>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre, p_valor);
        }

        public static void PON_PARAM_FEC(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, DateTime? p_valor)
        {
            Funcion.Crear<Pon_param_fec>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre, p_valor);
        }

        public static void PON_PARAM_ROWID(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, string p_valor)
        {
            Funcion.Crear<Pon_param_rowid>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre, p_valor);
        }

        public static void PON_PARAM_BOOL(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre, bool? p_valor)
        {
            Funcion.Crear<Pon_param_bool>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre, p_valor);
        }

        public static decimal? DAME_PARAM_NUM(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre)
        {
            return Funcion.Crear<Dame_param_num>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre);
        }

        public static string DAME_PARAM_CAR(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre)
        {
            // Programa calls this inside ListaParametros.Ejecutar to read the TEXTO entry.
            return Funcion.Crear<Dame_param_car>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre);
        }

        public static DateTime? DAME_PARAM_FEC(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre)
        {
            return Funcion.Crear<Dame_param_fec>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre);
        }

        public static string DAME_PARAM_ROWID(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre)
        {
            return Funcion.Crear<Dame_param_rowid>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre);
        }

        public static bool? DAME_PARAM_BOOL(IDbTransaction p_transaccion, decimal? p_lista, string p_nombre)
        {
            return Funcion.Crear<Dame_param_bool>(p_transaccion.Connection)(p_transaccion, p_lista, p_nombre);
        }

        public static void BORRA_LISPARAM(IDbTransaction p_transaccion, decimal? p_lista)
        {
            Funcion.Crear<Borra_lisparam>(p_transaccion.Connection)(p_transaccion, p_lista);
        }

        #endregion
    }
}
