namespace Dalrazo.Bd.Llamadas.Utilidades
{
    /// <summary>
    ///     Vista sin tipo de un parámetro de una lista de CS_LISPARAM_PKG.
    /// </summary>
    public interface IParam
    {
        string Nombre { get; }

        object Valor { get; set; }

        DireccionParam Direccion { get; }
    }
}
