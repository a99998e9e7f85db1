/*
 * Emits a DynamicMethod with the name, return type and parameter types of a given MethodInfo. A
 * callback supplies the statement tree that writes its IL, and the result can be turned into a
 * delegate. The body receives null in place of a This expression, since no type is being built.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas
{
    internal class MetodoDinamico : IDecorable
    {
        private readonly MethodInfo info;
        private readonly Func<This, ISentencia> cuerpo;

        public MetodoDinamico(MethodInfo p_info, Func<This, ISentencia> p_cuerpo)
        {
            info = p_info;
            cuerpo = p_cuerpo;
        }

        public T ObtenerAtributo<T>()
        {
            // With inherit false, only attributes declared on the method itself count. If there
            // are none the result is default(T); if there are several, SingleOrDefault throws.
            return (T)info.GetCustomAttributes(typeof(T), inherit: false).SingleOrDefault();
        }

        public DynamicMethod Generar()
        {
            Type[] parametros = info.GetParameters().Select(p_info => p_info.ParameterType).ToArray();

            // Construir método
            var dynMethod = new DynamicMethod(info.Name, info.ReturnType, parametros, typeof(MetodoDinamico), skipVisibility: false);

            // Definir parámetros
            int numParametro = 1;

            foreach (ParameterInfo parametro in info.GetParameters())
            {
                dynMethod.DefineParameter(numParametro,
                                          (parametro.IsIn ? ParameterAttributes.In : ParameterAttributes.None) | (parametro.IsOut ? ParameterAttributes.Out : ParameterAttributes.None),
                                          parametro.Name);
                numParametro++;
            }

            ILGenerator il = dynMethod.GetILGenerator();

            ISentencia sentencia = cuerpo(null);
            sentencia.Generar(il);
            return dynMethod;
        }

        public Delegate GenerarDelegado(Type p_tipo)
        {
            // p_tipo must be a delegate type whose signature matches the emitted method. Each call
            // emits a new DynamicMethod.
            return Generar().CreateDelegate(p_tipo);
        }
    }
}
