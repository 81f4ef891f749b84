/*
 * Shows the About panel or only the donation prompt, depending on the constructor flag, and
 * displays the assembly version. Donate hands the payment link to the shell, and if that throws,
 * the button text changes instead.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;
using System.Reflection;

namespace MaplePlayer.App;

/// <summary>The About popup, or just the donation prompt.</summary>
public partial class SupportWindow : Window
{
    public const string PayPalUrl = "https://www.paypal.com/ncp/payment/PAYMENT_LINK_ID";

    public SupportWindow() : this(true) { }

    public SupportWindow(bool about)
    {
        InitializeComponent();
        Title = about ? "About Maple Player" : "Donate";
        AboutPanel.IsVisible = about;
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"Version {v?.Major}.{v?.Minor}.{v?.Build} for Windows";
        DonateButton.Click += (_, _) =>
        {
            try
            {
                // UseShellExecute lets the OS open the URL in the default browser rather than run
                // it as a program.
                Process.Start(new ProcessStartInfo(PayPalUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // No browser could be opened - leave the link readable instead.
                DonateButton.Content = "Open paypal.com in your browser";
            }
        };
        CloseButton.Click += (_, _) => Close();
    }
}
