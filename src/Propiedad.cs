/*
 * Defines a property that has only a getter. Its type and index parameter types come from the
 * getter method; the getter is emitted on the same TypeBuilder and linked to the property with
 * SetGetMethod.
 */
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    internal class Propiedad
    {
        private readonly string nombre;
        private readonly PropertyAttributes atributos;
        private readonly IMetodo metodoGet;

        #region Constructores

        public Propiedad(string p_nombre, PropertyAttributes p_atributos, IMetodo p_metodoGet)
        {
            nombre = p_nombre;
            atributos = p_atributos;
            metodoGet = p_metodoGet;
        }
        #endregion
        #region Métodos de Instancia

        public void Generar(TypeBuilder p_tipo)
        {
            // An empty parameter list gives an ordinary property; any entries become index
            // parameters.
            var parametros = metodoGet.Parametros.Select(p_parametro => p_parametro.Tipo).ToArray();
            var definirPropiedad = p_tipo.DefineProperty(nombre, atributos, metodoGet.Resultado, parametros);
            var definirMetodoGet = metodoGet.Generar(p_tipo);
            definirPropiedad.SetGetMethod(definirMetodoGet);
        }

        #endregion
    }
}
