using Flash.DataModel.Service;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

/// <summary>
/// Exposes RecoveryStateData together with the two operations that change it.
/// </summary>
public interface IInstrumentRecovery
{
	/// <summary>
	/// This methods resets the RecoveryStateData
	/// </summary>
	void ResetRecoveryStateData();

	/// <summary>
	/// This method sets the DrawerOccupied status to true
	/// </summary>
	void SetDrawerIsFull();

	/// <summary>
	/// This property returns the recovery data
	/// </summary>
	RecoveryStateData RecoveryStateData { get; }
}
