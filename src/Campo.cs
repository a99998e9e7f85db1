/*
 * Defines a field on an unfinished type as soon as it is constructed, and keeps its name and type
 * beside the FieldBuilder; AccesoCampo uses these for loads, stores and conversions.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    internal class Campo
    {
        public FieldBuilder builder;

        #region Propiedades

        public string Nombre { get; private set; }

        public System.Type Tipo { get; private set; }

        #endregion
        #region Constructores

        public Campo(Tipo p_tipo, string p_nombre, System.Type p_tipoCampo, FieldAttributes p_atributos)
        {
            builder = p_tipo.builder.DefineField(p_nombre, p_tipoCampo, p_atributos);
            Nombre = p_nombre;
            Tipo = p_tipoCampo;
        }

        #endregion
    }
}
