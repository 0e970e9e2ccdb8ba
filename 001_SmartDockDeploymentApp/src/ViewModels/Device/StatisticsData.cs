namespace DockApp.Utils;

/// <summary>
/// The dashboard statistics settings saved as JSON in SimulationDatabase.DB_Statistics_Path.
/// </summary>
public class StatisticsData
{
    // Dates as "yyyy/MM/dd".
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public float ITHourlyWage { get; set; } = 40;
    public float EnergyCostKH { get; set; } = 0.35f;
}
