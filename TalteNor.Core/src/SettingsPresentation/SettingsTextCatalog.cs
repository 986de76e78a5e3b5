/*
 * Holds every settings-screen string in seven languages and serves lookups by key. Build runs once
 * during static initialization and turns a list of rows, each one key plus seven translations,
 * into one frozen, ordinal-keyed dictionary per language code, all sharing the same key set. Every
 * public lookup that accepts a language code first passes it through NormalizeLanguage, which maps
 * any input, including null or unknown codes, onto one of the seven codes in Languages, so the
 * outer dictionary indexer never misses. Get and GetSource return the key text itself for an
 * unknown key, and Simplified Chinese serves as both the source language and the default.
 */
namespace TalteNor.Core.SettingsPresentation;

using System.Collections.Frozen;

/// <summary>
/// The frozen tables cannot change after type initialization, so every call reads the same data
/// regardless of timing or calling thread.
/// </summary>
public static class SettingsTextCatalog
{
    /// <summary>
    /// The order of these codes is load-bearing. Build uses each code's position as the index into
    /// every row's value array, so position 0 pairs with the simplified argument of AddRow, 1 with
    /// traditional, and so on through 6 for Arabic. This list must also stay declared above
    /// Translations, because static initializers run in textual order and Build reads Languages.
    /// </summary>
    public static IReadOnlyList<string> Languages { get; } = Array.AsReadOnly(new[] { "zh-Hans", "zh-Hant", "en", "fr", "ru", "es", "ar" });

    /// <summary>
    /// Built once, when the class is first used. If Build throws, for example on a duplicate key,
    /// the failure surfaces as a TypeInitializationException on every later access to any member of
    /// this class.
    /// </summary>
    private static readonly FrozenDictionary<string, FrozenDictionary<string, string>> Translations = Build();

    /// <summary>
    /// Every language dictionary is built from the same rows, so the Simplified Chinese key set
    /// stands for all of them. Enumeration order comes from the frozen dictionary and is not
    /// guaranteed to follow the AddRow order.
    /// </summary>
    public static IEnumerable<string> Keys => Translations["zh-Hans"].Keys;

    /// <summary>
    /// Resolves the language first, then looks up the key with ordinal, case-sensitive matching. An
    /// unknown key is returned unchanged, so "settings.unknown" renders as that literal text
    /// instead of throwing. An unsupported code such as "de-DE" normalizes to "en" and yields the
    /// English text.
    /// </summary>
    public static string Get(string key, string languageCode = "zh-Hans") =>
        Translations[NormalizeLanguage(languageCode)].GetValueOrDefault(key, key);

    /// <summary>
    /// Does the same lookup as Get but fixed to Simplified Chinese, and skips normalization because
    /// "zh-Hans" is already a canonical code; missing keys again return the key itself.
    /// </summary>
    public static string GetSource(string key) => Translations["zh-Hans"].GetValueOrDefault(key, key);

    /// <summary>
    /// Unlike GetSource, this reports whether the key exists. When it returns false, source holds
    /// null even though its declared type is non-nullable, so callers should read it only after a
    /// true result.
    /// </summary>
    public static bool TryGetSource(string key, out string source) => Translations["zh-Hans"].TryGetValue(key, out source!);

    /// <summary>
    /// Hands out the whole frozen table for one language through a read-only interface. Indexing
    /// that dictionary directly with a missing key throws KeyNotFoundException instead of falling
    /// back to the key text as Get does.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetTranslations(string languageCode) =>
        Translations[NormalizeLanguage(languageCode)];

    /// <summary>
    /// Arabic is the only right-to-left language among the seven. Any code that normalizes to "ar",
    /// such as "ar-EG" or "AR", returns true; everything else returns false, including unknown
    /// codes that fall back to English.
    /// </summary>
    public static bool IsRightToLeft(string languageCode) => NormalizeLanguage(languageCode) == "ar";

    /// <summary>
    /// Maps free-form locale tags onto exactly one of the seven codes in Languages. Every path
    /// below returns a member of that list, and that is what lets the other methods index
    /// Translations without a guard.
    /// </summary>
    public static string NormalizeLanguage(string? languageCode)
    {
        // Null, empty and whitespace-only input all select the default Simplified Chinese table.
        if (string.IsNullOrWhiteSpace(languageCode)) return "zh-Hans";
        // Trimming and turning underscores into hyphens lets platform-style tags like "zh_TW" or "
        // en_US " match the hyphenated comparisons below. Every comparison ignores case, so
        // "ZH-hk" also matches.
        var value = languageCode.Trim().Replace('_', '-');
        // Traditional Chinese covers the explicit script tag, any tag that extends it such as
        // "zh-Hant-HK", and the region tags TW, HK and MO. The trailing hyphen in "zh-Hant-" keeps
        // the prefix test from matching tags that merely begin with those letters.
        if (value.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("zh-Hant-", StringComparison.OrdinalIgnoreCase)
            || value.Equals("zh-TW", StringComparison.OrdinalIgnoreCase)
            || value.Equals("zh-HK", StringComparison.OrdinalIgnoreCase)
            || value.Equals("zh-MO", StringComparison.OrdinalIgnoreCase))
        {
            // Returned directly rather than through the primary-subtag step, because that step
            // would reduce the tag to "zh", which is not among the codes it accepts.
            return "zh-Hant";
        }
        // Bare "zh", the Simplified script tag and its extensions, and the regions CN and SG map
        // to Simplified Chinese. Any other Chinese tag, such as "zh-Foo", matches neither branch
        // and falls through to the primary-subtag check. That check does not list "zh", so the tag
        // ends up as English.
        if (value.Equals("zh", StringComparison.OrdinalIgnoreCase)
            || value.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("zh-Hans-", StringComparison.OrdinalIgnoreCase)
            || value.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
            || value.Equals("zh-SG", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hans";
        }
        // Takes the primary subtag before the first hyphen. For example, "fr-CA" gives "fr" and
        // "ES" gives "es"; a tag with no hyphen is used whole.
        var primary = value.Split('-')[0].ToLowerInvariant();
        // Only the five non-Chinese supported languages pass through unchanged. Everything else,
        // such as "de" or "ja", becomes English, not the Simplified Chinese default used for blank
        // input.
        return primary is "en" or "fr" or "ru" or "es" or "ar" ? primary : "en";
    }

    /// <summary>
    /// Collects the rows first, then projects them into one dictionary per language. The returned
    /// outer dictionary is keyed by the exact codes in Languages with ordinal comparison, so a
    /// lookup with "EN" succeeds only after NormalizeLanguage has run.
    /// </summary>
    private static FrozenDictionary<string, FrozenDictionary<string, string>> Build()
    {
        // Each row's Values array is positional, and every row holds exactly seven entries because
        // AddRow takes one argument per language.
        var rows = new List<(string Key, string[] Values)>();
        // The parameter order here must mirror Languages. A new language needs a new parameter in
        // the matching position and a value in every call below. Otherwise BuildLanguageDictionary
        // would index past the end of the arrays, or languages would receive each other's text.
        void AddRow(string key, string simplified, string traditional, string english, string french, string russian, string spanish, string arabic)
            => rows.Add((key, new[] { simplified, traditional, english, french, russian, spanish, arabic }));

        // Picks column index from every row and builds a frozen dictionary with ordinal keys. It
        // reads rows only when called, which happens in the return statement after all rows are
        // added. A duplicate key in rows makes this throw ArgumentException, so each key may
        // appear only once.
        FrozenDictionary<string, string> BuildLanguageDictionary(int index)
            => rows.ToFrozenDictionary(row => row.Key, row => row.Values[index], StringComparer.Ordinal);

        // Each call lists its values as Simplified Chinese, Traditional Chinese, English, French,
        // Russian, Spanish, Arabic. Keys group by a dotted prefix such as settings.page,
        // settings.description or settings.tab.
        AddRow("settings.title", "设置", "設定", "Settings", "Réglages", "Настройки", "Ajustes", "الإعدادات");
        AddRow("settings.tab.system-permissions", "系统权限", "系統權限", "System permissions", "Autorisations système", "Системные разрешения", "Permisos del sistema", "أذونات النظام");
        AddRow("settings.tab.lan-sync", "局域网同步", "區域網路同步", "LAN sync", "Synchronisation locale", "Синхронизация в локальной сети", "Sincronización LAN", "المزامنة المحلية");
        AddRow("settings.search", "搜索设置…", "搜尋設定…", "Search settings…", "Rechercher un réglage…", "Поиск настроек…", "Buscar ajustes…", "البحث في الإعدادات…");
        AddRow("settings.saved", "设置自动保存", "設定自動儲存", "Settings save automatically", "Les réglages sont enregistrés automatiquement", "Настройки сохраняются автоматически", "Los ajustes se guardan automáticamente", "تُحفظ الإعدادات تلقائيًا");
        AddRow("settings.help", "使用帮助", "使用說明", "Help", "Aide", "Справка", "Ayuda", "المساعدة");
        AddRow("settings.no-results", "没有找到匹配的设置", "找不到符合的設定", "No matching settings", "Aucun réglage correspondant", "Подходящие настройки не найдены", "No hay ajustes coincidentes", "لا توجد إعدادات مطابقة");
        AddRow("settings.group.operation", "使用与操作", "使用與操作", "Use and controls", "Utilisation et commandes", "Использование и управление", "Uso y controles", "الاستخدام والتحكم");
        AddRow("settings.group.content", "内容与智能", "內容與智慧", "Content and intelligence", "Contenu et intelligence", "Содержимое и интеллект", "Contenido e inteligencia", "المحتوى والذكاء");
        AddRow("settings.group.preferences", "偏好与管理", "偏好與管理", "Preferences and management", "Préférences et gestion", "Параметры и управление", "Preferencias y gestión", "التفضيلات والإدارة");
        AddRow("settings.group.community", "支持与社区", "支援與社群", "Support and community", "Soutien et communauté", "Поддержка и сообщество", "Apoyo y comunidad", "الدعم والمجتمع");
        AddRow("settings.page.general", "常规", "一般", "General", "Général", "Общие", "General", "عام");
        AddRow("settings.page.capture", "截图", "擷取畫面", "Capture", "Capture", "Снимки экрана", "Capturas", "لقطات الشاشة");
        AddRow("settings.page.toolbar", "工具栏", "工具列", "Toolbar", "Barre d’outils", "Панель инструментов", "Barra de herramientas", "شريط الأدوات");
        AddRow("settings.page.recording", "录屏", "螢幕錄影", "Recording", "Enregistrement", "Запись экрана", "Grabación", "تسجيل الشاشة");
        AddRow("settings.page.shortcuts", "快捷键", "快速鍵", "Shortcuts", "Raccourcis", "Сочетания клавиш", "Atajos", "الاختصارات");
        AddRow("settings.page.clipboard", "剪贴板", "剪貼簿", "Clipboard", "Presse-papiers", "Буфер обмена", "Portapapeles", "الحافظة");
        AddRow("settings.page.recognition", "识别与文档", "辨識與文件", "Recognition and documents", "Reconnaissance et documents", "Распознавание и документы", "Reconocimiento y documentos", "التعرّف والمستندات");
        AddRow("settings.page.translation", "翻译与 AI", "翻譯與 AI", "Translation and AI", "Traduction et IA", "Перевод и ИИ", "Traducción e IA", "الترجمة والذكاء الاصطناعي");
        AddRow("settings.page.appearance", "外观与语言", "外觀與語言", "Appearance and language", "Apparence et langue", "Внешний вид и язык", "Apariencia e idioma", "المظهر واللغة");
        AddRow("settings.page.storage", "保存与历史", "儲存與歷程", "Saving and history", "Enregistrement et historique", "Сохранение и история", "Guardado e historial", "الحفظ والسجل");
        AddRow("settings.page.automation", "自动化", "自動化", "Automation", "Automatisation", "Автоматизация", "Automatización", "الأتمتة");
        AddRow("settings.page.permissions", "权限与证书", "權限與憑證", "Permissions and certificate", "Autorisations et certificat", "Разрешения и сертификат", "Permisos y certificado", "الأذونات والشهادة");
        AddRow("settings.page.about", "更新与关于", "更新與關於", "Updates and about", "Mises à jour et à propos", "Обновления и сведения", "Actualizaciones e información", "التحديثات وحول التطبيق");
        AddRow("settings.page.support", "打赏支持", "贊助支持", "Support development", "Soutenir le développement", "Поддержать разработку", "Apoyar el desarrollo", "دعم التطوير");
        AddRow("settings.page.contact", "交流联系", "交流聯絡", "Community and contact", "Communauté et contact", "Сообщество и контакты", "Comunidad y contacto", "المجتمع والتواصل");
        AddRow("settings.description.general", "应用运行与悬浮入口", "應用程式執行與浮動入口", "App behavior and floating controls", "Fonctionnement et commandes flottantes", "Работа приложения и плавающие кнопки", "Funcionamiento y controles flotantes", "سلوك التطبيق وعناصر التحكم العائمة");
        AddRow("settings.description.capture", "框选、长截图、钉图与水印", "框選、長截圖、釘圖與浮水印", "Selection, scrolling capture, pinned images and watermarks", "Sélection, capture défilante, images épinglées et filigranes", "Выделение, длинные снимки, закрепление и водяные знаки", "Selección, capturas largas, imágenes fijadas y marcas de agua", "التحديد واللقطات الطويلة والصور المثبّتة والعلامات المائية");
        AddRow("settings.description.toolbar", "常用功能在手边，其余功能有序收纳", "常用功能隨手可用，其餘功能有序收納", "Keep frequent tools close and organize the rest", "Gardez vos outils courants à portée de main et organisez les autres", "Держите частые инструменты под рукой и упорядочивайте остальные", "Ten a mano las herramientas habituales y organiza las demás", "احتفظ بالأدوات المتكررة في المتناول ونظّم الباقي");
        AddRow("settings.description.recording", "画面、声音与录制标记", "畫面、聲音與錄影標記", "Picture, audio and recording indicators", "Image, son et indicateurs d’enregistrement", "Изображение, звук и индикаторы записи", "Imagen, sonido e indicadores de grabación", "الصورة والصوت ومؤشرات التسجيل");
        AddRow("settings.description.shortcuts", "全局操作与鼠标按键", "全域操作與滑鼠按鍵", "Global actions and mouse buttons", "Actions globales et boutons de la souris", "Глобальные действия и кнопки мыши", "Acciones globales y botones del ratón", "الإجراءات العامة وأزرار الفأرة");
        AddRow("settings.description.clipboard", "呼出方式、记录内容与保留策略", "叫出方式、記錄內容與保留原則", "Opening, content and retention rules", "Ouverture, contenu et règles de conservation", "Открытие, содержимое и правила хранения", "Apertura, contenido y reglas de conservación", "الفتح والمحتوى وقواعد الاحتفاظ");
        AddRow("settings.description.recognition", "文字、表格、Markdown 与公式", "文字、表格、Markdown 與公式", "Text, tables, Markdown and formulas", "Texte, tableaux, Markdown et formules", "Текст, таблицы, Markdown и формулы", "Texto, tablas, Markdown y fórmulas", "النصوص والجداول وMarkdown والصيغ");
        AddRow("settings.description.translation", "语言、服务顺序与模型管理", "語言、服務順序與模型管理", "Languages, service order and model management", "Langues, ordre des services et gestion des modèles", "Языки, порядок сервисов и управление моделями", "Idiomas, orden de servicios y gestión de modelos", "اللغات وترتيب الخدمات وإدارة النماذج");
        AddRow("settings.description.appearance", "安静的色彩，清晰的文字，一致的体验", "沉靜的色彩，清晰的文字，一致的體驗", "Calm colors, clear text and a consistent experience", "Des couleurs sobres, du texte net et une expérience cohérente", "Спокойные цвета, чёткий текст и единый интерфейс", "Colores serenos, texto nítido y una experiencia coherente", "ألوان هادئة ونص واضح وتجربة متسقة");
        AddRow("settings.description.storage", "输出目录、图片质量与数据管理", "輸出目錄、圖片品質與資料管理", "Output folders, image quality and data management", "Dossiers de sortie, qualité d’image et gestion des données", "Папки вывода, качество изображений и управление данными", "Carpetas de salida, calidad de imagen y gestión de datos", "مجلدات الإخراج وجودة الصور وإدارة البيانات");
        AddRow("settings.description.automation", "本机 MCP 服务与系统集成", "本機 MCP 服務與系統整合", "Local MCP service and system integration", "Service MCP local et intégration système", "Локальный сервис MCP и интеграция с системой", "Servicio MCP local e integración del sistema", "خدمة MCP المحلية والتكامل مع النظام");
        AddRow("settings.description.permissions", "系统权限与固定签名证书分别检查", "分別檢查系統權限與固定簽署憑證", "Check system permissions and the fixed signing certificate separately", "Vérifiez séparément les autorisations système et le certificat de signature fixe", "Проверяйте системные разрешения и постоянный сертификат подписи отдельно", "Comprueba por separado los permisos y el certificado de firma fijo", "تحقق من أذونات النظام وشهادة التوقيع الثابتة كلٍّ على حدة");
        AddRow("settings.description.about", "版本更新、公告与诊断", "版本更新、公告與診斷", "Version updates, announcements and diagnostics", "Mises à jour, annonces et diagnostics", "Обновления, объявления и диагностика", "Actualizaciones, avisos y diagnóstico", "تحديثات الإصدارات والإعلانات والتشخيص");
        AddRow("settings.description.support", "支持 TalteNor 的持续维护与双平台完善", "支持 TalteNor 持續維護與雙平台改進", "Support ongoing TalteNor maintenance on both platforms", "Soutenez la maintenance de TalteNor sur les deux plateformes", "Поддержите развитие TalteNor на обеих платформах", "Apoya el mantenimiento de TalteNor en ambas plataformas", "ادعم صيانة TalteNor المستمرة على المنصتين");
        AddRow("settings.description.contact", "反馈问题、交流技巧与功能建议", "回報問題、交流技巧與功能建議", "Report issues, share tips and suggest features", "Signalez des problèmes, échangez des astuces et proposez des fonctionnalités", "Сообщайте о проблемах, делитесь советами и предлагайте функции", "Informa de problemas, comparte consejos y propone funciones", "أبلغ عن المشكلات وشارك النصائح واقترح ميزات");

        AddRow("settings.tab.run-floating", "运行与悬浮", "執行與浮動", "Behavior and floating controls", "Fonctionnement et commandes flottantes", "Работа и плавающие кнопки", "Funcionamiento y controles flotantes", "السلوك وعناصر التحكم العائمة");

        AddRow("settings.tab.selection-snapping", "框选与吸附", "框選與貼齊", "Selection and snapping", "Sélection et alignement", "Выделение и привязка", "Selección y ajuste", "التحديد والمحاذاة");
        AddRow("settings.tab.scroll-capture", "长截图", "長截圖", "Scrolling capture", "Capture défilante", "Длинный снимок", "Captura larga", "لقطة طويلة");
        AddRow("settings.tab.pin", "钉图", "釘圖", "Pinned images", "Images épinglées", "Закреплённые изображения", "Imágenes fijadas", "الصور المثبّتة");
        AddRow("settings.tab.watermark", "水印", "浮水印", "Watermark", "Filigrane", "Водяной знак", "Marca de agua", "العلامة المائية");
        AddRow("settings.tab.layout-preview", "布局与预览", "配置與預覽", "Layout and preview", "Disposition et aperçu", "Размещение и просмотр", "Diseño y vista previa", "التخطيط والمعاينة");

        AddRow("settings.tab.tool-shortcuts", "工具快捷键", "工具快速鍵", "Tool shortcuts", "Raccourcis des outils", "Клавиши инструментов", "Atajos de herramientas", "اختصارات الأدوات");
        AddRow("settings.tab.picture-encoding", "画面与编码", "畫面與編碼", "Picture and encoding", "Image et encodage", "Изображение и кодирование", "Imagen y codificación", "الصورة والترميز");
        AddRow("settings.tab.audio-devices", "声音与设备", "聲音與裝置", "Audio and devices", "Son et appareils", "Звук и устройства", "Sonido y dispositivos", "الصوت والأجهزة");
        AddRow("settings.tab.input-display", "输入显示", "輸入顯示", "Input display", "Affichage des entrées", "Отображение ввода", "Visualización de entradas", "عرض الإدخال");

        AddRow("settings.tab.global-shortcuts", "全局快捷键", "全域快速鍵", "Global shortcuts", "Raccourcis globaux", "Глобальные сочетания", "Atajos globales", "الاختصارات العامة");
        AddRow("settings.tab.mouse-passthrough", "鼠标与穿透", "滑鼠與穿透", "Mouse and click-through", "Souris et clics traversants", "Мышь и пропуск кликов", "Ratón y paso de clics", "الفأرة وتمرير النقرات");
        AddRow("settings.tab.mouse-actions", "鼠标操作", "滑鼠操作", "Mouse actions", "Actions de la souris", "Действия мыши", "Acciones del ratón", "إجراءات الفأرة");
        AddRow("settings.tab.clipboard-basic", "基本设置", "基本設定", "Basic settings", "Réglages de base", "Основные настройки", "Ajustes básicos", "الإعدادات الأساسية");
        AddRow("settings.tab.retention-filter", "保留与过滤", "保留與篩選", "Retention and filtering", "Conservation et filtrage", "Хранение и фильтрация", "Conservación y filtros", "الاحتفاظ والتصفية");
        AddRow("settings.tab.clear-records", "清理记录", "清除記錄", "Clear records", "Effacer les éléments", "Очистка записей", "Borrar registros", "مسح السجلات");
        AddRow("settings.tab.ocr", "文字识别", "文字辨識", "Text recognition", "Reconnaissance de texte", "Распознавание текста", "Reconocimiento de texto", "التعرّف على النص");
        AddRow("settings.tab.table", "表格", "表格", "Tables", "Tableaux", "Таблицы", "Tablas", "الجداول");
        // This row needs all seven arguments even though every column holds the same text, because
        // each language dictionary reads its own position in the array.
        AddRow("settings.tab.markdown", "Markdown", "Markdown", "Markdown", "Markdown", "Markdown", "Markdown", "Markdown");
        AddRow("settings.tab.formula", "公式", "公式", "Formulas", "Formules", "Формулы", "Fórmulas", "الصيغ");

        AddRow("settings.tab.service-order", "服务顺序", "服務順序", "Service order", "Ordre des services", "Порядок сервисов", "Orden de servicios", "ترتيب الخدمات");
        AddRow("settings.tab.online-models", "在线模型", "線上模型", "Online models", "Modèles en ligne", "Онлайн-модели", "Modelos en línea", "النماذج المتصلة");
        AddRow("settings.tab.offline-translation", "离线翻译", "離線翻譯", "Offline translation", "Traduction hors ligne", "Офлайн-перевод", "Traducción sin conexión", "الترجمة دون اتصال");
        AddRow("settings.tab.public-services", "公共服务", "公共服務", "Public services", "Services publics", "Публичные сервисы", "Servicios públicos", "الخدمات العامة");
        AddRow("settings.tab.image-question", "AI 问图", "AI 問圖", "Ask AI about an image", "Interroger l’IA sur une image", "Спросить ИИ об изображении", "Preguntar a la IA sobre una imagen", "اسأل الذكاء الاصطناعي عن صورة");
        AddRow("settings.tab.realtime-translation", "实时翻译", "即時翻譯", "Real-time translation", "Traduction en temps réel", "Перевод в реальном времени", "Traducción en tiempo real", "الترجمة الفورية");
        AddRow("settings.tab.themes", "主题", "佈景主題", "Themes", "Thèmes", "Темы", "Temas", "النُسُق");
        AddRow("settings.tab.language-fonts", "语言与字体", "語言與字型", "Language and fonts", "Langue et polices", "Язык и шрифты", "Idioma y fuentes", "اللغة والخطوط");
        AddRow("settings.tab.save-output", "保存与输出", "儲存與輸出", "Saving and output", "Enregistrement et sortie", "Сохранение и вывод", "Guardado y salida", "الحفظ والإخراج");

        AddRow("settings.tab.history", "历史记录", "歷史記錄", "History", "Historique", "История", "Historial", "السجل");
        AddRow("settings.tab.import-export", "导入与导出", "匯入與匯出", "Import and export", "Importation et exportation", "Импорт и экспорт", "Importar y exportar", "الاستيراد والتصدير");
        AddRow("settings.tab.mcp", "MCP 服务", "MCP 服務", "MCP service", "Service MCP", "Сервис MCP", "Servicio MCP", "خدمة MCP");
        AddRow("settings.tab.system-integration", "系统集成", "系統整合", "System integration", "Intégration système", "Интеграция с системой", "Integración del sistema", "التكامل مع النظام");
        // This key has the same text as settings.tab.system-permissions in every language but is a
        // separate key, so a lookup by either name finds its row; both can coexist only because
        // their key strings differ.
        AddRow("settings.tab.permissions", "系统权限", "系統權限", "System permissions", "Autorisations système", "Системные разрешения", "Permisos del sistema", "أذونات النظام");
        AddRow("settings.tab.certificate", "代码签名证书", "程式碼簽署憑證", "Code-signing certificate", "Certificat de signature du code", "Сертификат подписи кода", "Certificado de firma de código", "شهادة توقيع التعليمات البرمجية");
        AddRow("settings.tab.updates", "版本更新", "版本更新", "Version updates", "Mises à jour", "Обновления", "Actualizaciones", "تحديثات الإصدارات");
        AddRow("settings.tab.announcements", "公告", "公告", "Announcements", "Annonces", "Объявления", "Avisos", "الإعلانات");
        AddRow("settings.tab.diagnostics", "诊断", "診斷", "Diagnostics", "Diagnostics", "Диагностика", "Diagnóstico", "التشخيص");

        // Theme names are ordinary keys. A theme identifier without a row here would come back
        // from Get as its raw key string.
        AddRow("settings.theme.pure-light", "素白", "素白", "Pure white", "Blanc pur", "Чистый белый", "Blanco puro", "أبيض نقي");
        AddRow("settings.theme.pure-dark", "曜黑", "曜黑", "Obsidian black", "Noir obsidienne", "Обсидиановый чёрный", "Negro obsidiana", "أسود سبج");
        AddRow("settings.theme.celadon-light", "青瓷晨光", "青瓷晨光", "Celadon morning", "Matin céladon", "Селадоновое утро", "Mañana celadón", "صباح سيلادون");
        AddRow("settings.theme.celadon-dark", "青瓷夜色", "青瓷夜色", "Celadon night", "Nuit céladon", "Селадоновая ночь", "Noche celadón", "ليل سيلادون");
        AddRow("settings.theme.stone-light", "暖石浅色", "暖石淺色", "Warm stone light", "Pierre chaude claire", "Тёплый камень, светлая", "Piedra cálida clara", "حجر دافئ فاتح");
        AddRow("settings.theme.stone-dark", "暖石夜色", "暖石夜色", "Warm stone night", "Pierre chaude sombre", "Тёплый камень, тёмная", "Piedra cálida oscura", "حجر دافئ داكن");
        AddRow("settings.theme.family.pure", "纯净", "純淨", "Pure", "Pur", "Чистая", "Puro", "نقي");
        AddRow("settings.theme.family.celadon", "青瓷", "青瓷", "Celadon", "Céladon", "Селадон", "Celadón", "سيلادون");
        AddRow("settings.theme.family.stone", "暖石", "暖石", "Warm stone", "Pierre chaude", "Тёплый камень", "Piedra cálida", "حجر دافئ");
        AddRow("settings.theme.light", "浅色", "淺色", "Light", "Clair", "Светлая", "Claro", "فاتح");
        AddRow("settings.theme.dark", "深色", "深色", "Dark", "Sombre", "Тёмная", "Oscuro", "داكن");
        AddRow("settings.theme.original", "原有主题与自定义主题", "原有主題與自訂主題", "Existing and custom themes", "Thèmes existants et personnalisés", "Прежние и пользовательские темы", "Temas existentes y personalizados", "النُسُق الحالية والمخصصة");
        AddRow("settings.theme.original-description", "保留原有主题和用户选择", "保留原有主題與使用者選擇", "Existing themes and your selection are preserved", "Les thèmes existants et votre choix sont conservés", "Прежние темы и ваш выбор сохранены", "Se conservan los temas existentes y tu selección", "تُحفظ النُسُق الحالية واختيارك");
        AddRow("settings.motion.reduce", "减少动态效果", "減少動態效果", "Reduce motion", "Réduire les animations", "Уменьшить движение", "Reducir movimiento", "تقليل الحركة");
        AddRow("settings.motion.reduce-description", "页面和菜单即时切换", "頁面與選單立即切換", "Switch pages and menus instantly", "Changer de page et de menu instantanément", "Переключать страницы и меню мгновенно", "Cambiar de página y menú al instante", "التبديل الفوري بين الصفحات والقوائم");
        AddRow("settings.drag.reorder", "按住并拖动调整顺序", "按住並拖曳調整順序", "Press and drag to reorder", "Maintenez et faites glisser pour réorganiser", "Удерживайте и перетаскивайте для изменения порядка", "Mantén pulsado y arrastra para cambiar el orden", "اضغط واسحب لتغيير الترتيب");
        AddRow("settings.drag.more", "拖入更多", "拖入更多", "Drag into More", "Glisser dans Plus", "Перетащить в «Ещё»", "Arrastrar a Más", "اسحب إلى المزيد");
        AddRow("settings.drag.toolbar", "拖回工具栏", "拖回工具列", "Drag back to toolbar", "Ramener dans la barre d’outils", "Вернуть на панель", "Arrastrar de vuelta a la barra", "اسحب إلى شريط الأدوات");

        // Enumerable.Range yields indexes 0 through 6. Each index both names the language through
        // Languages[index] and selects the matching column through BuildLanguageDictionary, so all
        // seven inner dictionaries are built eagerly here.
        return Enumerable.Range(0, Languages.Count)
            .ToFrozenDictionary(index => Languages[index], BuildLanguageDictionary, StringComparer.Ordinal);
    }
}
