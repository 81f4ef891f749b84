/*
 * Runs the Avalonia app on the headless platform and drives its windows the way a user would,
 * through named controls, routed Click events and mouse presses. TestApp supplies the builder
 * named by the assembly attribute. Ui holds the shared helpers: find a control by name, click it,
 * press the mouse over it, poll until a condition holds, and write a fresh settings folder. Each
 * MainWindowTests case calls SaveProviders before it creates a window, and its later assertions
 * expect the providers saved there. DialogTests open ProviderWindow and ProvidersWindow on their
 * own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MaplePlayer.App;
using MaplePlayer.Core;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MaplePlayer.Tests.TestApp))]

namespace MaplePlayer.Tests;

public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<MaplePlayer.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).WithInterFont();
}

internal static class Ui
{
    /// <summary>
    /// The null-forgiving operator means a wrong name is not caught here; it shows up later as a
    /// NullReferenceException where the control is used.
    /// </summary>
    public static T Find<T>(this Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Raises the routed Click event on the button directly instead of simulating a pointer press
    /// and release.
    /// </summary>
    public static void Click(this Window w, string name) => w.Find<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms for at most 300 rounds, about 15 seconds. It then asserts once more,
        // so a condition that never came true fails the test instead of passing silently.
        for (int i = 0; i < 300 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    // Presses the left button over the control, once or twice.
    public static void Press(this Window w, Control c, int times)
    {
        // Layout must be current before TranslatePoint, or the control may have no real position
        // in the window yet.
        w.UpdateLayout();
        // (20, 10) is a point just inside the control's top-left corner, mapped into window
        // coordinates. Value throws if the control has no shared visual root with the window.
        var at = c.TranslatePoint(new Point(20, 10), w)!.Value;
        // Two press and release pairs in a row make a double click, which the tests use to start
        // playback; a single pair only selects.
        for (int i = 0; i < times; i++)
        {
            w.MouseDown(at, MouseButton.Left);
            w.MouseUp(at, MouseButton.Left);
        }
        // Runs the queued dispatcher jobs so that the handlers for these presses have finished
        // before the caller checks their effects.
        Dispatcher.UIThread.RunJobs();
    }

    // A fresh settings folder holding these providers, the first of them last used.
    public static void SaveProviders(params Profile[] profiles)
    {
        // A new GUID folder for each call, so no test sees another test's profiles, favourites or
        // volume.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "maple-" + Guid.NewGuid())).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        // The first profile becomes LastProfileId. For example, SaveProviders(xtream, m3u) makes
        // the Xtream profile the one opened first. With no profiles it stays null.
        var data = new AppData { LastProfileId = profiles.FirstOrDefault()?.Id };
        data.Profiles.AddRange(profiles);
        new ProfileStore().Save(data);
    }
}

public class MainWindowTests
{
    private static async Task<MainWindow> Open(int channels)
    {
        var w = new MainWindow();
        w.Show();
        // Waits until the channel list holds exactly the expected count, which means loading has
        // finished; it fails after the polling limit.
        await Ui.Until(() => w.Find<ListBox>("Channels").ItemCount == channels);
        return w;
    }

    /// <summary>
    /// Casts the item at index i to ChannelVm; an index beyond the loaded items throws.
    /// </summary>
    private static ChannelVm Row(MainWindow w, int i) => (ChannelVm)w.Find<ListBox>("Channels").Items[i]!;

    [AvaloniaFact]
    public async Task LoadsTheLastProviderThenStarsAndPlays()
    {
        Ui.SaveProviders(StandIn.Profile(ProviderType.Xtream), StandIn.Profile(ProviderType.M3u));
        var w = await Open(4);
        var groups = w.Find<ListBox>("Groups");
        // The Favourites entry has an empty count text while nothing is starred, which leaves the
        // trailing space after its name.
        Assert.Equal(new[] { "All channels 4", "Favourites ", "News 2", "Sport 1", "Kids 1" },
            groups.Items.Cast<CategoryVm>().Select(g => g.Name + " " + g.CountText));
        // The Xtream profile was saved first, so it is the provider selected on start.
        Assert.Equal(ProviderType.Xtream, ((Profile)w.Find<ComboBox>("ProviderBox").SelectedItem!).Type);
        Assert.StartsWith("4 channels", w.Find<TextBlock>("Status").Text);

        // Index 3 is Sport (All, Favourites, News, Sport, Kids), and that filter leaves Hockey
        // Night as the only row.
        groups.SelectedIndex = 3;
        Assert.Equal("Hockey Night", Row(w, 0).Name);
        groups.SelectedIndex = 0;
        w.UpdateLayout();
        // The star button is found as the first Button among the list's visuals whose DataContext
        // is row 1, so clicking it stars that channel and the Favourites count becomes 1.
        var star = w.Find<ListBox>("Channels").GetVisualDescendants().OfType<Button>().First(b => b.DataContext == Row(w, 1));
        star.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("1", groups.Items.Cast<CategoryVm>().Single(g => g.Id == CategoryVm.FavId).CountText);

        w.UpdateLayout();
        var row = w.Find<ListBox>("Channels").ContainerFromIndex(0)!;
        // A double press on the first row's container starts playback, and GuideState.PlayingKey
        // then holds that channel's key.
        w.Press(row, 2);
        await Ui.Until(() => Row(w, 0).IsPlaying);
        Assert.Equal(Row(w, 0).Channel.Key, GuideState.PlayingKey);
        await Ui.Until(() => Row(w, 0).HasNow);
        // The volume and the star set above are expected back from the reopened window, so both
        // must be saved when the window closes.
        w.Find<Slider>("VolumeSlider").Value = 40;
        w.Close();

        var again = await Open(4);
        Assert.True(Row(again, 1).IsFavourite);
        Assert.Equal(40, again.Find<Slider>("VolumeSlider").Value);
        // Selecting index 1 switches to the M3u profile. Favourites are stored per profile, so row
        // 1 shows no star there.
        again.Find<ComboBox>("ProviderBox").SelectedIndex = 1;
        await Ui.Until(() => again.Find<TextBlock>("Status").Text == "4 channels");
        Assert.False(Row(again, 1).IsFavourite);
        again.Close();
    }

    [AvaloniaFact]
    public async Task GuideClicksShowTheShortGuideThenPlay()
    {
        Ui.SaveProviders(StandIn.Profile(ProviderType.Stalker));
        var w = await Open(4);
        w.Find<ToggleButton>("GuideTab").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        w.UpdateLayout();
        // The first GuideRow inside GuideRows belongs to the first channel, Maple News.
        var guideRow = w.Find<ItemsControl>("GuideRows").GetVisualDescendants().OfType<GuideRow>().First();
        Assert.False(Row(w, 0).HasNow);

        // A single press on a guide row only fills in the now-showing data and the details panel;
        // it must not start playback.
        w.Press(guideRow, 1);
        await Ui.Until(() => Row(w, 0).HasNow);
        Assert.StartsWith("Maple News", w.Find<TextBlock>("Details").Text);
        Assert.False(Row(w, 0).IsPlaying);

        w.Press(guideRow, 2);
        await Ui.Until(() => Row(w, 0).IsPlaying);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ProvidersDoneKeepsTheNewListAndDropsFavourites()
    {
        var (xtream, m3u) = (StandIn.Profile(ProviderType.Xtream), StandIn.Profile(ProviderType.M3u));
        Ui.SaveProviders(xtream, m3u);
        var data = new ProfileStore().Load();
        // Favourites are keyed by profile id. This entry lets the test check that deleting the
        // Xtream profile also removes its favourites.
        data.Favourites[xtream.Id] = new() { "xc:101" };
        new ProfileStore().Save(data);
        var w = new MainWindow();
        w.Show();
        Assert.False(w.Find<TextBlock>("EmptyText").IsVisible);

        w.Click("ProvidersButton");
        await Ui.Until(() => w.OwnedWindows.Count == 1);
        var providers = (ProvidersWindow)w.OwnedWindows[0];
        // The delete asks first; the confirmation opens as a window owned by the providers window,
        // and the deletion goes ahead only after its Yes button.
        providers.Click("DeleteButton");
        await Ui.Until(() => providers.OwnedWindows.Count == 1);
        providers.OwnedWindows[0].GetVisualDescendants().OfType<Button>().First(b => (string?)b.Content == "Yes").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Ui.Until(() => providers.OwnedWindows.Count == 0);
        providers.Click("DoneButton");

        // After Done, the main window reloads with the only remaining profile, M3u. The saved data
        // must also keep just that profile, as the last used one, with no favourites left for the
        // deleted id.
        await Ui.Until(() => w.Find<TextBlock>("Status").Text == "4 channels");
        Assert.Equal(m3u.Id, ((Profile)w.Find<ComboBox>("ProviderBox").SelectedItem!).Id);
        var saved = new ProfileStore().Load();
        Assert.Equal((m3u.Id, m3u.Id), (saved.Profiles.Single().Id, saved.LastProfileId));
        Assert.False(saved.Favourites.ContainsKey(xtream.Id));
        w.Close();
    }

    [AvaloniaFact]
    public async Task WithoutProvidersAskForOneAndOpenAboutAndDonate()
    {
        Ui.SaveProviders();
        var w = new MainWindow();
        w.Show();
        // With no saved providers, the main window shows the empty-state prompt.
        Assert.True(w.Find<TextBlock>("EmptyText").IsVisible);
        foreach (var (button, title) in new[] { ("AboutButton", "About Maple Player"), ("DonateButton", "Donate") })
        {
            w.Click(button);
            await Ui.Until(() => w.OwnedWindows.Count == 1);
            var support = (SupportWindow)w.OwnedWindows[0];
            // The same SupportWindow serves both buttons. Only the About title shows AboutPanel;
            // Donate hides it.
            Assert.Equal((title, title != "Donate"), (support.Title, support.Find<StackPanel>("AboutPanel").IsVisible));
            support.Close();
            await Ui.Until(() => w.OwnedWindows.Count == 0);
        }
        w.Close();
    }
}

public class DialogTests
{
    [AvaloniaFact]
    public async Task ProviderWindowChecksTestsAndSaves()
    {
        var owner = new Window();
        owner.Show();
        // Passing null opens the dialog for a new profile. The ShowDialog task completes with the
        // saved profile once Save succeeds.
        var w = new ProviderWindow(null);
        var result = w.ShowDialog<Profile?>(owner);
        string Save(int type, string url, string user = "", string mac = "", string epg = "")
        {
            w.Find<ComboBox>("TypeBox").SelectedIndex = type;
            w.Find<TextBox>("UrlBox").Text = url;
            // Username and password get the same text. With the default empty user, both stay
            // empty.
            w.Find<TextBox>("UserBox").Text = w.Find<TextBox>("PassBox").Text = user;
            w.Find<TextBox>("MacBox").Text = mac;
            w.Find<TextBox>("EpgBox").Text = epg;
            w.Click("SaveButton");
            return w.Find<TextBlock>("Message").Text!;
        }

        // Each call below trips a different check: an empty address, a playlist link with a space
        // (type 1), Xtream without a login (type 0), a MAC with only three groups, and an EPG
        // value that is not a link (type 2).
        Assert.Equal("Server address is needed.", Save(0, ""));
        Assert.Equal("That playlist link isn't valid.", Save(1, "http://a b"));
        Assert.Equal("Enter the username and password from your provider.", Save(0, "host:8080"));
        Assert.Equal("Enter a MAC like 00:1A:79:12:34:56.", Save(2, "host/c/", mac: "00:1A:79"));
        Assert.Equal("The TV guide link isn't valid.", Save(2, "host/c/", mac: "001a79000001", epg: "guide"));

        w.Find<ComboBox>("TypeBox").SelectedIndex = 0;
        w.Find<TextBox>("UrlBox").Text = StandIn.Url;
        w.Find<TextBox>("EpgBox").Text = "";
        w.Find<TextBox>("UserBox").Text = "demo";
        w.Find<TextBox>("PassBox").Text = "wrong";
        // Test contacts the server with the typed login. A wrong password gives the refusal
        // message; the right one reports the channel count.
        w.Click("TestButton");
        await Ui.Until(() => w.Find<TextBlock>("Message").Text!.Contains("refused the login"));
        w.Find<TextBox>("PassBox").Text = "secret";
        w.Click("TestButton");
        await Ui.Until(() => w.Find<TextBlock>("Message").Text!.StartsWith("It works: 4 channels"));

        // The dashed, lowercase MAC is saved as uppercase with colons, and index 2 gives a Stalker
        // profile with an empty username. Saving completes the dialog even though the address is
        // not a working server, as the awaited result shows.
        Save(2, "127.0.0.1:1/c/", mac: "00-1a-79-00-00-01");
        var saved = await result;
        Assert.Equal((ProviderType.Stalker, "00:1A:79:00:00:01", ""), (saved!.Type, saved.Mac, saved.Username));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task ProvidersWindowDeletesOnlyAfterYes()
    {
        var list = new List<Profile> { new() { Name = "One" }, new() { Name = "Two" } };
        // The window edits the list it is given in place, so the test checks the list itself after
        // each answer.
        var w = new ProvidersWindow(list);
        w.Show();
        async Task Delete(string answer)
        {
            w.Click("DeleteButton");
            await Ui.Until(() => w.OwnedWindows.Count == 1);
            var ask = w.OwnedWindows[0];
            ask.GetVisualDescendants().OfType<Button>().First(b => (string?)b.Content == answer).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Ui.Until(() => w.OwnedWindows.Count == 0);
        }

        // Cancel must leave both entries. After Yes only "Two" remains, so the first entry was the
        // one deleted.
        await Delete("Cancel");
        Assert.Equal(2, list.Count);
        await Delete("Yes");
        Assert.Equal("Two", list.Single().Name);
        w.Close();
    }
}
