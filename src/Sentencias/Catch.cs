/*
 * Emits one catch clause of an exception block that Sentencia.Try has opened. BeginCatchBlock
 * leaves the caught exception on the stack, and it is stored in the local of a new Variable. The
 * body is then built from that variable and generated.
 */
using System;
using System.Reflection.Emit;
using Dalrazo.Bd.Llamadas.Expresiones;

namespace Dalrazo.Bd.Llamadas.Sentencias
{
    /// <summary>
    ///     Abre el bloque catch del try en curso; su cuerpo recibe la excepción capturada.
    /// </summary>
    internal class Catch : ISentencia
    {
        private readonly Type tipo;
        private readonly Func<IExpresion, ISentencia> cuerpo;

        #region Constructores

        public Catch(Type p_tipo, Func<IExpresion, ISentencia> p_cuerpo)
        {
            tipo = p_tipo;
            cuerpo = p_cuerpo;
        }

        #endregion
        #region Métodos de Instancia

        public void Generar(ILGenerator p_il)
        {
            var v_excepcion = new Variable(tipo);

            p_il.BeginCatchBlock(tipo);
            p_il.Emit(OpCodes.Stloc, v_excepcion.Local(p_il));
            // The body function runs again at each Generar, so every emission builds a fresh body
            // statement.
            cuerpo(v_excepcion).Generar(p_il);
        }

        #endregion
    }
}
