using System;

namespace Dalrazo.Bd.Llamadas
{
    /// <summary>
    ///     Nombre en la base de datos ("PAQUETE.PROCEDIMIENTO") de la rutina que ejecuta un tipo delegado.
    /// </summary>
    [AttributeUsage(AttributeTargets.Delegate, AllowMultiple = false)]
    public class NombreAttribute : Attribute
    {
        #region Propiedades

        public string Nombre { get; private set; }

        #endregion
        #region Constructores

        public NombreAttribute(string p_nombre)
        {
            Nombre = p_nombre;
        }

        #endregion
    }
}
