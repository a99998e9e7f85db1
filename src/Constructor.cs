/*
 * Keeps the attributes, calling convention, parameter types and body of a constructor, and defines
 * it on a TypeBuilder only when Generar runs; until then builder is null. Expresion.Instancia
 * reads builder while emitting, so Generar must run before any code that creates the object is
 * emitted.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas
{
    internal class Constructor
    {
        public ConstructorBuilder builder;
        private readonly MethodAttributes atributos;
        private readonly CallingConventions convencion;
        private readonly Func<This, ISentencia> cuerpo;

        #region Propiedades

        public TypeBuilder Tipo { get; private set; }

        public Type[] Parametros { get; private set; }

        #endregion
        #region Constructores

        public Constructor(MethodAttributes p_atributos, CallingConventions p_convencion, TypeBuilder p_tipo, Type[] p_parametros, Func<This, ISentencia> p_cuerpo)
        {
            atributos = p_atributos;
            convencion = p_convencion;
            Tipo = p_tipo;
            Parametros = p_parametros;
            cuerpo = p_cuerpo;
        }

        #endregion
        #region Métodos de Instancia

        /// <summary>
        /// The bodies given by the factories only fill the fields, so the base constructor is
        /// called here, before the body.
        /// </summary>
        public void Generar(TypeBuilder p_tipo)
        {
            builder = p_tipo.DefineConstructor(atributos, convencion, Parametros);

            ILGenerator il = builder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Looks up the base type's parameterless constructor, public or not; if there is none
            // the lookup returns null and this emit fails.
            il.Emit(OpCodes.Call, p_tipo.BaseType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null));

            // The body receives a This expression over the type being built, and its IL follows
            // the base call.
            cuerpo(Expresion.This(p_tipo)).Generar(il);
        }

        #endregion
    }
}
