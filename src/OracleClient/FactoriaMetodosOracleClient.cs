/*
 * Turns delegate types into callable Oracle database operations by emitting types and method
 * bodies at runtime. A factory closure receives a delegate type and reads its Invoke signature.
 * From it, it builds either a single stored-procedure call or, for IEnumerable<T> results, a
 * generated element class plus a lazy enumerator class in a collectible dynamic assembly. A second
 * factory does the same for SQL text supplied at call time. Every generated call expects an
 * IDbTransaction as its first argument, uses the descriptor dictionary to bind and convert each
 * further argument, and writes its progress to Trace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas.OracleClient
{
  /// <summary>
  /// Holds no state of its own; the descriptor dictionary is passed explicitly through every
  /// builder, and runtime state lives only in the emitted enumerator fields and method locals.
  /// </summary>
  internal static class FactoriaMetodosOracleClient
  {
    /// <summary>
    /// Returns a closure that captures the descriptor dictionary, so each later call with a
    /// delegate type and a configuration builds a new delegate through Crear; nothing is cached in
    /// this class.
    /// </summary>
    public static Func<Type, Funcion.Config, Delegate> CrearFactoria(IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion)
    {
      return (p_tipoDelegado, p_config) => Crear(p_tipos, p_tipoDelegado, p_config, p_tipoConexion);
    }

    /// <summary>
    /// Chooses the generated shape from the delegate's return type. IEnumerable&lt;T&gt; yields a
    /// lazy enumerator over a ref cursor. Any other type, including void, yields one
    /// ExecuteNonQuery call whose result, if any, is read from a ReturnValue parameter.
    /// </summary>
    private static Delegate Crear(IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipoDelegado, Funcion.Config p_config, string p_tipoConexion)
    {
      // A delegate type's Invoke method carries its signature, so its parameters and return type
      // describe the database call to generate.
      var v_especificacionMetodo = p_tipoDelegado.GetMethod("Invoke");
      // The routine name comes from a NombreAttribute on the delegate type when one is present,
      // otherwise from the type's own name; for example a delegate type ObtenerClientes without
      // the attribute calls the routine ObtenerClientes.
      var v_nombreFuncion = ((NombreAttribute)p_tipoDelegado.GetCustomAttributes(typeof(NombreAttribute), false).SingleOrDefault())?.Nombre ?? p_tipoDelegado.Name;
      var v_tipoResultado = v_especificacionMetodo.ReturnType;
      var v_parametros = v_especificacionMetodo.GetParameters();
      MetodoDinamico v_metodoDinamico;

      // Only a constructed IEnumerable<> counts as a result set; List<T> or IEnumerator<T> fall
      // through to the non-query branch, where the return type then needs its own descriptor.
      if (v_tipoResultado.IsGenericType && v_tipoResultado.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        v_metodoDinamico = CrearMetodoEnumerable(p_tipos, v_nombreFuncion, p_tipoDelegado, v_especificacionMetodo, v_tipoResultado, v_parametros, p_config);
      else
        v_metodoDinamico = CrearMetodoNonQuery(p_tipos, v_nombreFuncion, v_especificacionMetodo, v_parametros, p_config);

      // The built method body is turned into an instance of the requested delegate type and handed
      // back to the factory caller.
      return v_metodoDinamico.GenerarDelegado(p_tipoDelegado);
    }

    #region Métodos públicos

    /// <summary>
    /// Same closure pattern as CrearFactoria, but the produced delegates execute SQL text passed at
    /// call time instead of a named stored procedure.
    /// </summary>
    public static Func<Delegate, Type, Funcion.Config, Delegate> CrearFactoriaSql(IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion)
    {
      return (p_sql, p_tipoDelegado, p_config) => CrearSql(p_tipos, p_sql, p_tipoDelegado, p_config, p_tipoConexion);
    }

    /// <summary>
    /// Builds delegates for the SQL-text path; the SQL itself is read at run time from the
    /// generated delegate's second argument.
    /// </summary>
    private static Delegate CrearSql(IDictionary<Type, IDescriptorTipo> p_tipos, Delegate p_sql, Type p_tipoDelegado,Funcion.Config p_config, string p_tipoConexion)
    {
      var v_especificacionMetodo = p_tipoDelegado.GetMethod("Invoke");
      var v_tipoResultado = v_especificacionMetodo.ReturnType;
      var v_parametros = v_especificacionMetodo.GetParameters();
      MetodoDinamico v_metodoDinamico;

      // Only IEnumerable<T> results are accepted here; any other return type is rejected with
      // NotSupportedException before any code is emitted.
      if (v_tipoResultado.IsGenericType && v_tipoResultado.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        v_metodoDinamico = CrearMetodoEnumerableSql(p_tipos,  p_tipoDelegado, v_especificacionMetodo, v_tipoResultado, v_parametros, p_config);
      else
        throw new NotSupportedException();
      return v_metodoDinamico.GenerarDelegado(p_tipoDelegado);
    }

    #endregion

    #region Métodos privados

    /// <summary>
    /// Finds the conversion descriptor for a .NET type. ref and out parameters have by-ref types
    /// such as Int32&amp;, so their element type is used for the lookup. A type missing from the
    /// dictionary makes the indexer throw KeyNotFoundException while code is being built, not when
    /// the generated delegate runs.
    /// </summary>
    private static IDescriptorTipo ObtenerDescriptor(IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipo)
    {
      if (p_tipo.IsByRef)
        p_tipo = p_tipo.GetElementType();

      return p_tipos[p_tipo];
    }

    #region CrearMetodoEnumerable

    /// <summary>
    /// Builds the enumerable path in three nested steps. The element type is defined first, its
    /// callback defines the enumerator type using that element type, and the enumerator's callback
    /// builds the delegate body. That body only constructs an enumerator from the call arguments,
    /// so invoking the delegate touches no database; the procedure runs on the first MoveNext.
    /// </summary>
    private static MetodoDinamico CrearMetodoEnumerable(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Funcion.Config p_config)
    {
      // Each delegate type gets its own dynamic assembly and module named after it; RunAndCollect
      // lets the runtime unload the emitted code once nothing references it.
      var v_ensamblado = new Ensamblado(p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect);
      var v_modulo = v_ensamblado.DefinirModulo(p_tipoDelegado.Name + "_Modulo");
      // Assigned only inside the innermost callback, because the delegate body needs the concrete
      // enumerator type; it stays null until that callback runs.
      MetodoDinamico v_metodoDinamico = null;

      CrearTipoElemento(v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento =>
          CrearTipoEnumerador(p_tipos, v_modulo, p_nombreFuncion, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_config, p_tipoEnumerador =>
          {
            // The first delegate argument is represented by ParametroTransaccion rather than a
            // plain parameter expression. The transaction therefore reaches the enumerator
            // constructor in the same first position it has in the delegate signature, and the
            // remaining arguments follow in declaration order.
            var v_parametroTransaccion = new ParametroTransaccion();
            var v_parametrosDelegado = new IParametro[] { v_parametroTransaccion }.Concat(p_especificacionMetodo.GetParameters().Skip(1).Select(p_info => Expresion.Parametro(p_info))).ToArray();

            v_metodoDinamico = new MetodoDinamico(p_especificacionMetodo,
              p_this => Sentencia.Return(Expresion.Instancia(p_tipoEnumerador, v_parametrosDelegado)));
          }));

      // Generar is called after every type and member has been inserted and before
      // v_metodoDinamico goes back to Crear, which then creates the delegate from it.
      v_ensamblado.Generar();

      return v_metodoDinamico;
    }

    #region CrearTipoEnumerador

    /// <summary>
    /// Defines a sealed public class that is both the IEnumerable&lt;T&gt; and its
    /// IEnumerator&lt;T&gt;. Fields hold the call arguments, a state flag, the current element, and
    /// the command, ref cursor and reader opened by MoveNext. Reset and the non-generic
    /// GetEnumerator throw NotSupportedException. Dispose releases the cursor, then the reader,
    /// then the command, nulling each field so a repeated Dispose skips them, and traces the
    /// closing line.
    /// </summary>
    private static void CrearTipoEnumerador(IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion, Type p_tipoDelegado, ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Funcion.Config p_config, Action<Type> p_callback)
    {
      // Both interfaces are closed over the delegate's result argument; for a result type
      // IEnumerable<IFila> they are IEnumerator<IFila> and IEnumerable<IFila>.
      var v_interfazEnumerador = typeof(IEnumerator<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
      var v_interfazEnumerable = typeof(IEnumerable<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
      var v_interfaces = new[] { v_interfazEnumerador, typeof(IEnumerator), v_interfazEnumerable, typeof(IEnumerable), typeof(IDisposable) };
      // The callback receives the emitted enumerator type; CrearMetodoEnumerable uses it to build
      // the delegate body that instantiates this type.
      var v_enumerador = p_modulo.DefinirTipo(p_tipoDelegado.Name + "_Enumerador", TypeAttributes.AutoClass | TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), v_interfaces, p_callback);
      // One private field per delegate parameter, named after it with a trailing underscore, in
      // signature order. Field 0 therefore holds the transaction, and MoveNext relies on that
      // position.
      var v_campos = p_parametros.Select(p_parametro => v_enumerador.DefinirCampo(p_parametro.Name + "_", p_parametro.ParameterType, System.Reflection.FieldAttributes.Private)).ToArray();
      // State 0 means the procedure has not run yet. MoveNext sets 1 after opening the reader, so
      // later calls only advance it.
      var v_estado = v_enumerador.DefinirCampo("estado_", typeof(int), System.Reflection.FieldAttributes.Private);
      var v_tipoCurrent = p_tipoResultado.GetGenericArguments()[0];
      // current_ is typed as the element interface, so the object-typed and the generic Current
      // getters both return this same field.
      var v_current = v_enumerador.DefinirCampo("current_", v_tipoCurrent, System.Reflection.FieldAttributes.Private);
      var v_comando = v_enumerador.DefinirCampo("command_", typeof(IDbCommand), System.Reflection.FieldAttributes.Private);
      // The field type is resolved by assembly-qualified name at run time, so this file needs no
      // compile-time reference to Oracle.ManagedDataAccess; Type.GetType returns null if that
      // assembly cannot be located.
      var v_oracleRefCursor = v_enumerador.DefinirCampo("oracleRefCursor_", Type.GetType("Oracle.ManagedDataAccess.Types.OracleRefCursor,Oracle.ManagedDataAccess"), System.Reflection.FieldAttributes.Private);
      var v_dataReader = v_enumerador.DefinirCampo("dataReader_", typeof(IDataReader), System.Reflection.FieldAttributes.Private);
      // Copies each argument into its field, then starts in state 0 with every resource field
      // null. Argument indexes are Position + 1 because argument 0 of an instance constructor is
      // the object itself; for example the transaction, at Position 0, is loaded from argument 1.
      var v_constructor = new Constructor(System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig, CallingConventions.Standard, v_enumerador.builder, p_parametros.Select(p_parametro => p_parametro.ParameterType).ToArray(), p_this => 
        Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Nop(),
            p_parametros.Zip(v_campos, (p_parametro, p_campo) => Sentencia.Asignacion(Expresion.Campo(p_this, p_campo), Expresion.Parametro(p_parametro, p_parametro.Position + 1)))),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_estado), Expresion.Entero(0))),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_current), Expresion.Nulo)),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo)),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_oracleRefCursor), Expresion.Nulo)),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo)),
            Sentencia.Return()));

      // The constructor object is kept in v_constructor because the generic GetEnumerator below
      // instantiates the type through it.
      v_enumerador.Insertar(v_constructor);

      // Current { get; }

      v_enumerador.Insertar(new Propiedad("Current", System.Reflection.PropertyAttributes.None,
        new Metodo("get_Current",
          System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.SpecialName,
          typeof(object), DefinicionParametroMetodo.ParametrosVacios,
          p_this => Sentencia.Return(Expresion.Campo(p_this, v_current)))
        .Sobrecarga(typeof(IEnumerator).GetProperty("Current").GetGetMethod())));

      // Reset()

      v_enumerador.Insertar(new Metodo("Reset",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(
          Sentencia.Throw(
            Expresion.Instancia(typeof(NotSupportedException)))
          , Sentencia.Return())));

      // Current { get; }

      v_enumerador.Insertar(new Propiedad("Current", System.Reflection.PropertyAttributes.None,
        new Metodo("get_Current",
          System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.SpecialName | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
          v_tipoCurrent, DefinicionParametroMetodo.ParametrosVacios,
          p_this => Sentencia.Return(Expresion.Campo(p_this, v_current)))
        .Sobrecarga(v_interfazEnumerador.GetProperty("Current").GetGetMethod())));

      // MoveNext()

      CrearMetodo__IEnumerator_MoveNext(p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_oracleRefCursor, v_dataReader, p_config);

      // GetEnumerator()

      v_enumerador.Insertar(new Metodo("GetEnumerator",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(IEnumerator), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(
          Sentencia.Throw(
            Expresion.Instancia(typeof(NotSupportedException)))
          , Sentencia.Return())));

      // Creates a fresh enumerator from the current field values, so the enumerable can be
      // iterated more than once, each time starting at state 0 and running the procedure again.
      // Unlike the non-generic version above, this method implements IEnumerable<T>.GetEnumerator.
      v_enumerador.Insertar(new Metodo("GetEnumerator",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        v_interfazEnumerador, DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Return(Expresion.Instancia(v_constructor, v_campos.Select(p_campo => Expresion.Campo(p_this, p_campo)).ToArray())))
        .Sobrecarga(v_interfazEnumerable.GetMethod("GetEnumerator")));

      // Dispose()

      v_enumerador.Insertar(new Metodo("Dispose",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
          Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_oracleRefCursor), Expresion.Nulo)), Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_oracleRefCursor), "Dispose", typeof(IDisposable)), Sentencia.Asignacion(Expresion.Campo(p_this, v_oracleRefCursor), Expresion.Nulo))),
          Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo)), Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_dataReader), "Dispose", typeof(IDisposable)), Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo)))),
          Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_comando), Expresion.Nulo)), Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_comando), "Dispose", typeof(IDisposable)), Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo)))),
          Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format("<<< {0}()", p_nombreFuncion))))
          , Sentencia.Return())));
    }

    #region CrearMetodo__IEnumerator_MoveNext

    /// <summary>
    /// Emits MoveNext as a two-state machine. In state 0 it creates a stored-procedure command on
    /// the transaction's connection and binds each argument after the transaction. It then appends
    /// an output parameter for the cursor, executes the command and opens a data reader over the
    /// returned ref cursor. Command, cursor and reader are kept in fields for Dispose. Each call
    /// reads one row: false ends the enumeration; otherwise the converted columns build a new
    /// element that becomes Current.
    /// </summary>
    private static void CrearMetodo__IEnumerator_MoveNext(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoResultado, ParameterInfo[] p_parametros, Type p_tipoElemento, Tipo p_enumerador, Campo[] p_campos,
      Campo p_estado, Campo p_current, Campo p_comando, Campo p_oracleRefCursor, Campo p_dataReader, Funcion.Config p_config)
    {
      // These Variables are locals of the emitted MoveNext, not of this builder; values that must
      // survive between calls are copied into the enumerator's fields.
      var v_transaccion = new Variable(typeof(IDbTransaction));
      var v_comando = new Variable(typeof(IDbCommand));
      var v_coleccionParametros = new Variable(typeof(IDataParameterCollection));
      var v_oracleCursor = new Variable(Type.GetType("Oracle.ManagedDataAccess.Types.OracleRefCursor,Oracle.ManagedDataAccess"));
      var v_dataReader = new Variable(typeof(IDataReader));
      var v_crono = new Variable(typeof(Stopwatch));
      // Element properties in reflection order; each one's position decides which reader column it
      // is read from.
      var v_propiedades = p_tipoResultado.GetGenericArguments().SelectMany(p_interfazElemento => p_interfazElemento.GetProperties()).ToArray();
      // Holds the extra output parameter, typed as OracleParameter so its OracleDbType property
      // can be assigned.
      var v_parametroDataReader = new Variable(Type.GetType("Oracle.ManagedDataAccess.Client.OracleParameter,Oracle.ManagedDataAccess"));
      // Pairs every parameter after the transaction with its field, a fresh IDataParameter local
      // and its descriptor. A missing descriptor throws here, before anything is emitted.
      var v_parametros = p_parametros.Skip(1).Zip(p_campos.Skip(1), (p_parametro, p_campo) => new { Parametro = p_parametro, Campo = p_campo, ParametroBd = new Variable(typeof(IDataParameter)), Descriptor = ObtenerDescriptor(p_tipos, p_parametro.ParameterType) }).ToArray();
      // Example: an element interface with properties Id and Nombre gives positions 0 and 1, so
      // reader column 0 feeds Id and column 1 feeds Nombre.
      var v_columnas = v_propiedades.Select((p_propiedad, p_indice) => new { Descriptor = ObtenerDescriptor(p_tipos, p_propiedad.PropertyType), Posicion = p_indice }).ToArray();
      // Receives the result of IDataReader.Read; false makes MoveNext return 0, which the bool
      // return reads as false.
      var v_resultado = new Variable(typeof(bool));

      // The setup runs only while estado_ is 0; later calls just reload the command and reader
      // locals from the fields. The cursor parameter is added after all argument parameters, with
      // a fixed OracleDbType code and Output direction, and its Value after ExecuteNonQuery
      // becomes the ref cursor. The call line is traced either way, plus '>>> Sin trazas' when
      // Traza is off; headers and row values are traced only with Traza. Exceptions from Read are
      // rethrown as DalrazoException with the message and routine name.
      p_enumerador.Insertar(new Metodo("MoveNext",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(bool), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(Sentencia.Luego(Sentencia.LuegoSi(Sentencia.Luego(Sentencia.Luego(
            Sentencia.Si(Expresion.Igual(Expresion.Campo(p_this, p_estado), Expresion.Entero(0)),
              Sentencia.Luego(Sentencia.LuegoSi(Sentencia.LuegoSi(
                Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                  Sentencia.LuegoSi(Sentencia.LuegoSi(Sentencia.LuegoSi(
                    Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                      Sentencia.Asignacion(v_transaccion, Expresion.Campo(p_this, p_campos[0])),
                      Sentencia.Asignacion(v_comando, Expresion.Llamada(Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)), "CreateCommand", typeof(IDbConnection)))),
                      Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Connection", typeof(IDbCommand)), Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)))),
                      Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Transaction", typeof(IDbCommand)), v_transaccion)),
                      Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandType", typeof(IDbCommand)), Expresion.Entero((int)CommandType.StoredProcedure))),
                      Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandText", typeof(IDbCommand)), Expresion.Texto(p_nombreFuncion))),
                      Sentencia.Asignacion(v_coleccionParametros, Expresion.Propiedad(v_comando, "Parameters", typeof(IDbCommand)))),
                      v_parametros.Select(p_parametro => Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                        Sentencia.Asignacion(p_parametro.ParametroBd, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand))),
                        Sentencia.Llamada(v_coleccionParametros, "Add", typeof(IList), p_parametro.ParametroBd)),
                        DescriptorTipo.InicializacionParametroBd(p_parametro.Descriptor, p_parametro.ParametroBd, p_parametro.Parametro)),
                        Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor.ComoValorBd(Expresion.Campo(p_this, p_parametro.Campo)))))),
                      Sentencia.Asignacion(v_parametroDataReader, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand)))),
                      Sentencia.Asignacion(Expresion.Propiedad(v_parametroDataReader, "OracleDbType", Type.GetType("Oracle.ManagedDataAccess.Client.OracleParameter,Oracle.ManagedDataAccess")), Expresion.Entero(121))),
                      Sentencia.Asignacion(Expresion.Propiedad(v_parametroDataReader, "Direction", typeof(IDataParameter)), Expresion.Entero((int)ParameterDirection.Output))),
                      Sentencia.Llamada(v_coleccionParametros, "Add", typeof(IList), v_parametroDataReader)),
                      Sentencia.Asignacion(Expresion.Campo(p_this, p_comando), v_comando)),
                    p_parametros.Skip(1).Any(),
                    () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(string.Format(">>> {0}({1})", p_nombreFuncion, string.Join(", ", p_parametros.Skip(1).Select((parameterInfo, index) => parameterInfo.IsDefined(typeof(OutAttribute), false) ? parameterInfo.Name : string.Format(ObtenerDescriptor(p_tipos, parameterInfo.ParameterType).FormatoLiteral, "{" + index + "}"))))), 
                        Expresion.Array<object>(p_campos.Skip(1).Select(p_campo => Expresion.ComoReferencia(Expresion.Campo(p_this, p_campo))).ToArray())))),
                    !p_parametros.Skip(1).Any(),
                    () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format(">>> {0}()", p_nombreFuncion)))),
                    !p_config.Traza,
                    () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(">>> Sin trazas"))),
                  Sentencia.Llamada(v_comando, "ExecuteNonQuery", typeof(IDbCommand))),
                  Sentencia.Asignacion(v_oracleCursor, Expresion.Propiedad(v_parametroDataReader, "Value", typeof(IDataParameter)))),
                  Sentencia.Asignacion(Expresion.Campo(p_this, p_oracleRefCursor), v_oracleCursor)),
                  Sentencia.Asignacion(v_dataReader, Expresion.Llamada(v_oracleCursor, "GetDataReader", Type.GetType("Oracle.ManagedDataAccess.Types.OracleRefCursor,Oracle.ManagedDataAccess")))),
                  Sentencia.Asignacion(Expresion.Campo(p_this, p_dataReader), v_dataReader)),
                  Sentencia.Asignacion(v_crono, Expresion.Llamada("StartNew", typeof(Stopwatch)))),
                p_config.Traza,
                () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format("    {0}", string.Join("\t", v_propiedades.Select((propertyInfo, index) => propertyInfo.Name)))))),
                p_config.Traza,
                () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format("    {0}", string.Join("\t", v_propiedades.Select((propertyInfo, index) => new string('-', propertyInfo.Name.Length))))))),
                Sentencia.Asignacion(Expresion.Campo(p_this, p_estado), Expresion.Entero(1))),
              Sentencia.Luego(
                Sentencia.Asignacion(v_comando, Expresion.Campo(p_this, p_comando)),
                Sentencia.Asignacion(v_dataReader, Expresion.Campo(p_this, p_dataReader)))),
            Sentencia.Try(
              Sentencia.Asignacion(v_resultado, Expresion.Llamada(Expresion.Campo(p_this, p_dataReader), "Read", typeof(IDataReader))),
              Sentencia.Catch<Exception>(p_excepcion => Sentencia.Throw(Expresion.Instancia(typeof(DalrazoException), Expresion.Propiedad(p_excepcion, "Message", typeof(Exception)), Expresion.Texto(p_nombreFuncion)))))),
            Sentencia.Si(
              Expresion.No(v_resultado),
              Sentencia.Return(Expresion.Entero(0)))),
            p_config.Traza,
            () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(string.Format("    {0}", string.Join("\t", v_propiedades.Select((propertyInfo, index) => "{" + index + "}")))), Expresion.Array<object>(v_propiedades.Select((p_propiedad, p_indice) => Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_indice))).ToArray())))),
            Sentencia.Asignacion(Expresion.Campo(p_this, p_current), Expresion.Instancia(p_tipoElemento, v_columnas.Select(p_propiedad => Expresion.ComoValorNet(Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_propiedad.Posicion)), p_propiedad.Descriptor)).ToArray()))),
          Sentencia.Return(Expresion.Entero(1)))));
    }

    #endregion

    #endregion

    #endregion

    #region CrearMetodoEnumerableSql

    /// <summary>
    /// Same nesting as CrearMetodoEnumerable, but the enumerator runs SQL text. The delegate must
    /// have at least two parameters, the transaction and the SQL string, and this is checked before
    /// any assembly is created.
    /// </summary>
    private static MetodoDinamico CrearMetodoEnumerableSql(IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Funcion.Config p_config)
    {
      if (p_parametros.Length < 2)
        throw new InvalidOperationException("No puede crearse función si no tiene al menos los parámetros transacción y sql de tipo IDbTransaction y string respectivamente");

      // Used only in trace lines; for example a delegate type ConsultaClientes traces as
      // ConsultaClientes_Sql.
      var v_nombreFuncion = $"{p_tipoDelegado.Name}_Sql";
      // Same per-delegate collectible assembly and module naming as the stored-procedure path.
      var v_ensamblado = new Ensamblado(p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect);
      var v_modulo = v_ensamblado.DefinirModulo(p_tipoDelegado.Name + "_Modulo");
      MetodoDinamico v_metodoDinamico = null;
    
      CrearTipoElemento(v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento =>
          CrearTipoEnumeradorSql(p_tipos, v_modulo, v_nombreFuncion, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_config, p_tipoEnumerador =>
          {
            // As in the stored-procedure path, the transaction goes first; the SQL string is just
            // the next ordinary argument and ends up in field 1.
            var v_parametroTransaccion = new ParametroTransaccion();
            var v_parametrosDelegado = new IParametro[] {v_parametroTransaccion}.Concat(p_especificacionMetodo.GetParameters().Skip(1).Select(p_info => Expresion.Parametro(p_info))).ToArray();

            v_metodoDinamico = new MetodoDinamico(p_especificacionMetodo,
              p_this => Sentencia.Return(Expresion.Instancia(p_tipoEnumerador, v_parametrosDelegado)));
          }));

      v_ensamblado.Generar();

      return v_metodoDinamico;
    }

    /// <summary>
    /// Same enumerator layout as CrearTipoEnumerador but without a ref cursor field, since the
    /// reader comes straight from ExecuteReader. Dispose releases the reader, then the command,
    /// before tracing the closing line.
    /// </summary>
    private static void CrearTipoEnumeradorSql(IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion, Type p_tipoDelegado, ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Funcion.Config p_config, Action<Type> p_callback)
    {
      var v_interfazEnumerador = typeof(IEnumerator<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
      var v_interfazEnumerable = typeof(IEnumerable<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
      var v_interfaces = new[] {v_interfazEnumerador, typeof(IEnumerator), v_interfazEnumerable, typeof(IEnumerable), typeof(IDisposable)};
      var v_enumerador = p_modulo.DefinirTipo(p_tipoDelegado.Name + "_Enumerador", TypeAttributes.AutoClass | TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), v_interfaces, p_callback);
      // Field 0 receives the transaction and field 1 the SQL text; MoveNextSql reads both by those
      // positions.
      var v_campos = p_parametros.Select(p_parametro => v_enumerador.DefinirCampo(p_parametro.Name + "_", p_parametro.ParameterType, System.Reflection.FieldAttributes.Private)).ToArray();
      var v_estado = v_enumerador.DefinirCampo("estado_", typeof(int), System.Reflection.FieldAttributes.Private);
      var v_tipoCurrent = p_tipoResultado.GetGenericArguments()[0];
      var v_current = v_enumerador.DefinirCampo("current_", v_tipoCurrent, System.Reflection.FieldAttributes.Private);
      var v_comando = v_enumerador.DefinirCampo("command_", typeof(IDbCommand), System.Reflection.FieldAttributes.Private);
      var v_dataReader = v_enumerador.DefinirCampo("dataReader_", typeof(IDataReader), System.Reflection.FieldAttributes.Private);
      // Same argument shift as the stored-procedure constructor: the parameter at Position p is
      // loaded from argument p + 1.
      var v_constructor = new Constructor(System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig, CallingConventions.Standard, v_enumerador.builder, p_parametros.Select(p_parametro => p_parametro.ParameterType).ToArray(), p_this => Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Nop(),
            p_parametros.Zip(v_campos, (p_parametro, p_campo) => Sentencia.Asignacion(Expresion.Campo(p_this, p_campo), Expresion.Parametro(p_parametro, p_parametro.Position + 1)))),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_estado), Expresion.Entero(0))),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_current), Expresion.Nulo)),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo)),
            Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo)),
            Sentencia.Return()));

      v_enumerador.Insertar(v_constructor);

      // Current { get; }

      v_enumerador.Insertar(new Propiedad("Current", System.Reflection.PropertyAttributes.None,
        new Metodo("get_Current",
          System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.SpecialName,
          typeof(object), DefinicionParametroMetodo.ParametrosVacios,
          p_this => Sentencia.Return(Expresion.Campo(p_this, v_current)))
          .Sobrecarga(typeof(IEnumerator).GetProperty("Current").GetGetMethod())));

      // Reset()

      v_enumerador.Insertar(new Metodo("Reset",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(
          Sentencia.Throw(
            Expresion.Instancia(typeof(NotSupportedException)))
          , Sentencia.Return())));

      // Current { get; }

      v_enumerador.Insertar(new Propiedad("Current", System.Reflection.PropertyAttributes.None,
        new Metodo("get_Current",
          System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.SpecialName | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
          v_tipoCurrent, DefinicionParametroMetodo.ParametrosVacios,
          p_this => Sentencia.Return(Expresion.Campo(p_this, v_current)))
        .Sobrecarga(v_interfazEnumerador.GetProperty("Current").GetGetMethod())));

      // MoveNext()

      CrearMetodo__IEnumerator_MoveNextSql(p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_dataReader);

      // GetEnumerator()

      v_enumerador.Insertar(new Metodo("GetEnumerator",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(IEnumerator), DefinicionParametroMetodo.ParametrosVacios,
          p_this => Sentencia.Luego(
          Sentencia.Throw(
            Expresion.Instancia(typeof(NotSupportedException)))
          , Sentencia.Return())));

      // Rebuilds an enumerator from the stored transaction, SQL and arguments, so a second
      // iteration executes the query again.
      v_enumerador.Insertar(new Metodo("GetEnumerator",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        v_interfazEnumerador, DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Return(Expresion.Instancia(v_constructor, v_campos.Select(p_campo => Expresion.Campo(p_this, p_campo)).ToArray())))
        .Sobrecarga(v_interfazEnumerable.GetMethod("GetEnumerator")));

      // Dispose()

      v_enumerador.Insertar(new Metodo("Dispose",
        System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
          Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo)), Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_dataReader), "Dispose", typeof(IDisposable)), Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))),
          Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_comando), Expresion.Nulo)), Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_comando), "Dispose", typeof(IDisposable)), Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo)))),
          Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format("<<< {0}()", p_nombreFuncion))))
          , Sentencia.Return())));
    }

    /// <summary>
    /// Emits MoveNext for SQL text. In state 0 it builds a Text command on the transaction's
    /// connection and binds each argument after the SQL string under its C# parameter name. It then
    /// passes the command to OleDbCommandExtensions.ConvertNamedParametersToPositionalParameters,
    /// stores it, calls ExecuteReader, stores the reader and sets state 1. The header and row trace
    /// lines here are written without checking any configuration, and Read is called without the
    /// DalrazoException wrapping of the stored-procedure path.
    /// </summary>
    private static void CrearMetodo__IEnumerator_MoveNextSql(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoResultado, ParameterInfo[] p_parametros, Type p_tipoElemento, Tipo p_enumerador, Campo[] p_campos, 
      Campo p_estado, Campo p_current, Campo p_comando, Campo p_dataReader)
    {
      var v_transaccion = new Variable(typeof(IDbTransaction));
      // Loaded from field 1, so the command text is whatever string was passed as the delegate's
      // second argument on that call.
      var v_sql = new Variable(typeof(string));
      var v_comando = new Variable(typeof(IDbCommand));
      var v_coleccionParametros = new Variable(typeof(IDataParameterCollection));
      var v_crono = new Variable(typeof(Stopwatch));
      // Columns map to element properties by position, exactly as in the stored-procedure path.
      var v_propiedades = p_tipoResultado.GetGenericArguments().SelectMany(p_interfazElemento => p_interfazElemento.GetProperties()).ToArray();
      var v_dataReader = new Variable(typeof(IDataReader));
      // v_parametros starts after the transaction, so its first entry is the SQL string; the
      // binding code skips that entry again, so only real query arguments become parameters.
      // Example: (tx, sql, int id, string nombre) binds id and nombre.
      var v_parametros = p_parametros.Skip(1).Zip(p_campos.Skip(1), (p_parametro, p_campo) => new { Parametro = p_parametro, Campo = p_campo, ParametroBd = new Variable(typeof(IDataParameter)), Descriptor = ObtenerDescriptor(p_tipos, p_parametro.ParameterType) }).ToArray();
      var v_resultado = new Variable(typeof(bool));

      // The element is built one of two ways. For IEnumerable<Funcion.IProxyDataRecord> the
      // element type is instantiated with the data reader itself. Otherwise it receives each
      // column converted through the matching property descriptor.
      p_enumerador.Insertar(new Metodo("MoveNext",
                System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot |  System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final,
        typeof(bool), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego(Sentencia.LuegoSi(Sentencia.LuegoSi(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
            Sentencia.Si(Expresion.Igual(Expresion.Campo(p_this, p_estado), Expresion.Entero(0)),
              Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                Sentencia.LuegoSi(Sentencia.LuegoSi(
                  Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                    Sentencia.Asignacion(v_transaccion, Expresion.Campo(p_this, p_campos[0])),
                    Sentencia.Asignacion(v_sql, Expresion.Campo(p_this, p_campos[1]))),
                    Sentencia.Asignacion(v_comando, Expresion.Llamada(Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)), "CreateCommand", typeof(IDbConnection)))),
                    Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Connection", typeof(IDbCommand)), Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)))),
                    Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Transaction", typeof(IDbCommand)), v_transaccion)),
                    Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandType", typeof(IDbCommand)), Expresion.Entero((int)CommandType.Text))),
                    Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandText", typeof(IDbCommand)), v_sql)),
                    Sentencia.Asignacion(v_coleccionParametros, Expresion.Propiedad(v_comando, "Parameters", typeof(IDbCommand)))),
                    v_parametros.Skip(1).Select(p_parametro => 
                      Sentencia.Luego(
                        Sentencia.Luego(
                          Sentencia.Luego(
                            Sentencia.Luego(
                              Sentencia.Asignacion(p_parametro.ParametroBd, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand))),
                              Sentencia.Llamada(v_coleccionParametros, "Add", typeof(IList), p_parametro.ParametroBd)),
                              Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "ParameterName", typeof(IDataParameter)), Expresion.Texto(p_parametro.Parametro.Name))),
                              DescriptorTipo.InicializacionParametroBd(p_parametro.Descriptor, p_parametro.ParametroBd, p_parametro.Parametro)),
                              Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor.ComoValorBd(Expresion.Campo(p_this, p_parametro.Campo)))))),
                    Sentencia.Llamada("ConvertNamedParametersToPositionalParameters", typeof(OleDbCommandExtensions), v_comando)),
                    Sentencia.Asignacion(Expresion.Campo(p_this, p_comando), v_comando)),
                  p_parametros.Skip(1).Any(), 
                  () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(string.Format(">>> {0}({1})", p_nombreFuncion, string.Join(", ", p_parametros.Skip(1).Select((parameterInfo, index) => parameterInfo.IsDefined(typeof(OutAttribute), false) ? parameterInfo.Name : string.Format(ObtenerDescriptor(p_tipos, parameterInfo.ParameterType).FormatoLiteral, "{" + index + "}"))))), 
                    Expresion.Array<object>(p_campos.Skip(1).Select(p_campo => Expresion.ComoReferencia(Expresion.Campo(p_this, p_campo))).ToArray())))),
                  !p_parametros.Skip(1).Any(),
                  () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format(">>> {0}()", p_nombreFuncion)))),
                Sentencia.Asignacion(v_dataReader, Expresion.Llamada(v_comando, "ExecuteReader", typeof(IDbCommand)))),
                Sentencia.Asignacion(Expresion.Campo(p_this, p_dataReader), v_dataReader)),
                Sentencia.Asignacion(v_crono, Expresion.Llamada("StartNew", typeof(Stopwatch)))),
                Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format("    {0}", string.Join("\t", v_propiedades.Select((propertyInfo, index) => propertyInfo.Name)))))),
                Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(string.Format("    {0}", string.Join("\t", v_propiedades.Select((propertyInfo, index) => new string('-', propertyInfo.Name.Length))))))),
                Sentencia.Asignacion(Expresion.Campo(p_this, p_estado), Expresion.Entero(1))),
              Sentencia.Luego(
                Sentencia.Asignacion(v_comando, Expresion.Campo(p_this, p_comando)),
                Sentencia.Asignacion(v_dataReader, Expresion.Campo(p_this, p_dataReader)))),
            Sentencia.Asignacion(v_resultado, Expresion.Llamada(Expresion.Campo(p_this, p_dataReader), "Read", typeof(IDataReader)))),
            Sentencia.Si(Expresion.No(v_resultado),
              Sentencia.Return(Expresion.Entero(0)))),
            Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(string.Format("    {0}", string.Join("\t", v_propiedades.Select((propertyInfo, index) => "{" + index + "}")))), Expresion.Array<object>(v_propiedades.Select((p_propiedad, p_indice) => Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_indice))).ToArray())))),
            p_tipoResultado != typeof(IEnumerable<Funcion.IProxyDataRecord>),
            () =>
            {
              // Built inside the lambda, so descriptor lookups for the element properties happen
              // only when the result is not the proxy record type.
              var v_columnas = v_propiedades.Select((p_propiedad, p_indice) => new { Descriptor = ObtenerDescriptor(p_tipos, p_propiedad.PropertyType), Posicion = p_indice }).ToArray();

              // Column i is converted with ComoValorNet using property i's descriptor, and all
              // values go to the element constructor in property order.
              return Sentencia.Asignacion(Expresion.Campo(p_this, p_current), Expresion.Instancia(p_tipoElemento, v_columnas.Select(p_propiedad => Expresion.ComoValorNet(Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_propiedad.Posicion)), p_propiedad.Descriptor)).ToArray()));
            }),
            p_tipoResultado == typeof(IEnumerable<Funcion.IProxyDataRecord>),
            () => Sentencia.Asignacion(Expresion.Campo(p_this, p_current), Expresion.Instancia(p_tipoElemento, v_dataReader))),
          Sentencia.Return(Expresion.Entero(1)))));
    }

    #endregion

    #region CrearMetodoNonQuery

    /// <summary>
    /// Emits a single stored-procedure call. It traces the call line, starts a stopwatch and
    /// creates a command from the transaction's connection. Inside a try it configures the command,
    /// adds a ReturnValue parameter first for non-void methods, then one named parameter per
    /// argument with its direction and, for input or in-out arguments, its value. After executing
    /// it copies outputs back to out and ref arguments, converts the return value, disposes the
    /// command on success and failure alike, then traces outputs and elapsed time.
    /// </summary>
    private static MetodoDinamico CrearMetodoNonQuery(IDictionary<Type,IDescriptorTipo> p_tipos, string p_nombreFuncion, MethodInfo p_metodo, ParameterInfo[] p_parametros, Funcion.Config p_config)
    {
      var v_transaccion = new ParametroTransaccion();
      // Arguments after the transaction, each with its parameter expression, a fresh
      // IDataParameter local and its descriptor; all lookups happen now, so an unregistered
      // argument type fails while building.
      var v_parametros = p_parametros.Skip(1).Select(p_parametro => new {Parametro = Expresion.Parametro(p_parametro), ParametroBd = new Variable(typeof(IDataParameter)), Descriptor = ObtenerDescriptor(p_tipos, p_parametro.ParameterType)}).ToArray();
      // Out and ref arguments. After execution their database values are written back into the
      // delegate's by-ref arguments and then traced one per line.
      var v_parametrosDeSalida = v_parametros.Where(p_parametro => p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida);
      Variable v_resultado = null;
      IDescriptorTipo v_descriptorResultado = null;
      Variable v_parametroResultado = null;

      // Result variables exist only for non-void delegates; for void ones they stay null, the
      // result branches are left out, and Sentencia.Return receives the null v_resultado.
      if (!p_metodo.ReturnType.Equals(typeof(void)))
      {
        // The return descriptor initialises the ReturnValue parameter from the method's
        // ReturnParameter and later converts that parameter's Value back to the .NET return type.
        v_descriptorResultado = ObtenerDescriptor(p_tipos, p_metodo.ReturnType);
        v_resultado = new Variable(p_metodo.ReturnType);
        v_parametroResultado = new Variable(typeof(IDataParameter));
      }
      
      // The command local is set to null after Dispose on both the success and the failure path.
      var v_comando = new Variable(typeof(IDbCommand));
      var v_coleccionParametros = new Variable(typeof(IDataParameterCollection));
      // The stopwatch starts before the command is created, so the traced elapsed time covers
      // setup, execution and output conversion. On failure the inner catch writes the exception
      // type, message and stack trace plus a '!!! name()' line; the outer catch disposes the
      // command and rethrows, so no elapsed time is traced.
      var v_crono = new Variable(typeof(Stopwatch));
      
      // Trace example, assuming each FormatoLiteral is '{0}': for arguments (int a, out string b,
      // ref int c) of routine P, the call line is '>>> P({0}, b, c:={2})'. The value array holds
      // a, null and c, since an out argument has no input value.
      return new MetodoDinamico(p_metodo, p_this => Sentencia.Luego(Sentencia.LuegoSi(Sentencia.LuegoSi(
          Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
            Sentencia.LuegoSi(Sentencia.LuegoSi(Sentencia.Nop(),
              v_parametros.Any(),
              () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(string.Format(">>> {0}({1})", p_nombreFuncion, string.Join(", ", v_parametros.Select((p_parametro, p_indice) => (p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida) ? p_parametro.Parametro.Nombre + (p_parametro.Parametro.DeEntradaSalida ? ":=" + string.Format(p_parametro.Descriptor.FormatoLiteral, "{" + p_indice + "}") : "") : string.Format(p_parametro.Descriptor.FormatoLiteral, "{" + p_indice + "}"))))), Expresion.Array<object>(v_parametros.Select(p_parametro => (p_parametro.Parametro.DeEntrada || p_parametro.Parametro.DeEntradaSalida) ? p_parametro.Descriptor.ComoValorBd(p_parametro.Parametro) : Expresion.Nulo).ToArray())))),
              !v_parametros.Any(),
              () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto($">>> {p_nombreFuncion}()"))),
            Sentencia.Asignacion(v_crono, Expresion.Llamada("StartNew", typeof(Stopwatch)))),
            Sentencia.Asignacion(v_comando, Expresion.Llamada(Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)), "CreateCommand", typeof(IDbConnection)))),
            Sentencia.Try(Sentencia.Luego(Sentencia.LuegoSi(
              Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.LuegoSi(
                Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                  Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Connection", typeof(IDbCommand)), Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction))),
                  Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Transaction", typeof(IDbCommand)), v_transaccion)),
                  Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandType", typeof(IDbCommand)), Expresion.Entero((int)CommandType.StoredProcedure))),
                  Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandText", typeof(IDbCommand)), Expresion.Texto(p_nombreFuncion))),
                  Sentencia.Asignacion(v_coleccionParametros, Expresion.Propiedad(v_comando, "Parameters", typeof(IDbCommand)))),
                !p_metodo.ReturnType.Equals(typeof(void)),
                () => 
                  Sentencia.Luego(Sentencia.Luego(Sentencia.Luego( 
                    Sentencia.Asignacion(v_parametroResultado, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand))), 
                    Sentencia.Llamada(v_coleccionParametros, "Add", typeof(IList), v_parametroResultado)),
                    DescriptorTipo.InicializacionParametroBd(v_descriptorResultado, v_parametroResultado, p_metodo.ReturnParameter)), 
                    Sentencia.Asignacion(Expresion.Propiedad(v_parametroResultado, "Direction", typeof(IDataParameter)), Expresion.Entero((int)ParameterDirection.ReturnValue)))),
                v_parametros.Select(p_parametro => Sentencia.LuegoSi(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(
                  Sentencia.Asignacion(p_parametro.ParametroBd, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand))),
                  Sentencia.Llamada(v_coleccionParametros, "Add", typeof(IList), p_parametro.ParametroBd)),
                  Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "ParameterName", typeof(IDataParameter)), Expresion.Texto(p_parametro.Parametro.Nombre))),
                  p_parametro.Descriptor.InicializacionParametroBd(p_parametro.ParametroBd, p_parametro.Parametro)),
                  Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Direction", typeof(IDataParameter)), Expresion.Entero((int)ObtenerDireccionParametroBd(p_parametro.Parametro)))),
                  p_parametro.Parametro.DeEntrada || p_parametro.Parametro.DeEntradaSalida, 
                  () => Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor.ComoValorBd(p_parametro.Parametro))))),
                Sentencia.Try(
                  Sentencia.Llamada(v_comando, "ExecuteNonQuery", typeof(IDbCommand)),
                  Sentencia.Catch<Exception>(p_excepcion => Sentencia.Luego(Sentencia.Luego(Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Texto($"Error {{0}} al ejecutar {p_nombreFuncion}:\n{{1}}\n{{2}}"), Expresion.Llamada(p_excepcion, "GetType", typeof(object)), Expresion.Propiedad(p_excepcion, "Message", typeof(Exception)), Expresion.Propiedad(p_excepcion, "StackTrace", typeof(Exception)))),
                    Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto($"!!! {p_nombreFuncion}()"))),
                  Sentencia.Rethrow())))),
                v_parametrosDeSalida.Select(p_parametro => Sentencia.Asignacion(p_parametro.Parametro, Expresion.ComoValorNet(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor)))),
              !p_metodo.ReturnType.Equals(typeof(void)),
              () => Sentencia.Asignacion(v_resultado, Expresion.ComoValorNet(Expresion.Propiedad(v_parametroResultado, "Value", typeof(IDataParameter)), v_descriptorResultado))),
              Sentencia.Catch<Exception>(p_excepcion => Sentencia.Luego(Sentencia.Luego(
                Sentencia.Llamada(v_comando, "Dispose", typeof(IDisposable)),
                Sentencia.Asignacion(v_comando, Expresion.Nulo)),
                Sentencia.Rethrow()))))),
            Sentencia.Llamada(v_comando, "Dispose", typeof(IDisposable))),
            Sentencia.Asignacion(v_comando, Expresion.Nulo)),
            Sentencia.Llamada(v_crono, "Stop", typeof(Stopwatch))),
            v_parametrosDeSalida.Select(p_parametro => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto($"    {p_parametro.Parametro.Nombre} = {string.Format(p_parametro.Descriptor.FormatoLiteral, "{0}")}"), Expresion.Array<object>(Expresion.ComoReferencia(Expresion.ComoValorNet(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor))))))),
            !p_metodo.ReturnType.Equals(typeof(void)),
            () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto($"<<< {p_nombreFuncion}() = {string.Format(v_descriptorResultado.FormatoLiteral, "{0}")}   // Tiempo transcurrido: {{1}}"), Expresion.Array<object>(Expresion.ComoReferencia(Expresion.ComoValorNet(Expresion.Propiedad(v_parametroResultado, "Value", typeof(IDataParameter)), v_descriptorResultado)), Expresion.ComoReferencia(Expresion.Propiedad(v_crono, "Elapsed", typeof(Stopwatch))))))),
            p_metodo.ReturnType.Equals(typeof(void)),
            () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Texto($"<<< {p_nombreFuncion}()   // Tiempo transcurrido: {{0}}"), Expresion.ComoReferencia(Expresion.Propiedad(v_crono, "Elapsed", typeof(Stopwatch)))))),
            Sentencia.Return(v_resultado)));
    }

    /// <summary>
    /// Maps the argument's direction to ADO.NET: Entrada to Input, Salida to Output, and any other
    /// value to InputOutput.
    /// </summary>
    private static ParameterDirection ObtenerDireccionParametroBd(IParametro p_parametro)
    {
      ParameterDirection v_direccion;

      switch (p_parametro.Direccion)
      {
        case Direccion.Entrada:
          v_direccion = ParameterDirection.Input;
          break;
        case Direccion.Salida:
          v_direccion = ParameterDirection.Output;
          break;
        default:
          v_direccion = ParameterDirection.InputOutput;
          break;
      }

      return v_direccion;
    }

    #endregion

    /// <summary>
    /// Defines a sealed, non-public class implementing the result's element interface. It gets one
    /// private field '_' + name per property, a constructor taking the property values in
    /// reflection order, and a getter returning each field. Example: IEnumerable&lt;IFila&gt; where
    /// IFila has int Id and string Nombre yields fields _Id and _Nombre and a constructor (int,
    /// string). The callback receives the emitted type, which the enumerator builders need to
    /// create elements.
    /// </summary>
    private static void CrearTipoElemento(Modulo p_modulo, Type p_tipoDelegado, Type p_tipoResultado, Funcion.Config p_config, Action<Type> p_callback)
    {
      var v_argumentosInterfaz = p_tipoResultado.GetGenericArguments();
      var v_tipoDelegadoElemento = p_modulo.DefinirTipo(p_tipoDelegado.Name + "_Item", TypeAttributes.Sealed, typeof(object), v_argumentosInterfaz, p_callback);
      var v_propiedades = v_argumentosInterfaz.SelectMany(p_tipoElemento => p_tipoElemento.GetProperties()).ToArray();
      // Constructor argument i + 1 is stored in field i, so callers must pass values in the same
      // property order used here and in MoveNext.
      var v_campos = v_propiedades.Select(p_propiedad => v_tipoDelegadoElemento.DefinirCampo("_" + p_propiedad.Name, p_propiedad.PropertyType, System.Reflection.FieldAttributes.Private)).ToArray();
      
      // Constructor

      v_tipoDelegadoElemento.Insertar(new Constructor(System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.RTSpecialName | System.Reflection.MethodAttributes.SpecialName, CallingConventions.HasThis, v_tipoDelegadoElemento.builder,
        v_propiedades.Select(p_propiedad => p_propiedad.PropertyType).ToArray(),
        p_this => Sentencia.Luego(Sentencia.Luego(Sentencia.Nop(), v_campos.Select((p_campo, p_indice) => new { Parametro = Expresion.Parametro(p_indice + 1, p_campo.Nombre, p_campo.Tipo, Direccion.Entrada), Campo = Expresion.Campo(p_this, p_campo) }).Select(p_par => Sentencia.Asignacion(p_par.Campo, p_par.Parametro))), Sentencia.Return())));

      // Propiedades

      v_tipoDelegadoElemento.Insertar(v_propiedades.Zip(v_campos, (p_info, p_campo) => new { Nombre = p_info.Name, Campo = p_campo }).Select(p_par =>
        new Propiedad(p_par.Nombre, System.Reflection.PropertyAttributes.None,
          new Metodo("get_" + p_par.Nombre,
            System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.NewSlot | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.SpecialName,
            p_par.Campo.Tipo, DefinicionParametroMetodo.ParametrosVacios,
            p_this => Sentencia.Return(Expresion.Campo(p_this, p_par.Campo))))));
    }

    #endregion
  }
}
