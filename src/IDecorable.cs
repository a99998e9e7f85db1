namespace Dalrazo.Bd.Llamadas
{
    /// <summary>
    ///     Un elemento del que se pueden leer atributos.
    /// </summary>
    internal interface IDecorable
    {
        T ObtenerAtributo<T>();
    }
}
