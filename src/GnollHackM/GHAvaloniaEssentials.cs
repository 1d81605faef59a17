/*
 * Plugs Avalonia implementations into the MAUI Essentials static facades in two phases.
 * InstallEarly creates each implementation at most once through EnsureCreated and hands it to the
 * facade's internal setter through extern methods bound by UnsafeAccessor. It also publishes the
 * display object as GHAvaloniaDeviceDisplay.Current. InstallAfterBuilder later wraps whatever
 * FilePicker.Default holds in a GHAvaloniaFilePicker and installs it, so it has to run after the
 * builder has registered its picker. Both phases run under _installLock, and the instances are
 * kept in static fields, so repeated calls reinstall the same objects instead of new ones.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace GnollHackM
{
    /// <summary>
    /// Installs the Avalonia implementations behind the MAUI Essentials static facades
    /// (DeviceDisplay.Current, DeviceInfo.Current, AppInfo.Current, Preferences.Default, ...).
    ///
    /// The facades' internal SetCurrent/SetDefault methods are reached through
    /// [UnsafeAccessor], so the implementations can be plugged in without building the
    /// whole MAUI application.
    /// </summary>
    public static class GHAvaloniaEssentials
    {
        /// <summary>
        /// Serialises both install methods. InstallAfterBuilder calls InstallEarly while holding
        /// this lock, which works because Monitor locks are reentrant.
        /// </summary>
        private static readonly object _installLock = new object();

        /// <summary>
        /// Because the instances are kept, every install passes the same objects, so state such as
        /// the display's window subscriptions survives a reinstall.
        /// </summary>
        private static GHAvaloniaDeviceDisplay _deviceDisplay;
        private static GHAvaloniaDeviceInfo _deviceInfo;
        private static GHAvaloniaAppInfo _appInfo;
        private static GHAvaloniaPreferences _preferences;
        private static GHAvaloniaBattery _battery;
        private static GHAvaloniaConnectivity _connectivity;
        private static GHAvaloniaSecureStorage _secureStorage;
        private static GHAvaloniaBrowser _browser;
        private static GHAvaloniaLauncher _launcher;
        private static GHAvaloniaShare _share;
        private static GHAvaloniaFilePicker _filePicker;

        /// <summary>
        /// For a static method the runtime binds this extern to the named method on the type given
        /// by UnsafeAccessorType. The first parameter only identifies that type, which is why every
        /// call passes null.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetCurrent")]
        private static extern void SetDeviceDisplay([UnsafeAccessorType("Microsoft.Maui.Devices.DeviceDisplay, Microsoft.Maui.Essentials")] object facade, IDeviceDisplay implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetCurrent")]
        private static extern void SetDeviceInfo([UnsafeAccessorType("Microsoft.Maui.Devices.DeviceInfo, Microsoft.Maui.Essentials")] object facade, IDeviceInfo implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetCurrent")]
        private static extern void SetAppInfo([UnsafeAccessorType("Microsoft.Maui.ApplicationModel.AppInfo, Microsoft.Maui.Essentials")] object facade, IAppInfo implementation);

        /// <summary>
        /// Preferences, Battery, SecureStorage, Browser, Launcher, Share and FilePicker expose
        /// SetDefault rather than SetCurrent. A wrong name fails only when the accessor is called,
        /// with a MissingMethodException.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetPreferences([UnsafeAccessorType("Microsoft.Maui.Storage.Preferences, Microsoft.Maui.Essentials")] object facade, IPreferences implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetBattery([UnsafeAccessorType("Microsoft.Maui.Devices.Battery, Microsoft.Maui.Essentials")] object facade, IBattery implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetCurrent")]
        private static extern void SetConnectivity([UnsafeAccessorType("Microsoft.Maui.Networking.Connectivity, Microsoft.Maui.Essentials")] object facade, IConnectivity implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetSecureStorage([UnsafeAccessorType("Microsoft.Maui.Storage.SecureStorage, Microsoft.Maui.Essentials")] object facade, ISecureStorage implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetBrowser([UnsafeAccessorType("Microsoft.Maui.ApplicationModel.Browser, Microsoft.Maui.Essentials")] object facade, IBrowser implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetLauncher([UnsafeAccessorType("Microsoft.Maui.ApplicationModel.Launcher, Microsoft.Maui.Essentials")] object facade, ILauncher implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetShare([UnsafeAccessorType("Microsoft.Maui.ApplicationModel.DataTransfer.Share, Microsoft.Maui.Essentials")] object facade, IShare implementation);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "SetDefault")]
        private static extern void SetFilePicker([UnsafeAccessorType("Microsoft.Maui.Storage.FilePicker, Microsoft.Maui.Essentials")] object facade, IFilePicker implementation);

        /// <summary>
        /// Install every implementation except the file picker. Meant to run before anything
        /// reads the facades.
        /// </summary>
        public static void InstallEarly()
        {
            lock (_installLock)
            {
                // Runs first so that no setter below receives a null implementation.
                EnsureCreated();

                SetDeviceDisplay(null, _deviceDisplay);
                SetDeviceInfo(null, _deviceInfo);
                SetAppInfo(null, _appInfo);
                SetPreferences(null, _preferences);
                SetBattery(null, _battery);
                SetConnectivity(null, _connectivity);
                SetSecureStorage(null, _secureStorage);
                SetBrowser(null, _browser);
                SetLauncher(null, _launcher);
                SetShare(null, _share);

                // Assigned last, after every facade already points at the same display instance.
                GHAvaloniaDeviceDisplay.Current = _deviceDisplay;
            }
        }

        /// <summary>
        /// Call after the builder has set FilePicker.Default: the custom picker wraps the
        /// builder's picker.
        /// </summary>
        public static void InstallAfterBuilder()
        {
            lock (_installLock)
            {
                // Complete again if a caller skipped InstallEarly: the facades
                // must always end up non-null.
                if (_preferences == null || _appInfo == null)
                    InstallEarly();
                else
                {
                    // Re-assert in case anything reset them.
                    SetPreferences(null, _preferences);
                    // Only preferences and app info are re-applied here. The other facades keep
                    // whatever they currently hold.
                    SetAppInfo(null, _appInfo);
                }

                // The picker is created once: a second call neither re-reads FilePicker.Default
                // nor wraps the custom picker inside itself.
                if (_filePicker == null)
                {
                    // FilePicker.Default is read before SetFilePicker replaces it, so the wrapped
                    // fallback is the picker the builder installed.
                    _filePicker = new GHAvaloniaFilePicker(FilePicker.Default);
                    SetFilePicker(null, _filePicker);
                }
            }
        }

        /// <summary>
        /// Not locked itself. Its only caller, InstallEarly, already holds _installLock.
        /// </summary>
        private static void EnsureCreated()
        {
            if (_deviceDisplay == null) _deviceDisplay = new GHAvaloniaDeviceDisplay();
            if (_deviceInfo == null) _deviceInfo = new GHAvaloniaDeviceInfo();
            if (_appInfo == null) _appInfo = new GHAvaloniaAppInfo();
            if (_preferences == null) _preferences = new GHAvaloniaPreferences();
            if (_battery == null) _battery = new GHAvaloniaBattery();
            if (_connectivity == null) _connectivity = new GHAvaloniaConnectivity();
            if (_secureStorage == null) _secureStorage = new GHAvaloniaSecureStorage();
            if (_browser == null) _browser = new GHAvaloniaBrowser();
            if (_launcher == null) _launcher = new GHAvaloniaLauncher();
            if (_share == null) _share = new GHAvaloniaShare();
        }
    }
}
