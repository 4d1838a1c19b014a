using Autodesk.Revit.UI;
using LorroFen.Services.GALVODOR.AutoTag;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// Режим «Совместить марки»: после основной марки марки указываются по одной или выбираются
/// сразу несколько. Режим принадлежит компьютеру и хранится в файле настроек авторасстановки
/// марок (<c>AutoTagConfig.MergeMultiple</c>).
/// </summary>
public static class MergeTagsMode
{
    private static bool? _multiple;

    /// <summary>Read once from this computer's config, then kept; a change is saved at once.</summary>
    public static bool Multiple
    {
        get => _multiple ??= Host.GetService<IAutoTagConfigService>().LoadConfig().MergeMultiple;
        set
        {
            var configService = Host.GetService<IAutoTagConfigService>();
            var config = configService.LoadConfig();
            config.MergeMultiple = value;
            configService.SaveConfig(config);
            _multiple = value;
        }
    }

    /// <summary>The mode button on the ribbon, restyled when the mode changes.</summary>
    public static PushButton? Button { get; set; }

    public static string Text(bool multiple) => multiple ? "Режим: несколько" : "Режим: по одной";

    public static string Icon(bool multiple) => multiple ? "MergeTagsMultiple" : "MergeTags";

    public static string ToolTip(bool multiple) => multiple
        ? "Сейчас после основной марки выбираются сразу несколько марок, «Готово» совмещает их. Нажмите, чтобы указывать марки по одной."
        : "Сейчас после основной марки марки указываются по одной. Нажмите, чтобы выбирать сразу несколько.";
}
