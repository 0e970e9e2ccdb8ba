using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// Vote data is settable here, while colours, radius and stroke dash values are get-only, so
    /// callers can only read them.
    /// </summary>
    public interface ILeaderboardItem
    {
        string Text { get; set; }
        int VoteCount { get; set; }
        double VotePercentage { get; set; }
        bool IsWinner { get; set; }
        Color VoteColorOriginal { get; }
        Color VoteColorMain { get; }
        double RadialRadius { get; }
        double CumulativePercentage { get; set; }
        DoubleCollection StrokeDashArrayValue { get; }
        double StrokeDashOffset { get; }
    }


}
