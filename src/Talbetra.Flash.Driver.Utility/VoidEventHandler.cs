/*
 * Declares the driver's shared callback shapes, with or without a sender and one value.
 */
namespace Talbetra.Flash.Driver.Utility;

public delegate void OneValueHandler<T>(T value);

public delegate void OneValueEventHandler<T>(object sender, T value);

public delegate void VoidEventHandler(object sender);

public delegate void VoidHandler();
