namespace OfficePdfTool.Office;

/// <summary>
/// The checks that let a conversion own the PowerPoint process it activates: PowerPoint keeps one
/// process per session, so none may run before activation, and the activated one must be
/// POWERPNT, started no earlier than two seconds before activation.
/// </summary>
internal static class PowerPointProcessOwnership
{
    public static void RequireNoExistingProcess(int existingProcessCount)
    {
        if (existingProcessCount != 0)
        {
            throw new InvalidOperationException("Microsoft PowerPoint is already running. Close it before converting; an existing instance is never adopted or quit.");
        }
    }

    public static void Validate(string processName, DateTime startUtc, DateTime activationUtc)
    {
        if (!processName.Equals("POWERPNT", StringComparison.OrdinalIgnoreCase)
            || startUtc < activationUtc.AddSeconds(-2))
        {
            throw new InvalidOperationException("Could not prove ownership of the new PowerPoint process.");
        }
    }
}
