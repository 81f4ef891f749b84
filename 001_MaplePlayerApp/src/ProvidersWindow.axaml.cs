/*
 * Lets the user add, edit and delete profiles held in the list given to the constructor, opening a
 * ProviderWindow dialog for each add or edit. Changes are made to that list in place, and Refresh
 * rebinds the view after each one. Done closes with the list as the dialog result, and Cancel
 * closes with null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using MaplePlayer.Core;

namespace MaplePlayer.App;

public partial class ProvidersWindow : Window
{
    /// <summary>
    /// Id of the last profile added or edited; it stays null otherwise and is not cleared on
    /// delete.
    /// </summary>
    public string? SelectedId { get; private set; }
    private readonly List<Profile> profiles;

    public ProvidersWindow() : this(new List<Profile>()) { }

    public ProvidersWindow(List<Profile> profiles)
    {
        InitializeComponent();
        this.profiles = profiles;
        Refresh(null);

        AddButton.Click += async (_, _) =>
        {
            var c = await new ProviderWindow(null).ShowDialog<Profile?>(this);
            if (c is null) return;
            profiles.Add(c);
            SelectedId = c.Id;
            Refresh(c);
        };
        EditButton.Click += async (_, _) => await Edit();
        List.DoubleTapped += async (_, _) => await Edit();
        DeleteButton.Click += async (_, _) =>
        {
            if (List.SelectedItem is not Profile p) return;
            if (!await Confirm.Ask(this, "Delete " + p.DisplayName + "?",
                    "Its login and favourites are removed from this PC.")) return;
            profiles.Remove(p);
            Refresh(null);
        };
        CancelButton.Click += (_, _) => Close(null);
        DoneButton.Click += (_, _) => Close(profiles);
    }

    private async Task Edit()
    {
        if (List.SelectedItem is not Profile p) return;
        var c = await new ProviderWindow(p).ShowDialog<Profile?>(this);
        if (c is null) return;
        // Puts the dialog's result at the old profile's index, so list order is kept even if a new
        // object comes back.
        profiles[profiles.IndexOf(p)] = c;
        SelectedId = c.Id;
        Refresh(c);
    }

    private void Refresh(Profile? select)
    {
        // A copy is bound, so changes to profiles only appear after this rebinding.
        List.ItemsSource = null;
        List.ItemsSource = profiles.ToList();
        // With no profile given, this selects the first one, or nothing when the list is empty.
        List.SelectedItem = select ?? profiles.FirstOrDefault();
        EditButton.IsEnabled = DeleteButton.IsEnabled = profiles.Count > 0;
    }
}
