/*
 * Formats dates and numbers as text, looks up values in "key:value;" lists, matches wildcard
 * patterns through regular expressions, and extends string with length limits in which characters
 * above code 127 count double. Date and number inputs are converted leniently, and most failures
 * produce "" instead of an exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;


namespace GarvoVik
{
    public static class StrFunctions
    {
        /// <summary>
        /// Formats a date as year-MM-dd; unlike DateTimeToPdata the year is not padded, so null
        /// (converted to DateTime.MinValue) gives "1-01-01". Unconvertible input returns "".
        /// </summary>
        public static string PData(object data)
        {
            try
            {
                DateTime dt;
                dt = Convert.ToDateTime(data);
                int ano = dt.Year;
                int mes = dt.Month;
                int dia = dt.Day;
                return string.Format("{0}-{1}-{2}", ano.ToString(), Zerar(mes.ToString(), 2, "0"), Zerar(dia.ToString(), 2, "0"));
            }
            catch (Exception)
            {
                return "";
            }
        }
        public static string GData(object data) { return GData(data, ""); }
        /// <summary>
        /// An empty or blank fmt gives the current culture's short date; otherwise fmt is used as a
        /// DateTime format string. A null fmt or an unconvertible value returns "".
        /// </summary>
        public static string GData(object data, string fmt)
        {
            try
            {
                DateTime dt;

                if (fmt.Trim().Length > 0)
                {
                    dt = Convert.ToDateTime(data);
                    return dt.ToString(fmt);
                }
                else
                {
                    dt = Convert.ToDateTime(data);
                    return dt.ToShortDateString();
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Rounds half to even before formatting, so 0.125 with 2 places gives 0.12, then applies
        /// "N" with the current culture's group and decimal separators.
        /// </summary>
        public static string FDNum(object valor, int casasdec) { double value = NumericFunctions.To_double(valor); value = Math.Round(value, casasdec, MidpointRounding.ToEven); return value.ToString("N" + casasdec.ToString()); }
        /// <summary>
        /// Uses caller-supplied separators: FDNum(1234567.891, 2, ".", ",") gives "1.234.567,89".
        /// The precision in "N" overrides NumberDecimalDigits, and negative numbers get a leading
        /// "-". casadec must be within 0 to 15 for Math.Round.
        /// </summary>
        public static string FDNum(object valor, int casadec, string sepmil, string sepdec)
        {
            NumberFormatInfo ninfo = new NumberFormatInfo();
            ninfo.NegativeSign = "-";
            ninfo.NumberDecimalDigits = 12;
            ninfo.NumberDecimalSeparator = sepdec;
            ninfo.NumberNegativePattern = 1;
            ninfo.NumberGroupSeparator = sepmil;
            ninfo.NumberGroupSizes = new int[] { 3 };
            double value = NumericFunctions.To_double(valor);
            value = Math.Round(value, casadec, MidpointRounding.ToEven);
            string strRet = value.ToString("N" + casadec.ToString(), ninfo);
            return strRet;
        }
        /// <summary>
        /// Two-digit keys in the layout read by Esel_Chave: Esel_Chave("03", Lista_Meses) gives
        /// "Março".
        /// </summary>
        public static string Lista_Meses = "01:Janeiro;02:Fevereiro;03:Março;04:Abril;05:Maio;06:Junho;07:Julho;08:Agosto;09:Setembro;10:Outubro;11:Novembro;12:Dezembro;";
        
        /// <summary>
        /// Same mapping as MainMod.Meses: an out-of-range month gives "", and the three-letter cut
        /// then throws when completo is false.
        /// </summary>
        public static string Meses(int mes, Boolean completo)
        {
            string r = "";
            if (mes == 1) { r = "Janeiro"; }
            else if (mes == 2) { r = "Fevereiro"; }
            if (mes == 3) { r = "Março"; }
            if (mes == 4) { r = "Abril"; }
            if (mes == 5) { r = "Maio"; }
            if (mes == 6) { r = "Junho"; }
            if (mes == 7) { r = "Julho"; }
            if (mes == 8) { r = "Agosto"; }
            if (mes == 9) { r = "Setembro"; }
            if (mes == 10) { r = "Outubro"; }
            if (mes == 11) { r = "Novembro"; }
            if (mes == 12) { r = "Dezembro"; }
            if (!completo) r = r.Substring(0, 3);
            return r;
        }
        /// <summary>
        /// Pads with "0" on the left, so Zerar("5", 2) gives "05".
        /// </summary>
        public static string Zerar(String strZerar, int intComp) { return Zerar(strZerar, intComp, "0"); }
        public static string Zerar(string strZerar, int intComp, string chr)
        {
            StringBuilder sb = new StringBuilder();
            if (strZerar.Length >= intComp) { return strZerar; }
            else
            {
                int zerar = intComp - strZerar.Length;
                sb.Insert(0, chr, zerar);
                sb.Append(strZerar);
                return sb.ToString();
            }
        }
        #region Esel

        /// <summary>
        /// Splits the list on ';' and each entry on ':', dropping empty pieces, and returns the
        /// part after ':' of the first entry whose key matches exactly. A value containing ':' is
        /// cut at it, and an entry without a value makes the indexer throw, which ends the search
        /// and returns "".
        /// </summary>
        public static string Esel_Chave(string chave, string lista)
        {
            String retorno = "";
            String[] parametros_com_chaves = new String[] { ";" };
            String[] chaves = lista.Split(parametros_com_chaves, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                for (int i = 0; i < chaves.GetLength(0); i++)
                {
                    String[] parametros_chave = new String[] { ":" };
                    String[] m1 = chaves[i].Split(parametros_chave, StringSplitOptions.RemoveEmptyEntries);
                    if (chave == m1[0])
                    {
                        retorno = m1[1];
                        break;
                    }
                }
            }
            catch (Exception) { retorno = ""; }
            return retorno;
        }
        #endregion
        /// <summary>
        /// Regex.Escape turns '?' into "\?" and '*' into "\*", which are then replaced by "." and
        /// ".*"; the anchors force a full match, so "a*.txt" becomes "^a.*\.txt$".
        /// </summary>
        public static string WildCardToRegular(string value)
        {
            return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
        }
        /// <summary>
        /// Matching is case-sensitive and must cover the whole value.
        /// </summary>
        public static bool MatchString(string value, string wildcard)
        {
            return Regex.IsMatch(value, WildCardToRegular(wildcard));
        }
    }
    public static class StringExt
    {
        /// <summary>
        /// Truncates to at most count characters; shorter strings are returned as is.
        /// </summary>
        public static string Max(this string @this, int count)
        {
            if (@this.Length <= count)
            {
                return @this;
            }
            return @this.Substring(0, count);
        }
        /// <summary>
        /// Counts width with every character above code 127 counting 2 and others 1; "ação" gives 1
        /// + 2 + 2 + 1 = 6.
        /// </summary>
        public static Int32 ContaEsp(this string @this)
        {
            Int32 r = 0;
            foreach (char x in @this)
            {
                if (x > 127)
                {
                    r = r + 2;
                }
                else
                {
                    r++;
                }
            }
            return r;
        }
        /// <summary>
        /// Removes characters from the end until ContaEsp fits max; "ação" with max 4 becomes "açã"
        /// (5) and then "aç" (3). max must not be negative, or the loop reaches an empty string and
        /// Substring throws.
        /// </summary>
        public static string EspremeChrEsp(this string @this, int max)
        {
            string retorno = @this;
            while (ContaEsp(retorno) > max)
            {
                retorno = retorno.Substring(0, retorno.Length - 1);
            }
            return retorno;
        }
    }
    /// <summary>
    /// Members carry fixed numbers 0 to 3, so casts to and from int keep their meaning.
    /// </summary>
    public enum ColumnType : int
    {
        colString = 0,
        colValor = 1,
        colDateTime = 2,
        colDefValues = 3

    }

}
