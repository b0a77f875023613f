// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Modules;

public interface IModuleWithHome : IModule, IModuleWithDebugInfos, IExcludableModule
{
    void Home();

    /// <summary>
    /// The default body homes unconditionally; implementers can supply a conditional version.
    /// </summary>
    public void HomeIfNeeded() => this.Home();
}
