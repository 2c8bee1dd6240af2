namespace Hardware.Globais
{
    /// <summary>
    /// The reply of the last sale or cancellation that the service ran.
    /// </summary>
    public static class CacheFiscal
    {
        public static string UltimoComandoFiscalRetornado { get; set; }
    }
}
