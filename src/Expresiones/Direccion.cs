/*
 * Direction of a generated call's parameter: in, out, or both.
 */
namespace Dalrazo.Bd.Llamadas.Expresiones
{
    internal enum Direccion
    {
        Entrada,
        Salida,
        EntradaSalida
    }
}
