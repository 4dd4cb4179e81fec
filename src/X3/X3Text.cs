/*
 * Holds a fixed table that maps each interface key to its Russian, English and Chinese text, and
 * Get resolves a key for a language code. The table is built once at type initialization, is never
 * changed afterwards and is shared by all callers, so no setup call has to come before Get. Each
 * lookup is one dictionary probe followed by an array index chosen from the language code.
 */
namespace X3;

// The launcher's texts: RU, EN and ZH for every key the window and the settings dialog use.
static class X3Text
{
    /// <summary>
    /// Each array is ordered RU, EN, ZH, matching the indices 0, 1 and 2 that Get picks, so a new
    /// key needs all three strings in that order; an array of only two strings would make Get throw
    /// for ZH. Keys compare ordinally and case-sensitively, so "Play" is not found and comes back
    /// unchanged as "Play". The entries are set through the indexer, not Add, so a key written
    /// twice keeps its last value instead of failing at startup.
    /// </summary>
    private static readonly Dictionary<string, string[]> Texts = new()
    {
        // Main window
        ["server"] = ["СЕРВЕР ×3", "SERVER ×3", "×3 服务器"],
        ["slogan"] = ["Классика RF Online в новом измерении", "Classic RF Online, a new dimension", "经典 RF Online，全新维度"],
        ["status"] = ["Статус", "Status", "状态"],
        ["online"] = ["Онлайн", "Online", "在线"],
        ["login"] = ["Логин", "Login", "账号"],
        ["password"] = ["Пароль", "Password", "密码"],
        ["loginHint"] = ["Введите логин", "Enter your login", "输入账号"],
        ["passwordHint"] = ["Введите пароль", "Enter your password", "输入密码"],
        ["remember"] = ["Запомнить логин", "Remember login", "记住账号"],
        ["rememberPassword"] = ["Запомнить пароль", "Remember password", "记住密码"],
        ["forgot"] = ["Забыли пароль?", "Forgot password?", "忘记密码？"],
        ["account"] = ["Личный кабинет", "Account", "个人中心"],
        ["community"] = ["Сообщество", "Community", "社区"],
        ["play"] = ["ИГРАТЬ", "PLAY", "开始游戏"],
        ["downloadReport"] = ["Отчёт о загрузке", "Download report", "下载报告"],
        ["verify"] = ["Проверить файлы", "Verify files", "校验文件"],
        ["settings"] = ["Настройки", "Settings", "设置"],
        ["close"] = ["Закрыть", "Close", "关闭"],
        ["minimizeWindow"] = ["Свернуть", "Minimize", "最小化"],
        ["showPassword"] = ["Показать пароль", "Show password", "显示密码"],
        ["hidePassword"] = ["Скрыть пароль", "Hide password", "隐藏密码"],
        ["busy"] = ["Дождитесь завершения текущей операции.", "Please wait until the current operation finishes.", "请等待当前操作完成。"],
        ["credentials"] = ["Введите логин и пароль.", "Enter your login and password.", "请输入账号和密码。"],
        ["passwordSaveFailed"] = ["Не удалось сохранить пароль на этом компьютере.", "The password could not be saved on this computer.", "无法在此电脑上保存密码。"],
        ["diagnostics"] = ["Диагностика", "Diagnostics", "诊断"],
        ["reportSaved"] = ["Отчёт о загрузке сохранён.", "The download report has been saved.", "下载报告已保存。"],
        ["reportFailed"] = ["Не удалось сохранить отчёт о загрузке.", "The download report could not be saved.", "无法保存下载报告。"],
        ["folderConflict"] = ["В этой папке уже есть другие файлы. Выберите пустую папку или папку клиента ×3.", "This folder already holds other files. Choose an empty folder or the ×3 client folder.", "此文件夹中已有其他文件。请选择空文件夹或 ×3 客户端文件夹。"],
        ["installFolderHint"] = ["Выберите папку для установки игры", "Choose the folder to install the game in", "选择游戏的安装文件夹"],
        ["closeGame"] = ["Закройте игру, чтобы изменить оформление.", "Close the game to change the appearance.", "请先关闭游戏再更改外观。"],
        // Status line
        ["checking"] = ["Проверка…", "Checking…", "检查中…"],
        ["update"] = ["Проверка обновлений…", "Checking for updates…", "正在检查更新…"],
        ["downloading"] = ["Загрузка файлов…", "Downloading files…", "正在下载文件…"],
        ["checkingFiles"] = ["Проверка файлов…", "Checking files…", "正在检查文件…"],
        ["verifyingFiles"] = ["Проверка загруженных файлов…", "Verifying downloaded files…", "正在校验已下载文件…"],
        ["retryingDownload"] = ["Повтор загрузки…", "Retrying the download…", "正在重试下载…"],
        ["installingFiles"] = ["Установка файлов…", "Installing files…", "正在安装文件…"],
        ["cleaningFiles"] = ["Удаление устаревших файлов…", "Removing outdated files…", "正在清理旧文件…"],
        ["securityCheck"] = ["Проверка безопасности клиента…", "Checking client security…", "正在进行客户端安全检查…"],
        ["ready"] = ["Игра готова к запуску", "The game is ready to play", "游戏已准备就绪"],
        ["launching"] = ["Запуск игры…", "Starting the game…", "正在启动游戏…"],
        ["launched"] = ["Игра запущена", "The game has started", "游戏已启动"],
        ["failed"] = ["Ошибка", "Failed", "失败"],
        // Server state
        ["offline"] = ["Офлайн", "Offline", "离线"],
        ["scheduled"] = ["Тех. работы", "Maintenance", "维护中"],
        ["unavailable"] = ["Нет данных", "Unavailable", "无法获取"],
        // Settings dialog
        ["displayMode"] = ["Режим экрана", "Display mode", "显示模式"],
        ["fullscreen"] = ["Полный экран", "Fullscreen", "全屏"],
        ["windowed"] = ["В окне", "Windowed", "窗口"],
        ["borderless"] = ["Окно без рамки", "Borderless window", "无边框窗口"],
        ["resolution"] = ["Разрешение", "Resolution", "分辨率"],
        ["interfaceStyle"] = ["Интерфейс игры", "Game interface", "游戏界面"],
        ["styleOmega"] = ["Omega", "Omega", "Omega"],
        ["styleStandard"] = ["Стандартный", "Standard", "标准"],
        ["graphicsPackage"] = ["Пакет графики", "Graphics package", "画质包"],
        ["graphicsEnhanced"] = ["Улучшенная", "Enhanced", "增强"],
        ["graphicsClassic"] = ["Классическая", "Classic", "经典"],
        ["graphicsPreserve"] = ["Оставить мои текстуры", "Keep my textures", "保留我的贴图"],
        ["compactLauncher"] = ["Компактный лаунчер", "Compact launcher", "紧凑启动器"],
        ["minimizeOnPlay"] = ["Сворачивать при запуске игры", "Minimize when the game starts", "启动游戏时最小化"],
        ["installFolder"] = ["Папка игры", "Game folder", "游戏文件夹"],
        ["changeFolder"] = ["Изменить", "Change", "更改"],
        ["clientSettingsHint"] = ["Режим и разрешение сохранятся после установки игры.", "Display settings apply once the game is installed.", "显示设置将在游戏安装后生效。"],
        ["ok"] = ["Сохранить", "Save", "保存"],
        ["cancel"] = ["Отмена", "Cancel", "取消"],
    };

    // Unknown language → RU; unknown key → the key itself.
    internal static string Get(string key, string language)
    {
        // A miss returns the key unchanged, so an untranslated key such as "verifyX" shows up on
        // screen as "verifyX" instead of throwing. A null key still throws, from TryGetValue.
        if (!Texts.TryGetValue(key, out var texts)) return key;
        // Only the exact upper-case codes count. Get("play", "ZH") picks index 2 and gives "开始游戏".
        // "zh", "ZH " or a null language fall to the discard arm and give the Russian "ИГРАТЬ".
        return texts[language switch { "EN" => 1, "ZH" => 2, _ => 0 }];
    }
}
