/*
 * Emits reads and writes of an argument of the method being generated, by its index. For a by-ref
 * type, Tipo is the element type and the argument holds an address. Reads then dereference with
 * ldobj and writes store through it with stobj; otherwise ldarg and starg act on the argument
 * directly. ParametroTransaccion fixes argument 0 as the input IDbTransaction.
 */
using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     Un argumento del método que se genera. Uno por referencia se lee y se escribe a través de su dirección.
    /// </summary>
    internal class Parametro : IParametro, IAsignable
    {
        private readonly short argumento;
        private readonly bool porReferencia;

        #region Propiedades

        public Type Tipo { get; private set; }

        public string Nombre { get; private set; }

        public Direccion Direccion { get; private set; }

        public bool DeEntrada { get { return Direccion == Direccion.Entrada; } }

        /// <summary>
        /// True for both Salida and EntradaSalida, so a ref parameter is also output.
        /// </summary>
        public bool DeSalida { get { return Direccion != Direccion.Entrada; } }

        public bool DeEntradaSalida { get { return Direccion == Direccion.EntradaSalida; } }

        #endregion
        #region Constructores

        public Parametro(int p_argumento, string p_nombre, Type p_tipo, Direccion p_direccion)
        {
            // ldarg and starg are emitted with this short operand, so the int index is narrowed
            // here.
            argumento = (short)p_argumento;
            porReferencia = p_tipo.IsByRef;
            // For example, decimal?& gives Tipo decimal?, the type that ldobj and stobj use.
            Tipo = porReferencia ? p_tipo.GetElementType() : p_tipo;
            Nombre = p_nombre;
            Direccion = p_direccion;
        }

        #endregion
        #region Métodos de Instancia

        public void Generar(ILGenerator p_il)
        {
            p_il.Emit(OpCodes.Ldarg, argumento);
            if (porReferencia)
            {
                p_il.Emit(OpCodes.Ldobj, Tipo);
            }
        }

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor)
        {
            if (porReferencia)
            {
                // For stobj the address must sit under the value, so it is pushed before the value
                // is generated.
                p_il.Emit(OpCodes.Ldarg, argumento);
            }
            p_valor.Generar(p_il);
            Expresion.Convertir(p_il, p_valor.Tipo, Tipo);
            if (porReferencia)
            {
                p_il.Emit(OpCodes.Stobj, Tipo);
            }
            else
            {
                p_il.Emit(OpCodes.Starg, argumento);
            }
        }

        #endregion
    }

    /// <summary>
    ///     El argumento 0 del método dinámico: la transacción.
    /// </summary>
    internal class ParametroTransaccion : Parametro
    {
        public ParametroTransaccion() : base(0, "p_transaccion", typeof(System.Data.IDbTransaction), Direccion.Entrada)
        {
        }
    }
}
