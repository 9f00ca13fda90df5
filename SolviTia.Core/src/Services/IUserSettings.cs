/*
 * User preferences exposed as read/write properties, with Load and Save as the explicit calls that
 * move them from and to storage. VpnAppExePaths has no setter, so that list is edited in place
 * through the returned reference rather than replaced.
 */
using System.Collections.Generic;

namespace SolviTia.Core.Services
{
    public interface IUserSettings
    {
        string? BaseUrl { get; set; }
        string? CachedServerUserAgent { get; set; }
        string? CachedConfigPath { get; set; }
        string? SavedLogin { get; set; }
        bool RememberLogin { get; set; }
        bool SubscriptionSignedInWithPassword { get; set; }
        string? CachedAuthNote { get; set; }
        /// <summary>
        /// Node selection is kept per protocol, so switching protocols keeps each protocol's chosen
        /// index.
        /// </summary>
        int SelectedNodeIndexMarzban { get; set; }
        int SelectedNodeIndexCustom { get; set; }
        string? UiCulture { get; set; }
        bool StartWithWindows { get; set; }
        int ConfigPollMinutes { get; set; }
        string? XrayExecutablePathOverride { get; set; }

        /// <summary>"Marzban" or "Custom".</summary>
        string PreferredProtocol { get; set; }

        string VpnTrafficMode { get; set; }

        /// <summary>Выбранные пути к <c>.exe</c> для режима «только выбранные приложения».</summary>
        List<string> VpnAppExePaths { get; }

        void Save();
        void Load();
    }
}
