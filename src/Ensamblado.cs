/*
 * Creates a dynamic assembly on construction and keeps every module defined through it; Generar
 * asks each module to generate in the order it was defined.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    internal class Ensamblado
    {
        public AssemblyBuilder builder;
        private readonly List<Modulo> modulos;

        #region Constructores

        public Ensamblado(string p_nombre, AssemblyBuilderAccess p_acceso)
        {
            builder = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(p_nombre), p_acceso);
            modulos = new List<Modulo>();
        }

        #endregion
        #region Métodos de Instancia

        public Modulo DefinirModulo(string p_nombre)
        {
            // The file name adds ".dll" to the module name: "Llamadas" gives "Llamadas.dll".
            var modulo = new Modulo(this, p_nombre + ".dll", p_nombre);
            modulos.Add(modulo);
            return modulo;
        }

        public void Generar()
        {
            foreach (Modulo modulo in modulos)
            {
                modulo.Generar();
            }
        }

        #endregion
    }
}
