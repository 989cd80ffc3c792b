/*
 * Converts ReleaseNote objects to and from YAML using YamlDotNet's default settings. Each instance
 * builds its serializer and deserializer once and reuses them.
 */
using YamlDotNet.Serialization;

namespace DorvaNor.Update.Information
{
    /// <summary>
    /// ReleaseNote と YAML の相互変換 (YamlDotNet)
    /// </summary>
    public class ReleaseNoteSerializer
    {
        /// <summary>
        /// A shared instance, so callers need not rebuild the builders.
        /// </summary>
        public static ReleaseNoteSerializer Default { get; } = new ReleaseNoteSerializer();

        private readonly ISerializer _serializer = new SerializerBuilder().Build();
        private readonly IDeserializer _deserializer = new DeserializerBuilder().Build();

        public string ToYaml(ReleaseNote releaseNote)
        {
            return _serializer.Serialize(releaseNote);
        }

        public ReleaseNote FromYaml(string yaml)
        {
            return _deserializer.Deserialize<ReleaseNote>(yaml);
        }
    }
}
