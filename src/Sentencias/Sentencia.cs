/*
 * Builds statements as deferred IL emitters: each factory returns a SentenciaSimple whose action
 * writes the statement's opcodes only when Generar is called with an ILGenerator. Statements
 * compose by nesting, so Luego, Si and Try call the Generar of their parts in sequence within one
 * emission. Calls used as statements go through Descartar, so they leave the stack as they found
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Dalrazo.Bd.Llamadas.Expresiones;

namespace Dalrazo.Bd.Llamadas.Sentencias
{
    internal static class Sentencia
    {
        #region Métodos de Clase

        public static ISentencia Nop()
        {
            return new SentenciaSimple(p_il => p_il.Emit(OpCodes.Nop));
        }

        public static ISentencia Luego(ISentencia p_primera, ISentencia p_segunda)
        {
            return new SentenciaSimple(p_il =>
            {
                p_primera.Generar(p_il);
                p_segunda.Generar(p_il);
            });
        }

        public static ISentencia Luego(ISentencia p_primera, IEnumerable<ISentencia> p_siguientes)
        {
            // The sequence is enumerated once, here at construction, so a lazy sequence is not
            // evaluated again at each Generar.
            ISentencia[] v_siguientes = p_siguientes.ToArray();
            return new SentenciaSimple(p_il =>
            {
                p_primera.Generar(p_il);
                foreach (ISentencia v_sentencia in v_siguientes)
                {
                    v_sentencia.Generar(p_il);
                }
            });
        }

        /// <summary>
        ///     La segunda sentencia sólo se construye, y se añade, si se cumple la condición.
        /// </summary>
        public static ISentencia LuegoSi(ISentencia p_primera, bool p_condicion, Func<ISentencia> p_segunda)
        {
            // With a false condition p_segunda is never invoked, and the first statement is
            // returned itself rather than wrapped.
            return p_condicion ? Luego(p_primera, p_segunda()) : p_primera;
        }

        public static ISentencia Asignacion(IExpresion p_destino, IExpresion p_valor)
        {
            // The cast happens at emission, not here: a destination that is not IAsignable fails
            // with InvalidCastException only when Generar runs.
            return new SentenciaSimple(p_il => ((IAsignable)p_destino).GenerarAsignacion(p_il, p_valor));
        }

        public static ISentencia Llamada(IExpresion p_objeto, string p_nombre, Type p_declarante, params IExpresion[] p_argumentos)
        {
            return Descartar(Expresion.Llamada(p_objeto, p_nombre, p_declarante, p_argumentos));
        }

        public static ISentencia Llamada(string p_nombre, Type p_declarante, params IExpresion[] p_argumentos)
        {
            return Descartar(Expresion.Llamada(p_nombre, p_declarante, p_argumentos));
        }

        public static ISentencia Si(IExpresion p_condicion, ISentencia p_entonces)
        {
            return new SentenciaSimple(p_il =>
            {
                Label v_fin = p_il.DefineLabel();
                p_condicion.Generar(p_il);
                // Brfalse jumps when the condition left false, zero or null, which skips the then
                // part.
                p_il.Emit(OpCodes.Brfalse, v_fin);
                p_entonces.Generar(p_il);
                p_il.MarkLabel(v_fin);
            });
        }

        public static ISentencia Si(IExpresion p_condicion, ISentencia p_entonces, ISentencia p_sino)
        {
            return new SentenciaSimple(p_il =>
            {
                Label v_sino = p_il.DefineLabel();
                Label v_fin = p_il.DefineLabel();
                p_condicion.Generar(p_il);
                p_il.Emit(OpCodes.Brfalse, v_sino);
                p_entonces.Generar(p_il);
                // Without this jump, the then branch would fall through into the else branch.
                p_il.Emit(OpCodes.Br, v_fin);
                p_il.MarkLabel(v_sino);
                p_sino.Generar(p_il);
                p_il.MarkLabel(v_fin);
            });
        }

        public static ISentencia Return()
        {
            return Return(null);
        }

        /// <summary>
        ///     Sin valor (null) es el retorno de un método void.
        /// </summary>
        public static ISentencia Return(IExpresion p_valor)
        {
            return new SentenciaSimple(p_il =>
            {
                // Ret needs the stack to hold exactly the return value, or nothing in a void
                // method, so the statements before it must leave nothing behind.
                if (p_valor != null)
                {
                    p_valor.Generar(p_il);
                }
                p_il.Emit(OpCodes.Ret);
            });
        }

        public static ISentencia Throw(IExpresion p_excepcion)
        {
            return new SentenciaSimple(p_il =>
            {
                p_excepcion.Generar(p_il);
                p_il.Emit(OpCodes.Throw);
            });
        }

        public static ISentencia Rethrow()
        {
            // Rethrow is only valid inside a catch handler, so this belongs in the body given to a
            // Catch.
            return new SentenciaSimple(p_il => p_il.Emit(OpCodes.Rethrow));
        }

        /// <summary>
        ///     Los bloques catch siguen al cuerpo; sin ninguno, el cuerpo lleva su propio Catch al final.
        /// </summary>
        public static ISentencia Try(ISentencia p_cuerpo, params Catch[] p_capturas)
        {
            return new SentenciaSimple(p_il =>
            {
                // BeginExceptionBlock opens the try region. Each Catch then calls BeginCatchBlock,
                // which ends the previous region with a leave, and EndExceptionBlock closes the
                // last handler.
                p_il.BeginExceptionBlock();
                p_cuerpo.Generar(p_il);
                foreach (Catch v_captura in p_capturas)
                {
                    v_captura.Generar(p_il);
                }
                p_il.EndExceptionBlock();
            });
        }

        public static Catch Catch<T>(Func<IExpresion, ISentencia> p_cuerpo) where T : Exception
        {
            return new Catch(typeof(T), p_cuerpo);
        }

        /// <summary>
        ///     Un resultado que nadie usa se saca de la pila.
        /// </summary>
        private static ISentencia Descartar(IExpresion p_llamada)
        {
            return new SentenciaSimple(p_il =>
            {
                p_llamada.Generar(p_il);
                // A void call pushes nothing, and any other result is popped so the statement
                // leaves the stack unchanged. For example, a call returning int pushes one value,
                // and Pop removes it.
                if (p_llamada.Tipo != typeof(void))
                {
                    p_il.Emit(OpCodes.Pop);
                }
            });
        }

        #endregion
    }
}
