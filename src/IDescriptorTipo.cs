using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas
{
    /// <summary>
    ///     Describe cómo viaja un tipo .NET a la base de datos y de vuelta.
    /// </summary>
    internal interface IDescriptorTipo
    {
        /// <summary>
        ///     Formato con un único "{0}" con el que el valor aparece en las trazas.
        /// </summary>
        string FormatoLiteral { get; }

        /// <summary>
        ///     El valor que se asigna a IDataParameter.Value; null pasa a ser DBNull.Value.
        /// </summary>
        IExpresion ComoValorBd(IExpresion p_valor);

        /// <summary>
        ///     El valor .NET de un valor leído de la base de datos; DBNull pasa a ser null.
        /// </summary>
        IExpresion ComoValorNet(IExpresion p_valorBd);

        /// <summary>
        ///     Fija el tipo del parámetro recién creado y, si es de salida, lo que necesite para recibir el valor.
        /// </summary>
        ISentencia InicializacionParametroBd(Variable p_parametroBd, IParametro p_parametro);
    }
}
