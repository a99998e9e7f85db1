using System;

namespace Dalrazo.Bd.Llamadas.Utilidades
{
    /// <summary>
    /// These are flags, so In | Out (value 3) marks an in-out parameter.
    /// </summary>
    [Flags]
    public enum DireccionParam
    {
        In = 1,
        Out = 2
    }
}
