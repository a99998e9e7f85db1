/*
 * Runs a caller's action against a parameter list identified by a decimal obtained from
 * Cs_lisparam_pkg inside a transaction. Each Ejecutar overload follows one sequence. It gets the
 * identifier from CREA_LISPARAM and sends every parameter whose direction includes In through the
 * PON_PARAM_* call for its class. It then runs the action with the identifier and reads every
 * parameter whose direction includes Out back into its Valor through the matching DAME_PARAM_*
 * call. A finally block passes the identifier to BORRA_LISPARAM. The ConListaParametros extensions
 * forward to the current overloads; the obsolete overloads also pass the transaction to the action
 * and keep the identifier nullable.
 */
using System;
// ReSharper disable InconsistentNaming
using System.Data;
using System.Linq;
using Dalrazo.Bd.Llamadas.Paquetes;

namespace Dalrazo.Bd.Llamadas.Utilidades
{
    /// <summary>
    ///     Utilidades básicas para trabajar con CS_LISPARAM_PKG.
    /// </summary>
    public static class ListaParametros
    {
        #region Delegados

        /// <summary>
        /// Signature used by the obsolete overloads: the action receives the transaction and the
        /// nullable identifier.
        /// </summary>
        public delegate void AccionListaParametros(IDbTransaction transaccion, decimal? listaParametros);

        /// <summary>
        /// Like AccionListaParametros but returning a value, which the obsolete generic Ejecutar
        /// hands back to its caller.
        /// </summary>
        public delegate T FuncListaParametros<out T>(IDbTransaction transaccion, decimal? listaParametros);

        /// <summary>
        ///     Ejecuta una función con un nuevo parámetro lista.
        ///     Ejemplo:ListaParametros.Ejecutar(transaccion, p_listaParametros => Ia_sobre_flujos_a4_pkg.Enviar_Ejecucion_Automatica_Masiva(transaccion, p_listaParametros), listaInstajecutar;
        /// </summary>
        /// <param name="p_listaParametros">El identificador de una lista de parámetros nueva </param>
        /// <typeparam name="T">El resultado de la función a ejecutar</typeparam>
        public delegate T FuncEjecutarNuevaListaParametros<out T>(decimal p_listaParametros);

        /// <summary>
        ///     Ejecuta una acción con un nuevo parámetro lista.
        ///     Ejemplo:ListaParametros.Ejecutar(transaccion, p_listaParametros => Ia_sobre_flujos_a4_pkg.Enviar_Ejecucion_Automatica_Masiva(transaccion, p_listaParametros));
        /// </summary>
        /// <param name="p_listaParametros">El identificador de una lista de parámetros nueva</param>
        public delegate void AccionEjecutarNuevaListaParametros(decimal p_listaParametros);

        #endregion
        #region Métodos de Clase

        /// <summary>
        ///     Ejecuta una acción con una nueva lista de parámetros
        /// </summary>
        /// <param name="p_transaccion">Una transacción de Base de Datos</param>
        /// <param name="p_accion">Una acción que recibe una <see cref="IDbTransaction"/> y un identificador de lista de parámetros</param>
        /// <param name="p_parametros">Opcional. Una serie de parámetros de Entrada/Salida</param>
        public static void ConListaParametros(this IDbTransaction p_transaccion, AccionEjecutarNuevaListaParametros p_accion, params IParam[] p_parametros)
        {
            // transaccion.ConListaParametros(id => ..., ParamNum.In("X", 1)) behaves exactly like
            // Ejecutar with the same arguments.
            Ejecutar(p_transaccion, p_accion, p_parametros);
        }

        /// <summary>
        ///     Ejecuta una acción con una nueva lista de parámetros.
        /// </summary>
        public static void Ejecutar(IDbTransaction p_transaccion, AccionEjecutarNuevaListaParametros p_accion, params IParam[] p_parametros)
        {
            // If CREA_LISPARAM returns null, .Value throws InvalidOperationException. That happens
            // before the try, so in that case BORRA_LISPARAM is not called.
            decimal listaParametros = Cs_lisparam_pkg.CREA_LISPARAM(p_transaccion).Value;

            try
            {
                // Where is lazy, so the filter runs as the loop enumerates. HasFlag tests only the
                // In bit, so both In and InOut parameters match.
                var parametrosIn = p_parametros.Where(p_parametro => p_parametro.Direccion.HasFlag(DireccionParam.In));

                foreach (var param in parametrosIn)
                {
                    // Classes are tested in this order, and a parameter of any other IParam class
                    // is skipped silently. Valor arrives as object, and each cast unboxes it to
                    // the type that class stores.
                    if (param is ParamNum)
                    {
                        Cs_lisparam_pkg.PON_PARAM_NUM(p_transaccion, listaParametros, param.Nombre, (decimal?)param.Valor);
                    }
                    else if (param is ParamCar)
                    {
                        Cs_lisparam_pkg.PON_PARAM_CAR(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                    }
                    else if (param is ParamFec)
                    {
                        Cs_lisparam_pkg.PON_PARAM_FEC(p_transaccion, listaParametros, param.Nombre, (DateTime?)param.Valor);
                    }
                    else if (param is ParamRowid)
                    {
                        Cs_lisparam_pkg.PON_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                    }
                    else if (param is ParamBool)
                    {
                        Cs_lisparam_pkg.PON_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre, (bool?)param.Valor);
                    }
                }

                // The action runs only after every In value is sent, and Out values are read only
                // if it returns normally. If it throws, the Out parameters keep their earlier
                // Valor and the exception propagates after the finally block.
                p_accion(listaParametros);

                // Out and InOut parameters match here; a parameter with neither flag is never sent
                // and never read back.
                var parametrosOut = p_parametros.Where(p_parametro => p_parametro.Direccion.HasFlag(DireccionParam.Out));

                foreach (var param in parametrosOut)
                {
                    if (param is ParamNum)
                    {
                        // The assignment goes through IParam.Valor, so for ParamNum and ParamBool
                        // the explicit setter casts the value returned to that class's nullable
                        // type.
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_NUM(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamCar)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_CAR(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamFec)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_FEC(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamRowid)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamBool)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre);
                    }
                }
            }
            finally
            {
                // Runs on success and on any exception after the identifier was obtained,
                // including failures while sending or reading parameters.
                Cs_lisparam_pkg.BORRA_LISPARAM(p_transaccion, listaParametros);
            }
        }

        /// <summary>
        /// Same sequence, but the identifier stays decimal? and the action also receives the
        /// transaction.
        /// </summary>
        [Obsolete]
        public static void Ejecutar(IDbTransaction p_transaccion, AccionListaParametros p_accion, params IParam[] p_parametros)
        {
            // There is no .Value here, so a null identifier is passed unchanged to PON_PARAM_*,
            // the action and BORRA_LISPARAM.
            decimal? listaParametros = Cs_lisparam_pkg.CREA_LISPARAM(p_transaccion);

            try
            {
                // The direction is tested inside the loop rather than with Where; the calls still
                // follow array order.
                foreach (var param in p_parametros)
                {
                    if (param.Direccion.HasFlag(DireccionParam.In))
                    {
                        if (param is ParamNum)
                        {
                            Cs_lisparam_pkg.PON_PARAM_NUM(p_transaccion, listaParametros, param.Nombre, (decimal?)param.Valor);
                        }
                        else if (param is ParamCar)
                        {
                            Cs_lisparam_pkg.PON_PARAM_CAR(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                        }
                        else if (param is ParamFec)
                        {
                            Cs_lisparam_pkg.PON_PARAM_FEC(p_transaccion, listaParametros, param.Nombre, (DateTime?)param.Valor);
                        }
                        else if (param is ParamRowid)
                        {
                            Cs_lisparam_pkg.PON_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                        }
                        else if (param is ParamBool)
                        {
                            Cs_lisparam_pkg.PON_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre, (bool?)param.Valor);
                        }
                    }
                }

                // The action receives the same transaction used for the list calls, together with
                // the identifier as it came back.
                p_accion(p_transaccion, listaParametros);

                foreach (var param in p_parametros)
                {
                    if (param.Direccion.HasFlag(DireccionParam.Out))
                    {
                        if (param is ParamNum)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_NUM(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamCar)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_CAR(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamFec)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_FEC(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamRowid)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamBool)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre);
                        }
                    }
                }
            }
            finally
            {
                // Reached even when CREA_LISPARAM returned null, and is then called with that
                // null.
                Cs_lisparam_pkg.BORRA_LISPARAM(p_transaccion, listaParametros);
            }
        }

        /// <summary>
        ///     Ejecuta una función con una nueva lista de parámetros.
        /// </summary>
        public static T ConListaParametros<T>(this IDbTransaction p_transaccion, FuncEjecutarNuevaListaParametros<T> p_accion, params IParam[] p_parametros)
        {
            // Returns the function's result, but only after the Out values have been read back and
            // cleanup has run.
            return Ejecutar(p_transaccion, p_accion, p_parametros);
        }

        /// <summary>
        ///     Ejecuta una función con una nueva lista de parámetros.
        /// </summary>
        public static T Ejecutar<T>(IDbTransaction p_transaccion, FuncEjecutarNuevaListaParametros<T> p_accion, params IParam[] p_parametros)
        {
            // Declared outside the try so it can be returned after the finally block. The return
            // is reached only when the try completed, so it is always assigned by then.
            T resultado;

            // As in the void overload, a null identifier throws here, before the try.
            decimal listaParametros = Cs_lisparam_pkg.CREA_LISPARAM(p_transaccion).Value;

            try
            {
                var parametrosIn = p_parametros.Where(p_parametro => p_parametro.Direccion.HasFlag(DireccionParam.In));

                foreach (var param in parametrosIn)
                {
                    if (param is ParamNum)
                    {
                        Cs_lisparam_pkg.PON_PARAM_NUM(p_transaccion, listaParametros, param.Nombre, (decimal?)param.Valor);
                    }
                    else if (param is ParamCar)
                    {
                        Cs_lisparam_pkg.PON_PARAM_CAR(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                    }
                    else if (param is ParamFec)
                    {
                        Cs_lisparam_pkg.PON_PARAM_FEC(p_transaccion, listaParametros, param.Nombre, (DateTime?)param.Valor);
                    }
                    else if (param is ParamRowid)
                    {
                        Cs_lisparam_pkg.PON_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                    }
                    else if (param is ParamBool)
                    {
                        Cs_lisparam_pkg.PON_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre, (bool?)param.Valor);
                    }
                }

                // The result is held while Out values are read. If reading fails, it is discarded
                // and the exception propagates instead.
                resultado = p_accion(listaParametros);

                var parametrosOut = p_parametros.Where(p_parametro => p_parametro.Direccion.HasFlag(DireccionParam.Out));

                foreach (var param in parametrosOut)
                {
                    if (param is ParamNum)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_NUM(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamCar)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_CAR(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamFec)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_FEC(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamRowid)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre);
                    }
                    else if (param is ParamBool)
                    {
                        param.Valor = Cs_lisparam_pkg.DAME_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre);
                    }
                }
            }
            finally
            {
                // Runs before the result is returned below, and also when the function or the
                // read-back throws.
                Cs_lisparam_pkg.BORRA_LISPARAM(p_transaccion, listaParametros);
            }

            return resultado;
        }

        /// <summary>
        /// Obsolete generic form: the nullable identifier is passed unchanged, and the function
        /// also receives the transaction.
        /// </summary>
        [Obsolete]
        public static T Ejecutar<T>(IDbTransaction p_transaccion, FuncListaParametros<T> p_accion, params IParam[] p_parametros)
        {
            T resultado;

            // Kept nullable, so a null from CREA_LISPARAM reaches every later call, including
            // BORRA_LISPARAM.
            decimal? listaParametros = Cs_lisparam_pkg.CREA_LISPARAM(p_transaccion);

            try
            {
                foreach (var param in p_parametros)
                {
                    if (param.Direccion.HasFlag(DireccionParam.In))
                    {
                        if (param is ParamNum)
                        {
                            Cs_lisparam_pkg.PON_PARAM_NUM(p_transaccion, listaParametros, param.Nombre, (decimal?)param.Valor);
                        }
                        else if (param is ParamCar)
                        {
                            Cs_lisparam_pkg.PON_PARAM_CAR(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                        }
                        else if (param is ParamFec)
                        {
                            Cs_lisparam_pkg.PON_PARAM_FEC(p_transaccion, listaParametros, param.Nombre, (DateTime?)param.Valor);
                        }
                        else if (param is ParamRowid)
                        {
                            Cs_lisparam_pkg.PON_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre, (string)param.Valor);
                        }
                        else if (param is ParamBool)
                        {
                            Cs_lisparam_pkg.PON_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre, (bool?)param.Valor);
                        }
                    }
                }

                // The function receives the transaction and the possibly null identifier; its
                // return value becomes the method's result.
                resultado = p_accion(p_transaccion, listaParametros);

                // This read-back loop runs only when the function returned; an exception from the
                // function skips it.
                foreach (var param in p_parametros)
                {
                    if (param.Direccion.HasFlag(DireccionParam.Out))
                    {
                        if (param is ParamNum)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_NUM(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamCar)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_CAR(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamFec)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_FEC(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamRowid)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_ROWID(p_transaccion, listaParametros, param.Nombre);
                        }
                        else if (param is ParamBool)
                        {
                            param.Valor = Cs_lisparam_pkg.DAME_PARAM_BOOL(p_transaccion, listaParametros, param.Nombre);
                        }
                    }
                }
            }
            finally
            {
                // Also runs when the function throws, in which case no result is returned.
                Cs_lisparam_pkg.BORRA_LISPARAM(p_transaccion, listaParametros);
            }

            return resultado;
        }

        #endregion
    }
}
