namespace SmartDockDeploymentApp.ViewModels.Device;

/// <summary>
/// The type of AutoScanningViewModel.estimatedCountDownTimer; nothing in the app calls a member of it.
/// </summary>
public class CountDownTimer
{
}
