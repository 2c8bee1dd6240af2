namespace SATLib
{
    /// <summary>
    /// Command bytes shared by the spooler printers. The printer class fills the sequences of its
    /// own command set; NovaLinha (line feed) is the same for all of them.
    /// </summary>
    public class ComandosEsc
    {
        public const byte ESC = 0x1B;
        public const byte GS = 0x1D;

        public byte[] NovaLinha = new byte[] { 0x0A };

        public byte[] InicializaImpressora;
        public byte[] HabilitaImpressora;
        public byte[] DefineSetComandos;
        public byte[] DefineEspacamentoEntreLinhas;
        public byte[] DefineFonteA;
        public byte[] Guilhotina;

        public byte[] ModoFont1;
        public byte[] ModoFont2;
        public byte[] LigaModoEnfatizado;
        public byte[] LigaModoAlturaDupla;
        public byte[] LigaModoLarguraDupla;
        public byte[] LigaModoSublinhado;
        public byte[] DesligaModo;
        public byte[] CharPagePC860;
        public byte[] CharSetLatinAmerica;

        public byte[] LigaCentralizado;
        public byte[] DesligaCentralizado;
        public byte[] LigaNegrito;
        public byte[] DesligaNegrito;

        public byte[] LigaCondensado;
        public byte[] DesligaCondensado;
    }
}
