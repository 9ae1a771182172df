namespace Torritix.D3.Core.Helpers
{
    /// <summary>
    /// Defines those methods that an serialization provider should support
    /// for NEON serialization.
    /// </summary>
    public interface IObjectSerializationProvider
    {
        /// <summary>
        /// Serializes the specified object to its string representation.
        /// </summary>
        /// <typeparam name="T">Type of the object to be serialized</typeparam>
        /// <param name="dataToSerialize">Object's instance to be serialized</param>
        string Serialize<T>(T dataToSerialize);

        /// <summary>
        /// Deserializes the specified string representation into its specified
        /// object type.
        /// </summary>
        /// <typeparam name="T">Type to deserialized into</typeparam>
        /// <param name="xmlText">String representation of the object</param>
        /// <returns>Instance of the Object representation of the deserialized data</returns>
        T Deserialize<T>(string xmlText);
    }
}
