/*
 * Builds exceptions for database calls that record the failing function and, when the message
 * starts with a resource key, a text looked up in an assembly's resources. Crear splits the
 * message with Interpretar and derives a resource base name from the function with
 * ObtenerNombreRecurso. It then takes a ResourceManager from a static cache shared by all calls,
 * or creates one, and uses the translated string when one is found. Funcion and Recurso are
 * written to and read from serialization data under the same keys, so they survive a round trip.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Resources;
using System.Runtime.Serialization;

namespace Dalrazo.Bd.Llamadas
{
    /// <summary>
    ///     Representa los errores que se producen durante las operaciones de BD.
    /// </summary>
    [Serializable]
    public class DalrazoException : Exception
    {
        #region Propiedades

        /// <summary>
        ///     Obtiene la función de BD desde la que se ha producido el error.
        /// </summary>
        public string Funcion { get; private set; }

        /// <summary>
        ///     Obtiene el recurso de donde se ha sacado el mensaje personalizado del error.
        /// </summary>
        public string Recurso { get; private set; }

        #endregion
        #region Constructores

        /// <summary>
        /// Recurso stays null on instances built by these constructors; only Crear sets it.
        /// </summary>
        public DalrazoException(string p_mensaje, string p_funcion) : base(p_mensaje)
        {
            Funcion = p_funcion;
        }

        public DalrazoException(string p_mensaje, string p_funcion, Exception p_origen) : base(p_mensaje, p_origen)
        {
            Funcion = p_funcion;
        }

        protected DalrazoException(SerializationInfo p_info, StreamingContext p_contexto) : base(p_info, p_contexto)
        {
            Funcion = p_info.GetString("Funcion");
            Recurso = p_info.GetString("Recurso");
        }

        #endregion
        #region Métodos de Instancia

        public override void GetObjectData(SerializationInfo p_info, StreamingContext p_contexto)
        {
            base.GetObjectData(p_info, p_contexto);
            p_info.AddValue("Funcion", Funcion);
            p_info.AddValue("Recurso", Recurso);
        }

        /// <summary>
        /// The cache is keyed only by the prefix taken from the function name, so a later call with
        /// the same prefix reuses the manager built for whichever assembly came first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ResourceManager> recursos = new ConcurrentDictionary<string, ResourceManager>();

        /// <summary>
        ///     Función interna para crear una excepción nativa a partir de un mensaje de error.
        /// </summary>
        /// <param name="p_mensaje">mensaje con el error</param>
        /// <param name="p_funcion">funcion donde se ha lanzado el error</param>
        /// <param name="p_ensamblado">nombre del ensamblado donde buscar la traducción del error</param>
        /// <returns>Excepción con mensaje traducido</returns>
        public static DalrazoException Crear(string p_mensaje, string p_funcion, Assembly p_ensamblado)
        {
            string recurso;
            string mensaje;

            Interpretar(p_mensaje, out recurso, out mensaje);

            // With no key or no assembly, the parsed text is used as it is. A message such as
            // "#:texto" gives an empty key and also ends here.
            if ((string.IsNullOrEmpty(recurso)) || (p_ensamblado == null))
            {
                return new DalrazoException(mensaje, p_funcion);
            }

            string nombreRecurso = ObtenerNombreRecurso(p_funcion);

            ResourceManager resourceManager;
            if (!recursos.TryGetValue(nombreRecurso, out resourceManager))
            {
                string espacioNombres = p_ensamblado.GetName().Name;
                // For an assembly named Datos and the function "Pkg.Funcion", the base name is
                // "Datos.Pkg".
                resourceManager = new ResourceManager(espacioNombres + "." + nombreRecurso, p_ensamblado);
                // If another thread added the same key first, TryAdd returns false and this call
                // goes on with its own manager.
                recursos.TryAdd(nombreRecurso, resourceManager);
            }
            try
            {
                // A missing resource set raises MissingManifestResourceException, which is
                // swallowed. That case and a null or empty translation both keep the parsed text,
                // so "#CLAVE" with no translation leaves an empty message.
                string mensajeEnriquecido = resourceManager.GetString(recurso);
                if (!string.IsNullOrEmpty(mensajeEnriquecido))
                {
                    mensaje = mensajeEnriquecido;
                }
            }
            catch (MissingManifestResourceException)
            {
            }
            return new DalrazoException(mensaje, p_funcion) { Recurso = recurso };
        }

        /// <summary>
        /// Keeps the text before the first dot: "Pkg.Sub.Fn" gives "Pkg". A name without a dot is
        /// returned whole.
        /// </summary>
        private static string ObtenerNombreRecurso(string p_funcion)
        {
            string nombreRecurso;

            if (p_funcion.Contains("."))
            {
                nombreRecurso = p_funcion.Substring(0, p_funcion.IndexOf('.'));
            }
            else
            {
                nombreRecurso = p_funcion;
            }
            return nombreRecurso;
        }

        /// <summary>
        /// For "#ERR_01:No existe" the colon is at 7, so the key is Substring(1, 6) = "ERR_01" and
        /// the text is "No existe". Only the first colon splits, so "#a:b:c" gives "a" and "b:c".
        /// Without a colon the rest is the key and the text is empty. Null, empty or unprefixed
        /// input is returned unchanged with a null key.
        /// </summary>
        private static void Interpretar(string p_mensajeRecibido, out string p_recurso, out string p_mensaje)
        {
            if (!string.IsNullOrEmpty(p_mensajeRecibido))
            {
                if (p_mensajeRecibido.StartsWith("#"))
                {
                    int posicionFinRecurso = p_mensajeRecibido.IndexOf(':');
                    if (posicionFinRecurso == -1)
                    {
                        p_recurso = p_mensajeRecibido.Substring(1);
                        p_mensaje = "";
                    }
                    else
                    {
                        p_recurso = p_mensajeRecibido.Substring(1, posicionFinRecurso - 1);
                        p_mensaje = p_mensajeRecibido.Substring(posicionFinRecurso + 1);
                    }
                }
                else
                {
                    p_recurso = null;
                    p_mensaje = p_mensajeRecibido;
                }
            }
            else
            {
                p_recurso = null;
                p_mensaje = p_mensajeRecibido;
            }
        }

        #endregion
    }
}
