using System.Reflection;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas
{
    internal static class DescriptorTipo
    {
        #region Métodos de Clase

        /// <summary>
        ///     Inicializa el parámetro de un argumento descrito por reflexión, o del valor de retorno.
        /// </summary>
        public static ISentencia InicializacionParametroBd(IDescriptorTipo p_descriptor, Variable p_parametroBd, ParameterInfo p_info)
        {
            return p_descriptor.InicializacionParametroBd(p_parametroBd, Expresion.Parametro(p_info));
        }

        #endregion
    }
}
