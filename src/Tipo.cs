/*
 * Gathers the members of one emitted type and creates it. The TypeBuilder is defined in the module
 * as soon as the Tipo is constructed, and members are queued with Insertar. Generar emits the
 * constructors first, then the properties, then the methods. It then calls CreateTypeInfo and
 * hands the finished type to the optional callback, so members must be inserted before Generar
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Llamadas
{
    /// <summary>
    ///     Representa la definición de un tipo generado dinámicamente.
    /// </summary>
    internal class Tipo
    {
        public TypeBuilder builder;
        private readonly Modulo modulo;
        private readonly string nombre;
        private readonly TypeAttributes atributos;
        private readonly System.Type padre;
        private readonly System.Type[] interfaces;

        private readonly List<Campo> campos;
        private readonly List<Constructor> constructores;
        private readonly List<Propiedad> propiedades;
        private readonly List<IMetodo> metodos;
        private readonly System.Action<System.Type> callback;

        #region Constructores

        public Tipo(Modulo p_modulo, string p_nombre, TypeAttributes p_atributos, System.Type p_padre, System.Type[] p_interfaces, System.Action<System.Type> p_callback)
        {
            builder = p_modulo.builder.DefineType(p_nombre, p_atributos, p_padre, p_interfaces);
            modulo = p_modulo;
            nombre = p_nombre;
            atributos = p_atributos;
            padre = p_padre;
            interfaces = p_interfaces;

            campos = new List<Campo>();
            constructores = new List<Constructor>();
            propiedades = new List<Propiedad>();
            metodos = new List<IMetodo>();
            callback = p_callback;
        }

        #endregion
        #region Métodos de Instancia

        /// <summary>
        /// Creates a Campo bound to this Tipo and keeps it in the field list.
        /// </summary>
        public Campo DefinirCampo(string p_nombre, System.Type p_tipoCampo, FieldAttributes p_atributos)
        {
            var campo = new Campo(this, p_nombre, p_tipoCampo, p_atributos);
            campos.Add(campo);
            return campo;
        }

        public void Generar()
        {
            foreach (Constructor constructor in constructores)
            {
                constructor.Generar(builder);
            }

            foreach (Propiedad propiedad in propiedades)
            {
                propiedad.Generar(builder);
            }

            foreach (IMetodo metodo in metodos)
            {
                metodo.Generar(builder);
            }

            // Without a callback the created type is not kept. With one, the callback receives it
            // right after creation, the first point at which it can be instantiated or reflected
            // over.
            if (callback == null)
            {
                builder.CreateTypeInfo();
            }
            else
            {
                System.Type tipo = builder.CreateTypeInfo();
                callback(tipo);
            }
        }

        public void Insertar(Constructor p_constructor)
        {
            constructores.Add(p_constructor);
        }

        public void Insertar(Propiedad p_propiedad)
        {
            propiedades.Add(p_propiedad);
        }

        /// <summary>
        /// The properties are added in enumeration order, after any inserted earlier, and are
        /// generated in that order.
        /// </summary>
        public void Insertar(IEnumerable<Propiedad> p_propiedades)
        {
            propiedades.AddRange(p_propiedades);
        }

        public void Insertar(IMetodo p_metodo)
        {
            metodos.Add(p_metodo);
        }

        #endregion
    }
}
