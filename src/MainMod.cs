/*
 * Collects helpers used across the program: converters that turn any object into a number or date
 * and fall back to zero or DateTime.MinValue instead of throwing, number and date formatters,
 * padding and quote-replacing string helpers, and Windows Forms focus and key helpers. It also
 * declares plain data holders that pair index or constraint names with their create and drop
 * scripts per table. Several members build on one another: DateTimeToPdata pads with Zerar,
 * ComparaDataDateTime compares its output, and DataHoraToDateTime reads its fields through drint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using System.Data.OleDb;
using System.Data.SqlTypes;

namespace GarvoVik {
    /// <summary>
    /// Holds one table's scripts: each list gathers Indexes entries for one kind of object (primary
    /// keys, constraints, indexes, statistics), and sbErrors accumulates error text for the table.
    /// </summary>
    internal class Table {
        public string tableName = "";
        public List<Indexes> lstPK = new List<Indexes>();
        public List<Indexes> lstCON = new List<Indexes>();
        public List<Indexes> lstIDX = new List<Indexes>();
        public List<Indexes> lstStatistics = new List<Indexes>();
        public StringBuilder sbErrors = new StringBuilder();
    }
    /// <summary>
    /// Pairs an object name with the script that creates it and the script that drops it; the
    /// constructor stores all three as given.
    /// </summary>
    internal class Indexes {
        public string pkname = "";
        public string create_script = "";
        public string drop_script = "";
        public Indexes(string pkname, string create_script, string drop_script) {
            this.pkname = pkname;
            this.create_script = create_script;
            this.drop_script = drop_script;
        }
    }
    /// <summary>
    /// Holds a column's name and data type text, both starting as empty strings.
    /// </summary>
    internal class ColsToCreate {
        public string colDataType = "";
        public string colName = "";
    }

    public static class MainMod {


        /// <summary>
        /// Parses with the current culture first; only if that fails does it rebuild the string
        /// from digits, '-' and '.', mapping the last two to the culture's negative sign and
        /// decimal separator. Example under a culture using ',' as decimal separator: "12.5 kg"
        /// fails, becomes "12,5" and yields 12.5. Every other character is dropped, so "1,5x"
        /// becomes "15". Null and anything still unparsable return 0.
        /// </summary>
        public static double drdouble(object value) {
            double ret;
            if (value == null) { return 0; }
            string vstr = value.ToString();
            // The result here is discarded; this parse only decides whether the cleanup below
            // runs.
            try { double.Parse(vstr); }
            catch {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < vstr.Length; i++) {
                    string c = vstr.Substring(i, 1);
                    try { int.Parse(c); sb.Append(c); } catch {
                        if (c.Equals("-")) { sb.Append(CultureInfo.CurrentCulture.NumberFormat.NegativeSign); }
                        else if (c.Equals(".")) { sb.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator); }
                    }
                }
                vstr = sb.ToString();
            }
            ret = 0;
            try { ret = double.Parse(vstr); } catch (Exception) { ret = 0; }
            return ret;
        }

        /// <summary>
        /// Same two-stage cleanup as drdouble, but parsing to decimal; null or unparsable input
        /// returns 0.
        /// </summary>
        public static decimal drdecimal(object value) {
            decimal ret;
            if (value == null) { return 0; }
            string vstr = value.ToString();
            try {
                decimal.Parse(vstr);
            }
            catch {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < vstr.Length; i++) {
                    string c = vstr.Substring(i, 1);
                    try { int.Parse(c); sb.Append(c); } catch {
                        if (c.Equals("-")) { sb.Append(CultureInfo.CurrentCulture.NumberFormat.NegativeSign); }
                        else if (c.Equals(".")) { sb.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator); }
                    }
                }
                vstr = sb.ToString();
            }
            ret = 0;
            try { ret = decimal.Parse(vstr); } catch (Exception) { ret = 0; }
            return ret;
        }

        /// <summary>
        /// Parses the value's text as an integer; a bool fails that parse and is mapped to 1 for
        /// true and 0 for false. Text with a fraction such as "3.5", and null, return 0.
        /// </summary>
        public static int drint(object value) {
            int ret = 0;
            if (value == null) { return 0; }
            else {
                try { ret = int.Parse(value.ToString()); }
                catch (Exception) {
                    if (value is bool) {
                        if ((bool)value) { ret = 1; } else { ret = 0; }
                    } else { ret = 0; }
                }
                return ret;
            }
        }

        /// <summary>
        /// Parses the value's text as a long; null or unparsable text returns 0, with no bool or
        /// fraction handling.
        /// </summary>
        public static long drlong(object value) {
            long ret = 0;
            if (value == null) { return 0; } else {
                try { ret = long.Parse(value.ToString()); }
                catch (Exception) { ret = 0; }
                return ret;
            }
        }

        /// <summary>
        /// Null makes ToString throw, which the empty catch absorbs, so null and unparsable text
        /// both return DateTime.MinValue; parsing follows the current culture.
        /// </summary>
        public static DateTime drdatetime(object value) {
            DateTime ret = DateTime.MinValue;
            try { ret = DateTime.Parse(value.ToString()); } catch { }
            return ret;
        }

        /// <summary>
        /// Builds a custom format with no group separators and dec decimal places; dec 2 gives
        /// "##############0.#0", while dec 0 or less gives an integer format. Rounding and the
        /// decimal separator come from the current culture.
        /// </summary>
        public static String FDNum1(double valor, int dec) {
            String retorno = "";
            if (dec > 0)
            {
                string dec2 = new string('#', dec - 1);
                string format = "##############0." + dec2 + "0";
                retorno = valor.ToString(format);    
            }
            else
            {
                string format = "##############0";
                retorno = valor.ToString(format);
            }
            
            return retorno;
        }
        /// <summary>
        /// Same as FDNum1 but the format includes ',' so the output carries the current culture's
        /// group separators; dec 2 gives "###,###,###,###,##0.#0".
        /// </summary>
        public static String FDNum(double valor, int dec) {
            String retorno = "";
            if (dec > 0) {
                string dec2 = new string('#', dec - 1);
                string format = "###,###,###,###,##0." + dec2 + "0";
                retorno = valor.ToString(format);
            } else {
                string format = "###,###,###,###,##0";
                retorno = valor.ToString(format);
            }

            return retorno;
        }
        /// <summary>
        /// Turns a culture-formatted number into one with '.' as decimal separator; under a culture
        /// whose separator is already '.', the text comes back unchanged.
        /// </summary>
        public static String AlteraSepValorParaPonto(String valor) {
            String oldep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            valor = valor.Replace(oldep, ".");
            return valor;
        }
        /// <summary>
        /// Looks up a value in a "key:value;key:value" list by finding the first entry that starts
        /// with the key followed by ':'; for "a:1;b:2" and key "b" it returns "2". A missing key
        /// returns "".
        /// </summary>
        public static String eselChave(String chave, String lista) {
            String retorno = "";
            String busca = String.Format("{0}:", chave);
            String[] chaves = lista.Split(new char[] { ';' });
            for (int i = 0; i < chaves.Length; i++) {
                if (chaves[i].StartsWith(busca)) {
                    retorno = chaves[i].Substring(busca.Length);
                    break;
                }
            }


            return retorno;
        }
        /// <summary>
        /// Defaults the connection timeout to 5 seconds.
        /// </summary>
        public static String ConnStrManual(String server, String dbname, String login, String password) { return ConnStrManual(server, dbname, login, password, 5); }
        /// <summary>
        /// Builds a SQL Server connection string with SQL login credentials and pooling disabled.
        /// Arguments are inserted unquoted, so any value containing ';' changes how the string is
        /// split into keys.
        /// </summary>
        public static string ConnStrManual(string server, string dbname, string login, string password, int timeout) {
            string connStr = string.Format("Data Source={0};Initial Catalog={1};User ID={2};password={3};Connect Timeout={4};Pooling=False;", server, dbname, login, password, timeout.ToString());
            return connStr;
        }
        /// <summary>
        /// Writes one entry to the Windows Application event log under the source named by
        /// EventLogAppKey, with the procedure and operation names, the exception message and, when
        /// present, the inner exception's message and stack trace. Any failure while logging is
        /// swallowed.
        /// </summary>
        public static void WriteEventLog(Exception ex, string EventLogAppKey, string Proc, string Operation, EventLogEntryType tipo) {
            try {
                EventLog elog = new EventLog("Application", ".", EventLogAppKey);
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Proc: {0}\r\n", Proc);
                sb.AppendFormat("Operation: {0}\r\n", Operation);
                if (ex != null) {
                    sb.AppendFormat("Exception Message: {0}\r\n", ex.Message);
                    if (ex.InnerException != null) {
                        if (ex.InnerException.Message != null) sb.AppendFormat("Inner Exception Message: {0}\r\n", ex.InnerException.Message);
                        if (ex.InnerException.StackTrace != null) sb.AppendFormat("Exception StackTrace: {0}\r\n", ex.InnerException.StackTrace);
                    }
                }
                elog.WriteEntry(sb.ToString(), tipo);
                elog.Dispose();
            } catch { }
        }
        /// <summary>
        /// Blocks the calling thread by spinning on DateTime.Now until nMilisec milliseconds have
        /// passed; zero or negative returns after the first check.
        /// </summary>
        public static void Espera(int nMilisec) {
            DateTime dt1;
            bool espera;
            espera = true;
            dt1 = DateTime.Now;
            while (espera) {
                if ((DateTime.Now - dt1).TotalMilliseconds >= nMilisec)
                    break;
            }
        }
        /// <summary>
        /// Only exactly 1 maps to true; 0, 2 and negatives all map to false.
        /// </summary>
        public static Boolean IntToBool(int val) { return val == 1; }
        public static int BoolToInt(Boolean value) { int r = 0; if (value) { r = 1; } return r; }
        public static string checkString(string In) { return checkString(In, false); }
        /// <summary>
        /// Null becomes "", every apostrophe becomes an acute accent, and trimming is optional, so
        /// the result never contains a single quote.
        /// </summary>
        public static string checkString(string In, bool trim) {
            if (In == null) { In = ""; }
            if (In.Contains("'")) { In = In.Replace("'", "´"); }
            if (trim) { In = In.Trim(); }
            return In;
        }
        /// <summary>
        /// Left-pads strZerar with chr repeated until it reaches intComp characters; Zerar("7", 3,
        /// "0") gives "007". Text already that long is returned untouched, and a chr of several
        /// characters is repeated whole, giving a longer result.
        /// </summary>
        public static String Zerar(String strZerar, int intComp, String chr) {
            StringBuilder sb = new StringBuilder();
            if (strZerar.Length >= intComp) { return strZerar; } else {
                int zerar = intComp - strZerar.Length;
                sb.Insert(0, chr, zerar);
                sb.Append(strZerar);
                return sb.ToString();
            }
        }
        /// <summary>
        /// Right-padding counterpart of Zerar: ZerarD("7", 3, " ") gives "7  ".
        /// </summary>
        public static String ZerarD(String strZerar, int intComp, String chr) {
            StringBuilder sb = new StringBuilder();
            if (strZerar.Length >= intComp) { return strZerar; } else {
                int zerar = intComp - strZerar.Length;
                sb.Append(strZerar);
                sb.Insert(sb.Length, chr, zerar);
                return sb.ToString();
            }
        }
        /// <summary>
        /// Walks up the Parent chain until a Form is found: each failed cast to Form throws, and
        /// the catch moves one level up. Returns null when the control has no parent or no ancestor
        /// is a Form.
        /// </summary>
        public static Form getControlParentForm(Control cFind) {
            Form retorno = null; object parent;
            parent = cFind.Parent;
            if (cFind.Parent == null) { return null; }
            while (retorno == null && parent != null) {
                try { retorno = (Form)parent; } catch { Control p = (Control)parent; parent = p.Parent; }
            }
            return retorno;

        }
        /// <summary>
        /// Converts a KeyDown value to a character: unshifted letters become lowercase by adding 32
        /// ('A' 65 to 'a' 97), and unshifted numpad keys map to digits, NumPad0 giving (96 - 97) +
        /// '1' = '0'. Any other key returns its raw key code as a char, so shifted letters stay
        /// uppercase.
        /// </summary>
        public static char getKeyCharFromKey(KeyEventArgs k) {
            int kv = k.KeyValue;
            if (!k.Shift && kv >= (int)Keys.A && kv <= (int)Keys.Z) {
                //Letras sem o shift precionado.
                return (char)(kv + 32);
            } else if (!k.Shift && k.KeyValue >= (int)Keys.NumPad0 && k.KeyValue <= (int)Keys.NumPad9) {
                //Numeros do teclado numérico
                return (char)((kv - (int)Keys.NumPad1) + '1');
            }
            return (char)kv;
        }
        /// <summary>
        /// Same quote replacement as checkString, but null stays null and no trimming is done.
        /// </summary>
        public static string replacepelica(string input) {
            if (input != null) {
                return input.Replace("'", "´");
            } else { return null; }
        }
        /// <summary>
        /// Suited to a KeyPress handler: Enter moves focus to the next tab stop and Escape to the
        /// previous one, wrapping around and including nested controls; marking the event handled
        /// stops the key from reaching the focused control.
        /// </summary>
        public static void ControlEnter(Form form, System.Windows.Forms.KeyPressEventArgs e) {
            if (e.KeyChar == (char)Keys.Enter) {
                e.Handled = true;
                form.SelectNextControl(form.ActiveControl, true, true, true, true);
            } else if (e.KeyChar == (char)Keys.Escape) {
                e.Handled = true;
                form.SelectNextControl(form.ActiveControl, false, true, true, true);
            }
        }
        /// <summary>
        /// Formats as yyyy-MM-dd with zero padding and drops the time, so string order matches date
        /// order.
        /// </summary>
        public static String DateTimeToPdata(DateTime data) {
            return String.Format("{0}-{1}-{2}", Zerar(data.Year.ToString(), 4, "0"), Zerar(data.Month.ToString(), 2, "0"), Zerar(data.Day.ToString(), 2, "0"));
        }
        /// <summary>
        /// Splits "date time" on spaces; when no time part is present, midnight is used.
        /// </summary>
        public static DateTime DataHoraToDateTime(String data_hora) {
            String[] drh = data_hora.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            String vldata = drh[0];
            String vlhora = "00:00:00";
            if (drh.Length > 1) { vlhora = drh[1]; }
            return DataHoraToDateTime(vldata, vlhora);
        }
        /// <summary>
        /// Reads fixed positions, so the date must be laid out as yyyy-MM-dd (year at 0, month at
        /// 5, day at 8) and the time as HH:mm with optional :ss. A non-empty time without ':'
        /// throws on ha[1], and a non-numeric field becomes 0 through drint, which makes the
        /// DateTime constructor throw for month or day 0.
        /// </summary>
        public static DateTime DataHoraToDateTime(String data, String hora) {
            int ano = drint(data.Substring(0, 4));
            int mes = drint(data.Substring(5, 2));
            int dia = drint(data.Substring(8, 2));
            int h = 0; int mi = 0; int se = 0;
            if (hora.Trim().Length > 0) {
                var ha=hora.Split(new char[]{':'});
                h=drint(ha[0]);
                mi = drint(ha[1]);
                if(ha.Length>2){
                    se = drint(ha[2]);
                }
            }
            return new DateTime(ano, mes, dia, h, mi, se);

        }
        /// <summary>
        /// Compares only the calendar dates: both values go through DateTimeToPdata, so two times
        /// on the same day give 0, and the sign follows the string comparison of the padded text.
        /// </summary>
        public static int ComparaDataDateTime(DateTime inDt1, DateTime inDt2) {
            String dt1 = DateTimeToPdata(inDt1);
            String dt2 = DateTimeToPdata(inDt2);

            return dt1.CompareTo(dt2);
        }
        /// <summary>
        /// Returns true whenever the two ranges share at least one instant: the four branches cover
        /// range 2 inside range 1, range 1 inside range 2, and partial overlap from either side.
        /// Touching endpoints count, while [1,2] against [3,4] fails every branch and returns
        /// false.
        /// </summary>
        public static Boolean DataContem(DateTime DataIni1, DateTime DataFim1, DateTime DataIni2, DateTime DataFim2) {
            Boolean r = false;
            if (DataIni1 <= DataIni2 && DataFim1 >= DataFim2) { r = true; } else if (DataIni1 >= DataIni2 && DataFim1 <= DataFim2) { r = true; } else if (DataIni1 <= DataIni2 && DataFim1 <= DataFim2 && DataIni2 <= DataFim1) { r = true; } else if (DataIni1 >= DataIni2 && DataFim1 >= DataFim2 && DataIni1 <= DataFim2) { r = true; }

            return r;
        }
        /// <summary>
        /// Same busy-wait as the int overload, taking a fractional millisecond count.
        /// </summary>
        public static void Espera(double milisecs) {
            DateTime dtIni = DateTime.Now;
            while (true) {
                if ((DateTime.Now - dtIni).TotalMilliseconds >= milisecs) { break; }
            }
        }

        /// <summary>
        /// Sets DataIni to the first day of the month and DataFim to the last, by going one month
        /// ahead and one day back; February of a leap year ends on day 29. Both are at midnight.
        /// </summary>
        private static void GetDataIniFimMes(int Ano, int Mes, ref DateTime DataIni, ref DateTime DataFim) {
            DataIni = new DateTime(Ano, Mes, 1);
            DataFim = DataIni.AddMonths(1);
            DataFim = DataFim.AddDays(-1);
        }
        /// <summary>
        /// Deep-copies by serializing to memory with BinaryFormatter and reading it back. The check
        /// uses the declared type T, so T must be marked serializable; a null source returns
        /// default(T), and any non-serializable object reachable from it makes Serialize throw.
        /// </summary>
        public static T CloneObject<T>(T source) {
            if (!typeof(T).IsSerializable) {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            if (object.ReferenceEquals(source, null)) {
                return default(T);
            }

            IFormatter formatter = new BinaryFormatter();
            using (Stream stream = new MemoryStream()) {
                formatter.Serialize(stream, source);
                // The stream must be rewound, or Deserialize would read from the end and fail.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)formatter.Deserialize(stream);
            }
        }
        /// <summary>
        /// Maps 1 to 12 to Portuguese month names, or their first three letters when completo is
        /// false. Any other number yields "", and then the three-letter cut throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static String Meses(int mes, Boolean completo) {
            string r = "";
            if (mes == 1) { r = "Janeiro"; } else if (mes == 2) { r = "Fevereiro"; }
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
        /// Replaces every "&lt;[yyyymmdd]&gt;" marker and the 10-character date after it with that
        /// date formatted by StrFunctions.GData using fmt, repeating until no marker remains. The
        /// raw text of the last non-blank date handled is written to datainiout. A marker must be
        /// followed by at least 10 characters, or Substring throws; a date GData cannot convert
        /// becomes "".
        /// </summary>
        public static String FormataTexto_GData(String Texto, String fmt, ref String datainiout) {
            string r = "";
            while (true) {
                int i = Texto.IndexOf("<[yyyymmdd]>");
                if (i >= 0) {
                    string v1 = Texto.Substring(0, i);
                    // The marker is 12 characters long, so the date text starts at i + 12 and the
                    // remainder at i + 22.
                    string v2 = Texto.Substring(i + 12, 10);
                    if (v2.Trim().Length > 0) {
                        datainiout = v2;
                        v2 = StrFunctions.GData(v2, fmt);
                    }
                    string v3 = Texto.Substring(i + 22);
                    r = String.Format("{0}{1}{2}", v1, v2, v3);
                    Texto = r;
                } else {
                    r = Texto;
                    break;
                }
            }
            return r;
        }
    }
}
