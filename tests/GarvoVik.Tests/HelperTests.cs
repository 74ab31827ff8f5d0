/*
 * Tests the formatting and parsing helpers of E_DateTimeFormats, E_NumberFormats, MainMod,
 * StrFunctions, NumericFunctions and the string extensions under pt-PT. The constructor sets that
 * culture and Dispose restores the captured one, and xUnit runs both around each test. Most
 * expectations show how lenient parsing turns unreadable input into 0, "" or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace GarvoVik.Tests
{
    public class HelperTests : IDisposable
    {
        /// <summary>
        /// Captured when the field initializer runs, before the constructor body switches the
        /// culture.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public HelperTests()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");   // the author's: decimal comma
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Fact]
        public void Formats_UseTheSeparatorsSetOnThem()
        {
            // These formats use the separators set on the object, not the culture's, so dd-MM-yyyy
            // yields 10.12.2026. Date text is parsed first: "2026-12-10" is accepted, and
            // unreadable text gives "".
            var dates = new E_DateTimeFormats { DateSeparator = ".", ShortDatePattern = "dd-MM-yyyy", TimeSeparator = ".", LongTimePattern = "HH:mm:ss" };
            var when = new DateTime(2026, 12, 10, 15, 30, 45);
            Assert.Equal("10.12.2026", dates.DateTime_ToString(when, true, false, false));
            Assert.Equal("15.30.45", dates.DateTime_ToString(when, false, true, true));
            Assert.Equal("10.12.2026", dates.DateTime_ToString("2026-12-10", true, false, false));
            Assert.Equal("", dates.DateTime_ToString("amanhã", true, false, false));

            // The group is ', the decimal point is ., there are 3 digits and ~ is the minus sign,
            // so -1234567.891 becomes ~1'234'567.891. With DigitsInGroup set to 2, 123456 becomes
            // 12'34'56.000.
            var numbers = new E_NumberFormats { DecimalSeparator = ".", GroupSeparator = "'", DecimalDigits = 3, NegativeSign = "~" };
            Assert.Equal("~1'234'567.891", numbers.Double_ToString(-1234567.891));
            Assert.Equal("1'234.500", numbers.Decimal_ToString(1234.5m));
            numbers.DigitsInGroup = 2;
            Assert.Equal("12'34'56.000", numbers.Int_ToString(123456));
        }

        [Fact]
        public void MainMod_ReadsValuesLeniently()
        {
            // drint gives 1 for true and 0 for anything it cannot read as an integer, including
            // "12,5" and null.
            Assert.Equal(12, MainMod.drint("12"));
            Assert.Equal(1, MainMod.drint(true));
            Assert.Equal(0, MainMod.drint("12,5"));
            Assert.Equal(0, MainMod.drint(null));
            Assert.Equal(9999999999L, MainMod.drlong("9999999999"));
            Assert.Equal(0L, MainMod.drlong("x"));
            // drdecimal reads a point as the decimal mark even under pt-PT. It also accepts a
            // trailing currency sign, so "-1234.5 €" gives -1234.5.
            Assert.Equal(1234.5m, MainMod.drdecimal("1234.5"));     // a point from the list's raw value
            Assert.Equal(-1234.5m, MainMod.drdecimal("-1234.5 €"));
            Assert.Equal(0m, MainMod.drdecimal("abc"));
            Assert.Equal(-12.25, MainMod.drdouble("-12.25"));
            // drdatetime reads day/month/year, and unreadable text gives DateTime.MinValue.
            Assert.Equal(new DateTime(2026, 12, 10), MainMod.drdatetime("10/12/2026"));
            Assert.Equal(DateTime.MinValue, MainMod.drdatetime("x"));
        }

        [Fact]
        public void MainMod_FormatsNumbersKeysAndTexts()
        {
            string group = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            // FDNum rounds and groups by the culture: 1234.6 with 0 digits becomes 1, the group
            // separator, then 235. FDNum1 rounds without grouping.
            Assert.Equal("1" + group + "234" + group + "567,80", MainMod.FDNum(1234567.8, 2));
            Assert.Equal("1" + group + "235", MainMod.FDNum(1234.6, 0));
            Assert.Equal("1234,57", MainMod.FDNum1(1234.567, 2));
            Assert.Equal("1234.57", MainMod.AlteraSepValorParaPonto("1234,57"));
            // eselChave matches whole keys, so "1" finds Um and not Onze under 11. A key absent
            // from the list gives "".
            Assert.Equal("Um", MainMod.eselChave("1", "11:Onze;1:Um;"));
            Assert.Equal("", MainMod.eselChave("2", "11:Onze;1:Um;"));
            // ZerarD pads on the right to the given length. Zerar pads on the left and leaves
            // longer text as it is.
            Assert.Equal("-- x*****", MainMod.ZerarD("-- x", 9, "*"));
            Assert.Equal("007", MainMod.Zerar("7", 3, "0"));
            Assert.Equal("abcd", MainMod.Zerar("abcd", 3, "0"));
            // ConnStrManual builds a SqlClient string with a 5-second connect timeout and pooling
            // off.
            Assert.Equal("Data Source=127.0.0.1,1433;Initial Catalog=Loja;User ID=sa;password=x;Connect Timeout=5;Pooling=False;",
                MainMod.ConnStrManual("127.0.0.1,1433", "Loja", "sa", "x"));
            // checkString trims and swaps the apostrophe for an acute accent, as replacepelica
            // does. replacepelica returns null for null.
            Assert.Equal("O´Neil", MainMod.checkString(" O'Neil ", true));
            Assert.Equal("O´Neil", MainMod.replacepelica("O'Neil"));
            Assert.Null(MainMod.replacepelica(null));
            Assert.True(MainMod.IntToBool(1));
            Assert.Equal(0, MainMod.BoolToInt(false));
            // Meses gives the short month name, or the full one when the flag is true.
            Assert.Equal("Mar", MainMod.Meses(3, false));
            Assert.Equal("Dezembro", MainMod.Meses(12, true));
        }

        [Fact]
        public void MainMod_DatesAndCopies()
        {
            // DateTimeToPdata drops the time. DataHoraToDateTime accepts a date with or without
            // hh:mm.
            Assert.Equal("2026-01-05", MainMod.DateTimeToPdata(new DateTime(2026, 1, 5, 23, 0, 0)));
            Assert.Equal(new DateTime(2026, 12, 10, 15, 30, 0), MainMod.DataHoraToDateTime("2026-12-10 15:30"));
            Assert.Equal(new DateTime(2026, 12, 10), MainMod.DataHoraToDateTime("2026-12-10"));
            // ComparaDataDateTime compares dates only, so 01:00 and 23:00 on the same day give 0.
            Assert.Equal(0, MainMod.ComparaDataDateTime(new DateTime(2026, 12, 10, 1, 0, 0), new DateTime(2026, 12, 10, 23, 0, 0)));
            Assert.True(MainMod.ComparaDataDateTime(new DateTime(2026, 12, 9), new DateTime(2026, 12, 10)) < 0);
            var d = new Func<int, DateTime>(day => new DateTime(2026, 12, day));
            // Day ranges 1–10 against 5–20, and 5–8 inside 1–20, both give true. 1–4 ends before 5
            // and gives false.
            Assert.True(MainMod.DataContem(d(1), d(10), d(5), d(20)));
            Assert.True(MainMod.DataContem(d(5), d(8), d(1), d(20)));
            Assert.False(MainMod.DataContem(d(1), d(4), d(5), d(20)));
            string start = "";
            // The <[yyyymmdd]> marker and the date after it are replaced by that date in the given
            // pattern. The date's yyyy-MM-dd text comes back through start.
            Assert.Equal("Em 10/12/2026.", MainMod.FormataTexto_GData("Em <[yyyymmdd]>2026-12-10.", "dd/MM/yyyy", ref start));
            Assert.Equal("2026-12-10", start);
            Assert.Equal("10/12/2026: entrega", MainMod.FormataTexto_GData("<[yyyymmdd]>2026-12-10: entrega", "dd/MM/yyyy", ref start));

            // The copy is separate, so adding to it leaves list unchanged. For an instance of this
            // test class, CloneObject throws ArgumentException.
            var list = new List<string> { "a" };
            List<string> copy = MainMod.CloneObject(list);
            copy.Add("b");
            Assert.Equal(new[] { "a" }, list);
            Assert.Throws<ArgumentException>(() => MainMod.CloneObject(this));
        }

        [Fact]
        public void StrFunctions_NumericFunctions_StringExt()
        {
            // PData gives yyyy-MM-dd, or "" for text it cannot read as a date. GData defaults to
            // dd/MM/yyyy.
            Assert.Equal("2026-01-05", StrFunctions.PData(new DateTime(2026, 1, 5)));
            Assert.Equal("", StrFunctions.PData("x"));
            Assert.Equal("2026/12", StrFunctions.GData(new DateTime(2026, 12, 10), "yyyy/MM"));
            Assert.Equal("10/12/2026", StrFunctions.GData(new DateTime(2026, 12, 10)));
            Assert.Equal("0,12", StrFunctions.FDNum(0.125, 2));
            // FDNum takes optional group and decimal separators: 1234.5 with "." and "," gives
            // 1.234,50.
            Assert.Equal("1.234,50", StrFunctions.FDNum(1234.5, 2, ".", ","));
            Assert.Equal("Fevereiro", StrFunctions.Esel_Chave("02", StrFunctions.Lista_Meses));
            Assert.Equal("Fev", StrFunctions.Meses(2, false));
            Assert.Equal("005", StrFunctions.Zerar("5", 3));
            // MatchString treats * as any run of characters and ? as a single one.
            Assert.True(StrFunctions.MatchString("Result_2026.rtf", "Result_*.rt?"));
            Assert.False(StrFunctions.MatchString("Result_2026.rtf", "Log_*"));

            // To_int rounds, so 12.7 gives 13. To_double reads the pt-PT comma and rounds to the
            // given digits, so "2,346" gives 2.35. Unreadable input or null gives 0.
            Assert.Equal(13, NumericFunctions.To_int(12.7));
            Assert.Equal(0, NumericFunctions.To_int("x"));
            Assert.Equal(2.35, NumericFunctions.To_double("2,346", 2));
            Assert.Equal(0, NumericFunctions.To_double(null));
            Assert.Equal(5000000000L, NumericFunctions.To_long(5000000000.0));
            Assert.Equal(0L, NumericFunctions.To_long("x"));

            // Max cuts to at most n characters. ContaEsp gives 3 for "aé", so é counts as 2.
            // EspremeChrEsp(3) therefore cuts "aéé" to "aé".
            Assert.Equal("abc", "abcdef".Max(3));
            Assert.Equal(3, "aé".ContaEsp());
            Assert.Equal("aé", "aéé".EspremeChrEsp(3));
        }
    }
}
