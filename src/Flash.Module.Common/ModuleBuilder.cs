/*
 * Base for builders that create a module from stored settings. The public parameterless Build
 * passes the Settings given to the constructor to the subclass's Build(setting), which can also
 * use DependenciesProvider.
 */
using Flash.Driver;

namespace Flash.Module.Common
{
    public abstract class ModuleBuilder<TModule, TModuleSetting>
    {
        protected ModuleBuilder(TModuleSetting settings, ITeldedexDependenciesProvider dependenciesProvider)
        {
            Settings = settings;
            DependenciesProvider = dependenciesProvider;
        }

        public TModuleSetting Settings { get; }

        protected ITeldedexDependenciesProvider DependenciesProvider { get; }

        protected abstract TModule Build(TModuleSetting setting);

        public TModule Build() => Build(Settings);
    }
}
