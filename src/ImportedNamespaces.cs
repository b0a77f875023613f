// Namespaces that first-commit files import but from which the files built so far use no type.
// Each goes from this list once a type of its own stands in it.
namespace Flash.Features.LowLevel.Logging.Abstractions { }
namespace Flash.DataModel.Configuration { }
namespace Flash.DataModel.ExecutionStep { }
namespace Flash.DataModel.ParameterSetting { }
namespace Flash.DataModel.ProfileDetails.Common { }
namespace Talbetra.Flash.Driver.Common { }
namespace Flash.Feature.LowLevel.SuiteSynchronization.Core.Interfaces { }
