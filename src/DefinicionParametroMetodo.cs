using System;

namespace Dalrazo.Bd.Llamadas
{
    /// <summary>
    ///     Representa la información de un parámetro de un método.
    /// </summary>
    internal class DefinicionParametroMetodo
    {
        /// <summary>
        /// A shared empty array for methods without parameters, so none need to allocate their own.
        /// </summary>
        public static readonly DefinicionParametroMetodo[] ParametrosVacios = new DefinicionParametroMetodo[0];

        #region Propiedades

        public string Nombre { get; private set; }

        public Type Tipo { get; private set; }

        /// <summary>
        ///     ¿El parámetro desde el punto de vista del método es de entrada?
        /// </summary>
        public bool DeEntrada { get; private set; }

        /// <summary>
        ///     ¿El parámetro desde el punto de vista del método es de salida?
        /// </summary>
        public bool DeSalida { get; private set; }

        #endregion
        #region Constructores

        public DefinicionParametroMetodo(string p_nombre, Type p_tipo, bool p_deEntrada, bool p_deSalida)
        {
            Nombre = p_nombre;
            Tipo = p_tipo;
            DeEntrada = p_deEntrada;
            DeSalida = p_deSalida;
        }
        #endregion
    }
}
