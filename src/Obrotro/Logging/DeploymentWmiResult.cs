namespace Obrotro.Services.Deployment.Model.Logging
{
    /// <summary>
    /// Result codes of the deployment steps: 0 for success, 8 for a failure, and Windows's
    /// "succeeded, reboot required" code.
    /// </summary>
    public enum DeploymentWmiResult : uint
    {
        Success = 0,
        Error = 8,
        RebootRequired = 3010
    }
}
