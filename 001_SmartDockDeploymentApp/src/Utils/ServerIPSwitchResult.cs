namespace SmartDockDeploymentApp.Utils;

/// <summary>
/// String properties start empty rather than null. FailStage starts at the enum's zero value.
/// </summary>
public class ServerIPSwitchResult
{
    public bool Success { get; set; }
    public ServerIPSwitchStage FailStage { get; set; }
    public string ServerIP { get; set; } = "";
    public string Detail { get; set; } = "";
}
