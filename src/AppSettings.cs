/*
 * Holds the per-user preferences (UI language, theme and server address) in static memory and
 * keeps them in a small JSON file under the roaming application-data folder. It also serves the
 * translated UI strings. The static constructor runs Load on first use of the class, so the first
 * T call or property read already sees the saved values. Setters change only memory, and callers
 * must call Save to write them to disk. T looks up a key in the French or English table according
 * to Language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace OceanMonitor2;

public static class AppSettings
{
    /// <summary>
    /// Field initializers run before the static constructor body, so Dir and FilePath are already
    /// set when Load first runs, and the defaults below are in place before Load overwrites them.
    /// </summary>
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OceanRemoteMonitor");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    private static string _language = "en";
    private static string _theme = "dark";
    private static string _serverUrl = "https://telemetry-server.example";

    /// <summary>
    /// Language and Theme accept any string without checks. T switches to French only for exactly
    /// "fr", so values like "FR" or "de" fall back to English.
    /// </summary>
    public static string Language { get => _language; set => _language = value; }
    public static string Theme    { get => _theme;    set => _theme = value; }
    public static string ServerUrl
    {
        get => _serverUrl;
        set => _serverUrl = string.IsNullOrWhiteSpace(value) ? "https://telemetry-server.example" : value.Trim().TrimEnd('/');
    }
    static AppSettings()
    { 
        Load();
    }

    public static void Load()
    {
        try
        {
            // A missing file keeps the built-in defaults. Each key is optional, and a key absent
            // from the file leaves the current in-memory value unchanged.
            if (!File.Exists(FilePath)) return;
            // Malformed JSON throws here, and the catch leaves every value as it was.
            using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            // Keys are read in this order. A value that is not a JSON string makes GetString
            // throw, so the keys after it are skipped while the earlier ones stay applied. A JSON
            // null gives the default.
            if (doc.RootElement.TryGetProperty("language", out var lang)) _language = lang.GetString() ?? "en";
            if (doc.RootElement.TryGetProperty("theme",    out var th))   _theme    = th.GetString()   ?? "dark";
            // A blank or null serverUrl keeps the current address instead of resetting it to the
            // default. Other values get the same trimming as the setter, because this assigns the
            // field directly.
            if (doc.RootElement.TryGetProperty("serverUrl", out var url) && !string.IsNullOrWhiteSpace(url.GetString()))
                _serverUrl = url.GetString()!.Trim().TrimEnd('/');
        }
        catch { }
    }

    /// <summary>
    /// Writes all three values at once and overwrites the file. Any IO failure is swallowed: the
    /// in-memory values still apply for this run, but the next start loads the previous file or the
    /// defaults.
    /// </summary>
    public static void Save()
    {
        try
        {
            // Creates the folder on first save and does nothing if it already exists.
            Directory.CreateDirectory(Dir);
            // The property names match the keys Load reads, including the camel-case serverUrl, so
            // a saved file loads back unchanged.
            var json = JsonSerializer.Serialize(new { language = _language, theme = _theme, serverUrl = _serverUrl });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    // Translation dictionaries
    private static readonly Dictionary<string, string> En = new()
    {
        ["nav.dashboard"]         = "DASHBOARD",
        ["nav.alerts"]            = "ALERTS",
        ["nav.settings"]          = "SETTINGS",
        ["nav.about"]             = "ABOUT",
        ["nav.logout"]            = "LOGOUT",
        ["dash.title"]            = "OCEANREMOTE DASHBOARD",
        ["dash.total"]            = "TOTAL DEVICES",
        ["dash.online"]           = "ONLINE",
        ["dash.offline"]          = "OFFLINE",
        ["dash.lastupdate"]       = "LAST UPDATE",
        ["dash.alerts"]           = "ALERTS",
        ["dash.refresh"]          = "REFRESH",
        ["dash.today"]            = "TODAY",
        ["dash.month"]            = "MONTH",
        ["dash.report"]           = "REPORT",
        ["chart.title"]           = "TODAY",
        ["chart.refresh"]         = "REFRESH",
        ["chart.min"]             = "MIN",
        ["chart.avg"]             = "AVG",
        ["chart.max"]             = "MAX",
        ["month.title"]           = "MONTH",
        ["month.start"]           = "Start:",
        ["month.end"]             = "End:",
        ["report.title"]          = "REPORT",
        ["alerts.title"]          = "SYSTEM ALERTS",
        ["alerts.device"]         = "DEVICE",
        ["alerts.date"]           = "DATE (optional)",
        ["alerts.apply"]          = "APPLY FILTER",
        ["alerts.markread"]       = "MARK READ",
        ["alerts.markall"]        = "MARK ALL READ",
        ["settings.title"]        = "SETTINGS",
        ["settings.server"]       = "SERVER ENDPOINT",
        ["settings.serversave"]   = "SAVE SERVER",
        ["settings.serverrestart"]= "Server URL saved. Restart required to apply changes.",
        ["settings.language"]     = "LANGUAGE",
        ["settings.theme"]        = "THEME",
        ["settings.update"]       = "SOFTWARE UPDATE",
        ["settings.check"]        = "CHECK FOR UPDATES",
        ["settings.noupdate"]     = "No updates available. You are running the latest version (1.0.0).",
        ["settings.restart"]      = "Restart to apply language.",
        ["login.welcome"]         = "Welcome Back",
        ["login.subtitle"]        = "Log in to monitor your devices",
        ["login.username"]        = "USERNAME",
        ["login.password"]        = "PASSWORD",
        ["login.server"]          = "SERVER ENDPOINT",
        ["login.signin"]          = "SIGN IN",
        ["about.title"]           = "OCEANREMOTE MONITOR",
        ["about.version"]         = "Version 1.0.0",
    };

    /// <summary>
    /// Holds the French text for the same keys. T never falls back from here to English, so a key
    /// added only to En shows up as the raw key when French is active.
    /// </summary>
    private static readonly Dictionary<string, string> Fr = new()
    {
        ["nav.dashboard"]         = "TABLEAU DE BORD",
        ["nav.alerts"]            = "ALERTES",
        ["nav.settings"]          = "PARAMÈTRES",
        ["nav.about"]             = "À PROPOS",
        ["nav.logout"]            = "DÉCONNEXION",
        ["dash.title"]            = "TABLEAU DE BORD OCEANREMOTE",
        ["dash.total"]            = "APPAREILS",
        ["dash.online"]           = "EN LIGNE",
        ["dash.offline"]          = "HORS LIGNE",
        ["dash.lastupdate"]       = "DERNIÈRE MÀJ",
        ["dash.alerts"]           = "ALERTES",
        ["dash.refresh"]          = "RAFRAÎCHIR",
        ["dash.today"]            = "AUJOURD'HUI",
        ["dash.month"]            = "MOIS",
        ["dash.report"]           = "RAPPORT",
        ["chart.title"]           = "AUJOURD'HUI",
        ["chart.refresh"]         = "RAFRAÎCHIR",
        ["chart.min"]             = "MIN",
        ["chart.avg"]             = "MOY",
        ["chart.max"]             = "MAX",
        ["month.title"]           = "MOIS",
        ["month.start"]           = "Début :",
        ["month.end"]             = "Fin :",
        ["report.title"]          = "RAPPORT",
        ["alerts.title"]          = "ALERTES SYSTÈME",
        ["alerts.device"]         = "APPAREIL",
        ["alerts.date"]           = "DATE (facultatif)",
        ["alerts.apply"]          = "APPLIQUER",
        ["alerts.markread"]       = "MARQUER LU",
        ["alerts.markall"]        = "TOUT MARQUER LU",
        ["settings.title"]        = "PARAMÈTRES",
        ["settings.server"]       = "SERVEUR TÉLÉMÉTRIE",
        ["settings.serversave"]   = "ENREGISTRER",
        ["settings.serverrestart"]= "URL enregistrée. Redémarrage requis pour appliquer.",
        ["settings.language"]     = "LANGUE",
        ["settings.theme"]        = "THÈME",
        ["settings.update"]       = "MISE À JOUR",
        ["settings.check"]        = "VÉRIFIER MÀJ",
        ["settings.noupdate"]     = "Aucune mise à jour disponible. Vous utilisez la dernière version (1.0.0).",
        ["settings.restart"]      = "Redémarrez pour appliquer la langue.",
        ["login.welcome"]         = "Bon Retour",
        ["login.subtitle"]        = "Connectez-vous pour surveiller vos appareils",
        ["login.username"]        = "IDENTIFIANT",
        ["login.password"]        = "MOT DE PASSE",
        ["login.server"]          = "SERVEUR TÉLÉMÉTRIE",
        ["login.signin"]          = "CONNEXION",
        ["about.title"]           = "OCEANREMOTE MONITOR",
        ["about.version"]         = "Version 1.0.0",
    };

    /// <summary>
    /// Returns the key itself when the active table lacks it; for example, T("alerts.missing")
    /// gives "alerts.missing", so a typo shows on screen instead of throwing.
    /// </summary>
    public static string T(string key)
    {
        if (_language == "fr")
            return Fr.ContainsKey(key) ? Fr[key] : key;
        return En.ContainsKey(key) ? En[key] : key;
    }
}
