using CustomQuickChats.Core;
using CustomQuickChats.Utilities;
using CustomQuickChats.WinUI.Handlers;
using CustomQuickChats.WinUI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace CustomQuickChats.WinUI;

/// <summary>
/// The tray application (code only, no App.xaml): joins the coordinator, the windows, the theme and the tray icon.
/// </summary>
public sealed class App : Application, IXamlMetadataProvider
{
    private XamlControlsXamlMetaDataProvider? _controlsMetadata;

    /// <summary>Hidden window that keeps a dialog root while no other window is open.</summary>
    public static AppKeeperWindow Keeper { get; private set; } = null!;

    public static AppWindowManager Windows { get; private set; } = null!;

    public static TrayIconService Tray { get; private set; } = null!;

    private XamlControlsXamlMetaDataProvider ControlsMetadata => _controlsMetadata ??= new XamlControlsXamlMetaDataProvider();

    /// <summary>
    /// What the generated WinUI Main does; DISABLE_XAML_GENERATED_MAIN keeps the project from adding its own.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        XamlControlsXamlMetaDataProvider.Initialize();
        _ = ControlsMetadata;
        Resources.MergedDictionaries.Add(new XamlControlsResources());

        var host = new WinUiAppHost();
        var coordinator = new AppCoordinator(host, AppPaths.CreateDefault());

        Keeper = new AppKeeperWindow();
        Keeper.ShowHidden();

        Windows = new AppWindowManager(coordinator);
        host.Attach(coordinator, Windows);
        WinUiThemeService.ApplyFromSettings(coordinator.Settings.UseDarkTheme);

        Tray = new TrayIconService(coordinator);
        Tray.Initialize();

        UnhandledUiExceptionHandler.Attach(this, coordinator);
        coordinator.Start();
    }

    public IXamlType GetXamlType(Type type) => ControlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => ControlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsMetadata.GetXmlnsDefinitions();
}
