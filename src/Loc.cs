/*
 * Picks the language for the mod's messages and turns message keys into text in Bulgarian, German
 * or English. GetCurrentLanguage resolves a language string from several sources in turn.
 * IsBulgarian and IsGerman test that string by prefix, and T uses them to choose a table and then
 * fills in any arguments. Nothing is cached, so every lookup reads the language again and a
 * changed setting applies to the next message. A key missing from the chosen table comes back as
 * the key itself.
 */
using UnityEngine;

namespace ArcadeHelperMod
{
    public static class Loc
    {
        /// <summary>
        /// Matches the language string by prefix, ignoring case, against a short code, an
        /// English-name start or a native-name start. For example "Bulgarian" passes through its
        /// "bulg" prefix and "bg-BG" through "bg".
        /// </summary>
        public static bool IsBulgarian
        {
            get
            {
                string lang = GetCurrentLanguage();
                return lang.StartsWith("bg", System.StringComparison.OrdinalIgnoreCase) ||
                       lang.StartsWith("bulg", System.StringComparison.OrdinalIgnoreCase) ||
                       lang.StartsWith("бълг", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Uses the same prefix test as IsBulgarian: "German" matches "ger", and "de-DE" or
        /// "Deutsch" match "de". The "deutsch" test can only succeed where "de" has already
        /// matched.
        /// </summary>
        public static bool IsGerman
        {
            get
            {
                string lang = GetCurrentLanguage();
                return lang.StartsWith("de", System.StringComparison.OrdinalIgnoreCase) ||
                       lang.StartsWith("ger", System.StringComparison.OrdinalIgnoreCase) ||
                       lang.StartsWith("deutsch", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sources are tried in order: the plugin's ModLanguage setting, then the game's
        /// Localization instance, then PlayerPrefs, then the literal "English". Each non-empty
        /// result is trimmed, so a setting of only spaces comes back as an empty string. That
        /// string matches no prefix, so T falls back to English.
        /// </summary>
        public static string GetCurrentLanguage()
        {
            // The setting is skipped when it is missing, empty or "Auto" in any case. In those
            // cases the game's own choice decides.
            if (ArcadeHelperPlugin.ModLanguage != null && !string.IsNullOrEmpty(ArcadeHelperPlugin.ModLanguage.Value) && !ArcadeHelperPlugin.ModLanguage.Value.Equals("Auto", System.StringComparison.OrdinalIgnoreCase))
            {
                return ArcadeHelperPlugin.ModLanguage.Value.Trim();
            }

            // Any exception from the game's localization is swallowed here, so the lookup
            // continues with the next source.
            try
            {
                if (Localization.instance != null)
                {
                    string lang = Localization.instance.GetSelectedLanguage();
                    if (!string.IsNullOrEmpty(lang)) return lang.Trim();
                }
            }
            catch { }

            try
            {
                // The "English" default applies only when the "language" key is absent from
                // PlayerPrefs.
                string pref = PlayerPrefs.GetString("language", "English");
                if (!string.IsNullOrEmpty(pref)) return pref.Trim();
            }
            catch { }

            // Reached only when PlayerPrefs throws or holds an empty string.
            return "English";
        }

        /// <summary>
        /// Bulgarian is tested before German, and everything else gets English. Each property call
        /// resolves the language again, so one call can read the sources up to twice. Example:
        /// T("OtherBeaconsCount", 4) returns "+4 GPS" in every language.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string template;
            if (IsBulgarian)
            {
                template = GetBg(key);
            }
            else if (IsGerman)
            {
                template = GetDe(key);
            }
            else
            {
                template = GetEn(key);
            }

            // Without arguments the template is returned as is, so literal braces in it are never
            // interpreted.
            if (args != null && args.Length > 0)
            {
                try
                {
                    // Extra arguments that the template does not reference are ignored by
                    // string.Format.
                    return string.Format(template, args);
                }
                catch
                {
                    // A bad format string falls back to the raw template, placeholders and all.
                    // For example, a template that uses {1} while only one argument is passed
                    // gives an exception and lands here.
                    return template;
                }
            }
            return template;
        }

        /// <summary>
        /// Keys are matched exactly and case-sensitively. Values carry Unity rich-text tags such as
        /// color, b and i, which render only in text that supports rich text.
        /// </summary>
        private static string GetEn(string key)
        {
            switch (key)
            {
                case "NavigatingTo": return "◆ Navigating to:";
                case "CancelNavBtn": return "✖ Cancel Navigation <color=#FF8888>[F3]</color>";
                case "DirBackRight": return "Back-Right";
                case "DirFrontLeft": return "Front-Left";
                case "RelocateHint": return "<b>[LMB]</b> Place  |  <b>[Scroll]</b> Rotate  |  <b>[Shift]</b> Clip/Free  |  <b>[RMB / Esc]</b> Cancel";
                case "StopHint": return "Press [F3] or click map button to stop.";
                case "DirRight": return "Right";
                case "Location": return "Location";
                case "Waypoint": return "Waypoint";
                case "NavStopped": return "✖ Navigation stopped.";
                case "NavArrived": return "★ Arrived at destination:";
                case "DirInFront": return "In Front";
                case "WelcomeMsg": return "★ Welcome to Arcade Room! ★";
                // {0} receives the count that the caller passes to T.
                case "ClearAllNavBtn": return "✖ Cancel All Navigation ({0}) <color=#FF8888>[F3]</color>";
                // {0} receives the key label, which is shown in yellow bold inside the brackets.
                case "RelocatePrompt": return "[<color=yellow><b>{0}</b></color>] Relocate";
                case "OtherBeaconsCount": return "+{0} GPS";
                case "PortalUnconnected": return "<i>(Unconnected)</i>";
                case "PortalSearching": return "<i>(Connecting...)</i>";
                case "DeathPinRemoved": return "☠ Death pin removed automatically.";
                case "RelocateSuccess": return "✔ Structure moved successfully.";
                case "DeathPinsRemoved": return "☠ Removed {0} old death marker(s).";
                case "BerryPinsCleaned": return "✔ Cleaned {0} berry pins from map.";
                case "RelocateCanceled": return "✖ Relocation canceled.";
                case "RelocateNoAccess": return "✖ Cannot place here (no build permissions).";
                case "DirFrontRight": return "Front-Right";
                case "DirBehind": return "Behind";
                case "DirBackLeft": return "Back-Left";
                case "DirLeft": return "Left";
                case "Ping": return "Ping";
            }
            // Returning the key keeps an unknown message visible as its raw key rather than as an
            // empty string.
            return key;
        }

        /// <summary>
        /// Holds the same key set as GetEn, with {0} kept in the same keys so that T formats every
        /// language alike.
        /// </summary>
        private static string GetBg(string key)
        {
            switch (key)
            {
                case "NavigatingTo": return "◆ Навигация към:";
                case "CancelNavBtn": return "✖ Спри навигацията <color=#FF8888>[F3]</color>";
                case "DirBackRight": return "Назад-Дясно";
                case "DirFrontLeft": return "Напред-Ляво";
                case "RelocateHint": return "<b>[Ляв бутон]</b> Постави  |  <b>[Скрол]</b> Завърти  |  <b>[Shift]</b> Свободно клипване  |  <b>[Десен бутон / Esc]</b> Откажи";
                case "StopHint": return "Натисни [F3] или бутона на картата за спиране.";
                case "DirRight": return "Дясно";
                case "Location": return "Местоположение";
                case "Waypoint": return "Маркер";
                case "NavStopped": return "✖ Навигацията е спряна.";
                case "NavArrived": return "★ Пристигнахте на целта:";
                case "DirInFront": return "Напред";
                case "WelcomeMsg": return "★ Добре дошли в Arcade Room! ★";
                case "ClearAllNavBtn": return "✖ Спри всички навигации ({0}) <color=#FF8888>[F3]</color>";
                case "RelocatePrompt": return "[<color=yellow><b>{0}</b></color>] Премести";
                // Stays identical to the English text; only the count changes.
                case "OtherBeaconsCount": return "+{0} GPS";
                case "PortalUnconnected": return "<i>(Несвързан)</i>";
                case "PortalSearching": return "<i>(Свързване...)</i>";
                case "DeathPinRemoved": return "☠ Маркерът за смърт беше премахнат автоматично.";
                case "RelocateSuccess": return "✔ Обектът беше преместен успешно.";
                case "DeathPinsRemoved": return "☠ Премахнати {0} стари маркера за смърт.";
                case "BerryPinsCleaned": return "✔ Изчистени са {0} маркера за горски плодове.";
                case "RelocateCanceled": return "✖ Преместването беше отказано.";
                case "RelocateNoAccess": return "✖ Не може да поставите тук (нямате права за строеж).";
                case "DirFrontRight": return "Напред-Дясно";
                case "DirBehind": return "Назад";
                case "DirBackLeft": return "Назад-Ляво";
                case "DirLeft": return "Ляво";
                case "Ping": return "Пинг";
            }
            // Falls back to the key itself, not to English, so a key missing here shows as the raw
            // key.
            return key;
        }

        /// <summary>
        /// Holds the same keys and placeholders as GetEn. A key added to one table needs adding to
        /// all three, or the other languages show the raw key.
        /// </summary>
        private static string GetDe(string key)
        {
            switch (key)
            {
                case "NavigatingTo": return "◆ Navigation zu:";
                case "CancelNavBtn": return "✖ Navigation beenden <color=#FF8888>[F3]</color>";
                case "DirBackRight": return "Hinten-Rechts";
                case "DirFrontLeft": return "Vorne-Links";
                case "RelocateHint": return "<b>[LMB]</b> Platzieren  |  <b>[Scroll]</b> Drehen  |  <b>[Shift]</b> Frei/Clip  |  <b>[RMB / Esc]</b> Abbrechen";
                case "StopHint": return "Drücke [F3] oder Kartenschaltfläche zum Beenden.";
                case "DirRight": return "Rechts";
                case "Location": return "Ort";
                case "Waypoint": return "Wegpunkt";
                case "NavStopped": return "✖ Navigation beendet.";
                case "NavArrived": return "★ Ziel erreicht:";
                case "DirInFront": return "Vorne";
                case "WelcomeMsg": return "★ Willkommen im Arcade Room! ★";
                case "ClearAllNavBtn": return "✖ Alle Navigationen beenden ({0}) <color=#FF8888>[F3]</color>";
                case "RelocatePrompt": return "[<color=yellow><b>{0}</b></color>] Verschieben";
                case "OtherBeaconsCount": return "+{0} GPS";
                case "PortalUnconnected": return "<i>(Nicht verbunden)</i>";
                case "PortalSearching": return "<i>(Verbinde...)</i>";
                case "DeathPinRemoved": return "☠ Todesmarker automatisch entfernt.";
                case "RelocateSuccess": return "✔ Objekt erfolgreich verschoben.";
                // The German wording covers singular and plural in one form, because T inserts the
                // count without choosing a form.
                case "DeathPinsRemoved": return "☠ {0} alte(r) Todesmarker entfernt.";
                case "BerryPinsCleaned": return "✔ {0} Beeren-Pins entfernt.";
                case "RelocateCanceled": return "✖ Verschieben abgebrochen.";
                case "RelocateNoAccess": return "✖ Kann hier nicht platziert werden (keine Baurechte).";
                case "DirFrontRight": return "Vorne-Rechts";
                case "DirBehind": return "Hinten";
                case "DirBackLeft": return "Hinten-Links";
                case "DirLeft": return "Links";
                case "Ping": return "Ping";
            }
            // As in the other tables, an unknown key is returned unchanged.
            return key;
        }
    }
}
