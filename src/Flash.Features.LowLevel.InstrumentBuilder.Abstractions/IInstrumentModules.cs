using Flash.Module.BarcodeScanner.Core;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;

namespace Flash.Features.LowLevel.InstrumentBuilder.Abstractions
{
    /// <summary>
    /// The instrument's modules, built once from the shipped settings.
    /// </summary>
    public interface IInstrumentModules
    {
        BarcodeScannerModule BarcodeScanner { get; }

        DrawerModule[] Drawers { get; }

        HandModule Hand { get; }

        ImagerModule Imager { get; }

        PrimerRollerModule PrimerRoller { get; }

        TCModule[] TCModules { get; }
    }

    /// <summary>
    /// Builds the modules of the instrument type the settings name.
    /// </summary>
    public interface IInstrumentBuilder : IInstrumentModules
    {
        void Build();
    }
}
