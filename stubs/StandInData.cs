// The stand-in servers' data: JSON files in the folder that PLUGINS_STANDIN_DATA names.
using System.Text.Json;

namespace StandIn
{
    public static class StandInData
    {
        public const string FolderVariable = "PLUGINS_STANDIN_DATA";

        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

        public static T Read<T>(string fileName)
        {
            var folder = Environment.GetEnvironmentVariable(FolderVariable)
                ?? throw new InvalidOperationException($"The stand-in server has no data: set {FolderVariable} to its folder.");
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(folder, fileName)), Options);
        }

        /// <summary>An event overlaps the range when it starts before the range ends and ends after it starts.</summary>
        public static bool Overlaps(DateTime start, DateTime end, DateTime from, DateTime to) => start < to && end > from;
    }

    /// <summary>A calendar event as the stand-in servers keep it.</summary>
    public class StandInEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDay { get; set; }
    }
}
