namespace ElteRio
{
    /// <summary>
    /// Result code of the server backup steps; 0 means success.
    /// </summary>
    public enum ExitCode : uint
    {
        Success = 0
    }
}
