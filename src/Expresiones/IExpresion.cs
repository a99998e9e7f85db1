using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    /// <summary>
    ///     Una expresión de un tipo, que deja su valor en la pila.
    /// </summary>
    internal interface IExpresion
    {
        Type Tipo { get; }

        void Generar(ILGenerator p_il);
    }

    /// <summary>
    ///     Una expresión en la que también se puede guardar un valor: variables, campos, propiedades y parámetros.
    /// </summary>
    internal interface IAsignable : IExpresion
    {
        void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor);
    }
}
