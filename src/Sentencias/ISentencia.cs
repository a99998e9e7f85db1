/*
 * A statement that emits its own IL into a given generator.
 */
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Sentencias
{
    internal interface ISentencia
    {
        void Generar(ILGenerator p_il);
    }
}
