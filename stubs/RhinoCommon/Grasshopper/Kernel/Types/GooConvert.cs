// Stand-in for Grasshopper (the CAD host's API): conversions between data item values.
using System;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>The conversions data items and parameters use (number, text, boolean, point, colour).</summary>
    internal static class GooConvert
    {
        internal static bool TryConvert(object value, Type target, out object result)
        {
            result = null;
            if (value == null || target == null) return false;
            if (target.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }
            if (target == typeof(double) && TryToDouble(value, out double d)) { result = d; return true; }
            if (target == typeof(float) && TryToDouble(value, out double f)) { result = (float)f; return true; }
            if (target == typeof(decimal) && TryToDouble(value, out double m)) { result = (decimal)m; return true; }
            if (target == typeof(int) && TryToDouble(value, out double i) && Math.Abs(i) <= int.MaxValue)
            {
                result = (int)Math.Round(i, MidpointRounding.AwayFromZero);
                return true;
            }
            if (target == typeof(bool) && TryToBoolean(value, out bool b)) { result = b; return true; }
            if (target == typeof(string)) { result = Format(value); return true; }
            if (target == typeof(Point3d) && TryToPoint(value, out Point3d p)) { result = p; return true; }
            // Only a Color value converts to Color here, while Grasshopper's own conversion also
            // turns text, such as a colour name, into a colour.
            if (target == typeof(Color) && value is Color c) { result = c; return true; }
            return false;
        }

        internal static bool TryToDouble(object value, out double result)
        {
            switch (value)
            {
                case double d: result = d; return true;
                case float f: result = f; return true;
                case int i: result = i; return true;
                case long l: result = l; return true;
                case decimal m: result = (double)m; return true;
                case bool b: result = b ? 1.0 : 0.0; return true;
                case string s:
                    return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                default: result = 0; return false;
            }
        }

        internal static bool TryToBoolean(object value, out bool result)
        {
            switch (value)
            {
                case bool b: result = b; return true;
                case string s:
                    switch (s.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "1": result = true; return true;
                        case "false": case "no": case "0": result = false; return true;
                    }
                    result = false;
                    return false;
                default:
                    if (TryToDouble(value, out double d)) { result = d != 0; return true; }
                    result = false;
                    return false;
            }
        }

        internal static bool TryToPoint(object value, out Point3d result)
        {
            switch (value)
            {
                case Point3d p: result = p; return true;
                case Rhino.Geometry.Point point: result = point.Location; return true;
                case string s:
                    var parts = s.Trim().Trim('{', '}', '(', ')').Split(',');
                    if (parts.Length == 3
                        && TryToDouble(parts[0], out double x) && TryToDouble(parts[1], out double y) && TryToDouble(parts[2], out double z))
                    {
                        result = new Point3d(x, y, z);
                        return true;
                    }
                    break;
            }
            result = default;
            return false;
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case string s: return s;
                case bool b: return b ? "True" : "False";
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(CultureInfo.InvariantCulture);
                case Point3d p: return FormattableString.Invariant($"{{{p.X}, {p.Y}, {p.Z}}}");
                case Color c: return $"{c.R},{c.G},{c.B}";
                case IFormattable f2: return f2.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }
    }
}
