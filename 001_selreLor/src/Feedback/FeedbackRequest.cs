/*
 * Carries one feedback submission as JSON. `Type` is serialized as its enum name instead of a
 * number, and `DiagnosticInfo` stays null unless diagnostics were requested.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace selreLor.Feedback
{
    internal sealed class FeedbackRequest
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public FeedbackType Type { get; set; }

        public string Message { get; set; }
        public string Email { get; set; }

        public string AppVersion { get; set; }
        public string SsmsVersion { get; set; }
        public string WindowsVersion { get; set; }

        public bool IncludeDiagnostics { get; set; }

        public string DiagnosticInfo { get; set; }
    }
}
