#nullable disable

using CommunityToolkit.Mvvm.ComponentModel;
using DockApp.Utils;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// Each field yields a generated PascalCase property that raises change notifications;
        /// bindings and code must set that property, since writing the field directly notifies
        /// nothing.
        /// </summary>
        [ObservableProperty]
        bool isBatchBtn2Visible;



        [ObservableProperty]
        bool isExportBtn1Visible;

        [ObservableProperty]
        bool isExportBtn2Visible;

        [ObservableProperty]
        bool isDeleteBtn1Visible;

        [ObservableProperty]
        bool isDeleteBtn2Visible;

        [ObservableProperty]
        bool isBindBtn1Visible;

        [ObservableProperty]
        bool isBindBtn2Visible;

        [ObservableProperty]
        bool pageSelectLineHome;

        [ObservableProperty]
        GridLength col_ModelWidth;

        [ObservableProperty]
        FWUpdateTimesClass select_FWUpdate;

        [ObservableProperty]
        string fwUpdateTime;

        [ObservableProperty]
        string savingHours;

        [ObservableProperty]
        string energySavedTime;

        [ObservableProperty]
        string moneySaved;

        [ObservableProperty]
        string iTHourlyWage;

        [ObservableProperty]
        string energyCostPK;

        [ObservableProperty]
        string queryString;

        /// <summary>
        /// The toolkit calls this from the generated QueryString setter only when the value
        /// actually changes, so reassigning identical text skips the refilter.
        /// </summary>
        partial void OnQueryStringChanged(string value)
        {
            ApplyFilter();
        }
    }
}
