/*
 * Holds a named value with a direction for parameter list calls. Without an explicit direction, a
 * name alone gives an Out parameter and a name with a value gives In|Out. Valor stays publicly
 * writable so the read-back can store results.
 */
namespace Dalrazo.Bd.Llamadas.Utilidades
{
    public class Param<T>
    {
        public string Nombre { get; private set; }

        public T Valor { get; set; }

        public DireccionParam Direccion { get; private set; }

        public Param(string p_nombre)
        {
            Nombre = p_nombre;
            Direccion = DireccionParam.Out;
        }

        public Param(string p_nombre, DireccionParam p_direccion)
        {
            Nombre = p_nombre;
            Direccion = p_direccion;
        }

        public Param(string p_nombre, T p_valor)
        {
            Nombre = p_nombre;
            Valor = p_valor;
            Direccion = (DireccionParam.In | DireccionParam.Out);
        }

        public Param(string p_nombre, T p_valor, DireccionParam p_direccion)
        {
            Nombre = p_nombre;
            Valor = p_valor;
            Direccion = p_direccion;
        }
    }
}
