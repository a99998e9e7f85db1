/*
 * Builds the expression objects that emit IL. Each factory returns an IExpresion, mostly an
 * ExpresionSimple around a lambda, that pushes one typed value, and these compose into calls,
 * object creation, arrays and comparisons. Reflection lookups run when an expression is built, but
 * IL is emitted only when Generar is called later. A method with no match therefore throws at
 * build time, while a missing constructor fails only when emitting. Convertir is shared by the
 * composing factories and by the assignable expressions to box, unbox or cast each value to the
 * type its consumer expects.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas.Expresiones
{
    internal static class Expresion
    {
        /// <summary>
        /// Typed as object: converting it to a reference type emits castclass, which lets null
        /// through.
        /// </summary>
        public static readonly IExpresion Nulo = new ExpresionSimple(typeof(object), p_il => p_il.Emit(OpCodes.Ldnull));

        #region Métodos de Clase

        public static This This(TypeBuilder p_tipo)
        {
            return new This(p_tipo);
        }

        /// <summary>
        ///     El argumento de la posición del parámetro, como en un método estático.
        /// </summary>
        public static IParametro Parametro(ParameterInfo p_info)
        {
            // Uses the parameter's own position as the argument index, which matches a static
            // method where argument 0 is the first parameter.
            return Parametro(p_info, p_info.Position);
        }

        /// <summary>
        ///     Un parámetro ref es de entrada y salida, uno out sólo de salida, y el valor de retorno también de salida.
        /// </summary>
        public static IParametro Parametro(ParameterInfo p_info, int p_argumento)
        {
            Direccion v_direccion;
            // Position is -1 for a return value, so a return value counts as output, like an out
            // parameter.
            if (p_info.Position < 0 || (p_info.ParameterType.IsByRef && p_info.IsOut))
            {
                v_direccion = Direccion.Salida;
            }
            else
            {
                // A by-ref parameter that is not out is ref, so it is both input and output;
                // anything else is input only.
                v_direccion = p_info.ParameterType.IsByRef ? Direccion.EntradaSalida : Direccion.Entrada;
            }
            return new Parametro(p_argumento, p_info.Name, p_info.ParameterType, v_direccion);
        }

        public static IParametro Parametro(int p_argumento, string p_nombre, Type p_tipo, Direccion p_direccion, IDecorable p_decorable = null)
        {
            return new Parametro(p_argumento, p_nombre, p_tipo, p_direccion);
        }

        public static IExpresion Campo(IExpresion p_objeto, Campo p_campo)
        {
            return new AccesoCampo(p_objeto, p_campo);
        }

        public static IExpresion Propiedad(IExpresion p_objeto, string p_nombre, Type p_declarante)
        {
            // GetProperty with a name alone searches the public instance and static properties of
            // the declaring type.
            return new AccesoPropiedad(p_objeto, p_declarante.GetProperty(p_nombre));
        }

        public static IExpresion Propiedad(string p_nombre, Type p_declarante)
        {
            return new AccesoPropiedad(null, p_declarante.GetProperty(p_nombre, BindingFlags.Public | BindingFlags.Static));
        }

        /// <summary>
        ///     La sobrecarga se elige por los tipos de los argumentos, como en C#.
        /// </summary>
        public static IExpresion Llamada(IExpresion p_objeto, string p_nombre, Type p_declarante, params IExpresion[] p_argumentos)
        {
            // If no method matches, GetMethod returns null, and reading ReturnType on the next
            // line throws while the expression is built, before any IL is emitted.
            MethodInfo v_metodo = p_declarante.GetMethod(p_nombre, BindingFlags.Public | BindingFlags.Instance, null, Tipos(p_argumentos), null);
            return new ExpresionSimple(v_metodo.ReturnType, p_il =>
            {
                p_objeto.Generar(p_il);
                // The instance is pushed and cast to the declaring type before the arguments, as
                // callvirt expects the instance first.
                Convertir(p_il, p_objeto.Tipo, p_declarante);
                GenerarArgumentos(p_il, p_argumentos, v_metodo.GetParameters().Select(p_parametro => p_parametro.ParameterType).ToArray());
                GenerarLlamada(p_il, v_metodo);
            });
        }

        public static IExpresion Llamada(string p_nombre, Type p_declarante, params IExpresion[] p_argumentos)
        {
            MethodInfo v_metodo = p_declarante.GetMethod(p_nombre, BindingFlags.Public | BindingFlags.Static, null, Tipos(p_argumentos), null);
            return new ExpresionSimple(v_metodo.ReturnType, p_il =>
            {
                GenerarArgumentos(p_il, p_argumentos, v_metodo.GetParameters().Select(p_parametro => p_parametro.ParameterType).ToArray());
                GenerarLlamada(p_il, v_metodo);
            });
        }

        public static IExpresion Instancia(Type p_tipo, params IExpresion[] p_argumentos)
        {
            // Non-public constructors are included; a missing match fails only when this IL is
            // emitted, on GetParameters.
            ConstructorInfo v_constructor = p_tipo.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Tipos(p_argumentos), null);
            return new ExpresionSimple(p_tipo, p_il =>
            {
                GenerarArgumentos(p_il, p_argumentos, v_constructor.GetParameters().Select(p_parametro => p_parametro.ParameterType).ToArray());
                p_il.Emit(OpCodes.Newobj, v_constructor);
            });
        }

        /// <summary>
        ///     Crea un objeto desde un método del mismo tipo, cuyo constructor ya está generado.
        /// </summary>
        public static IExpresion Instancia(Constructor p_constructor, params IExpresion[] p_argumentos)
        {
            return new ExpresionSimple(p_constructor.Tipo, p_il =>
            {
                GenerarArgumentos(p_il, p_argumentos, p_constructor.Parametros);
                // builder is read when this IL is emitted, not when the expression is built, so
                // the Constructor only has to be generated by then.
                p_il.Emit(OpCodes.Newobj, p_constructor.builder);
            });
        }

        public static IExpresion Entero(int p_valor)
        {
            return new ExpresionSimple(typeof(int), p_il => p_il.Emit(OpCodes.Ldc_I4, p_valor));
        }

        public static IExpresion Texto(string p_valor)
        {
            return new ExpresionSimple(typeof(string), p_il => p_il.Emit(OpCodes.Ldstr, p_valor));
        }

        public static IExpresion Array<T>(params IExpresion[] p_elementos)
        {
            return new ExpresionSimple(typeof(T[]), p_il =>
            {
                // Emits the length and newarr, then for each element dup, index, value and stelem;
                // dup keeps the array on the stack after each store. Two string elements passed to
                // Array<object> give an object[2] with no conversion emitted.
                p_il.Emit(OpCodes.Ldc_I4, p_elementos.Length);
                p_il.Emit(OpCodes.Newarr, typeof(T));
                for (int i = 0; i < p_elementos.Length; i++)
                {
                    p_il.Emit(OpCodes.Dup);
                    p_il.Emit(OpCodes.Ldc_I4, i);
                    p_elementos[i].Generar(p_il);
                    Convertir(p_il, p_elementos[i].Tipo, typeof(T));
                    p_il.Emit(OpCodes.Stelem, typeof(T));
                }
            });
        }

        /// <summary>
        ///     El valor como object: un tipo valor se encajona.
        /// </summary>
        public static IExpresion ComoReferencia(IExpresion p_valor)
        {
            // A decimal? value is boxed here; a string passes through unchanged.
            return new ExpresionSimple(typeof(object), p_il =>
            {
                p_valor.Generar(p_il);
                Convertir(p_il, p_valor.Tipo, typeof(object));
            });
        }

        public static IExpresion ComoValorNet(IExpresion p_valorBd, IDescriptorTipo p_descriptor)
        {
            return p_descriptor.ComoValorNet(p_valorBd);
        }

        public static IExpresion No(IExpresion p_valor)
        {
            return new ExpresionSimple(typeof(bool), p_il =>
            {
                p_valor.Generar(p_il);
                p_il.Emit(OpCodes.Ldc_I4_0);
                // Compares with 0, so 0 becomes 1, while 1 or any other value becomes 0.
                p_il.Emit(OpCodes.Ceq);
            });
        }

        public static IExpresion Igual(IExpresion p_valor1, IExpresion p_valor2)
        {
            return new ExpresionSimple(typeof(bool), p_il =>
            {
                p_valor1.Generar(p_il);
                p_valor2.Generar(p_il);
                // ceq compares the raw values: references compare by identity, not by Equals.
                p_il.Emit(OpCodes.Ceq);
            });
        }

        /// <summary>
        ///     Convierte el valor de la pila: encajona, desencajona o hace el cast cuando los tipos difieren. Dos tipos
        ///     valor, como un entero y una enumeración, comparten su representación.
        /// </summary>
        internal static void Convertir(ILGenerator p_il, Type p_desde, Type p_hacia)
        {
            if (p_desde == p_hacia)
            {
                return;
            }
            // Examples: int to object emits box, object to int emits unbox.any, string to object
            // emits nothing, and object to string emits castclass.
            if (p_desde.IsValueType)
            {
                if (!p_hacia.IsValueType)
                {
                    p_il.Emit(OpCodes.Box, p_desde);
                }
            }
            else if (p_hacia.IsValueType)
            {
                p_il.Emit(OpCodes.Unbox_Any, p_hacia);
            }
            else if (!p_hacia.IsAssignableFrom(p_desde))
            {
                p_il.Emit(OpCodes.Castclass, p_hacia);
            }
        }

        internal static void GenerarLlamada(ILGenerator p_il, MethodInfo p_metodo)
        {
            // Static methods use call; instance methods use callvirt, which also throws on a null
            // instance.
            p_il.Emit(p_metodo.IsStatic ? OpCodes.Call : OpCodes.Callvirt, p_metodo);
        }

        private static void GenerarArgumentos(ILGenerator p_il, IExpresion[] p_argumentos, Type[] p_tipos)
        {
            // Argument i is converted to parameter type i, so p_tipos needs at least as many
            // entries as there are arguments.
            for (int i = 0; i < p_argumentos.Length; i++)
            {
                p_argumentos[i].Generar(p_il);
                Convertir(p_il, p_argumentos[i].Tipo, p_tipos[i]);
            }
        }

        private static Type[] Tipos(IExpresion[] p_expresiones)
        {
            return p_expresiones.Select(p_expresion => p_expresion.Tipo).ToArray();
        }

        #endregion
    }
}
