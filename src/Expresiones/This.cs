using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     El argumento 0 de un método del tipo que se está construyendo.
    /// </summary>
    internal class This : IExpresion
    {
        #region Propiedades

        public Type Tipo { get; private set; }

        #endregion
        #region Constructores

        public This(TypeBuilder p_tipo)
        {
            Tipo = p_tipo;
        }

        #endregion
        #region Métodos de Instancia

        public void Generar(ILGenerator p_il)
        {
            p_il.Emit(OpCodes.Ldarg_0);
        }

        #endregion
    }
}
