/*
 * Keeps one table of UI texts, each with a Russian and an English form, and turns it into two
 * lookup dictionaries when the class is first used. GetTexts trims the language code, compares it
 * with "ru" and hands back one of these two shared instances, so each call with the same language
 * returns the same object. Callers index the result by key.
 */
namespace VellaVan.App.Services;

/// <summary>
/// The UI texts in Russian and English. MainViewModel reads Texts on every binding refresh, so both
/// dictionaries are built once and shared.
/// </summary>
public sealed class LocalizationService
{
    // Key, Russian, English. Both languages sit on one line so neither can lose a key.
    // Texts with {0} are used with string.Format.
    private static readonly (string Key, string Ru, string En)[] Entries =
    {
        ("available_after_activation", "Доступно после активации", "Available after activation"),
        ("cached_offline", "Сервер недоступен, показаны сохранённые данные", "Server unavailable, showing saved data"),
        ("cached_profile_used", "Сервер недоступен, использован сохранённый профиль", "Server unavailable, the saved profile was used"),
        ("close", "Закрыть", "Close"),
        ("connect", "Подключить", "Connect"),
        ("connected_for", "Подключено: {0}", "Connected for {0}"),
        ("connection_temporarily_limited", "Подключение временно ограничено", "The connection is temporarily limited"),
        ("connection_type", "Тип подключения", "Connection type"),
        ("dark", "Тёмная тема", "Dark theme"),
        ("disconnect", "Отключить", "Disconnect"),
        ("exit_program", "Выход", "Exit"),
        ("key_unlinked", "Ключ отвязан от этого устройства", "The key has been unlinked from this device"),
        ("kill_switch_activation_failed", "Не удалось включить Kill switch, подключение отменено", "Could not turn on the kill switch, so the connection was cancelled"),
        ("kill_switch_change_requires_disconnected", "Kill switch можно изменить только при отключённом VPN", "The kill switch can only be changed while the VPN is disconnected"),
        ("kill_switch_tooltip", "Блокирует интернет вне VPN, если туннель неожиданно оборвётся", "Blocks internet traffic outside the VPN if the tunnel drops unexpectedly"),
        ("later", "Позже", "Later"),
        ("license_activated", "Лицензия активирована", "License activated"),
        ("license_required", "Сначала активируйте ключ", "Activate a license key first"),
        ("light", "Светлая тема", "Light theme"),
        ("obfuscation_auto", "Автоматически", "Automatic"),
        ("obfuscation_https_ws", "HTTPS (WebSocket)", "HTTPS (WebSocket)"),
        ("obfuscation_none", "Без обфускации", "No obfuscation"),
        ("obfuscation_not_applicable_wireguard", "Обфускация доступна только для OpenVPN TCP", "Obfuscation applies to OpenVPN TCP only"),
        ("obfuscation_unavailable_for_server", "Обфускация недоступна для этого сервера, подключение будет без неё", "Obfuscation is not available for this server; connecting without it"),
        ("openvpn_not_installed", "OpenVPN не установлен. Установите OpenVPN для Windows и повторите попытку", "OpenVPN is not installed. Install OpenVPN for Windows and try again"),
        ("openvpn_resume_recovering", "OpenVPN восстанавливает соединение…", "OpenVPN is restoring the connection…"),
        ("openvpn_start_failed", "Не удалось запустить OpenVPN", "Failed to start OpenVPN"),
        ("paid_left", "Подписка: осталось {0}", "Subscription: {0} left"),
        ("profile_not_ready", "Профиль подключения не готов, попробуйте ещё раз", "The connection profile is not ready, please try again"),
        ("protected_recovery_footer", "Соединение прервано. Kill switch защищает трафик, идёт переподключение…", "Connection lost. The kill switch protects your traffic while reconnecting…"),
        ("protected_recovery_hint", "Интернет заблокирован до восстановления VPN", "Internet is blocked until the VPN is back"),
        ("server_required", "Выберите сервер", "Select a server"),
        ("session_started", "Сессия запущена", "Session started"),
        ("session_stopped", "Сессия остановлена", "Session stopped"),
        ("session_stopped_ip", "VPN отключен. Ваш IP: {0}", "VPN disconnected. Your IP: {0}"),
        ("session_stopped_unknown", "VPN отключен. IP неизвестен", "VPN disconnected. IP unknown"),
        ("settings", "Настройки", "Settings"),
        ("status_connected", "VPN подключен", "VPN connected"),
        ("status_connecting", "Подключение…", "Connecting…"),
        ("status_disconnected", "VPN отключен", "VPN disconnected"),
        ("status_protected", "Трафик защищён", "Your traffic is protected"),
        ("status_protected_blocked", "Интернет заблокирован", "Internet blocked"),
        ("status_reconnecting", "Переподключение…", "Reconnecting…"),
        ("status_waiting", "Выберите сервер", "Select a server"),
        ("temporarily_limited", "Доступ временно ограничен", "Access is temporarily limited"),
        ("transport_auto", "Автоматически", "Automatic"),
        ("transport_current", "Используется", "In use"),
        ("transport_openvpn_tcp", "OpenVPN TCP", "OpenVPN TCP"),
        ("transport_server_auto", "по выбору сервера", "chosen by the server"),
        ("transport_will_use", "Будет использован", "Will use"),
        ("transport_wireguard", "WireGuard", "WireGuard"),
        ("transport_xray_vless", "Xray VLESS", "Xray VLESS"),
        ("trial_issued", "Пробный ключ выдан", "A trial key has been issued"),
        ("trial_left", "Пробный период: осталось {0}", "Trial: {0} left"),
        ("tunnel_rolled_back_after_start_failure", "Не удалось начать сессию, VPN отключен", "The session could not be started, so the VPN was disconnected"),
        ("tunnel_service_failed", "Не удалось запустить службу туннеля WireGuard", "Failed to start the WireGuard tunnel service"),
        ("tunnel_started_without_session", "VPN подключен, но сессия на сервере не начата", "VPN connected, but the server session has not started"),
        ("tunnel_verify_failed", "Трафик не идёт через VPN: внешний IP не совпадает с сервером", "Traffic is not going through the VPN: the external IP does not match the server"),
        ("unlink_key_confirm", "Отвязать ключ от этого устройства?", "Unlink the key from this device?"),
        ("unlink_key_failed", "Не удалось отвязать ключ", "Failed to unlink the key"),
        ("unlink_key_server_unavailable", "Сервер недоступен, ключ не отвязан. Повторите позже", "The server is unavailable, the key was not unlinked. Try again later"),
        ("unlink_key_title", "Отвязка ключа", "Unlink key"),
        ("unprotected_auto_reconnect_waiting", "Сеть пропала, переподключение после её восстановления", "Network lost, reconnecting once it is back"),
        ("unprotected_network_lost_disconnected", "Сеть пропала, VPN отключен", "Network lost, the VPN is disconnected"),
        ("update_available_message", "Доступна новая версия {0}. Обновить сейчас?", "Version {0} is available. Update now?"),
        ("update_available_title", "Доступно обновление", "Update available"),
        ("update_program", "Обновить программу", "Update"),
        ("update_required_message", "Эта версия больше не поддерживается. Установите обновление, чтобы продолжить", "This version is no longer supported. Install the update to continue"),
        ("update_required_title", "Требуется обновление", "Update required"),
        ("vip_left", "VIP: осталось {0}", "VIP: {0} left"),
        ("wireguard_not_installed", "WireGuard не установлен. Установите WireGuard для Windows и повторите попытку", "WireGuard is not installed. Install WireGuard for Windows and try again"),
        // Labels read by the views.
        ("license_key", "Ключ лицензии", "Licence key"),
        ("activate", "Активировать", "Activate"),
        ("trial_email", "E-mail для пробного доступа", "E-mail for a trial"),
        ("request_trial", "Получить пробный доступ", "Get a trial"),
        ("renew_on_site", "Продлить на сайте", "Renew on the site"),
        ("unlink_key", "Отвязать ключ", "Unlink key"),
        ("loading", "Загрузка…", "Loading…"),
        ("search", "Поиск", "Search"),
        ("language", "Язык", "Language"),
        ("theme", "Тема", "Theme"),
        ("autostart", "Запускать при входе в Windows", "Start at Windows sign-in"),
        ("minimize_to_tray", "Сворачивать в трей", "Minimize to tray"),
        ("auto_reconnect", "Переподключаться автоматически", "Reconnect automatically"),
        ("kill_switch", "Kill switch: блокировать интернет вне VPN", "Kill switch: block internet outside the VPN"),
        ("debug_logging", "Подробный журнал (debug)", "Debug logging"),
        ("obfuscation", "Маскировка трафика", "Obfuscation"),
        ("open_logs", "Папка журналов", "Logs folder"),
        ("open_site", "Сайт", "Website"),
        ("support", "Поддержка", "Support"),
        ("refresh", "Обновить", "Refresh"),
    };

    /// <summary>
    /// Static field initializers run in textual order, so Entries must stay above these two fields;
    /// moved below, it would still be null here and ToDictionary would throw. ToDictionary also
    /// throws on a repeated key, which would fail the type's static initialisation on first use and
    /// take every text down. Keys use the default ordinal, case-sensitive comparer, so a lookup
    /// must match the table's case exactly, and indexing with an absent key throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Russian = Entries.ToDictionary(e => e.Key, e => e.Ru);
    /// <summary>
    /// English is built from the same entries as Russian, so both dictionaries hold exactly the
    /// same keys, and a key added to the table reaches both languages at once. For example,
    /// GetTexts(" RU ") returns this dictionary's Russian counterpart, while "en-US" or null
    /// returns this one.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> English = Entries.ToDictionary(e => e.Key, e => e.En);

    /// <summary>
    /// "ru" (any case) gives Russian; every other code, blank included, gives English.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetTexts(string? language) =>
        string.Equals(language?.Trim(), "ru", StringComparison.OrdinalIgnoreCase) ? Russian : English;
}
