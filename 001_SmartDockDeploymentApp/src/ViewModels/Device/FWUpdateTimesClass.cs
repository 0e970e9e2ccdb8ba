namespace DockApp.Utils;

/// <summary>
/// One row of the firmware-upgrade-times list: successful upgrades per model (DevicesViewModel.InitialFWUpdateTimes).
/// </summary>
public class FWUpdateTimesClass
{
    public int No { get; set; }
    public string Model { get; set; }
    public int Times { get; set; }
}
