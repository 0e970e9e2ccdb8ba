using CommunityToolkit.Mvvm.ComponentModel;
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// A tappable option that doubles as a leaderboard entry. Its ring geometry matches OSD_Label,
    /// and its vote colour follows ButtonColor.
    /// </summary>
    public class OSD_Button : ObservableObject, ILeaderboardItem
    {
        private string text = "";
        private string associatedLabelText = "";
        private int color_R = 12, color_G = 62, color_B = 81; // #0C3E51
        private int voteCount;
        private double votePercentage;
        private bool isWinner;
        private bool isVisible;
        /// <summary>
        /// These defaults apply only on screen; the publish copy sends -1 for width and height.
        /// </summary>
        private int locationX, locationY, width = 150, height = 50;

        public int VoteCount { get => voteCount; set => SetProperty(ref voteCount, value); }
        public double VotePercentage { get => votePercentage; set => SetProperty(ref votePercentage, value); }
        public bool IsWinner { get => isWinner; set { if (SetProperty(ref isWinner, value)) OnPropertyChanged(nameof(VoteColorMain)); } }

        // Radial metrics
        public double RadialRadius => 146;

        public double CumulativePercentage { get; set; }

        /// <summary>
        /// The dash and gap sum to about 32.76 whatever the fraction, so VotePercentage must stay
        /// between 0 and 1.
        /// </summary>
        public DoubleCollection StrokeDashArrayValue
        {
            get
            {
                var arr = new DoubleCollection();
                arr.Add(Math.PI * RadialRadius * VotePercentage / 14.0);
                arr.Add(Math.PI * RadialRadius * (1.0 - VotePercentage) / 14.0);
                return arr;
            }
        }

        public double StrokeDashOffset =>
            -(Math.PI * RadialRadius * CumulativePercentage) / 14.0;

        public void NotifyVoteResults()
        {
            OnPropertyChanged(nameof(VotePercentage));
            OnPropertyChanged(nameof(IsWinner));
            OnPropertyChanged(nameof(VoteCount));
            OnPropertyChanged(nameof(VoteColorMain));
            OnPropertyChanged(nameof(VoteColorOriginal));
            OnPropertyChanged(nameof(StrokeDashArrayValue));
            OnPropertyChanged(nameof(StrokeDashOffset));
            OnPropertyChanged(nameof(RadialRadius));
        }

        // Computed Colors
        public Color VoteColorOriginal => ButtonColor;
        public Color VoteColorMain => VoteColorOriginal;

        public bool IsVisible { get => isVisible; set => SetProperty(ref isVisible, value); }
        public string Text { get => text; set => SetProperty(ref text, value); }
        public string AssociatedLabelText { get => associatedLabelText; set => SetProperty(ref associatedLabelText, value); }
        /// <summary>
        /// ButtonColor is raised on every set, even when the channel value is unchanged.
        /// </summary>
        public int Color_R { get => color_R; set { SetProperty(ref color_R, value); OnPropertyChanged(nameof(ButtonColor)); } }
        public int Color_G { get => color_G; set { SetProperty(ref color_G, value); OnPropertyChanged(nameof(ButtonColor)); } }
        public int Color_B { get => color_B; set { SetProperty(ref color_B, value); OnPropertyChanged(nameof(ButtonColor)); } }
        /// <summary>
        /// Each channel is clamped for display only: -10 shows as 0 and 300 as 255. The stored
        /// values stay raw and are copied unclamped into OSD_MQTT_Button.
        /// </summary>
        public Color ButtonColor => Color.FromRgb(Math.Clamp(Color_R, 0, 255), Math.Clamp(Color_G, 0, 255), Math.Clamp(Color_B, 0, 255));

        public int LocationX { get => locationX; set => SetProperty(ref locationX, value); }
        public int LocationY { get => locationY; set => SetProperty(ref locationY, value); }
        public int Width { get => width; set => SetProperty(ref width, value); }
        public int Height { get => height; set => SetProperty(ref height, value); }

        /// <summary>
        /// Channels from 0 to 1 are scaled and truncated, so 0.5 becomes 127, not 128.
        /// </summary>
        public void SetColor(Color color)
        {
            Color_R = (int)(color.Red * 255);
            Color_G = (int)(color.Green * 255);
            Color_B = (int)(color.Blue * 255);
        }
    }
}
