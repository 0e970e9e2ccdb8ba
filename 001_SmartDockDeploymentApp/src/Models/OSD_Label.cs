using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// One text line of the message; in a voting template the same object is also a leaderboard
    /// entry with its tally, ring segment and colours.
    /// </summary>
    public class OSD_Label : ObservableObject, ILeaderboardItem
    {
        private string slotName = "";
        private string text = "";
        private bool isVisible;
        private bool isMultiLine;
        private int locationX;
        private int locationY;

        // Performance hook: called only when IsVisible actually changes
        [Newtonsoft.Json.JsonIgnore]
        public Action<bool>? OnVisibilityChanged { get; set; }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                if (SetProperty(ref isVisible, value))
                {
                    OnVisibilityChanged?.Invoke(isVisible);
                }
            }
        }

        /// <summary>
        /// Index is zero-based, so Index 0 gives "1. " and Index 4 gives "5. ".
        /// </summary>
        public string IndexText => $"{Index + 1}. ";
        public string SlotName { get => slotName; set => SetProperty(ref slotName, value); }
        public string Text { get => text; set => SetProperty(ref text, value); }
        public bool IsMultiLine { get => isMultiLine; set => SetProperty(ref isMultiLine, value); }
        public int LocationX { get => locationX; set => SetProperty(ref locationX, value); }
        public int LocationY { get => locationY; set => SetProperty(ref locationY, value); }

        // Voting / Leaderboard Fields
        private int voteCount;
        private double votePercentage;
        private bool isWinner;
        private int index;
        private Color voteColorOriginal = Colors.Gray;

        public int VoteCount
        {
            get => voteCount;
            set => SetProperty(ref voteCount, value);
        }

        public double VotePercentage
        {
            get => votePercentage;
            set => SetProperty(ref votePercentage, value); // Triggers notificaiton in SetProperty
        }

        public bool IsWinner
        {
            get => isWinner;
            set
            {
                if (SetProperty(ref isWinner, value)) OnPropertyChanged(nameof(VoteColorMain));
            }
        }

        public int Index
        {
            get => index;
            set => SetProperty(ref index, value);
        }

        // Radial metrics
        public double RadialRadius => 146;

        /// <summary>
        /// Plain property with no change notification, so call NotifyVoteResults after setting it
        /// or StrokeDashOffset will not refresh.
        /// </summary>
        public double CumulativePercentage { get; set; }

        public DoubleCollection StrokeDashArrayValue
        {
            get
            {
                var arr = new DoubleCollection();
                // VotePercentage is treated as a fraction from 0 to 1. The dash and the gap always
                // sum to π·146/14 ≈ 32.76, so 0.25 gives a dash of 8.19 and a gap of 24.57.
                arr.Add(Math.PI * RadialRadius * VotePercentage / 14.0);
                arr.Add(Math.PI * RadialRadius * (1.0 - VotePercentage) / 14.0);
                return arr;
            }
        }

        /// <summary>
        /// This shifts the segment back past the earlier options' share. With a cumulative share of
        /// 0.25 the offset is -8.19, so the segment starts where the previous one ends.
        /// </summary>
        public double StrokeDashOffset =>
            -(Math.PI * RadialRadius * CumulativePercentage) / 14.0;

        /// <summary>
        /// Raises every vote-related property at once, including the computed ring values that have
        /// no setter of their own. Call it after VotePercentage and CumulativePercentage are both
        /// updated.
        /// </summary>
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
        public Color VoteColorOriginal
        {
            get => voteColorOriginal;
            set
            {
                // VoteColorMain mirrors this value, so a real change must raise it too.
                if (SetProperty(ref voteColorOriginal, value))
                    OnPropertyChanged(nameof(VoteColorMain));
            }
        }

        private static readonly string[] Palette = new string[]
        {
            "#2563EB", "#DC2626", "#059669", "#D97706", "#7C3AED",
            "#DB2777", "#0891B2", "#4F46E5", "#9333EA", "#EA580C",
            "#65A30D", "#B91C1C", "#1E40AF", "#991B1B", "#065F46",
            "#92400E", "#5B21B6", "#9D174D", "#155E75", "#3730A3"
        };

        public Color VoteColorMain => VoteColorOriginal;

        /// <summary>
        /// Dark lowers luminosity by 0.2, floored at 0. Light raises it by 0.3, capped at 1. A
        /// luminosity of 0.5 gives 0.3 and 0.8.
        /// </summary>
        public Color VoteColorDark => VoteColorMain.WithLuminosity(Math.Max(0f, VoteColorMain.GetLuminosity() - 0.2f));
        public Color VoteColorLight => VoteColorMain.WithLuminosity(Math.Min(1f, VoteColorMain.GetLuminosity() + 0.3f));

        /// <summary>
        /// Black text is used only above a luminosity of 0.6, so exactly 0.6 still gets white.
        /// </summary>
        public Color VoteContrastColor => VoteColorMain.GetLuminosity() > 0.6 ? Colors.Black : Colors.White;
    }
}
