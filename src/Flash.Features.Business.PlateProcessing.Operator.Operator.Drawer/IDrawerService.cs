/*
 * Ejects or retracts a drawer, recording who did it, or homes it; each call returns a completion
 * response.
 */
using Flash.DataModel.Modules;
using Flash.Module.Drawer;

namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer
{
    public interface IDrawerService
    {
        public EjectRetractCompletedResponse EjectOrRetractDrawer(IDrawerModule drawer, string performedBy);

        public HomeCompletedResponse HomeDrawer(IDrawerModule drawer);
    }
}
