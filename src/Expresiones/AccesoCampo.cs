/*
 * Emits loads and stores of a field defined with Campo, on the object that another expression
 * leaves on the stack.
 */
using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     Un campo de un objeto del tipo que se está construyendo.
    /// </summary>
    internal class AccesoCampo : IAsignable
    {
        private readonly IExpresion objeto;
        private readonly Campo campo;

        #region Propiedades

        public Type Tipo { get { return campo.Tipo; } }

        #endregion
        #region Constructores

        public AccesoCampo(IExpresion p_objeto, Campo p_campo)
        {
            objeto = p_objeto;
            campo = p_campo;
        }

        #endregion
        #region Métodos de Instancia

        public void Generar(ILGenerator p_il)
        {
            objeto.Generar(p_il);
            p_il.Emit(OpCodes.Ldfld, campo.builder);
        }

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor)
        {
            // The object must be pushed before the value, since stfld takes the object below the
            // value. The value is converted to the field's type first, so an int stored into an
            // object field is boxed.
            objeto.Generar(p_il);
            p_valor.Generar(p_il);
            Expresion.Convertir(p_il, p_valor.Tipo, Tipo);
            p_il.Emit(OpCodes.Stfld, campo.builder);
        }

        #endregion
    }
}
