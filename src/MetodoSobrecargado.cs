/*
 * Wraps a Metodo together with the MethodInfo it replaces. Generar emits the wrapped method and
 * then maps it onto that MethodInfo, while Resultado and Parametros come straight from the wrapped
 * method.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    internal class MetodoSobrecargado : IMetodo
    {
        private readonly MethodInfo methodInfo;
        private readonly IMetodo metodo;

        #region Propiedades

        public System.Type Resultado { get { return metodo.Resultado; } }

        public DefinicionParametroMetodo[] Parametros { get { return metodo.Parametros; } }

        #endregion
        #region Constructores

        public MetodoSobrecargado(MethodInfo p_info, Metodo p_metodo)
        {
            methodInfo = p_info;
            metodo = p_metodo;
        }

        #endregion
        #region Métodos de Instancia

        public MethodBuilder Generar(TypeBuilder p_tipo)
        {
            MethodBuilder definirMetodo = metodo.Generar(p_tipo);
            // DefineMethodOverride needs the MethodBuilder, so it can only follow the wrapped
            // generation.
            p_tipo.DefineMethodOverride(definirMetodo, methodInfo);
            return definirMetodo;
        }

        #endregion
    }
}
