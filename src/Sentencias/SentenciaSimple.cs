/*
 * Wraps an IL-emitting action as an ISentencia. Generar just runs that action with the caller's
 * generator, so the same instance can emit again, anew each time.
 */
using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Sentencias
{
    /// <summary>
    ///     Una sentencia dada por el IL que genera.
    /// </summary>
    internal class SentenciaSimple : ISentencia
    {
        private readonly Action<ILGenerator> generar;

        #region Constructores

        public SentenciaSimple(Action<ILGenerator> p_generar)
        {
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
