// Namespaces that first-commit files import but from which the files built so far use no type.
// Each goes from this list once a type of its own stands in it.
namespace Flash.Features.LowLevel.Logging.Abstractions { }
namespace Flash.DataModel.Configuration { }
namespace Flash.DataModel.ExecutionStep { }
namespace Flash.DataModel.ParameterSetting { }
namespace Flash.DataModel.ProfileDetails.Common { }
namespace Talbetra.Flash.Driver.Common { }
namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Interfaces { }
namespace Flash.Driver.Utility { }
namespace Flash.Features.Business.HardwareStatistics.Abstractions.Statistics.Drawer { }
namespace Flash.Features.Business.HardwareStatistics.Services { }
namespace Flash.DataModel.PersistableObject { }
namespace Flash.Module.Common.States.ModuleStateExtensions { }
namespace Flash.Features.LowLevel.Logging.Abstractions.Models { }
namespace Flash.Common.Services.Memento { }
namespace Flash.Configuration.MechanicalTeaching { }
namespace Flash.Maintenance.SelfTesting.Abstractions { }
namespace Talbetra.Flash.Driver.Extensions { }
namespace Flash.DataModel.Diagnostics { }
namespace Flash.DataModel.Contamination { }
