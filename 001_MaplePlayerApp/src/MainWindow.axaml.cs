using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MaplePlayer.Core;

namespace MaplePlayer.App;

/// <summary>
/// Joins the providers, the groups and channels panes, the guide and the player.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ProfileStore store = new();
    private readonly AppData data;
    private readonly Player player = new();
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(30) };
    private Profile? profile;
    private IProviderSource? source;
    private Playlist? playlist;
    private List<ChannelVm> channels = new();
    private List<ChannelVm> shown = new();
    private ChannelVm? playing;
    private CancellationTokenSource? loadCts;

    public MainWindow()
    {
        InitializeComponent();
        data = store.Load();
        // The view hands its native window to the player once the window is open.
        Opened += (_, _) => Video.MediaPlayer = player.MediaPlayer;
        VolumeSlider.Value = player.MediaPlayer.Volume = data.Volume;
        VolumeSlider.ValueChanged += (_, e) => player.MediaPlayer.Volume = data.Volume = (int)e.NewValue;

        ProviderBox.SelectionChanged += async (_, _) =>
        {
            if (ProviderBox.SelectedItem is Profile p && p != profile) await LoadProvider(p);
        };
        ProvidersButton.Click += async (_, _) => await ManageProviders();
        Groups.SelectionChanged += (_, _) => ShowGroup();
        Channels.DoubleTapped += async (_, _) =>
        {
            if (Channels.SelectedItem is ChannelVm vm) await Play(vm);
        };
        // The star is the only button in a channel row.
        Channels.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is Button { DataContext: ChannelVm vm }) ToggleFavourite(vm);
        });
        StopButton.Click += (_, _) => StopPlaying();
        AboutButton.Click += async (_, _) => await new SupportWindow(true).ShowDialog(this);
        DonateButton.Click += async (_, _) => await new SupportWindow(false).ShowDialog(this);
        ChannelsTab.Click += (_, _) => ShowTab(false);
        GuideTab.Click += (_, _) => ShowTab(true);
        GuideState.Clicked += OnGuideClicked;
        clock.Tick += (_, _) => Tick();
        clock.Start();
        Closed += (_, _) =>
        {
            GuideState.Clicked -= OnGuideClicked;
            clock.Stop();
            loadCts?.Cancel();
            store.Save(data);
            player.Dispose();
        };

        FillProviders(data.Profiles.FirstOrDefault(p => p.Id == data.LastProfileId) ?? data.Profiles.FirstOrDefault());
    }

    private void FillProviders(Profile? select)
    {
        ProviderBox.ItemsSource = data.Profiles.ToList();
        EmptyText.IsVisible = data.Profiles.Count == 0;
        if (select is null)
        {
            loadCts?.Cancel();
            StopPlaying();
            profile = null;
            source = null;
            playlist = null;
            channels = new();
            Groups.ItemsSource = null;
            Status.Text = "";
        }
        ProviderBox.SelectedItem = select;
    }

    private async Task ManageProviders()
    {
        // The dialog edits copies, so Cancel leaves the saved list as it was.
        var dialog = new ProvidersWindow(data.Profiles.Select(p => p.Copy()).ToList());
        var result = await dialog.ShowDialog<List<Profile>?>(this);
        if (result is null) return;
        foreach (var id in data.Favourites.Keys.Where(id => result.All(p => p.Id != id)).ToList())
            data.Favourites.Remove(id);
        data.Profiles = result;
        store.Save(data);
        FillProviders(result.FirstOrDefault(p => p.Id == dialog.SelectedId)
                      ?? result.FirstOrDefault(p => p.Id == profile?.Id)
                      ?? result.FirstOrDefault());
    }

    private async Task LoadProvider(Profile p)
    {
        StopPlaying();
        loadCts?.Cancel();
        var cts = loadCts = new CancellationTokenSource();
        profile = p;
        data.LastProfileId = p.Id;
        store.Save(data);
        var src = source = ProviderFactory.Create(p);
        var epg = GuideState.Epg = new EpgStore();
        playlist = null;
        channels = new();
        Groups.ItemsSource = null;
        ShowGroup();
        Status.Text = "Loading…";
        try
        {
            var list = await Task.Run(() => src.LoadAsync(cts.Token), cts.Token);
            if (cts.IsCancellationRequested) return;
            var favourites = Favourites(p);
            playlist = list;
            channels = list.Channels.Select(c => new ChannelVm(c) { IsFavourite = favourites.Contains(c.Key) }).ToList();
            Status.Text = list.AccountInfo;
            FillGroups(CategoryVm.AllId);
            await LoadGuide(p, src, list, epg, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!cts.IsCancellationRequested) Status.Text = Urls.Redact(Http.Friendly(ex), p);
        }
    }

    // A guide that fails leaves the channels as they are.
    private async Task LoadGuide(Profile p, IProviderSource src, Playlist list, EpgStore epg, CancellationToken ct)
    {
        var url = p.EpgUrl.Length > 0 ? p.EpgUrl : list.ProviderEpgUrl;
        if (url.Length == 0) return;
        try
        {
            await Task.Run(() => epg.LoadAsync(url, src.GuideHeaders(), ct), ct);
            Tick();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Status.Text = list.AccountInfo + " · TV guide: " + Urls.Redact(Http.Friendly(ex), p);
        }
    }

    private List<string> Favourites(Profile p)
    {
        if (!data.Favourites.TryGetValue(p.Id, out var list)) data.Favourites[p.Id] = list = new();
        return list;
    }

    private void FillGroups(string? select)
    {
        if (playlist is null) return;
        var groups = new List<CategoryVm>
        {
            new(CategoryVm.AllId, "All channels", channels.Count),
            new(CategoryVm.FavId, "Favourites", channels.Count(c => c.IsFavourite)),
        };
        groups.AddRange(playlist.Categories.Select(c => new CategoryVm(c.Id, c.Name, c.Count)));
        Groups.ItemsSource = groups;
        Groups.SelectedItem = groups.FirstOrDefault(g => g.Id == select) ?? groups[0];
    }

    private void ShowGroup()
    {
        var id = (Groups.SelectedItem as CategoryVm)?.Id;
        shown = channels.Where(c => id == CategoryVm.AllId
                                    || (id == CategoryVm.FavId ? c.IsFavourite : c.Channel.CategoryId == id)).ToList();
        Channels.ItemsSource = shown;
        GuideRows.ItemsSource = shown;
        Tick();
    }

    private void ShowTab(bool guide)
    {
        ChannelsTab.IsChecked = !guide;
        GuideTab.IsChecked = guide;
        Channels.IsVisible = !guide;
        GuidePanel.IsVisible = guide;
    }

    private void ToggleFavourite(ChannelVm vm)
    {
        if (profile is null) return;
        vm.IsFavourite = !vm.IsFavourite;
        var favourites = Favourites(profile);
        if (vm.IsFavourite) favourites.Add(vm.Channel.Key);
        else favourites.Remove(vm.Channel.Key);
        store.Save(data);
        FillGroups((Groups.SelectedItem as CategoryVm)?.Id);
    }

    private async Task Play(ChannelVm vm)
    {
        if (source is not { } src || profile is not { } p) return;
        try
        {
            var url = await Task.Run(() => src.ResolveStreamUrlAsync(vm.Channel, CancellationToken.None));
            if (src != source) return;
            player.Play(url, src.PlaybackHeaders(vm.Channel));
            if (playing != null) playing.IsPlaying = false;
            playing = vm;
            vm.IsPlaying = true;
            GuideState.PlayingKey = vm.Channel.Key;
            NowPlaying.Text = vm.Name;
            Tick();
            await TopUpGuide(vm);
        }
        catch (Exception ex)
        {
            Status.Text = Urls.Redact(Http.Friendly(ex), p);
        }
    }

    private void StopPlaying()
    {
        player.Stop();
        if (playing != null) playing.IsPlaying = false;
        playing = null;
        GuideState.PlayingKey = null!;
        NowPlaying.Text = "";
        Tick();
    }

    // A channel the guide has nothing for gets the provider's short guide.
    private async Task TopUpGuide(ChannelVm vm)
    {
        if (source is not { } src || GuideState.Epg is not { } epg
            || epg.Range(vm.Channel, DateTimeOffset.MinValue, DateTimeOffset.MaxValue).Count > 0) return;
        try
        {
            epg.Add(vm.Channel, await Task.Run(() => src.ShortEpgAsync(vm.Channel, CancellationToken.None)));
            Tick();
        }
        catch (Exception) { } // the short guide is extra; the channel still plays
    }

    private async void OnGuideClicked(ChannelVm ch, Programme p, int clicks)
    {
        Channels.SelectedItem = ch;
        if (clicks >= 2) { await Play(ch); return; }
        Details.Text = p is null ? ch.Name
            : $"{p.Title}\n{p.Start.ToLocalTime():h:mm tt} – {p.Stop.ToLocalTime():h:mm tt}\n{p.Description}";
        await TopUpGuide(ch);
    }

    // Keeps the guide window, the now line and the "now" titles current.
    private void Tick()
    {
        var now = DateTimeOffset.Now;
        GuideState.WindowStart = GuideState.Floor(now);
        foreach (var c in shown) c.UpdateNow(GuideState.Epg, now);
        Header.InvalidateVisual();
        foreach (var row in GuideRows.GetVisualDescendants().OfType<GuideRow>()) row.InvalidateVisual();
    }
}
