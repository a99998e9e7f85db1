using System.Data;
using Dalrazo.Bd.Llamadas.Expresiones;
using Dalrazo.Bd.Llamadas.Sentencias;

namespace Dalrazo.Bd.Llamadas.OleDb.Descriptores
{
    /// <summary>
    ///     Describe un tipo por su DbType, su literal en las trazas y la conversión de ValoresBd que lo lee.
    /// </summary>
    internal class DescriptorOleDb : IDescriptorTipo
    {
        /// <summary>
        ///     El tamaño de un texto de salida, el mayor de un VARCHAR2.
        /// </summary>
        private const int tamañoTexto = 4000;

        private readonly DbType tipoBd;
        private readonly string conversionNet;

        #region Propiedades

        public string FormatoLiteral { get; private set; }

        #endregion
        #region Constructores

        public DescriptorOleDb(DbType p_tipoBd, string p_formatoLiteral, string p_conversionNet)
        {
            tipoBd = p_tipoBd;
            FormatoLiteral = p_formatoLiteral;
            conversionNet = p_conversionNet;
        }

        #endregion
        #region Métodos de Instancia

        public IExpresion ComoValorBd(IExpresion p_valor)
        {
            return Expresion.Llamada("ComoValorBd", typeof(ValoresBd), p_valor);
        }

        public IExpresion ComoValorNet(IExpresion p_valorBd)
        {
            return Expresion.Llamada(conversionNet, typeof(ValoresBd), p_valorBd);
        }

        public ISentencia InicializacionParametroBd(Variable p_parametroBd, IParametro p_parametro)
        {
            return Sentencia.LuegoSi(
                Sentencia.Asignacion(Expresion.Propiedad(p_parametroBd, "DbType", typeof(IDataParameter)), Expresion.Entero((int)tipoBd)),
                p_parametro.DeSalida && tipoBd == DbType.String,
                () => Sentencia.Asignacion(Expresion.Propiedad(p_parametroBd, "Size", typeof(IDbDataParameter)), Expresion.Entero(tamañoTexto)));
        }

        #endregion
    }
}
