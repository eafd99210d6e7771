namespace ValteTor.Ui;

/// <summary>
/// Минимальная группа внутри страницы настроек: имеет собственный заголовок и список строк управления.
/// </summary>
public sealed record UiSection(string Id, string Title, IReadOnlyList<UiRow> Rows);

/// <summary>
/// Страница настроек с набором секций.
/// </summary>
public sealed record UiPage(string Id, string Title, IReadOnlyList<UiSection> Sections);

/// <summary>
/// Корневая модель UI настроек.
/// </summary>
public sealed record UiSettings(string Title, string Intro, IReadOnlyList<UiPage> Pages);

/// <summary>
/// Кнопка верхней панели HUD, включая клавишу, команду, привязку и условия отображения.
/// </summary>
public sealed record UiTopButton(
    string Id,
    string Icon,
    string Label,
    string Tooltip,
    string Key,
    string Command,
    string Binding,
    IReadOnlyList<string> When);

/// <summary>
/// Окно визуального качества.
/// </summary>
public sealed record UiQualityWindow(string Title, string Intro, IReadOnlyList<UiRow> Rows);

/// <summary>
/// Модель HUD: верхняя панель, окно визуального качества и прозрачность кнопки чистого экрана.
/// </summary>
public sealed record UiHud(IReadOnlyList<UiTopButton> TopBar, UiQualityWindow Quality, int CleanScreenButtonOpacityPercent);
