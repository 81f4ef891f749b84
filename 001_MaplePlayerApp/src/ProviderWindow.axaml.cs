/*
 * Edits a copy of a provider profile for one of three provider types, shows only the fields that
 * type uses, and closes with the checked profile on save or null on cancel. The constructor fills
 * the controls from that copy and wires the handlers. Collect turns the current control values
 * into a new profile or an error message, and both Save and Test go through it. Test loads the
 * playlist on a background task under a cancellation source kept in testCts, which Cancel, Save
 * and closing the window all cancel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MaplePlayer.Core;

namespace MaplePlayer.App;

public partial class ProviderWindow : Window
{
    /// <summary>
    /// Holds a copy of the caller's profile, or a new one, so the caller's object is untouched
    /// until Save hands back a result; Collect copies it again so properties not on the form keep
    /// their values.
    /// </summary>
    private readonly Profile editing;
    private CancellationTokenSource? testCts;

    public ProviderWindow() : this(null) { }

    public ProviderWindow(Profile? existing)
    {
        InitializeComponent();
        editing = existing?.Copy() ?? new Profile();
        Heading.Text = existing is null ? "Add a provider" : "Edit provider";
        // Index order 0 Xtream, 1 M3u, 2 Stalker must match SelectedType and the order of the type
        // box's items; any other type shows as index 0.
        TypeBox.SelectedIndex = editing.Type switch
        {
            ProviderType.M3u => 1,
            ProviderType.Stalker => 2,
            _ => 0
        };
        NameBox.Text = editing.Name;
        UrlBox.Text = editing.Url;
        UserBox.Text = editing.Username;
        PassBox.Text = editing.Password;
        MacBox.Text = editing.Mac;
        EpgBox.Text = editing.EpgUrl;
        UaBox.Text = editing.UserAgent;
        SerialBox.Text = editing.Serial;
        DeviceBox.Text = editing.DeviceId;
        // Anything but "ts" or "m3u8", such as "auto", selects index 0, the same mapping Collect
        // reverses.
        FormatBox.SelectedIndex = editing.StreamFormat switch
        {
            "ts" => 1,
            "m3u8" => 2,
            _ => 0
        };
        // Run once here so the visible fields match the loaded type before the SelectionChanged
        // handler below takes over.
        UpdateFields();

        TypeBox.SelectionChanged += (_, _) => UpdateFields();
        // A '\0' password char turns masking off, so checking the box shows the password as plain
        // text.
        ShowPass.IsCheckedChanged += (_, _) => PassBox.PasswordChar = ShowPass.IsChecked == true ? '\0' : '•';
        RandomMac.Click += (_, _) => MacBox.Text = MacAddress.RandomMag();
        CancelButton.Click += (_, _) => { testCts?.Cancel(); Close(null); };
        SaveButton.Click += (_, _) =>
        {
            Profile? profile = Collect(out string error);
            if (profile is null) { Message.Text = error; return; }
            testCts?.Cancel();
            Close(profile);
        };
        TestButton.Click += async (_, _) => await Test();
        Closed += (_, _) => testCts?.Cancel();
    }

    /// <summary>
    /// No selection (index -1) counts as Xtream.
    /// </summary>
    private ProviderType SelectedType => TypeBox.SelectedIndex switch
    {
        1 => ProviderType.M3u,
        2 => ProviderType.Stalker,
        _ => ProviderType.Xtream
    };

    private void UpdateFields()
    {
        ProviderType type = SelectedType;
        XtreamFields.IsVisible = type == ProviderType.Xtream;
        StalkerFields.IsVisible = StalkerExtra.IsVisible = type == ProviderType.Stalker;
        FormatPanel.IsVisible = type == ProviderType.Xtream;
        UrlLabel.Text = type switch
        {
            ProviderType.M3u => "Playlist link",
            ProviderType.Stalker => "Portal address",
            _ => "Server address"
        };
        UrlBox.Watermark = type switch
        {
            ProviderType.M3u => "http://provider.example/get.php?username=…&password=…&type=m3u_plus",
            ProviderType.Stalker => "http://portal.example:8080/c/",
            _ => "http://provider.example:8080"
        };
        Message.Text = "";
    }

    private Profile? Collect(out string error)
    {
        error = "";
        var profile = editing.Copy();
        profile.Type = SelectedType;
        profile.Name = (NameBox.Text ?? "").Trim();
        profile.Url = (UrlBox.Text ?? "").Trim();
        profile.EpgUrl = (EpgBox.Text ?? "").Trim();
        profile.UserAgent = (UaBox.Text ?? "").Trim();
        // Type-specific fields are blanked first, so switching type carries no old credentials or
        // MAC over; only the branch for the chosen type fills them again.
        profile.Username = profile.Password = profile.Mac = profile.Serial = profile.DeviceId = "";
        profile.StreamFormat = "auto";

        if (profile.Url.Length == 0) { error = UrlLabel.Text + " is needed."; return null; }
        if (profile.Type != ProviderType.Stalker && !profile.Url.Contains("://"))
            profile.Url = "http://" + profile.Url; // tolerate a missing scheme

        if (profile.Type == ProviderType.M3u && !Uri.TryCreate(profile.Url, UriKind.Absolute, out _))
        { error = "That playlist link isn't valid."; return null; }

        if (profile.Type == ProviderType.Xtream)
        {
            profile.Username = (UserBox.Text ?? "").Trim();
            // The password is not trimmed, so leading or trailing spaces stay part of it.
            profile.Password = PassBox.Text ?? "";
            profile.StreamFormat = FormatBox.SelectedIndex switch { 1 => "ts", 2 => "m3u8", _ => "auto" };
            if (profile.Username.Length == 0 || profile.Password.Length == 0)
            { error = "Enter the username and password from your provider."; return null; }
        }
        if (profile.Type == ProviderType.Stalker)
        {
            string? mac = MacAddress.Normalize(MacBox.Text);
            if (mac is null) { error = "Enter a MAC like 00:1A:79:12:34:56."; return null; }
            profile.Mac = mac;
            profile.Serial = (SerialBox.Text ?? "").Trim();
            profile.DeviceId = (DeviceBox.Text ?? "").Trim();
        }
        // An empty guide link is allowed; only a non-empty one must parse as an absolute URI.
        if (profile.EpgUrl.Length > 0 && !Uri.TryCreate(profile.EpgUrl, UriKind.Absolute, out _))
        { error = "The TV guide link isn't valid."; return null; }
        return profile;
    }

    private async Task Test()
    {
        Profile? profile = Collect(out string error);
        if (profile is null) { Message.Text = error; return; }
        testCts?.Cancel();
        // The source is stored in the field so Cancel, Save or closing can stop this run, and kept
        // locally so the catch filter checks this run's token, not a newer test's.
        var cts = testCts = new CancellationTokenSource();
        TestButton.IsEnabled = false;
        Message.Foreground = Brushes.White;
        Message.Text = "Connecting…";
        try
        {
            // A cancellation from this run's token shows nothing; any other exception, including a
            // cancellation not caused by this token, goes to the error branch.
            Playlist list = await Task.Run(
                () => ProviderFactory.Create(profile).LoadAsync(cts.Token), cts.Token);
            Message.Foreground = new SolidColorBrush(Color.Parse("#7EE2A8"));
            Message.Text = "It works: " + list.AccountInfo + ".";
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Message.Foreground = new SolidColorBrush(Color.Parse("#FFB4AC"));
            Message.Text = Urls.Redact(Http.Friendly(ex), profile);
        }
        finally
        {
            // Runs after success, failure or cancellation, so the button never stays disabled.
            TestButton.IsEnabled = true;
        }
    }
}
