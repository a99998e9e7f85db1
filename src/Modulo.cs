/*
 * Holds a dynamic module of an Ensamblado and the Tipo definitions made in it. DefinirTipo creates
 * each Tipo, whose TypeBuilder is defined at once, and records it. Generar later emits and creates
 * the types in the order they were defined.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    internal class Modulo
    {
        public ModuleBuilder builder;
        private readonly Ensamblado ensamblado;
        private readonly string nombre;
        private readonly List<Tipo> tipos;

        #region Constructores

        public Modulo(Ensamblado p_ensamblado, string p_nombreFichero, string p_nombre)
        {
            builder = p_ensamblado.builder.DefineDynamicModule(p_nombre);
            ensamblado = p_ensamblado;
            nombre = p_nombre;
            tipos = new List<Tipo>();
        }
        #endregion
        #region Métodos de Instancia

        public Tipo DefinirTipo(string p_nombre, TypeAttributes p_atributos, System.Type p_padre, System.Type[] p_interfaces, System.Action<System.Type> p_callback)
        {
            var tipo = new Tipo(this, p_nombre, p_atributos, p_padre, p_interfaces, p_callback);
            tipos.Add(tipo);
            return tipo;
        }

        public void Generar()
        {
            // Count() is read again on every pass, so a type added to the list while earlier ones
            // are being generated is generated too.
            for (int i = 0; i < tipos.Count(); i++)
            {
                Tipo tipo = tipos[i];
                tipo.Generar();
            }
        }

        #endregion
    }
}
