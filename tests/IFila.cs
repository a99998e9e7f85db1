using System;

namespace Dalrazo.Bd.Llamadas.Tests
{
    /// <summary>
    ///     Una fila de un cursor o de una consulta: sus columnas, en el orden de las propiedades.
    /// </summary>
    public interface IFila
    {
        decimal? Id { get; }

        string Nombre { get; }

        DateTime? Alta { get; }

        bool? Activo { get; }
    }
}
