using System.Globalization;

namespace QuaraNo.Common.Convert;

public static class ConvertValue {

    /// <summary>
    /// Converts text to T in the invariant culture.
    /// </summary>
    public static T To<T>(string value) {
        return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}
