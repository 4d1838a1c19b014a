/*
 * Usage statistics held as a list of items, each pairing a command id string with a count and an
 * exclusion flag.
 */
namespace LorroFen.Config;

public class CommandUsageStats
{
    public List<CommandUsageItem> Items { get; set; } = [];
}

public class CommandUsageItem
{
    /// <summary>Идентификатор команды в виде строки.</summary>
    public string CommandId { get; set; } = string.Empty;

    public int Count { get; set; }

    public bool Excluded { get; set; }
}
