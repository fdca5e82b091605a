/*
 * Mutable settings bag for the desktop client, with a default for every value: interface language
 * and theme, the primary and fallback API base addresses, the site address, behaviour switches,
 * saved window geometry and the device identity.
 */
using System;
using System.Collections.Generic;

namespace VellaVan.App.Models
{
    public sealed class ClientConfig
    {
        public string Language { get; set; } = "ru";
        public string Theme { get; set; } = "light";

        public string PrimaryApiBaseUrl { get; set; } = "https://api.service.example";
        public List<string> FallbackApiBaseUrls { get; set; } = new()
        {
            "https://api.service.example",
            "http://localhost",
            "http://127.0.0.1"
        };

        public string SiteBaseUrl { get; set; } = "https://service.example";

        public bool MinimizeToTrayEnabled { get; set; } = true;
        public bool AutoStartEnabled { get; set; } = false;
        public bool AutoReconnectEnabled { get; set; } = true;
        public bool KillSwitchEnabled { get; set; } = false;
        public bool AllowUnsafeTls { get; set; } = false;
        public bool DebugLoggingEnabled { get; set; } = false;
        public bool DebugLoggingForced { get; set; } = false;
        public string? LastWorkingApiBaseUrl { get; set; }
        /// <summary>
        /// The four window values are nullable, so a missing size or position is told apart from a
        /// zero one.
        /// </summary>
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public string PreferredTransportMode { get; set; } = "auto";
        public string PreferredObfuscationMode { get; set; } = "auto";

        /// <summary>
        /// Each new instance gets a fresh value of "win-" plus 32 hex digits, so the identity stays
        /// the same across runs only if a stored value is assigned over it.
        /// </summary>
        public string DeviceUid { get; set; } = $"win-{Guid.NewGuid():N}";
        public string DeviceName { get; set; } = Environment.MachineName;
    }
}
