/*
 * Nullable boolean parameter for ListaParametros. The In, InOut and Out factories set the
 * direction explicitly, while the obsolete constructors fall back on Param's defaults. The
 * explicit IParam.Valor lets ListaParametros handle the value as object; its setter casts, so null
 * stays null and a value of another type throws InvalidCastException.
 */
using System;

namespace Dalrazo.Bd.Llamadas.Utilidades
{
    public class ParamBool : Param<bool?>, IParam
    {
        [Obsolete]
        public ParamBool(string p_nombre) : base(p_nombre)
        {
        }

        [Obsolete]
        public ParamBool(string p_nombre, DireccionParam p_direccion) : base(p_nombre, p_direccion)
        {
        }

        [Obsolete]
        public ParamBool(string p_nombre, bool? p_valor) : base(p_nombre, p_valor)
        {
        }

        [Obsolete]
        public ParamBool(string p_nombre, bool? p_valor, DireccionParam p_direccion) : base(p_nombre, p_valor, p_direccion)
        {
        }

        public static ParamBool In(string p_nombre, bool? p_valor)
        {
            return new ParamBool(p_nombre, p_valor, DireccionParam.In);
        }

        public static ParamBool InOut(string p_nombre, bool? p_valor)
        {
            return new ParamBool(p_nombre, p_valor, DireccionParam.In | DireccionParam.Out);
        }

        /// <summary>
        /// No value is given, so Valor starts as null until the read-back fills it.
        /// </summary>
        public static ParamBool Out(string p_nombre)
        {
            return new ParamBool(p_nombre, DireccionParam.Out);
        }

        object IParam.Valor
        {
            get { return Valor; }
            set { Valor = (bool?)value; }
        }
    }
}
