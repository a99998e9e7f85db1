using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     Una expresión de sólo lectura: su tipo y el IL que deja su valor en la pila.
    /// </summary>
    internal class ExpresionSimple : IExpresion
    {
        private readonly Action<ILGenerator> generar;

        #region Propiedades

        public Type Tipo { get; private set; }

        #endregion
        #region Constructores

        public ExpresionSimple(Type p_tipo, Action<ILGenerator> p_generar)
        {
            Tipo = p_tipo;
            generar = p_generar;
        }

        #endregion
        #region Métodos de Instancia

        public void Generar(ILGenerator p_il)
        {
            generar(p_il);
        }

        #endregion
    }
}
