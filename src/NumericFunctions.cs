/*
 * Converts any object to int, double or long without throwing on unparsable text: floating and
 * decimal values are converted numerically, and everything else is parsed from its ToString text
 * with the current culture, falling back to 0.
 */
using System;

namespace GarvoVik
{
    public static class NumericFunctions
    {
        /// <summary>
        /// double, decimal and float go through Convert.ToInt32, which rounds half to even (2.5
        /// gives 2, 3.5 gives 4) and throws OverflowException outside the int range; other values
        /// such as "12" are parsed, and text like "1.5" or a bool returns 0.
        /// </summary>
        public static int To_int(object value)
        {
            int ret = 0;
            if (value == null) { return 0; }
            Type tp = value.GetType();
            if (tp.Equals(typeof(double)) || tp.Equals(typeof(decimal)) || tp.Equals(typeof(float)))
            {
                ret = Convert.ToInt32(value);
            }
            else
            {
                bool valida;
                int var;
                valida = int.TryParse(value.ToString(), out var);
                if (valida)
                {

                    ret = var;
                }
                else
                {
                    ret = 0;
                }
            }
            return ret;
        }
        /// <summary>
        /// Null and unparsable text return 0.
        /// </summary>
        public static double To_double(object value)
        {
            if (value == null) { return 0; }
            bool valida;
            double var;
            valida = double.TryParse(value.ToString(), out var);
            if (valida)
            {
                return var;
            }
            else
            {
                return 0;
            }

        }
        /// <summary>
        /// With casadec of 0 or more the parsed value is rounded half to even to that many places;
        /// a negative casadec returns it unrounded. A call with one argument binds to the overload
        /// above, not this one.
        /// </summary>
        public static double To_double(object value, int casadec = -1)
        {
            if (value == null) { return 0; }
            bool valida;
            double var;
            valida = double.TryParse(value.ToString(), out var);
            if (valida)
            {
                if (casadec >= 0)
                {
                    return Math.Round(var, casadec);
                }
                else
                {
                    return var;
                }
            }
            else
            {
                return 0;
            }

        }
        /// <summary>
        /// Same split as To_int, except long is also converted directly; int and all other types
        /// are parsed from text.
        /// </summary>
        public static long To_long(object value)
        {
            long ret = 0;
            if (value == null) { return 0; }
            Type tp = value.GetType();
            if (tp.Equals(typeof(double))
                || tp.Equals(typeof(decimal))
                || tp.Equals(typeof(float))
                || tp.Equals(typeof(long))
                )
            {
                ret = Convert.ToInt64(value);
            }
            else
            {
                bool valida;
                long var;
                valida = long.TryParse(value.ToString(), out var);
                if (valida)
                {

                    ret = var;
                }
                else
                {
                    ret = 0;
                }
            }
            return ret;
        }
    }
}
