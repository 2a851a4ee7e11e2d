namespace ElteRio
{
    /// <summary>
    /// Exit codes of Main. Both stay under 256 and above the precheck flag sums (0 to 127), and
    /// apart from the 2 and 8 that the commands return.
    /// </summary>
    public enum Return : uint
    {
        InvalidArgument = 160,
        SystemRestoreDisabled = 161
    }
}
