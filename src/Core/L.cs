/*
 * Looks up user-interface text by key in a static table of two-element arrays and returns the
 * Russian or English element for the current language. Init sets the language once from an
 * explicit choice or from the UI culture, and it raises Changed only when the language actually
 * switches. S is the base lookup, and F formats its result with the invariant culture. Bytes,
 * BytesOf and Eta build size and time texts on top of these and the language-specific unit names.
 * All state is static and Lang starts as "en", so any text read before Init is English. A missing
 * key or a broken format string is logged and falls back to the key or the unformatted text
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvaTro.Core
{
    /// <summary>
    /// Russian/English user-interface text. Each entry holds the Russian text first and the English
    /// text second.
    /// </summary>
    public static class L
    {
        /// <summary>Raised when the active language changes.</summary>
        public static event Action Changed;

        /// <summary>"ru" or "en".</summary>
        public static string Lang { get; private set; } = "en";

        /// <summary>Pick the language: an explicit "ru"/"en" wins, otherwise the UI culture decides.</summary>
        public static void Init(string overrideLang)
        {
            string lang;
            // Only the exact lower-case values "ru" and "en" count as an explicit choice. Null,
            // "auto", "RU" or anything else falls through to the culture check.
            if (overrideLang == "ru" || overrideLang == "en")
            {
                lang = overrideLang;
            }
            else
            {
                // The ISO code is lower-cased so it can be compared directly with the fixed codes
                // below.
                string ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                // Ukrainian, Belarusian and Kazakh UI cultures also get Russian text. Every other
                // culture gets English, including the invariant culture, whose code is "iv".
                lang = (ui == "ru" || ui == "uk" || ui == "be" || ui == "kk") ? "ru" : "en";
            }
            // Returning early when nothing changes keeps Changed quiet, so subscribers redraw only
            // on a real switch. On an English system the first call therefore never fires the
            // event, because Lang already defaults to "en".
            if (lang == Lang) return;
            Lang = lang;
            // The handler is copied to a local before the null check, so an unsubscribe on another
            // thread between the check and the call cannot leave a null delegate to invoke.
            var h = Changed; if (h != null) h();
        }

        public static string S(string key)
        {
            string[] pair;
            // Index 0 is Russian and index 1 is English. Any Lang other than "ru" reads index 1,
            // and neither index is bounds-checked against the entry.
            if (T.TryGetValue(key, out pair))
                return Lang == "ru" ? pair[0] : pair[1];
            // An unknown key is logged and the key itself is returned, so the UI shows the raw key
            // text rather than failing.
            Log.Warn("missing localization key '" + key + "'");
            return key;
        }

        public static string F(string key, params object[] args)
        {
            string fmt = S(key);
            // With no arguments the text is returned untouched, so literal braces in it never
            // reach string.Format.
            if (args == null || args.Length == 0) return fmt;
            try
            {
                // The invariant culture keeps numeric arguments formatted with '.' whatever the
                // machine culture is. The Russian decimal comma is applied earlier by Bytes and
                // BytesOf, whose values already arrive here as strings.
                return string.Format(CultureInfo.InvariantCulture, fmt, args);
            }
            catch (FormatException e)
            {
                // A FormatException is logged and the unformatted text is returned with its
                // placeholders still visible. One cause is a placeholder index higher than the
                // number of arguments passed.
                Log.Warn("bad localization format for '" + key + "'", e);
                return fmt;
            }
        }

        private static string[] Units()
        {
            // A new array is built on every call. Its index matches the number of 1024 divisions
            // made in Bytes and BytesOf, so values beyond index 4 stay in TB.
            return Lang == "ru"
                ? new[] { "Б", "КБ", "МБ", "ГБ", "ТБ" }
                : new[] { "B", "KB", "MB", "GB", "TB" };
        }

        /// <summary>A byte count with its unit, e.g. "1.5 MB".</summary>
        public static string Bytes(long bytes)
        {
            string[] units = Units();
            double v = bytes;
            int u = 0;
            // The loop divides by 1024 until the value is below 1024 or the largest unit is
            // reached. Example: 1,572,864 becomes 1536 KB and then 1.5 MB, leaving u = 2. A zero
            // or negative count never enters the loop and stays in bytes.
            while (v >= 1024d && u < units.Length - 1)
            {
                v /= 1024d;
                u++;
            }
            // Plain bytes and values of 100 or more drop the fraction; everything else keeps one
            // decimal, rounded by ToString. So 1023 bytes gives "1023 B", 1.5 MB gives "1.5 MB"
            // and 150.4 MB gives "150 MB".
            string s = (u == 0 || v >= 100d)
                ? v.ToString("0", CultureInfo.InvariantCulture)
                : v.ToString("0.0", CultureInfo.InvariantCulture);
            // In Russian the decimal point becomes a comma, giving "1,5 МБ".
            if (Lang == "ru") s = s.Replace('.', ',');
            return s + " " + units[u];
        }

        /// <summary>"done of total unit", both in the unit that fits the total.</summary>
        public static string BytesOf(long done, long total)
        {
            string[] units = Units();
            // The local function Num captures u, so it reads the unit index that the loop below
            // leaves behind. The loop must therefore finish before Num is called.
            int u = 0;

            string Num(double v)
            {
                // Numbers are floored, not rounded, so progress never shows as complete early:
                // 9.97 shows "9.9", while 99.9 shows "99".
                string s = (u == 0 || v >= 10d)
                    ? Math.Floor(v).ToString("0", CultureInfo.InvariantCulture)
                    : (Math.Floor(v * 10d) / 10d).ToString("0.0", CultureInfo.InvariantCulture);
                return Lang == "ru" ? s.Replace('.', ',') : s;
            }

            double div = 1d;
            // The divisor is chosen from total alone, so done is shown in the same unit even when
            // it is far smaller. Example: a total of 2,147,483,648 passes three divisions, giving
            // u = 3 (GB). With 524,288 done, the result is "0.0 of 2.0 GB". A total of zero or
            // less keeps both numbers in bytes.
            while (total / div >= 1024d && u < units.Length - 1)
            {
                div *= 1024d;
                u++;
            }
            // Both numbers are passed as finished strings with the language's decimal mark. The
            // invariant formatting in F copies them unchanged into "{0} of {1} {2}".
            return F("detail_bytes", Num(done / div), Num(total / div), units[u]);
        }

        /// <summary>A remaining-time text in seconds, minutes or hours and minutes.</summary>
        public static string Eta(TimeSpan t)
        {
            // Spans under a minute round up to whole seconds with a floor of 1. So 0.2 s, zero and
            // negative spans all show "1 s".
            if (t.TotalSeconds < 60d)
                return F("eta_sec", Math.Max(1, (int)Math.Ceiling(t.TotalSeconds)));
            // Spans from 60 seconds to under 60 minutes round up to whole minutes: 61 seconds
            // gives ceiling(1.017) = 2 min.
            if (t.TotalMinutes < 60d)
                return F("eta_min", (int)Math.Ceiling(t.TotalMinutes));
            // Hours are truncated and only the minutes component follows, dropping seconds.
            // Example: 3725 s is 1 h 2 min 5 s and shows "1 h 2 min". TotalHours includes whole
            // days, so 25 hours shows "25 h 0 min".
            return F("eta_hour", (int)t.TotalHours, t.Minutes);
        }

        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so "Btn_Play" would not match. Each
        /// value must have exactly the Russian text at index 0 and the English text at index 1.
        /// Indexer initializers overwrite, so a repeated key silently keeps the later pair instead
        /// of throwing. The {n} placeholders are filled by F, and callers must pass at least as
        /// many arguments as the highest index needs.
        /// </summary>
        private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["app_title"] = new[] { "COUNTER TACTICAL STRIKE", "COUNTER TACTICAL STRIKE" },
            ["app_subtitle"] = new[] { "Лаунчер", "Launcher" },
            ["btn_install"] = new[] { "Установить", "Install" },
            ["btn_update"] = new[] { "Обновить", "Update" },
            ["btn_play"] = new[] { "Играть", "Play" },
            ["btn_pause"] = new[] { "Пауза", "Pause" },
            ["btn_continue"] = new[] { "Продолжить", "Resume" },
            ["btn_retry"] = new[] { "Повторить", "Retry" },
            ["btn_repair"] = new[] { "Восстановить", "Repair" },
            ["btn_cancel"] = new[] { "Отмена", "Cancel" },
            ["btn_wait"] = new[] { "Подождите…", "Please wait…" },
            ["btn_browse"] = new[] { "Выбрать…", "Browse…" },
            ["btn_verify"] = new[] { "Проверить файлы", "Verify files" },
            ["btn_close"] = new[] { "Закрыть", "Close" },
            ["btn_settings"] = new[] { "Настройки", "Settings" },
            ["link_uninstall"] = new[] { "Удалить игру", "Uninstall" },
            ["link_site"] = new[] { "Сайт игры", "Website" },
            ["settings_title"] = new[] { "Настройки", "Settings" },
            ["settings_game_dir"] = new[] { "Папка игры", "Game folder" },
            ["settings_channel"] = new[] { "Канал обновлений", "Update channel" },
            ["settings_close_on_launch"] = new[] { "Закрывать лаунчер при запуске игры", "Close the launcher when the game starts" },
            ["settings_language"] = new[] { "Язык", "Language" },
            ["settings_files"] = new[] { "Файлы игры", "Game files" },
            ["lang_auto"] = new[] { "Авто", "Auto" },
            ["channel_release"] = new[] { "Стабильный", "Release" },
            ["channel_beta"] = new[] { "Бета", "Beta" },
            ["wizard_title"] = new[] { "Установка Counter Tactical Strike", "Install Counter Tactical Strike" },
            ["wizard_text"] = new[] { "Выберите папку для игры. Лаунчер устанавливается только для текущего пользователя, права администратора не нужны.", "Choose a folder for the game. The launcher installs for the current user only; no administrator rights are needed." },
            ["wizard_folder"] = new[] { "Папка игры", "Game folder" },
            ["wizard_size"] = new[] { "Нужно места: ~{0}", "Space required: ~{0}" },
            ["wizard_installing"] = new[] { "Установка лаунчера…", "Installing the launcher…" },
            ["state_checking"] = new[] { "Проверка обновлений…", "Checking for updates…" },
            ["state_not_installed"] = new[] { "Игра не установлена", "The game is not installed" },
            ["state_update_available"] = new[] { "Доступно обновление {0}", "Update {0} is available" },
            ["state_repair_needed"] = new[] { "Прошлое обновление прервалось — нужна проверка файлов", "The last update was interrupted - the files need to be verified" },
            ["state_downloading"] = new[] { "Загрузка…", "Downloading…" },
            ["state_copying"] = new[] { "Подготовка файлов…", "Preparing files…" },
            ["state_paused"] = new[] { "Загрузка приостановлена", "Download paused" },
            ["state_applying"] = new[] { "Установка файлов…", "Installing files…" },
            ["state_verifying"] = new[] { "Проверка файлов…", "Verifying files…" },
            ["state_ready"] = new[] { "Игра готова к запуску", "Ready to play" },
            ["state_offline"] = new[] { "Нет связи с сервером обновлений. Можно играть в установленную версию, но она может быть устаревшей.", "Cannot reach the update server. You can play the installed version, but it may be out of date." },
            ["state_self_updating"] = new[] { "Обновление лаунчера…", "Updating the launcher…" },
            ["state_uninstalling"] = new[] { "Удаление…", "Uninstalling…" },
            ["state_launching"] = new[] { "Запуск игры…", "Starting the game…" },
            ["progress_fmt"] = new[] { "{0} из {1} · {2}/с · осталось ~{3}", "{0} of {1} · {2}/s · ~{3} left" },
            ["progress_fmt_nospeed"] = new[] { "{0} из {1}", "{0} of {1}" },
            ["eta_sec"] = new[] { "{0} с", "{0} s" },
            ["eta_min"] = new[] { "{0} мин", "{0} min" },
            ["eta_hour"] = new[] { "{0} ч {1} мин", "{0} h {1} min" },
            ["version_game"] = new[] { "Игра {0}", "Game {0}" },
            ["version_game_none"] = new[] { "Игра не установлена", "Game not installed" },
            ["version_launcher"] = new[] { "Лаунчер {0}", "Launcher {0}" },
            ["confirm_uninstall_title"] = new[] { "Удаление", "Uninstall" },
            ["confirm_uninstall"] = new[] { "Удалить Counter Tactical Strike с этого компьютера? Аккаунт и прогресс сохранятся.", "Remove Counter Tactical Strike from this computer? Your account and progress are kept." },
            ["uninstall_done"] = new[] { "Counter Tactical Strike удалена.", "Counter Tactical Strike has been removed." },
            ["close_launcher_first"] = new[] { "Лаунчер уже запущен. Закройте его и попробуйте снова.", "The launcher is already running. Close it and try again." },
            ["game_already_running"] = new[] { "Игра уже запущена.", "The game is already running." },
            ["crash_title"] = new[] { "Counter Tactical Strike", "Counter Tactical Strike" },
            ["crash_text"] = new[] { "В лаунчере произошла ошибка. Подробности записаны в журнал:\n{0}", "The launcher ran into an error. Details are in the log:\n{0}" },
            ["installed_already"] = new[] { "Игра уже установлена — запускаю лаунчер.", "The game is already installed - starting the launcher." },
            ["hero_welcome"] = new[] { "Добро пожаловать", "Welcome" },
            ["hero_welcome_sub"] = new[] { "Лаунчер скачает игру и будет держать её в актуальной версии.", "The launcher downloads the game and keeps it up to date." },
            ["hero_update"] = new[] { "Обновление {0}", "Update {0}" },
            ["hero_update_sub"] = new[] { "Скачиваются только изменившиеся файлы.", "Only the files that changed are downloaded." },
            ["hero_install"] = new[] { "Установка {0}", "Installing {0}" },
            ["hero_install_sub"] = new[] { "Игра скачивается один раз, дальше — только обновления.", "The game downloads once; after that, only updates." },
            ["hero_default"] = new[] { "Counter Tactical Strike", "Counter Tactical Strike" },
            ["hero_default_sub"] = new[] { "Онлайн-шутер 5 на 5.", "Online 5v5 shooter." },
            ["fr_folder_label"] = new[] { "Папка для игры", "Game folder" },
            ["fr_change"] = new[] { "Изменить", "Change" },
            ["fr_need"] = new[] { "Нужно:", "Required:" },
            ["fr_free"] = new[] { "Свободно на {0}", "Free on {0}" },
            ["fr_desktop_shortcut"] = new[] { "Ярлык на рабочем столе", "Desktop shortcut" },
            ["status_ready_to_install"] = new[] { "Готово к установке", "Ready to install" },
            ["status_offline_setup"] = new[] { "Нет связи с сервером — игра скачается после установки", "No connection - the game downloads after installing" },
            ["status_downloading_update"] = new[] { "Загрузка обновления", "Downloading the update" },
            ["status_downloading_game"] = new[] { "Загрузка игры", "Downloading the game" },
            ["status_update_available"] = new[] { "Доступно обновление", "Update available" },
            ["status_ready"] = new[] { "Игра обновлена", "The game is up to date" },
            ["status_offline"] = new[] { "Нет связи с сервером обновлений — можно играть в установленную версию", "Update server unreachable - you can play the installed version" },
            ["status_game_started"] = new[] { "Игра запущена", "The game is running" },
            ["detail_download_size"] = new[] { "Загрузка ~{0}", "Download ~{0}" },
            ["detail_bytes"] = new[] { "{0} из {1} {2}", "{0} of {1} {2}" },
            ["detail_speed"] = new[] { "{0}/с", "{0}/s" },
            ["detail_eta"] = new[] { "осталось ~{0}", "~{0} left" },
            ["hint_log"] = new[] { "Подробности — в журнале лаунчера", "Details are in the launcher log" },
            ["news_header"] = new[] { "Новости", "News" },
            ["telegram_title"] = new[] { "Наш Telegram", "Our Telegram" },
            ["telegram_sub"] = new[] { "Новости и поддержка", "News and support" },
            ["btn_open_folder"] = new[] { "Открыть", "Open" },
            ["err_internal"] = new[] { "Внутренняя ошибка лаунчера. Подробности в журнале.", "Internal launcher error. See the log for details." },
            ["err_network"] = new[] { "Нет связи с сервером обновлений. Проверьте интернет и попробуйте снова.", "Cannot reach the update server. Check your connection and try again." },
            ["err_channel_invalid"] = new[] { "Сервер обновлений ответил некорректным файлом. Попробуйте позже.", "The update server answered with an invalid file. Try again later." },
            ["err_disk_full"] = new[] { "Диск переполнен. Освободите место и нажмите «Повторить» — уже скачанное сохранится.", "The disk is full. Free some space and press Retry - what is already downloaded is kept." },
            ["btn_choose_folder"] = new[] { "Выбрать папку", "Choose folder" },
            ["fr_onedrive_warn"] = new[] { "Папка внутри OneDrive: игра на ~1 ГБ будет синхронизироваться. Лучше выбрать папку вне OneDrive.", "This folder is inside OneDrive: the ~1 GB game would be synced. A folder outside OneDrive is better." },
            ["err_manifest_invalid"] = new[] { "Список файлов обновления повреждён. Попробуйте позже.", "The update file list is invalid. Try again later." },
            ["err_manifest_hash"] = new[] { "Список файлов обновления не прошёл проверку. Попробуйте позже.", "The update file list failed verification. Try again later." },
            ["err_unsafe_path"] = new[] { "Обновление содержит недопустимый путь и было отклонено.", "The update contains an unsafe path and was rejected." },
            ["err_path_too_long"] = new[] { "Слишком длинный путь к папке игры. Выберите папку ближе к корню диска.", "The game folder path is too long. Choose a folder closer to the drive root." },
            ["err_disk_space"] = new[] { "Недостаточно места на диске {0}: нужно {1}, свободно {2}.", "Not enough space on {0}: {1} needed, {2} free." },
            ["err_download_failed"] = new[] { "Не удалось скачать файлы игры. Попробуйте снова — уже скачанное сохранится.", "Could not download the game files. Try again - what is already downloaded is kept." },
            ["err_game_running"] = new[] { "Закройте игру, чтобы завершить обновление.", "Close the game to finish the update." },
            ["err_not_installed"] = new[] { "Игра не установлена.", "The game is not installed." },
            ["err_io"] = new[] { "Ошибка доступа к файлам: {0}", "File access error: {0}" },
            ["err_launcher_outdated"] = new[] { "Нужна новая версия лаунчера. Скачайте её на сайте игры.", "A newer launcher is required. Download it from the game website." },
            ["err_self_update_failed"] = new[] { "Не удалось обновить лаунчер. Попробуйте снова.", "Could not update the launcher. Try again." },
            ["err_invalid_game_dir"] = new[] { "Эту папку нельзя использовать: {0}", "This folder cannot be used: {0}" },
            ["err_cancelled"] = new[] { "Операция отменена.", "Cancelled." },
            ["err_busy"] = new[] { "Лаунчер уже работает с этой папкой.", "Another launcher is already working with this folder." },
            ["err_game_exe_missing"] = new[] { "Файл игры не найден. Нажмите «Проверить файлы».", "The game executable is missing. Use \"Verify files\"." },
            ["err_launch_failed"] = new[] { "Не удалось запустить игру: {0}", "Could not start the game: {0}" },
            ["gd_empty"] = new[] { "путь не указан", "no folder given" },
            ["gd_invalid"] = new[] { "некорректный путь", "invalid path" },
            ["gd_protected"] = new[] { "системные папки (Program Files, Windows) защищены", "system folders (Program Files, Windows) are protected" },
            ["gd_not_writable"] = new[] { "нет прав на запись", "the folder is not writable" },
            ["gd_launcher_dir"] = new[] { "это служебная папка лаунчера", "it is the launcher's own folder" },
            ["gd_too_long"] = new[] { "путь длиннее {0} символов (игра не запустится). Выберите папку короче, например {1}", "the path is longer than {0} characters (the game would not start). Choose a shorter folder, e.g. {1}" },
            ["gd_network"] = new[] { "сетевые папки не поддерживаются", "network folders are not supported" },
        };
    }
}
