/*
 * Nullable decimal parameter for ListaParametros, sent through PON_PARAM_NUM and read through
 * DAME_PARAM_NUM. In, InOut and Out choose the direction explicitly. The obsolete constructors use
 * Param's defaults, so new ParamNum("X", 5) is In|Out. The explicit IParam.Valor setter casts to
 * decimal?, so only a boxed decimal or null is accepted.
 */
using System;

namespace Dalrazo.Bd.Llamadas.Utilidades
{
    public class ParamNum : Param<decimal?>, IParam
    {
        [Obsolete]
        public ParamNum(string p_nombre) : base(p_nombre)
        {
        }

        [Obsolete]
        public ParamNum(string p_nombre, DireccionParam p_direccion) : base(p_nombre, p_direccion)
        {
        }

        [Obsolete]
        public ParamNum(string p_nombre, decimal? p_valor) : base(p_nombre, p_valor)
        {
        }

        [Obsolete]
        public ParamNum(string p_nombre, decimal? p_valor, DireccionParam p_direccion) : base(p_nombre, p_valor, p_direccion)
        {
        }

        public static ParamNum In(string p_nombre, decimal? p_valor)
        {
            return new ParamNum(p_nombre, p_valor, DireccionParam.In);
        }

        public static ParamNum InOut(string p_nombre, decimal? p_valor)
        {
            return new ParamNum(p_nombre, p_valor, DireccionParam.In | DireccionParam.Out);
        }

        /// <summary>
        /// Valor starts as null and is filled only by the read-back after the action returns.
        /// </summary>
        public static ParamNum Out(string p_nombre)
        {
            return new ParamNum(p_nombre, DireccionParam.Out);
        }

        object IParam.Valor
        {
            get { return Valor; }
            set { Valor = (decimal?)value; }
        }
    }
}
