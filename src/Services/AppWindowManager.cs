/*
 * Opens at most one window per AppWindowKind, keeping them in a dictionary keyed by kind. Open
 * either brings the existing window for a kind to the front or builds one through CreateWindow. A
 * new window is then registered so that closing it removes its entry, given the current theme, and
 * shown. GetDialogRoot, ApplyThemeToAllWindows and RecoverFromUiException work over that same
 * dictionary, and the hidden keeper window is the fallback dialog host. Most work goes through
 * RunOnUiThread, which relies on the dispatcher captured when the manager is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using CustomQuickChats.Core;
using CustomQuickChats.WinUI.Views;
using CustomQuickChats.Utilities;
using WinRT.Interop;
using WinUiDispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace CustomQuickChats.WinUI.Services;

/// <summary>
/// Opens WinUI windows as unique instances on the shared UI thread.
/// </summary>
public sealed class AppWindowManager
{
    private readonly AppCoordinator _coordinator;
    private WinUiDispatcherQueue? _dispatcher;
    private readonly Dictionary<AppWindowKind, Window> _openWindows = new();

    public AppWindowManager(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        // GetForCurrentThread gives null on a thread without a dispatcher queue. In that case
        // RunOnUiThread runs every action inline on whatever thread calls it.
        _dispatcher = WinUiDispatcherQueue.GetForCurrentThread();
    }

    /// <summary>
    /// Runs the action on the WinUI UI thread regardless of the caller thread.
    /// </summary>
    public void RunOnUiThread(Action action)
    {
        // On the UI thread the action runs synchronously, so its effects are visible when this
        // returns. From any other thread the action is only queued and runs later, and a false
        // result from TryEnqueue is ignored, so that action is dropped.
        if (_dispatcher == null || _dispatcher.HasThreadAccess)
        {
            action();
            return;
        }

        _dispatcher.TryEnqueue(() => action());
    }

    /// <summary>
    /// Best XamlRoot for dialogs: an open window when available, otherwise the keeper window's root.
    /// </summary>
    public XamlRoot? GetDialogRoot()
    {
        // The first window in dictionary order whose content already has a XamlRoot wins. A root
        // that is not yet loaded has no XamlRoot and is skipped.
        foreach (var window in _openWindows.Values)
        {
            if (window.Content is FrameworkElement element && element.XamlRoot != null)
            {
                return element.XamlRoot;
            }
        }

        return App.Keeper.DialogRoot;
    }

    /// <summary>
    /// Closes non-essential windows after an unhandled UI exception so the tray app can keep running.
    /// </summary>
    public void RecoverFromUiException()
    {
        RunOnUiThread(() =>
        {
            // ToList takes a snapshot, because removing entries while enumerating the dictionary
            // itself would throw.
            foreach (var (kind, window) in _openWindows.ToList())
            {
                // The entry is removed before Close, so it is gone even if Close throws. The
                // Closed handler's later Remove of the same kind is a harmless no-op.
                _openWindows.Remove(kind);
                try
                {
                    window.Close();
                }
                catch
                {
                    // Best-effort cleanup only.
                }
            }
        });
    }

    public void ApplyThemeToAllWindows(bool useDarkTheme)
    {
        RunOnUiThread(() =>
        {
            var theme = useDarkTheme ? ElementTheme.Dark : ElementTheme.Light;
            foreach (var window in _openWindows.Values)
            {
                if (window is AppWindowBase appWindow)
                {
                    appWindow.ApplyTitleBarTheme(useDarkTheme);
                }

                if (window.Content is FrameworkElement element)
                {
                    element.RequestedTheme = theme;
                    WinUiThemeService.RefreshThemedResourceReferences(element);
                }
            }

            // The keeper window is themed as well, so dialogs hosted on its root match the other
            // windows.
            if (App.Keeper.Content is FrameworkElement keeperElement)
            {
                keeperElement.RequestedTheme = theme;
            }
        });
    }

    public void Open(AppWindowKind kind, object? context = null)
    {
        RunOnUiThread(() =>
        {
            try
            {
                // A second request for an open kind does not apply its context. The one exception
                // is a Controls/Keybinds request with an initial tab, which switches the existing
                // window's tab.
                if (_openWindows.TryGetValue(kind, out var existing))
                {
                    if (kind == AppWindowKind.ControlsKeybinds
                        && context is ControlsKeybindsOpenRequest keybindRequest
                        && keybindRequest.InitialMainTabIndex is { } initialTabIndex
                        && existing is ControlsKeybindsWindow existingControlsWindow)
                    {
                        existingControlsWindow.NavigateToMainTab(initialTabIndex);
                    }

                    BringWindowToForeground(existing);
                    return;
                }

                var window = CreateWindow(kind, context);
                // The handler captures the kind and frees the slot on close, so the next Open
                // builds a fresh window.
                window.Closed += (_, _) => _openWindows.Remove(kind);
                _openWindows[kind] = window;

                if (window is AppWindowBase appWindow)
                {
                    appWindow.ApplyTitleBarTheme(AppTheme.UseDarkTheme);
                    if (window.Content is FrameworkElement rootElement)
                    {
                        WinUiThemeService.ApplyToElement(rootElement, AppTheme.UseDarkTheme);
                    }
                }
                else if (window.Content is FrameworkElement rootElement)
                {
                    WinUiThemeService.ApplyToElement(rootElement, AppTheme.UseDarkTheme);
                }

                // AppWindowBase windows show themselves once their size has been fitted.
                if (window is not AppWindowBase)
                {
                    // Only plain windows are activated here; windows deriving from AppWindowBase
                    // show themselves once their size is fitted.
                    BringWindowToForeground(window);
                }
            }
            catch (Exception ex)
            {
                // Errors from creation or theming, including the ArgumentOutOfRangeException for
                // an unsupported kind, end up here.
                _coordinator.Logger.Error($"Failed to open WinUI window: {kind}", ex);

                try
                {
                    var dialogRoot = GetDialogRoot();
                    if (dialogRoot != null)
                    {
                        // The message task is discarded, so the dialog is not awaited and its
                        // outcome is not observed.
                        _ = WinUiDialogHelper.ShowMessageAsync(dialogRoot, $"Could not open {kind}.\n\n{ex.Message}", "Custom Quick Chats", false);
                    }
                }
                catch
                {
                    // Best-effort only.
                }
            }
        });
    }

    /// <summary>
    /// An AppWindowBase window uses its own ShowAndActivate. Other windows are activated and then
    /// pushed to the front through their native handle, falling back to a bare Activate if that
    /// throws.
    /// </summary>
    private static void BringWindowToForeground(Window window)
    {
        try
        {
            if (window is AppWindowBase appWindow)
            {
                appWindow.ShowAndActivate();
                return;
            }

            window.Activate();
            var hwnd = WindowNative.GetWindowHandle(window);
            WindowForegroundHelper.BringToForeground(hwnd);
        }
        catch
        {
            try
            {
                window.Activate();
            }
            catch
            {
                // Best-effort only.
            }
        }
    }

    private Window CreateWindow(AppWindowKind kind, object? context)
    {
        // UpdateAvailable and NoUpdate build the same window type but are stored under different
        // kinds, so one of each can be open at once. The same holds for UpdatesOverview and
        // CheckForUpdates.
        return kind switch
        {
            AppWindowKind.About => new AboutWindow(_coordinator),
            AppWindowKind.LicenseActivation => new LicenseActivationWindow(
                _coordinator,
                context as LicenseActivationRequest),
            AppWindowKind.QuickChatEditor => new QuickChatEditorWindow(_coordinator),
            AppWindowKind.ControlsKeybinds => new ControlsKeybindsWindow(
                _coordinator,
                context as ControlsKeybindsOpenRequest),
            AppWindowKind.Options => new OptionsWindow(_coordinator),
            AppWindowKind.BackupRestore => new BackupRestoreWindow(_coordinator),
            AppWindowKind.GettingStarted => new GettingStartedWindow(
                _coordinator,
                context as GettingStartedRequest),
            AppWindowKind.HowToUse => new InstructionsWindow(_coordinator),
            AppWindowKind.SupportContact => new SupportContactWindow(_coordinator),
            AppWindowKind.UpdateAvailable => new UpdateAvailableWindow(
                _coordinator,
                context as UpdatePromptRequest),
            AppWindowKind.NoUpdate => new UpdateAvailableWindow(
                _coordinator,
                context as UpdatePromptRequest),
            AppWindowKind.UpdatesOverview => new UpdatesStatusWindow(
                _coordinator,
                context as UpdatesStatusRequest),
            AppWindowKind.CheckForUpdates => new UpdatesStatusWindow(
                _coordinator,
                context as UpdatesStatusRequest),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unsupported window kind.")
        };
    }
}
