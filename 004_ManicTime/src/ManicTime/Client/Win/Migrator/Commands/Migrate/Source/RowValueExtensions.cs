/*
 * Converts the values in rows from Query's object arrays, where a database null is already null.
 * The OrNull variants keep null as null, AsString gives "", and AsBoolean gives false. AsInteger
 * and AsDateTime return Convert's results for null, which are 0 and DateTime.MinValue.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    /// <summary>Reads the values of a source row (null for a database null).</summary>
    public static class RowValueExtensions
    {
        public static int AsInteger(this object value) => Convert.ToInt32(value);

        public static int? AsIntegerOrNull(this object value) => value == null ? (int?)null : Convert.ToInt32(value);

        public static string AsString(this object value) => Convert.ToString(value) ?? string.Empty;

        public static string AsStringOrNull(this object value) => value == null ? null : Convert.ToString(value);

        public static bool AsBoolean(this object value) => value != null && Convert.ToBoolean(value);

        public static DateTime AsDateTime(this object value) => Convert.ToDateTime(value);

        public static DateTime? AsDateTimeOrNull(this object value) => value == null ? (DateTime?)null : Convert.ToDateTime(value);

        /// <summary>
        /// A byte[] value must hold exactly 16 bytes to form the Guid. Any other value is parsed
        /// from its text.
        /// </summary>
        public static Guid AsGuid(this object value) => value is byte[] bytes ? new Guid(bytes) : Guid.Parse(Convert.ToString(value));
    }
}
