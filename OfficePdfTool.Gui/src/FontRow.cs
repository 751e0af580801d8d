/*
 * Immutable record of string values describing one font for display.
 */
namespace OfficePdfTool.Gui
{
    public sealed record FontRow(string Name, string Type, string Embedded, string Subset, string Repair, string Pages)
    {
        /// <summary>
        /// Stays empty unless set in an object initializer.
        /// </summary>
        public string Reason { get; init; } = "";
    }
}
