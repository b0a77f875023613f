namespace Talbetra.Flash.Driver.ThermoController;

/// <summary>
/// Codes run without gaps from 0x00 to 0x18 (0 to 24). Where the docs below say to push error 0x08,
/// that value is CyclerNotAdjusted.
/// </summary>
public enum TCErrorCode
{
    /// <summary>
    /// Zero means no error; every other member names a failure.
    /// </summary>
    None = 0x00000000, /// deactivate Alarm on application side

    /// <summary>
    ///     Generic Error 
    ///     reserved for errors not specified in this enum.
    /// </summary>
    GenericError = 0x00000001, 

    /// <summary>
    ///     OverTemperature Ambient, maximum temperature exceeded at any sensor\n
    ///     After the remaining cause of the error is removed, the cycler \n   
    ///     Restart;must be restarted and re - Initialize using CmdSetOpMode(enable)
    /// </summary>
    OverTemperatureAmbient = 0x00000002, 

    /// <summary>
    ///     UnderTemperature Ambient, minimum temperature undershot at any sensor\n
    ///     After the remaining cause of the error is removed, the cycler \n  
    ///     Restart;must be restarted and re-Initialize using CmdSetOpMode(enable)
    /// </summary>
    UnderTemperatureAmbient = 0x00000003, 

    /// <summary>
    ///     UnderTemperature Ambient, maximum temperature exceeded at any sensor\n
    ///     After the remaining cause of the error is removed, the cycler \n  
    ///     Restart;must be restarted and re - Initialize using CmdSetOpMode(enable)
    /// </summary>
    SupplyError = 0x00000004, 

    /// <summary>
    ///     Fan monitor detected malfunctioning on at least one fan.
    ///    error source: Cycler
    /// </summary>
    FanError = 0x00000005, 

    /// <summary>
    ///     Monitor of the module temperature detected a critical ramping value.
    ///     error source: Cycler
    /// </summary>
    PeltierZoneFailure = 0x00000006, 

    /// <summary>
    ///     A cartridge with firmware version below v3.4 was inserted, this could cause cycler operation errors
    ///     error source: Cartrige
    /// </summary>
    CatridgeError = 0x00000007,

    /// <summary>
    ///     Cycler is not adjusted
    ///     error source: Cycler
    /// </summary>
    CyclerNotAdjusted = 0x00000008, 

    /// <summary>
    ///     Error while adjusting manually 
    ///     error source: Cycler
    /// </summary>
    AdjusmentError = 0x00000009, 

    /// <summary>
    ///     Too big deviations, cycler defective
    ///     error source: Cycler
    /// </summary>
    CalibrationError = 0x0000000a, 

    /// <summary>
    ///     No firmware version on cartridge, this could cause cycler operation errors
    /// 
    ///     error source: Cartrige
    /// </summary>
    CatridgeCommunicationError = 0x0000000b, 

    /// <summary>
    ///     ADC reads close to zero - logical error, Cycler not adjusted\n
    ///     repeat manual adjustment - if occurs again, push error 0x08 error source: Cycler
    /// </summary>
    SensorShortCircuit = 0x0000000c, 

    /// <summary>
    ///     ADC reads maximum,logical error, Cycler not adjusted\n
    ///     repeat manual adjustment- if occurs again, push error
    ///     error source: Cycler
    ///     0x08
    /// </summary>
    SensorOpenCircuit = 0x0000000d, 

    /// <summary>
    ///     determines problem in flash memory 
    ///     error source: Cycler
    /// </summary>
    PersistentStorageError = 0x0000000e, 

    /// <summary>
    ///     I2C Communication Error, check that cartridge is inserted \n
    ///     once communication to cartridge is restored, cartridge information \n  
    ///     will be updated, cycling ready
    ///     error source: Iocard
    /// </summary>
    CommunicationError = 0x0000000f, 

    /// <summary>
    ///     Monitor of the peltier current detected a too high current.
    ///     error source: IOCard
    /// </summary>
    OverCurrentPeltierZones = 0x00000010, 

    /// <summary>
    ///     A monitor controlled by the io driver determined a too high temperature
    ///     error source: IOCard
    /// </summary>
    OverTemperatureHardware = 0x00000011, 

    /// <summary>
    ///     determines the maximum operating temperature 
    ///     error source: Canbus
    /// </summary>
    OverTemperaturePeltier = 0x00000012, 

    /// <summary>
    ///     Cycler Communication Error,\n 
    ///     check that Cycler Cable is plugged on both sides, Power supply ON or OFF 
    /// </summary>
    PeriodicStatusMonitoringSignalTimeoutExceeded = 0x00000013,

    /// <summary>
    /// 0x14 to 0x18 (20 to 24) concern the cycler's maintenance processes rather than its sensors,
    /// supply or communication.
    /// </summary>
    MaintenanceProcessError = 0x00000014,
    MaintenanceProcessStillActive = 0x00000015,
    MaintenanceUnknownProcessError = 0x00000016,
    CyclerWrongStateForThisMaintenance = 0x00000017,
    CyclerFailedToCompleteMaintenanceProcess = 0x00000018
}
