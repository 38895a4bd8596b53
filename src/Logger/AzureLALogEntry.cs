/*
 * Builds one row of the Log Analytics table. The constructor sets the get-only Level to the enum's
 * name, so LogLevel.Warning gives "Warning", and stamps TimeGenerated in UTC. The caller fills
 * every other column.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Lib_Shared.Logger
{
    /// <summary>
    /// One log entry as uploaded to Log Analytics; the property names are the table's columns.
    /// </summary>
    public class AzureLALogEntry
    {
        public AzureLALogEntry(LogLevel logLevel)
        {
            Level = logLevel.ToString();
            // Taken when the entry is built, not when it is uploaded, so a queued entry keeps its
            // original time.
            TimeGenerated = DateTime.UtcNow;
        }

        public DateTime TimeGenerated { get; }
        public string Level { get; }
        public int EventId { get; set; }
        public string? EventName { get; set; }
        public string? Stack { get; set; }
        public string? Message { get; set; }
        public string? ExceptionSource { get; set; }
        public string? ExceptionMessage { get; set; }
        public string? ApplicationName { get; set; }
        public string? Request { get; set; }
        public string? Response { get; set; }
        public string? Server { get; set; }
        public string? Detail { get; set; }
        public string? UserID { get; set; }
        public string? Location { get; set; }
        public int StoreID { get; set; }
    }
}
