using System.Collections.Generic;
namespace VALMEDOR.Core
{
    /// <summary>a row of the run-info log</summary>
    public class InfoRow
    {
        public string desc;
        public string information;
    }

    /// <summary>the run-info log: rows in the order they were added</summary>
    public static class wgRunInfoLog
    {
        private static readonly List<InfoRow> rows = new List<InfoRow>();

        public static void addEvent(InfoRow row)
        {
            lock (rows) rows.Add(row);
        }

        public static InfoRow[] getEvents()
        {
            lock (rows) return rows.ToArray();
        }
    }
}
