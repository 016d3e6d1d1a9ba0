/*
 * Holds overall progress as a current count out of a total, with optional text and error flag. The
 * constructor takes total before current.
 */
namespace MelriVik.GoCurrent.Client.Common.Packages;

public class OverallProgress
{
    public int  Current     { get; set; }
    public int  Total       { get; set; }
    public string? Description { get; set; }
    public bool? Error  { get; set; }

    public OverallProgress( int total, int current, string? description = "", bool? error = null)
    {
        Total = total;
        Current = current;
        Description = description;
        Error = error;
    }
}
