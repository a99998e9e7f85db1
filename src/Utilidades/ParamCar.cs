/*
 * A string parameter for a parameter list. It can be built only through In, InOut and Out, which
 * fix its direction, and Out is the only one of them that takes no value. The explicit
 * IParam.Valor lets untyped code read and write the same Valor inherited from Param<string>.
 */
namespace Dalrazo.Bd.Llamadas.Utilidades
{
    public class ParamCar : Param<string>, IParam
    {
        private ParamCar(string p_nombre, DireccionParam p_direccion) : base(p_nombre, p_direccion)
        {
        }

        private ParamCar(string p_nombre, string p_valor, DireccionParam p_direccion) : base(p_nombre, p_valor, p_direccion)
        {
        }

        public static ParamCar In(string p_nombre, string p_valor)
        {
            return new ParamCar(p_nombre, p_valor, DireccionParam.In);
        }

        public static ParamCar InOut(string p_nombre, string p_valor)
        {
            return new ParamCar(p_nombre, p_valor, DireccionParam.In | DireccionParam.Out);
        }

        public static ParamCar Out(string p_nombre)
        {
            return new ParamCar(p_nombre, DireccionParam.Out);
        }

        /// <summary>
        /// The untyped view used by ListaParametros; a value that is not a string or null throws
        /// InvalidCastException.
        /// </summary>
        object IParam.Valor
        {
            get { return Valor; }
            set { Valor = (string)value; }
        }
    }
}
