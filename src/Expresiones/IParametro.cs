namespace Dalrazo.Bd.Llamadas.Expresiones
{
    internal interface IParametro : IExpresion
    {
        string Nombre { get; }

        Direccion Direccion { get; }

        /// <summary>
        ///     Sólo entra un valor.
        /// </summary>
        bool DeEntrada { get; }

        /// <summary>
        ///     Vuelve un valor (out o ref).
        /// </summary>
        bool DeSalida { get; }

        /// <summary>
        ///     Entra un valor y vuelve otro (ref).
        /// </summary>
        bool DeEntradaSalida { get; }
    }
}
