using System.Text.Json;

namespace NetworkClasses
{
    /// <summary>
    /// Extension class for turning values into the JSON that carries
    /// them over the network and back.
    /// </summary>
    public static class JsonExtensions
    {
        /// <summary>
        /// Serializes the value into JSON.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="value">The value to serialize.</param>
        /// <returns>The JSON of the value.</returns>
        public static string ToJson<T>(this T value)
        {
            return JsonSerializer.Serialize(value);
        }

        /// <summary>
        /// Deserializes a value from JSON.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="json">The JSON of the value.</param>
        /// <returns>The deserialized value.</returns>
        public static T FromJson<T>(this string json)
        {
            return JsonSerializer.Deserialize<T>(json)!;
        }
    }
}
