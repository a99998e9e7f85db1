/*
 * A method that exposes its result type and parameters and defines itself on a TypeBuilder.
 */
using System;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    internal interface IMetodo
    {
        Type Resultado { get; }

        DefinicionParametroMetodo[] Parametros { get; }

        MethodBuilder Generar(TypeBuilder p_tipo);
    }
}
