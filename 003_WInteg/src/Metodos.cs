/*
 * Formats a value as decimal text with a fixed number of places and no group separators. Text is
 * parsed in the current culture first, then the thread culture is set to en-US so the point is the
 * decimal separator.
 */
using System;
using System.Dynamic;
using System.Globalization;

namespace WInteg
{
    public static class Metodos
    {
        public static string toNumeric(this object pValor, int pNumCasasDecimais)
        {
            if (pValor == null)
                return null;
            // A number held as text is read in the culture that wrote it, so the format applies.
            decimal valor;
            if (pValor is string && decimal.TryParse((string)pValor, NumberStyles.Number, CultureInfo.CurrentCulture, out valor))
                pValor = valor;
            // This must follow the parse above, since that parse reads the culture being replaced
            // here.
            CultureInfo newCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
            // For example, 1234.5 with 2 places formats as "1,234.50" and becomes "1234.50". Text
            // that failed to parse ignores the format and only loses its commas.
            return string.Format("{0:N" + pNumCasasDecimais.ToString() + "}", pValor).Replace(",", "");
        }
    }
}
