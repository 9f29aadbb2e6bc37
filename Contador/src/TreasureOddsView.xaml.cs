/*
 * Shows, for each reference treasure rate, the chance of getting at least one drop from a number
 * of chests, and estimates chests from matches that were never recorded. SetHistory stores the
 * counts and redraws both parts, and input events then redraw only the part they affect. Render
 * uses the stored chest count unless simulation is on, in which case it reads the chest box and
 * may apply the treasure-hours multiplier.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Contador.Engine;

namespace Contador;

public partial class TreasureOddsView : UserControl
{
    /// <summary>
    /// Output uses Spanish formatting, with dots as group separators, while input is parsed
    /// invariantly with NumberStyles.None, which rejects separators and signs.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("es-ES");

    private long historyChests;
    private int recordedMatches;
    /// <summary>
    /// Set only after InitializeComponent, so change events raised while the XAML loads are
    /// ignored.
    /// </summary>
    private bool ready;

    public sealed record OddsRow(string Name, string ChanceLabel, string RateLabel, double Percent, string OneInLabel)
    {
        public string AccessibleLabel => $"{Name}: {ChanceLabel}. {RateLabel}";
    }

    public TreasureOddsView()
    {
        InitializeComponent();
        ready = true;
        SetHistory(0, "Sin cuenta seleccionada", "Todo el historial");
    }

    private void TopBlocksSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 720 pixels the simulation block moves under the history block, both span two
        // columns, and the history block drops its right gutter.
        var stacked = e.NewSize.Width < 720;
        Grid.SetColumnSpan(HistoryBlock, stacked ? 2 : 1);
        Grid.SetColumn(SimulationBlock, stacked ? 0 : 1);
        Grid.SetRow(SimulationBlock, stacked ? 1 : 0);
        Grid.SetColumnSpan(SimulationBlock, stacked ? 2 : 1);
        HistoryBlock.Margin = new Thickness(0, 0, stacked ? 0 : 16, 16);
    }

    public void SetHistory(long chests, string profile, string period, int matches = 0)
    {
        // Negative chest counts clamp to zero, and any match count of zero or less disables the
        // estimate.
        historyChests = Math.Max(0, chests);
        recordedMatches = matches;
        HistoryContext.Text = $"{profile} · {period}";
        HistoryCount.Text = historyChests.ToString("N0", Culture);
        Render(); RenderEstimate();
    }

    private void EstimateChanged(object sender, RoutedEventArgs e) { if (ready) RenderEstimate(); }

    private void RenderEstimate()
    {
        if (recordedMatches <= 0)
        {
            EstimateResult.Text = "Necesitamos al menos una partida registrada para calcular tu media.";
            return;
        }
        // The typed total cannot be lower than the recorded matches. For example, with 40 recorded
        // and 100 typed, the helper receives 100, 40 and the history count.
        if (!long.TryParse(PlayedInput.Text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var played)
            || played < recordedMatches || played > 10_000_000)
        {
            EstimateResult.Text = $"Introduce un total entre {recordedMatches.ToString("N0", Culture)} y 10.000.000, sin separadores.";
            return;
        }
        var result = MissingMatchEstimate.Calculate(played, recordedMatches, historyChests);
        EstimateResult.Text = $"{result.MissingMatches.ToString("N0", Culture)} partidas sin registro × "
            + $"{result.Mean.ToString("0.0", Culture)} cofres de media ≈ "
            + $"{result.EstimatedChests.ToString("N0", Culture)} cofres estimados. Tu historial no cambia.";
    }

    private void InputsChanged(object sender, RoutedEventArgs e) { if (ready) Render(); }

    private void Render()
    {
        var simulating = Simulate.IsChecked == true;
        SimulationInputs.Visibility = simulating ? Visibility.Visible : Visibility.Collapsed;
        var chests = historyChests;
        // Invalid or out-of-range simulation input clears the table instead of showing stale odds.
        if (simulating && (!long.TryParse(ChestInput.Text, NumberStyles.None,
                CultureInfo.InvariantCulture, out chests) || chests is < 0 or > 1_000_000_000))
        {
            Validation.Text = "Escribe un número entero entre 0 y 1.000.000.000, sin separadores.";
            Validation.Visibility = Visibility.Visible;
            CalculationContext.Text = "Simulación pendiente de una cantidad válida";
            OddsRows.ItemsSource = Array.Empty<OddsRow>();
            return;
        }

        Validation.Text = chests == 0 ? "Sin cofres para este cálculo. Puedes probar una cantidad sin cambiar tu historial." : "";
        Validation.Visibility = chests == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Boosted rates apply only in simulation, so the history model always uses normal rates.
        var boosted = simulating && Boosted.IsChecked == true;
        CalculationContext.Text = $"{(simulating ? "Simulación" : "Modelo con tu historial")} · {chests.ToString("N0", Culture)} cofres · {(boosted ? "Horas del tesoro (simulación)" : "tasas normales")}";

        OddsRows.ItemsSource = TreasureProbability.ReferenceRates.Select(rate =>
        {
            // The multiplier shortens the one-in denominator, so a rate of 1 in 1000 with a
            // multiplier of 2 becomes 1 in 500.
            var denominator = rate.OneIn / (boosted ? rate.TreasureHoursMultiplier : 1);
            var percent = TreasureProbability.AtLeastOne(chests, denominator) * 100;
            // Bounds keep two-decimal rounding from printing 0 % or 100 % for values that are
            // neither, while an exact 0 still prints 0 %.
            var clear = percent > 0 && percent < 0.01 ? "< 0,01 %" :
                percent > 99.99 ? "> 99,99 %" :
                percent.ToString("0.##", Culture) + " %";
            return new OddsRow(rate.Name, clear, "Por cofre: aproximadamente 1 entre " + denominator.ToString("N0", Culture),
                percent, denominator.ToString("N0", Culture));
        }).ToArray();
    }
}
