/*
 * Emits reads and writes of a property through its getter and setter. It works on the object
 * another expression leaves on the stack or, with no object, on a static property.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     Una propiedad de un objeto, o estática cuando no hay objeto.
    /// </summary>
    internal class AccesoPropiedad : IAsignable
    {
        private readonly IExpresion objeto;
        private readonly PropertyInfo propiedad;

        #region Propiedades

        public Type Tipo { get { return propiedad.PropertyType; } }

        #endregion
        #region Constructores

        public AccesoPropiedad(IExpresion p_objeto, PropertyInfo p_propiedad)
        {
            objeto = p_objeto;
            propiedad = p_propiedad;
        }

        #endregion
        #region Métodos de Instancia

        public void Generar(ILGenerator p_il)
        {
            GenerarObjeto(p_il);
            Expresion.GenerarLlamada(p_il, propiedad.GetGetMethod());
        }

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor)
        {
            GenerarObjeto(p_il);
            p_valor.Generar(p_il);
            Expresion.Convertir(p_il, p_valor.Tipo, Tipo);
            // GetSetMethod finds only a public setter; the value has already been converted to the
            // property type.
            Expresion.GenerarLlamada(p_il, propiedad.GetSetMethod());
        }

        private void GenerarObjeto(ILGenerator p_il)
        {
            if (objeto != null)
            {
                objeto.Generar(p_il);
                // Casts the object to the declaring type when needed: a Variable typed
                // IDataParameter used for Size, which IDbDataParameter declares, gets a castclass.
                Expresion.Convertir(p_il, objeto.Tipo, propiedad.DeclaringType);
            }
        }

        #endregion
    }
}
