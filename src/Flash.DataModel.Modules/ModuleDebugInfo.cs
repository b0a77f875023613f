/*
 * Pairs a key with a line of module debug text, printed as "key: info".
 */
namespace Flash.DataModel.Modules;

public sealed class ModuleDebugInfo
{
    public ModuleDebugInfo(string key, string info)
    {
        this.Key = key;
        this.Info = info;
    }

    public string Info { get; }

    public string Key { get; }

    public override string ToString() => this.Key + ": " + this.Info;
}
