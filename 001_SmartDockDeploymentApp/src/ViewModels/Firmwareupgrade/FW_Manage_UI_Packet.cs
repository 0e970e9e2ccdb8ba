using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestfulAPI_Server.Web.Services;
using System.ComponentModel;

namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade
{
    /// <summary>
    /// Only IsSelected, Memo, the two visibility flags, NumberOfDevice and Edit_Image raise
    /// PropertyChanged. Version, Upload_Time and Content do not, so bound views won't refresh when
    /// they change.
    /// </summary>
    public class FW_Manage_UI_Packet : INotifyPropertyChanged
    {
        /// <summary>
        /// Nullable, so null is a third state besides true and false. It starts as false.
        /// </summary>
        private bool? _isSelected = false;
        public bool? IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises no event when the value is unchanged.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public string Version { get; set; } = "";
        public string Upload_Time { get; set; } = "";
        public string Content { get; set; } = "";
        private string _memo = "";
        public string Memo
        {
            get => _memo;
            set
            {
                if (_memo != value)
                {
                    _memo = value;
                    OnPropertyChanged(nameof(Memo));
                }
            }
        }

        /// <summary>
        /// The memo label starts shown and the memo entry starts hidden.
        /// </summary>
        private bool _memo_Label_Visble = true;
        public bool Memo_Label_Visble
        {
            get => _memo_Label_Visble;
            set
            {
                if (_memo_Label_Visble != value)
                {
                    _memo_Label_Visble = value;
                    OnPropertyChanged(nameof(Memo_Label_Visble));
                }
            }
        }
        private bool _memo_Entry_Visble = false;
        public bool Memo_Entry_Visble
        {
            get => _memo_Entry_Visble;
            set
            {
                if (_memo_Entry_Visble != value)
                {
                    _memo_Entry_Visble = value;
                    OnPropertyChanged(nameof(Memo_Entry_Visble));
                }
            }
        }

        private int _numberOfDevice;
        public int NumberOfDevice
        {
            get => _numberOfDevice;
            set
            {
                if (_numberOfDevice != value)
                {
                    _numberOfDevice = value;
                    OnPropertyChanged(nameof(NumberOfDevice));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Model = "";
        /// <summary>
        /// Recomputed from Version on every read and never raises PropertyChanged. Any exception
        /// from the lookup yields -1.
        /// </summary>
        public int Version_Value
        {
            get
            {
                try
                {
                    return FirmwareurlsService.Get_VersionValue(Version);
                }
                catch
                {
                    return -1;
                }
            }
        }
        public string _edit_Image = "";
        public string Edit_Image
        {
            get => _edit_Image;
            set
            {
                if (_edit_Image != value)
                {
                    _edit_Image = value;
                    OnPropertyChanged(nameof(Edit_Image));
                }
            }
        }
    }
}
