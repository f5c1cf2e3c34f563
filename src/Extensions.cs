using System;
using System.Globalization;
using System.Text;

namespace ZALNERO.Database.AtlasDatabase {
  /// <summary>
  /// Conversions between the model's values and the values stored on the ATLAS entities.
  /// </summary>
  public static class Extensions {
    /// <summary>
    /// Null or empty gives default(DateTime).
    /// </summary>
    public static DateTime FromISO8601String(this string value) =>
      string.IsNullOrEmpty(value) ? default : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public static string ToISO8601String(this DateTime value) =>
      value.ToString("o", CultureInfo.InvariantCulture);

    public static byte[] ToByteArrayUTF8(this string value) =>
      value == null ? null : Encoding.UTF8.GetBytes(value);

    public static string ToStringFromUTF8(this byte[] value) =>
      value == null ? null : Encoding.UTF8.GetString(value);

    /// <summary>
    /// LCID of the culture that carries the country of the culture lcid, 0 where there is none.
    /// </summary>
    public static int GeoId(this int lcid) {
      var culture = CultureInfo.CreateSpecificCulture(new CultureInfo(lcid).Name);
      return culture.Name == string.Empty ? 0 : culture.LCID;
    }

    /// <summary>
    /// Native name of the country of the culture lcid, empty where it has no country.
    /// </summary>
    public static string CountryFromLcid(this int lcid) {
      try {
        return new RegionInfo(lcid).NativeName;
      }
      catch (ArgumentException) {
        return string.Empty;
      }
    }
  }
}
