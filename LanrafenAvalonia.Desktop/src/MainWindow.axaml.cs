/*
 * Runs a tabbed window in which each tab header is paired with a BlazorWebView in ContentGrid
 * through one GUID string stored in both Tag properties. Adding a tab creates both objects, and
 * selecting a tab shows only the matching web view. Closing a tab, tearing it off or dragging it
 * to another window removes the header, disposes the platform web view and removes it from the
 * grid, and the window closes once no tabs remain. External http links outside App.MainWeb are
 * handed to the operating system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.WebView.MacCatalyst.Core;
using Avalonia.WebView.Windows.Core;
using AvaloniaBlazorWebView;
using LanrafenAvalonia.Desktop;
using LanrafenAvalonia.Desktop.Services;
using SeldaTia.Component;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using WebViewCore;
using WebViewCore.Enums;
using WebViewCore.Events;

namespace LanrafenAvalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Bound as the TabView's item source, so adding or removing here adds or removes visible tabs,
    /// and tab indexes follow this order.
    /// </summary>
    private ObservableCollection<FATabViewItem> tabViewItems = new ObservableCollection<FATabViewItem>();

    public MainWindow()
    {
        InitializeComponent();
        // The final true makes OnDrop run even when the tab strip has already marked the drop as
        // handled.
        StripTab.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, true);
        MTabView.TabItemsSource = tabViewItems;
        AddNewTab("app");
    }
    
    public MainWindow(string url)
    {
        InitializeComponent();
        StripTab.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, true);
        MTabView.TabItemsSource = tabViewItems;
        AddNewTab(url);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        WindowState = WindowState.Maximized;
        
        var stringBuilder = new System.Text.StringBuilder();
        // Both version values are used as DateTime ticks and shown in yy.MM.dd.HHmm form.
        var currentTime = new DateTime(PlatformService.CurrentVersion);
        var updateTime = new DateTime(PlatformService.UpdateVersion);
        stringBuilder.AppendLine($"Update Version {updateTime:yy.MM.dd.HHmm}");
        stringBuilder.AppendLine($"Current Version {currentTime:yy.MM.dd.HHmm}");
                
        // When the versions are equal, the menu border is cleared; otherwise it keeps its brush as
        // a visible update hint.
        if (PlatformService.CurrentVersion == PlatformService.UpdateVersion)
        {
            stringBuilder.AppendLine("App is already latest, nothing to do");
            MainMenu.BorderBrush = Avalonia.Media.Brushes.Transparent;
        }
        else
        {
            stringBuilder.AppendLine("New version available");
        }
        
        ToolTip.SetTip(MainMenu, stringBuilder.ToString());
    }
    
    /// <summary>
    /// The header and the web view get the same guid string instance as Tag, which is what every
    /// later lookup compares by reference.
    /// </summary>
    public async void AddNewTab(string url)
    {
        var guid = Guid.NewGuid().ToString();
        var tabViewItem = new FATabViewItem
        {
            MaxWidth = 120,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Header = GetHeader(url),
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Content = null,
            Tag = guid
        };
        tabViewItems.Add(tabViewItem);
        PlatformService.CurrentUrl = url;
        var subWeb = new BlazorWebView
        {
            HostPage = "wwwroot/index.html",
            Tag = guid
        };
        // Mounts the Routes component on the "#app" element of the host page.
        if (subWeb.RootComponents.Count==0)
        {
            subWeb.RootComponents.Add<Routes>("#app");
        }
        subWeb.WebViewNewWindowRequested += SubWeb_WebViewNewWindowRequested;
        ContentGrid.Children.Add(subWeb);
        // Selection waits a second; selecting the tab at Count - 1 at that moment fires
        // TabView_SelectionChanged, which shows this tab's web view and hides the rest.
        await Task.Delay(1000);
        MTabView.SelectedIndex = tabViewItems.Count - 1;
    }
    
    private void SubWeb_WebViewNewWindowRequested(object sender, WebViewNewWindowEventArgs e)
    {
        // Only absolute URLs starting with "http" (so http and https) that are not under
        // App.MainWeb open in the system browser; all other links keep the default strategy.
        if (e.Url.AbsoluteUri.StartsWith("http") && !e.Url.IsBaseOf(new Uri(App.MainWeb)))
        {
            e.UrlLoadingStrategy = UrlRequestStrategy.OpenInNewWebView;
            OpenUrl(e.Url.AbsoluteUri);
        }
    }
    
    private void TabView_SelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        if (args.AddedItems.Count == 0)
        {
            return;
        }
        var tab = args.AddedItems[0] as FATabViewItem;
        foreach (var child in ContentGrid.Children)
        {
            if (child is BlazorWebView blazorWebView)
            {
                // Tag is typed object, so == is reference equality; it matches because both Tags
                // hold the same guid string.
                blazorWebView.IsVisible = blazorWebView.Tag == tab.Tag;
            }
        }
    }

    private void TabView_AddTabButtonClick(FATabView sender, EventArgs args)
    {
        AddNewTab("app");
    }
    
    private void TabView_TabCloseRequested(FATabView sender, FATabViewTabCloseRequestedEventArgs args)
    {
        CloseTab(args.Tab);
    }

    private void CloseTab(FATabViewItem tab)
    {
        tabViewItems.Remove(tab);
        foreach (var child in ContentGrid.Children)
        {
            if (tab.Tag != child.Tag)
            {
                continue;
            }
            
            if (child is BlazorWebView webView)
            {
                webView.PlatformWebView.Dispose();
            }
            // Removing during enumeration is only safe because the loop breaks right after, since
            // each tag has exactly one web view.
            ContentGrid.Children.Remove(child);
            break;
        }
        // Closing the last tab closes the whole window.
        if (tabViewItems.Count == 0)
        {
            Close();
        }
    }
    
    private void Grid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The left button drags the window; any other button opens the flyout attached to the
        // pressed control.
        if (e.GetCurrentPoint(sender as Control).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
        else
        {
            FlyoutBase.ShowAttachedFlyout(sender as Control);
        }
    }
    
    /// <summary>
    /// Builds a tab title from the last path segment, e.g. "docs/my%20page" gives "My page" and
    /// "app" gives "App". The first character is upper-cased but not unescaped, and an empty or
    /// trailing-slash URL falls back to "VelroZa".
    /// </summary>
    private static string GetHeader(string url)
    {
        var segment = url.Split('/').LastOrDefault();
        if (string.IsNullOrWhiteSpace(segment))
        {
            return "VelroZa";
        }
        return segment[0].ToString().ToUpper() + Uri.UnescapeDataString(segment.Substring(1));
    }
    
    /// <summary>
    /// Tearing off a tab opens it in a new window at its current URL, but only when at least two
    /// tabs exist, so a lone tab stays put. Selection moves to the previous tab first, and the
    /// short delay lets that settle before the tab is removed.
    /// </summary>
    private async void TabView_TabDroppedOutside(FATabView sender, FATabViewTabDroppedOutsideEventArgs args)
    {
        if (tabViewItems.Count < 2)
        {
            return;
        }
        MTabView.SelectedIndex--;
        await Task.Delay(100);
        tabViewItems.Remove(args.Tab);
        var child = ContentGrid.Children.FirstOrDefault(x => x.Tag == args.Tab.Tag);
        if (child != null && child is BlazorWebView blazorWebView)
        {
            var url = GetCurrentUrl(blazorWebView);
            blazorWebView.PlatformWebView.Dispose();
            ContentGrid.Children.Remove(child);
            
            if (tabViewItems.Count == 0)
            {
                Close();
            }
            new MainWindow(url).Show();
        }
    }
    
    /// <summary>
    /// Receives the callback published by TabView_TabDragStarting in the source window. Calling it
    /// removes the tab there and returns its URL, which opens here as a new tab; an empty URL is
    /// ignored and any exception is swallowed.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            await Task.Delay(100);
            if (e.DataTransfer.TryGetValue(DataFormat.CreateInProcessFormat<Func<string>>("Functions")) is Func<string> func)
            {
                var url = func();
                if (!string.IsNullOrEmpty(url)) {
                    AddNewTab(url);
                }
            }                    
        }
        catch { }
    }
    
    private void TabView_TabDragStarting(FATabView sender, FATabViewTabDragStartingEventArgs args)
    {
        var child = ContentGrid.Children.FirstOrDefault(x => x.Tag == args.Tab.Tag);
        if (child != null && child is BlazorWebView blazorWebView)
        {
            var url = GetCurrentUrl(blazorWebView);
            // The URL is captured when the drag starts, not when it ends. Removal is deferred
            // until a drop target calls the callback, so a drag that is never dropped on a tab
            // strip leaves the tab in place.
            args.Data.Set(DataFormat.CreateInProcessFormat<Func<string>>("Functions"), new Func<string>(() =>
            {                
                tabViewItems.Remove(args.Tab);
                blazorWebView.PlatformWebView.Dispose();
                ContentGrid.Children.Remove(blazorWebView);
                if (tabViewItems.Count == 0)
                {
                    Close();
                }
                return url;
            }));
        }
    }
    
    private void CloseItem_Click(object? sender, RoutedEventArgs e)
    {
        if (MTabView.SelectedItem is FATabViewItem tab)
        {
            CloseTab(tab);
        }
    }

    private void CloseOthersItem_Click(object? sender, RoutedEventArgs e)
    {
        // A copy, since CloseTab removes from tabViewItems.
        foreach (var tab in tabViewItems.Where(x => x != MTabView.SelectedItem).ToList())
        {
            CloseTab(tab);
        }
    }

    /// <summary>
    /// Only the visible web view, which belongs to the selected tab, is reloaded.
    /// </summary>
    private void RefreshItem_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var child in ContentGrid.Children)
        {
            if (child is BlazorWebView blazorWebView && blazorWebView.IsVisible)
            {
                blazorWebView.PlatformWebView.Reload();
            }
        }
    }

    /// <summary>
    /// On platforms other than Windows and macOS this returns an empty string, so a torn-off tab
    /// opens with header "VelroZa" and a dropped tab is ignored by OnDrop.
    /// </summary>
    private string GetCurrentUrl(BlazorWebView blazorWebView)
    {
        if (OperatingSystem.IsWindows())
        {
            return GetWinUrl(blazorWebView.PlatformWebView);
        }
        else if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            return GetMacUrl(blazorWebView.PlatformWebView);
        }
        else
        {
            return string.Empty;
        }
    }
    
    [SupportedOSPlatform("windows")]
    private static string GetWinUrl(IPlatformWebView platformWeb)
    {
        if (platformWeb is WebView2Core webView2Core)
        {
            return webView2Core.CoreWebView2.Source.Replace("https://localhost/", string.Empty);
        }
        return string.Empty;
    }
    
    [SupportedOSPlatform("osx")]
    [SupportedOSPlatform("MacCatalyst")]
    private static string GetMacUrl(IPlatformWebView platformWebView)
    {
        if (platformWebView is MacCatalystWebViewCore macCatalyst)
        {
            // The path starts with "/", so "/counter" is trimmed to "counter" to match the Windows
            // form.
            var url = macCatalyst.WebView.Url.Path;
            if (url.StartsWith("/"))
            {
                url = url[1..^0];
            }
            return url;
        }
        else
        {
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Process.Start is tried with the bare URL first; if that throws, a shell-execute start,
    /// xdg-open or open is used per OS, and on any other OS the error is rethrown.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(url);
        }
        catch
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
            }
            else
            {
                throw;
            }
        }
    }
}
