using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// One managed station: whether it is selected for the task, its identity, status, lock state
    /// and the option it voted for.
    /// </summary>
    public class OSD_Dock : ObservableObject
    {
        private bool selected;
        private string name = "";
        private string model = "";
        private string serialNumber = "";
        private string ipAddress = "";
        private string uuid = "";
        private string group = "";
        private Dock_OSD_Status status;
        private bool isLocked;

        // Voting properties
        private int votedOptionIndex = -1;
        private string votedOptionText = "";

        public bool Selected { get => selected; set => SetProperty(ref selected, value); }
        public string Name { get => name; set => SetProperty(ref name, value); }
        public string Model { get => model; set => SetProperty(ref model, value); }
        public string SerialNumber { get => serialNumber; set => SetProperty(ref serialNumber, value); }
        public string IPAddress { get => ipAddress; set => SetProperty(ref ipAddress, value); }
        public string UUID { get => uuid; set => SetProperty(ref uuid, value); }
        public string Group { get => group; set => SetProperty(ref group, value); }
        public Dock_OSD_Status Status { get => status; set => SetProperty(ref status, value); }
        public bool IsLocked { get => isLocked; set => SetProperty(ref isLocked, value); }

        public int VotedOptionIndex { get => votedOptionIndex; set => SetProperty(ref votedOptionIndex, value); }
        public string VotedOptionText { get => votedOptionText; set => SetProperty(ref votedOptionText, value); }
    }
}
