/*
 * Converts between .NET values and the objects carried by data parameters. The ComoValorBd
 * overloads return the value boxed, or DBNull.Value for null. ComoDecimal, ComoTexto, ComoFecha
 * and ComoBooleano map null or DBNull to null and otherwise convert with the invariant culture.
 */
using System;
using System.Globalization;

namespace Dalrazo.Bd.Llamadas.OleDb.Descriptores
{
    /// <summary>
    ///     Las conversiones que llama el código generado. Son públicas porque ese código vive en otro ensamblado.
    ///     Un nulo viaja como DBNull.Value, y un booleano como el número 1 o 0.
    /// </summary>
    public static class ValoresBd
    {
        #region Métodos de Clase

        public static object ComoValorBd(decimal? p_valor)
        {
            return p_valor.HasValue ? (object)p_valor.Value : DBNull.Value;
        }

        public static object ComoValorBd(string p_valor)
        {
            return p_valor ?? (object)DBNull.Value;
        }

        public static object ComoValorBd(DateTime? p_valor)
        {
            return p_valor.HasValue ? (object)p_valor.Value : DBNull.Value;
        }

        public static object ComoValorBd(bool? p_valor)
        {
            // The 1 and 0 are decimals, so true is sent as 1m.
            return p_valor.HasValue ? (object)(p_valor.Value ? 1m : 0m) : DBNull.Value;
        }

        public static decimal? ComoDecimal(object p_valor)
        {
            // Uses the invariant culture, so the string "2.5" converts to 2.5 whatever the
            // thread's culture.
            return EsNulo(p_valor) ? (decimal?)null : Convert.ToDecimal(p_valor, CultureInfo.InvariantCulture);
        }

        public static string ComoTexto(object p_valor)
        {
            return EsNulo(p_valor) ? null : Convert.ToString(p_valor, CultureInfo.InvariantCulture);
        }

        public static DateTime? ComoFecha(object p_valor)
        {
            return EsNulo(p_valor) ? (DateTime?)null : Convert.ToDateTime(p_valor, CultureInfo.InvariantCulture);
        }

        public static bool? ComoBooleano(object p_valor)
        {
            // Read as a decimal, so any nonzero value is true: 1 and 2 give true, 0 gives false.
            return EsNulo(p_valor) ? (bool?)null : Convert.ToDecimal(p_valor, CultureInfo.InvariantCulture) != 0m;
        }

        private static bool EsNulo(object p_valor)
        {
            return p_valor == null || p_valor == DBNull.Value;
        }

        #endregion
    }
}
