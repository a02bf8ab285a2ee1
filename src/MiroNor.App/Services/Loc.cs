using System.ComponentModel;

namespace MiroNor.App.Services;

/// <summary>Локализация: русский и английский. TrExtension привязывается к индексатору Loc.I.</summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Single shared instance: XAML bindings to the indexer and code calling T read the same
    /// Current, so one SetLanguage call switches both.
    /// </summary>
    public static Loc I { get; } = new();

    /// <summary>
    /// The only codes SetLanguage accepts. Adding a language here also needs another text column,
    /// because the indexer returns En only for "en" and Ru for every other code.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages = { ("ru", "Русский"), ("en", "English") };

    /// <summary>После смены языка — для текста, посчитанного в коде.</summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Raised only from SetLanguage, with "Item[]" and "Current"; bindings to the indexer refresh
    /// through it.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Starts as "ru" and changes only through SetLanguage, so it always holds one of the Languages
    /// codes.
    /// </summary>
    public string Current { get; private set; } = "ru";

    /// <summary>Текст по ключу на текущем языке; неизвестный ключ возвращается как есть.</summary>
    public string this[string key] =>
        Texts.TryGetValue(key, out var t) ? (Current == "en" ? t.En : t.Ru) : key;

    /// <summary>
    /// Static shortcut for text built in code. The result is a plain string that does not update
    /// itself; callers need to read it again from a LanguageChanged handler. Unknown keys come back
    /// unchanged, so a misspelled key such as "nav_hom" shows on screen as raw text rather than
    /// failing.
    /// </summary>
    public static string T(string key) => I[key];

    /// <summary>
    /// Switches the language for the whole app. Each notification fires once per actual change.
    /// </summary>
    public void SetLanguage(string code)
    {
        // Unknown codes and the current code return early, so no event fires and calling it again
        // with the same code does nothing.
        if (Languages.All(l => l.Code != code) || code == Current) return;
        // Set before any event, so every handler already reads the new language.
        Current = code;
        // "Item[]" is the property name XAML bindings watch for an indexer change; one
        // notification refreshes every binding to Loc.I[...] at once. A per-key name would not be
        // matched.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        // Separate notification for bindings to Current itself, such as a language picker.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        // Static event raised last, after bindings have refreshed. Being static, it keeps each
        // subscriber's target alive until that subscriber removes its handler.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Key → (Ru, En) table. Both texts of an entry must carry the same {0}/{1} placeholders
    /// because callers format them with one set of arguments. For example, "leak_hidden" expects
    /// two: the hidden IP, then the IP sites see. Index-initializer syntax assigns rather than
    /// adds, so a repeated key silently replaces the earlier entry instead of throwing. Keys use
    /// the default ordinal comparer, so "Status_on" would not find "status_on".
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string En)> Texts = new()
    {
        // состояние и шар
        ["status_off"] = ("Не подключено", "Not connected"),
        ["status_on"] = ("Подключено", "Connected"),
        ["status_on_server"] = ("Подключено · {0}", "Connected · {0}"),
        ["status_connecting"] = ("Подключение…", "Connecting…"),
        ["status_disconnecting"] = ("Отключение…", "Disconnecting…"),
        ["status_applying"] = ("Применяем настройки…", "Applying settings…"),
        ["status_error"] = ("Ошибка подключения", "Connection error"),
        ["activating_sub"] = ("Активируем подписку…", "Activating subscription…"),
        ["orb_connect"] = ("Подключиться", "Connect"),
        ["orb_connecting"] = ("Подключаем…", "Connecting…"),
        ["orb_disconnect"] = ("Отключиться", "Disconnect"),
        ["orb_retry"] = ("Повторить", "Retry"),
        ["state_on"] = ("Вкл", "On"),
        ["state_off"] = ("Выкл", "Off"),
        ["unlocked_now"] = ("Теперь доступно", "Unlocked now"),
        ["switched_server"] = ("Сервер переполнен, подключаем: {0}", "Server is full, connecting to {0}"),
        // ошибки
        ["err_conn_lost"] = ("Соединение потеряно", "Connection lost"),
        ["err_server_down"] = ("Сервер не отвечает", "Server is not responding"),
        ["err_no_server"] = ("Нет связи с сервером", "Cannot reach the server"),
        ["err_no_servers"] = ("Нет доступных серверов", "No servers available"),
        ["err_overloaded"] = ("Все серверы переполнены, попробуйте позже", "All servers are full, try again later"),
        ["err_device_limit"] = ("Достигнут лимит устройств тарифа", "Your plan's device limit is reached"),
        ["err_banned"] = ("Аккаунт заблокирован", "The account is banned"),
        ["err_denied"] = ("Подключение запрещено ({0})", "Connection denied ({0})"),
        ["err_device"] = ("Устройство не зарегистрировано", "The device is not registered"),
        ["err_tunnel"] = ("Не удалось запустить туннель", "Could not start the tunnel"),
        ["err_no_wireguard"] = ("Установите WireGuard for Windows", "Install WireGuard for Windows"),
        // навигация и главная
        ["nav_home"] = ("Главная", "Home"),
        ["nav_tariffs"] = ("Тарифы", "Plans"),
        ["nav_wheel"] = ("Колесо", "Wheel"),
        ["nav_rewards"] = ("Награды", "Rewards"),
        ["nav_stats"] = ("Статистика", "Stats"),
        ["nav_support"] = ("Помощь", "Support"),
        ["nav_settings"] = ("Настройки", "Settings"),
        ["btn_quick"] = ("⚡ Быстро", "⚡ Quick"),
        ["btn_locations"] = ("🗺 Локации", "🗺 Locations"),
        ["btn_refresh"] = ("⟳ Обновить", "⟳ Refresh"),
        ["btn_leak_test"] = ("Проверить утечку", "Leak test"),
        ["server_auto"] = ("⚡ Авто — лучший сервер", "⚡ Auto — best server"),
        ["load_label"] = ("Загрузка", "Load"),
        ["map_you"] = ("Вы здесь", "You are here"),
        ["map_pick"] = ("Выбрать", "Choose"),
        ["map_soon"] = ("Скоро", "Soon"),
        // утечка
        ["leak_checking"] = ("Проверяем…", "Checking…"),
        ["leak_vpn_off"] = ("VPN выключен", "VPN is off"),
        ["leak_seen"] = ("Сайты видят: {0}", "Sites see: {0}"),
        ["leak_unknown"] = ("Реальный IP неизвестен", "Real IP is unknown"),
        ["leak_found"] = ("Утечка: виден ваш IP", "Leak: your IP is visible"),
        ["leak_real_seen"] = ("Сайты видят ваш реальный IP {0}", "Sites see your real IP {0}"),
        ["leak_none"] = ("Утечек нет", "No leaks"),
        ["leak_hidden"] = ("IP {0} скрыт, сайты видят: {1}", "IP {0} is hidden, sites see: {1}"),
        ["leak_failed"] = ("Проверка не удалась", "Check failed"),
        // трей
        ["tray_connect"] = ("Подключиться", "Connect"),
        ["tray_disconnect"] = ("Отключиться", "Disconnect"),
        ["tray_open"] = ("Открыть MiroNor", "Open MiroNor"),
        ["tray_exit"] = ("Выход", "Exit"),
        // аккаунт
        ["banner_text"] = ("Создайте аккаунт: подписка, монеты и награды на всех устройствах", "Create an account: plan, coins and rewards on all your devices"),
        ["banner_create"] = ("Создать", "Create"),
        ["ach_unlocked"] = ("Достижение получено", "Achievement unlocked"),
        ["btn_bonus"] = ("🎁 Получить бонусы", "🎁 Get bonuses"),
        ["btn_manage_sub"] = ("Управление подпиской", "Manage subscription"),
        ["btn_logout"] = ("Выйти", "Sign out"),
        ["btn_login"] = ("Войти", "Sign in"),
        ["btn_register"] = ("Регистрация", "Sign up"),
        ["level_short"] = ("Ур. {0}", "Lv. {0}"),
        ["level_full"] = ("Уровень {0}", "Level {0}"),
        ["level_tonext"] = ("{0} XP до уровня {1}", "{0} XP to level {1}"),
        ["auth_title_login"] = ("Вход", "Sign in"),
        ["auth_title_register"] = ("Регистрация", "Sign up"),
        ["auth_title_verify"] = ("Подтверждение e-mail", "Confirm e-mail"),
        ["auth_title_twofa"] = ("Код подтверждения", "Confirmation code"),
        ["auth_title_reset"] = ("Сброс пароля", "Reset password"),
        ["auth_email"] = ("E-mail", "E-mail"),
        ["auth_password"] = ("Пароль", "Password"),
        ["auth_code"] = ("Код", "Code"),
        ["auth_new_password"] = ("Новый пароль", "New password"),
        ["auth_login"] = ("Войти", "Sign in"),
        ["auth_register"] = ("Зарегистрироваться", "Sign up"),
        ["auth_confirm"] = ("Подтвердить", "Confirm"),
        ["auth_send_code"] = ("Отправить код", "Send code"),
        ["auth_save_password"] = ("Сохранить и войти", "Save and sign in"),
        ["auth_to_register"] = ("Нет аккаунта? Регистрация", "No account? Sign up"),
        ["auth_to_login"] = ("Уже есть аккаунт? Вход", "Have an account? Sign in"),
        ["auth_forgot"] = ("Забыли пароль?", "Forgot password?"),
        ["auth_resend"] = ("Отправить код ещё раз", "Resend code"),
        ["auth_fill"] = ("Заполните все поля", "Fill in all fields"),
        ["auth_code_sent"] = ("Код отправлен на {0}", "The code was sent to {0}"),
        ["auth_twofa_hint"] = ("Введите код из Telegram", "Enter the code from Telegram"),
        // тарифы
        ["plan_month"] = ("Месяц", "Month"),
        ["plan_quarter"] = ("3 месяца", "3 months"),
        ["plan_year"] = ("Год", "Year"),
        ["paywall_sub"] = ("Выберите тариф: все серверы, без рекламы и ограничений скорости", "Choose a plan: all servers, no ads, no speed limits"),
        ["paywall_footer"] = ("Оплата — на защищённой странице платёжного сервиса", "Payment happens on the payment provider's secure page"),
        ["paywall_no_commit"] = ("Без обязательств", "No commitment"),
        ["paywall_permo"] = ("{0} ₽ в месяц", "{0} ₽ per month"),
        ["paywall_permo_total"] = ("{0} ₽ в месяц, выгоднее всего", "{0} ₽ per month, best value"),
        ["paywall_unit_mo"] = ("за месяц", "per month"),
        ["paywall_unit_3mo"] = ("за 3 месяца", "per 3 months"),
        ["paywall_unit_yr"] = ("за год", "per year"),
        ["paywall_best"] = ("Выгодно", "Best value"),
        ["paywall_devices"] = ("до {0} устройств", "up to {0} devices"),
        ["paywall_cta"] = ("Оформить", "Subscribe"),
        ["paywall_trial_btn"] = ("Пробный период через Telegram", "Free trial via Telegram"),
        ["paywall_claiming"] = ("Открываем Telegram…", "Opening Telegram…"),
        ["paywall_tg_hint"] = ("Отправьте боту код привязки — пробный период включится сам", "Send the bind code to the bot — the trial turns on by itself"),
        ["paywall_loading"] = ("Загрузка…", "Loading…"),
        ["paywall_after_pay"] = ("После оплаты подписка включится сама", "The subscription turns on after payment"),
        ["paywall_soon"] = ("Оплата скоро будет доступна", "Payment will be available soon"),
        ["paywall_login_required"] = ("Войдите, чтобы оформить подписку", "Sign in to subscribe"),
        ["paywall_active"] = ("Подписка активна", "Subscription active"),
        ["paywall_days"] = ("осталось {0} дн.", "{0} days left"),
        ["intro_first"] = ("на первую покупку", "off your first purchase"),
        // колесо
        ["wheel_balance"] = ("Баланс: {0} 🪙", "Balance: {0} 🪙"),
        ["wheel_spin_cost"] = ("Крутить · {0} 🪙", "Spin · {0} 🪙"),
        ["wheel_need_login"] = ("Войдите, чтобы крутить колесо", "Sign in to spin the wheel"),
        ["wheel_need_coins"] = ("Не хватает {0} 🪙 — заработайте в «Наградах»", "{0} 🪙 short — earn them in Rewards"),
        ["wheel_won"] = ("Выигрыш: {0}", "You won: {0}"),
        ["prize_device"] = ("+1 📱 · {0} дн.", "+1 📱 · {0} d"),
        ["prize_jackpot"] = ("Джекпот", "Jackpot"),
        ["coins_short"] = ("монет", "coins"),
        ["day_short"] = ("дн.", "d"),
        // награды
        ["rewards_need_login"] = ("Войдите, чтобы получать награды", "Sign in to earn rewards"),
        ["chest_title"] = ("Сундук", "Chest"),
        ["chest_day"] = ("День {0}", "Day {0}"),
        ["chest_open"] = ("Открыть сундук", "Open the chest"),
        ["chest_done"] = ("Сундук открыт, приходите завтра", "Opened — come back tomorrow"),
        ["season_prog"] = ("Сезон {0}: ступень {1} из {2} · {3} XP", "Season {0}: tier {1} of {2} · {3} XP"),
        ["season_claim"] = ("Забрать награды сезона", "Claim season rewards"),
        ["season_claim_n"] = ("Забрать награды ({0})", "Claim rewards ({0})"),
        ["season_got"] = ("Получено наград: {0}", "Rewards claimed: {0}"),
        ["wins_empty"] = ("Пока никто не выигрывал", "No wins yet"),
        ["notif_chest"] = ("Сундук дня ждёт вас", "Your daily chest is waiting"),
        ["notif_sub_soon"] = ("Подписка заканчивается через {0} дн.", "Your subscription ends in {0} days"),
        ["notif_quests"] = ("Задания выполнены — заберите награду", "Quests done — claim your reward"),
        // статистика и скорость
        ["stat_uptime"] = ("В сети: {0}", "Online: {0}"),
        ["stat_down"] = ("Получено: {0}", "Downloaded: {0}"),
        ["stat_up"] = ("Отправлено: {0}", "Uploaded: {0}"),
        ["stat_rate"] = ("{0} Мбит/с", "{0} Mbit/s"),
        ["stat_sessions"] = ("Сессий: {0}", "Sessions: {0}"),
        ["stat_total"] = ("Всего: {0}", "Total: {0}"),
        ["stat_avg"] = ("В среднем: {0}", "Average: {0}"),
        ["stat_no_server"] = ("Не подключено", "Not connected"),
        ["speed_run"] = ("Тест скорости", "Speed test"),
        ["speed_running"] = ("Измеряем…", "Measuring…"),
        ["speed_ping_idle"] = ("Пинг —", "Ping —"),
        ["speed_ping_fmt"] = ("Пинг {0} мс", "Ping {0} ms"),
        ["speed_up_idle"] = ("Отдача —", "Upload —"),
        ["speed_up_fmt"] = ("Отдача {0} Мбит/с", "Upload {0} Mbit/s"),
        ["speed_failed"] = ("Тест не удался", "Test failed"),
        // поддержка
        ["support_telegram"] = ("✈ Поддержка в Telegram", "✈ Telegram support"),
        ["support_website"] = ("🌐 Сайт", "🌐 Website"),
        ["support_mail"] = ("✉ Написать на почту", "✉ E-mail us"),
        ["support_bind_tg"] = ("🔗 Привязать Telegram", "🔗 Link Telegram"),
        ["tg_bound"] = ("Telegram уже привязан", "Telegram is already linked"),
        ["tg_bind_code"] = ("Отправьте боту: /bind {0} (скопировано)", "Send the bot: /bind {0} (copied)"),
        ["chat_greeting"] = ("Здравствуйте! Я помощник MiroNor. Чем помочь?", "Hi! I'm the MiroNor assistant. How can I help?"),
        ["chat_placeholder"] = ("Напишите вопрос…", "Type a question…"),
        ["chat_send"] = ("➤", "➤"),
        ["chat_failed"] = ("Не удалось получить ответ, попробуйте ещё раз", "Could not get an answer, try again"),
        // настройки
        ["set_autostart"] = ("Запуск с Windows", "Start with Windows"),
        ["set_killswitch"] = ("Kill switch", "Kill switch"),
        ["set_adblock"] = ("Блокировка рекламы", "Ad blocking"),
        ["set_reverse"] = ("Только выбранные программы", "Only chosen apps"),
        ["set_tun"] = ("Режим TUN", "TUN mode"),
        ["set_autoconnect"] = ("Автоподключение", "Auto-connect"),
        ["set_perf"] = ("Лёгкий режим", "Lite mode"),
        ["set_sound"] = ("Звуки", "Sounds"),
        ["split_apps_none"] = ("Программы через VPN: не выбраны", "Apps via VPN: none"),
        ["split_apps_n"] = ("Программы через VPN ({0}): {1}", "Apps via VPN ({0}): {1}"),
        ["split_apps_title"] = ("Программы, которые идут через VPN", "Apps that go through the VPN"),
        ["split_apps_filter"] = ("Программы", "Programs"),
        ["split_apps_clear"] = ("Очистить список программ?", "Clear the app list?"),
        ["btn_copy_id"] = ("Скопировать ID устройства", "Copy device ID"),
        ["device_copied"] = ("ID устройства скопирован", "Device ID copied"),
        ["btn_delete_key"] = ("Сбросить ключи устройства", "Reset device keys"),
        ["delete_key_confirm"] = ("Создать новые ключи устройства? Текущее подключение будет разорвано.", "Create new device keys? The current connection will be closed."),
        ["delete_key_done"] = ("Новые ключи созданы", "New keys created"),
        ["btn_update_check"] = ("Проверить обновления", "Check for updates"),
        ["update_checking"] = ("Проверяем…", "Checking…"),
        ["update_latest"] = ("Установлена последняя версия", "You have the latest version"),
        ["update_available"] = ("Доступна версия {0}", "Version {0} is available"),
        ["update_download_q"] = ("Доступна версия {0}. Скачать?", "Version {0} is available. Download it?"),
        ["update_failed"] = ("Не удалось проверить", "Check failed"),
        ["theme_violet"] = ("Фиолетовая", "Violet"),
        ["theme_ocean"] = ("Океан", "Ocean"),
        ["theme_emerald"] = ("Изумруд", "Emerald"),
        ["theme_sunset"] = ("Закат", "Sunset"),
    };
}
