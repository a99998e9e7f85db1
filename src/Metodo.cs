/*
 * Describes one method of a type being emitted and generates it on request. Generar defines the
 * signature and the named parameters on the given TypeBuilder. It then calls the body callback
 * with a This expression for that type and lets the returned statement tree write the IL.
 * Sobrecarga wraps the definition so that generating it also records it as an override.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas
{
    internal class Metodo : IMetodo
    {
        private readonly string nombre;
        private readonly MethodAttributes atributos;
        /// <summary>
        /// Invoked once per Generar call, after the signature is defined, with the This of the type
        /// being built.
        /// </summary>
        private readonly Func<This, ISentencia> cuerpo;

        #region Propiedades

        public Type Resultado { get; private set; }

        public DefinicionParametroMetodo[] Parametros { get; private set; }

        #endregion
        #region Constructores

        public Metodo(string p_nombre, MethodAttributes p_atributos, Type p_resultado, DefinicionParametroMetodo[] p_parametros, Func<This, ISentencia> p_cuerpo)
        {
            nombre = p_nombre;
            atributos = p_atributos;
            Resultado = p_resultado;
            Parametros = p_parametros;
            cuerpo = p_cuerpo;
        }

        #endregion
        #region Métodos de Instancia

        public MethodBuilder Generar(TypeBuilder p_tipo)
        {
            Type[] parametros = Parametros.Select(p_parametro => p_parametro.Tipo).ToArray();
            var definirMetodo = p_tipo.DefineMethod(nombre, atributos, Resultado, parametros);

            int numParametro = 1;

            foreach (var parametro in Parametros)
            {
                // Positions start at 1 because position 0 of DefineParameter refers to the return
                // value. Each parameter gets In and Out flags from its two booleans.
                definirMetodo.DefineParameter(numParametro,
                                              (parametro.DeEntrada ? ParameterAttributes.In : ParameterAttributes.None) | (parametro.DeSalida ? ParameterAttributes.Out : ParameterAttributes.None),
                                              parametro.Nombre);
                numParametro++;
            }

            ILGenerator il = definirMetodo.GetILGenerator();

            This @this = Expresion.This(p_tipo);

            ISentencia sentencias = cuerpo(@this);
            sentencias.Generar(il);
            return definirMetodo;
        }

        public MetodoSobrecargado Sobrecarga(MethodInfo p_info)
        {
            return new MetodoSobrecargado(p_info, this);
        }

        #endregion
    }
}
