/*
 * Keeps a ComboBox in step with the profile list and saves the profile the user picks. Refresh
 * rebuilds the choices and sets the selection while updating is set, so changes made in code never
 * trigger a save. A user selection sets pendingKey and disables the picker until the save
 * finishes.
 */
using System.Windows.Controls;
using ChestCounter;

namespace Contador;

public sealed class ProfilePickerController
{
    private readonly ComboBox picker;
    private readonly Func<string, Task> save;
    private bool updating;
    private string? pendingKey;
    private List<Choice> choices = [];

    public ProfilePickerController(ComboBox picker, Func<string, Task> save)
    {
        this.picker = picker;
        this.save = save;
        picker.DisplayMemberPath = nameof(Choice.Label);
        picker.SelectedValuePath = nameof(Choice.Key);
        picker.SelectionChanged += SelectionChanged;
    }

    public void Refresh(TrackerData data, Config config)
    {
        var next = Profiles.List(data, config).Select(p => new Choice(p.Key, Profiles.Describe(p))).ToList();
        updating = true;
        try
        {
            // Choice is a record, so the lists are compared by value and ItemsSource is replaced
            // only when the profiles actually change.
            if (!choices.SequenceEqual(next))
            {
                choices = next;
                picker.ItemsSource = choices;
            }
            // While a save is running, pendingKey takes priority, so a refresh does not switch
            // back to the previous profile.
            picker.SelectedValue = pendingKey ?? Profiles.Current(data, config)?.Key;
            picker.IsEnabled = pendingKey is null && choices.Count > 0;
        }
        finally { updating = false; }
    }

    private async void SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updating || pendingKey is not null || picker.SelectedValue is not string key)
            return;
        pendingKey = key;
        picker.IsEnabled = false;
        // If the save throws, the finally block still clears pendingKey and enables the picker
        // again before the exception continues.
        try { await save(key); }
        finally
        {
            pendingKey = null;
            picker.IsEnabled = choices.Count > 0;
        }
    }

    private sealed record Choice(string Key, string Label);
}
