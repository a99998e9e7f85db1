/*
 * Declares its local lazily in whichever ILGenerator first emits it, then reuses that local for
 * later loads and stores there.
 */
using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     Una variable local, declarada en el generador de IL que la usa primero.
    /// </summary>
    internal class Variable : IAsignable
    {
        private ILGenerator generador;
        private LocalBuilder local;

        #region Propiedades

        public Type Tipo { get; private set; }

        #endregion
        #region Constructores

        public Variable(Type p_tipo)
        {
            Tipo = p_tipo;
        }

        #endregion
        #region Métodos de Instancia

        public LocalBuilder Local(ILGenerator p_il)
        {
            // Only the last generator is remembered. Using the same Variable in another generator
            // declares a new local there, and going back to the first declares yet another.
            if (generador != p_il)
            {
                generador = p_il;
                local = p_il.DeclareLocal(Tipo);
            }
            return local;
        }

        public void Generar(ILGenerator p_il)
        {
            p_il.Emit(OpCodes.Ldloc, Local(p_il));
        }

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor)
        {
            // The value is converted to the local's type before stloc.
            p_valor.Generar(p_il);
            Expresion.Convertir(p_il, p_valor.Tipo, Tipo);
            p_il.Emit(OpCodes.Stloc, Local(p_il));
        }

        #endregion
    }
}
