/*
 * Two classes format dates, times and numbers for display using culture rules. Each constructor
 * clones the current culture's format data and copies its separators and patterns into private
 * fields. Each property setter updates one field and then pushes every field back into the clone,
 * so the fields are what count. The formatting methods pass the clone to ToString with a fixed
 * standard format specifier.
 */
using System;
using System.Windows.Forms;

namespace GarvoVik
{
    public class E_DateTimeFormats
    {
        #region Formatos Aceites

        // Argumentos Sadrão para gerar strings de apresentação do Date Time
        // Segundo a Cultura ShortDate, LongDate, LongTime

        private System.Globalization.DateTimeFormatInfo mDateFormat;

        /// <summary>
        /// The four pattern fields below hold patterns with "-" as the date separator and ":" as
        /// the time separator; the real separators live only in mDateSeparator and mTimeSeparator.
        /// </summary>
        private string mDateSeparator = "";
        private string mTimeSeparator = "";
        private string mShortDatePattern = "";
        private string mLongDatePattern = "";
        private string mShortTimePattern = "";
        private string mLongTimePattern = "";

        #endregion

        #region propriedades
        /// <summary>
        /// Separar de Data
        /// </summary>
        public string DateSeparator { get => mDateSeparator; set { mDateSeparator = value; SetDateFormats(); } }
        /// <summary>
        /// Depara de dadta curta. Ex: obter dados String de "2018-08-10"
        /// </summary>
        public string ShortDatePattern { get => mShortDatePattern; set { mShortDatePattern = value; SetDateFormats(); } }
        /// <summary>
        /// Depara de dadta Longa. Ex: obter dados String de "2018-08-10"
        /// </summary>
        public string LongDatePattern { get => mLongDatePattern; set { mLongDatePattern = value; SetDateFormats(); } }
        /// <summary>
        /// Separar das Horas
        /// </summary>
        public string TimeSeparator { get => mTimeSeparator; set { mTimeSeparator = value; SetDateFormats(); } }
        /// <summary>
        /// Depara de Hora Curta. Ex: obter dados String de "12:30"
        /// </summary>
        public string ShortTimePattern { get => mShortTimePattern; set { mShortTimePattern = value; SetDateFormats(); } }
        /// <summary>
        /// Depara de Hora Longa. Ex: obter dados String de "12:30:45"
        /// </summary>
        public string LongTimePattern { get => mLongTimePattern; set { mLongTimePattern = value; SetDateFormats(); } }

        #endregion

        #region Contrutores

        public E_DateTimeFormats()
        {
            // CurrentInfo is read-only, so it is cloned to get an instance that SetDateFormats can
            // change.
            mDateFormat = (System.Globalization.DateTimeFormatInfo)System.Globalization.DateTimeFormatInfo.CurrentInfo.Clone();

            mDateSeparator = mDateFormat.DateSeparator;
            // Example: a culture with "/" and "dd/MM/yyyy" stores "dd-MM-yyyy". Until a setter
            // runs, the clone still holds the culture's own patterns.
            mShortDatePattern = mDateFormat.ShortDatePattern.Replace(mDateSeparator, "-");
            mLongDatePattern = mDateFormat.LongDatePattern.Replace(mDateSeparator, "-");

            mTimeSeparator = mDateFormat.TimeSeparator;
            mShortTimePattern = mDateFormat.ShortTimePattern.Replace(mTimeSeparator, ":");
            mLongTimePattern = mDateFormat.LongTimePattern.Replace(mTimeSeparator, ":");
        }
        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds every separator and pattern from the fields. With "dd-MM-yyyy" and
        /// DateSeparator set to ".", ShortDatePattern becomes "dd.MM.yyyy".
        /// </summary>
        private void SetDateFormats()
        {
            mDateFormat.DateSeparator = mDateSeparator;
            mDateFormat.LongDatePattern = mLongDatePattern.Replace("-", mDateSeparator);
            mDateFormat.ShortDatePattern = mShortDatePattern.Replace("-", mDateSeparator);
            mDateFormat.TimeSeparator = mTimeSeparator;
            mDateFormat.LongTimePattern = mLongTimePattern.Replace(":", mTimeSeparator);
            mDateFormat.ShortTimePattern = mShortTimePattern.Replace(":", mTimeSeparator);
        }

        public string DateTime_ToString(string DateIn, bool Date, bool Time, bool LongTime)
        {
            // The string is parsed with the process's current culture, not with mDateFormat. Input
            // that does not parse gives "" instead of an exception.
            if (DateTime.TryParse(DateIn, out DateTime dt))
            {
                return DateTime_ToString(dt, Date, Time, LongTime);
            }

            return "";
        }

        public string DateTime_ToString(DateTime DateIn, bool Date, bool Time, bool LongTime)
        {
            // If Date and Time are both false, sF stays empty, and DateTime formats an empty
            // specifier like "G". LongTime has no effect when Date is true and Time is false.
            string sF = "";
            if (Date && Time)
            {
                if (LongTime)
                {
                    // "G" is ShortDatePattern followed by LongTimePattern, and "g" is
                    // ShortDatePattern followed by ShortTimePattern.
                    sF = "G";
                }
                else
                {
                    sF = "g";
                }
            }
            else if (Date)
            {
                sF = "d";
            }
            else if (Time)
            {
                if (LongTime)
                {
                    sF = "T";
                }
                else
                {
                    sF = "t";
                }
            }
            // Standard specifiers read their patterns and separators from mDateFormat, so the
            // property values shape the output.
            return DateIn.ToString(sF, mDateFormat);
        }
        #endregion
    }

    public class E_NumberFormats
    {
        #region Formatos aceites

        // Argumentos padrão para gerar strings de apresentação de números
        // Segundo a Cultura actual

        private System.Globalization.NumberFormatInfo mNumberFormat;

        private string mDecimalSeparator = "";
        private string mGroupSeparator = "";
        private string mNegativeSign = "";
        private string mPositiveSign = "";
        private int mDigitsInGrop = 0;
        private int mDecimalDigits = 0;

        #endregion

        #region Properties

        /// <summary>
        /// Separador decimal
        /// </summary>
        public string DecimalSeparator { get => mDecimalSeparator; set { mDecimalSeparator = value; SetNumberFormat(); } }
        /// <summary>
        /// Separador de milhares
        /// </summary>
        public string GroupSeparator { get => mGroupSeparator; set { mGroupSeparator = value; SetNumberFormat(); } }
        /// <summary>
        /// Sinal negativo
        /// </summary>
        public string NegativeSign { get => mNegativeSign; set { mNegativeSign = value; SetNumberFormat(); } }
        /// <summary>
        /// Sinal positivo
        /// </summary>
        public string PositiveSign { get => mPositiveSign; set { mPositiveSign = value; SetNumberFormat(); } }
        /// <summary>
        /// Número de digitos em cada grupo
        /// </summary>
        public int DigitsInGroup { get => mDigitsInGrop; set { mDigitsInGrop = value; SetNumberFormat(); } }
        /// <summary>
        /// Número de casas decimais
        /// </summary>
        public int DecimalDigits { get => mDecimalDigits; set { mDecimalDigits = value; SetNumberFormat(); } }
        #endregion

        #region Objectos

        public E_NumberFormats()
        {
            // This is cloned for the same reason as the date info, because the current culture's
            // NumberFormatInfo is read-only.
            mNumberFormat = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
            mNegativeSign = mNumberFormat.NegativeSign;
            mPositiveSign = mNumberFormat.PositiveSign;
            mDecimalSeparator = mNumberFormat.NumberDecimalSeparator;
            mGroupSeparator = mNumberFormat.NumberGroupSeparator;
            // Only the first group size is kept. A culture with several sizes, such as {3, 2},
            // becomes uniform once any setter calls SetNumberFormat.
            mDigitsInGrop = mNumberFormat.NumberGroupSizes[0];
            mDecimalDigits = mNumberFormat.NumberDecimalDigits;
        }
        #endregion

        #region Methods

        private void SetNumberFormat()
        {
            mNumberFormat.NegativeSign = mNegativeSign;
            mNumberFormat.PositiveSign = mPositiveSign;
            mNumberFormat.NumberDecimalSeparator = mDecimalSeparator;
            mNumberFormat.NumberGroupSeparator = mGroupSeparator;
            // A size of 0 means no grouping. NumberFormatInfo throws if a size is negative or if
            // NumberDecimalDigits is outside 0 to 99.
            mNumberFormat.NumberGroupSizes = new[] { mDigitsInGrop };
            mNumberFormat.NumberDecimalDigits = mDecimalDigits;
        }

        public string Double_ToString(double value)
        {
            // With "n", 1234567.891 using "," for decimals, "." for groups and 2 decimal digits
            // gives "1.234.567,89".
            return value.ToString("n", mNumberFormat);
        }
        public string Decimal_ToString(decimal value)
        {
            return value.ToString("n", mNumberFormat);
        }
        /// <summary>
        /// "n" also pads integers with decimals, so 1234 gives "1,234.00" under "." for decimals,
        /// "," for groups and 2 decimal digits.
        /// </summary>
        public string Int_ToString(int value)
        {
            return value.ToString("n", mNumberFormat);
        }
        #endregion
    }
}
