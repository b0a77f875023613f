/*
 * Size in bytes an update requires, read from UpdateSettings.json.
 */
namespace Flash.Features.Business.SoftwareUpdate.Core
{
	internal class UpdateSettings
	{
		public long RequiredSpaceInByte { get; set; }
	}
}
