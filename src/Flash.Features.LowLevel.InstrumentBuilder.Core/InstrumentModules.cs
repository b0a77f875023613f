/*
 * Exposes the instrument's modules as read-only properties. It runs the injected builder's Build
 * once at construction and copies the module references that Build produced.
 */
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Module.BarcodeScanner.Core;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;

namespace Flash.Features.LowLevel.InstrumentBuilder.Core;

public class InstrumentModules : IInstrumentModules
{
    public InstrumentModules(IInstrumentBuilder instrumentBuilder)
    {
        // Build must run before the copies below; otherwise the builder's properties would still
        // be null.
        instrumentBuilder.Build();

        BarcodeScanner = instrumentBuilder.BarcodeScanner;
        // The arrays are shared with the builder, not copied. A later Build on the same builder
        // assigns new arrays there, while these properties keep pointing to the old ones.
        Drawers = instrumentBuilder.Drawers;
        Hand = instrumentBuilder.Hand;
        Imager = instrumentBuilder.Imager;
        PrimerRoller = instrumentBuilder.PrimerRoller;
        TCModules = instrumentBuilder.TCModules;
    }

    public BarcodeScannerModule BarcodeScanner { get; }
    public DrawerModule[] Drawers { get; }
    public HandModule Hand { get; }
    public ImagerModule Imager { get; }
    public PrimerRollerModule PrimerRoller { get; }
    public TCModule[] TCModules { get; }
}
