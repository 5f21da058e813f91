/*
 * Holds one configuration value kept as a serialized string.
 */
namespace EPiServer.AvataxConnector.Implementation
{
    public class SerializedConfiguration
    {
        public string SerializedValue { get; set; }
    }
}
