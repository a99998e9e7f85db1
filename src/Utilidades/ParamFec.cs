/*
 * A date parameter for a parameter list, held as DateTime? so that null stands for no date. It can
 * be built only through In, InOut and Out, which fix its direction, and Out is the only one that
 * takes no value. The explicit IParam.Valor gives untyped code the same Valor inherited from
 * Param<DateTime?>.
 */
using System;

namespace Dalrazo.Bd.Llamadas.Utilidades
{
    public class ParamFec : Param<DateTime?>, IParam
    {
        private ParamFec(string p_nombre, DireccionParam p_direccion) : base(p_nombre, p_direccion)
        {
        }

        private ParamFec(string p_nombre, DateTime? p_valor, DireccionParam p_direccion) : base(p_nombre, p_valor, p_direccion)
        {
        }

        public static ParamFec In(string p_nombre, DateTime? p_valor)
        {
            return new ParamFec(p_nombre, p_valor, DireccionParam.In);
        }

        public static ParamFec InOut(string p_nombre, DateTime? p_valor)
        {
            return new ParamFec(p_nombre, p_valor, DireccionParam.In | DireccionParam.Out);
        }

        public static ParamFec Out(string p_nombre)
        {
            return new ParamFec(p_nombre, DireccionParam.Out);
        }

        /// <summary>
        /// The untyped view used by ListaParametros; a value that is not a DateTime or null throws
        /// InvalidCastException.
        /// </summary>
        object IParam.Valor
        {
            get { return Valor; }
            set { Valor = (DateTime?)value; }
        }
    }
}
