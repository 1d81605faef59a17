/*
 * Supplies the MAUI IAppInfo values for the desktop build from fixed strings and the entry
 * assembly's version. It also maps Avalonia's active theme variant to a MAUI AppTheme, caching the
 * result for callers on other threads.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;

using Microsoft.Maui.ApplicationModel;

namespace GnollHackM
{
    public sealed class GHAvaloniaAppInfo : IAppInfo
    {
        private readonly Version _version;
        private readonly string _versionString;
        private readonly string _buildString;
        private int _lastTheme;

        public GHAvaloniaAppInfo()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(GHAvaloniaAppInfo).Assembly;
            var version = assembly.GetName().Version ?? new Version(1, 0, 0, 0);
            _version = version;
            _versionString = version.ToString();
            _buildString = (version.Build >= 0 ? version.Build : 0).ToString(CultureInfo.InvariantCulture);
        }

        public string PackageName => "com.galvania.gnollhack";
        public string Name => "GnollHack";
        public string VersionString => _versionString;
        public Version Version => _version;
        public string BuildString => _buildString;

        public void ShowSettingsUI()
        {
        }

        /// <summary>
        /// Only the UI thread reads Avalonia's theme. Other threads get the value cached by the
        /// last UI-thread read, which is the enum's zero value before any such read.
        /// </summary>
        public AppTheme RequestedTheme
        {
            get
            {
                if (!Dispatcher.UIThread.CheckAccess())
                    return (AppTheme)Volatile.Read(in _lastTheme);

                var theme = AppTheme.Unspecified;
                var app = Application.Current;
                if (app != null)
                {
                    // Walks up the inheritance chain, so a custom variant inheriting Dark reports
                    // Dark. A chain that reaches neither Dark nor Light stays Unspecified.
                    for (var variant = app.ActualThemeVariant;
                         variant != null;
                         variant = variant.InheritVariant)
                    {
                        if (variant == ThemeVariant.Dark)
                        {
                            theme = AppTheme.Dark;
                            break;
                        }

                        if (variant == ThemeVariant.Light)
                        {
                            theme = AppTheme.Light;
                            break;
                        }
                    }
                }

                // The volatile write and the volatile read above publish the cached theme across
                // threads without a lock.
                Volatile.Write(ref _lastTheme, (int)theme);
                return theme;
            }
        }

        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}
