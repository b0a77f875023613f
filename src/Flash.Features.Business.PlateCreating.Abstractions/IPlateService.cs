/*
 * Declares the asynchronous contract for reading plate info from an IPlate and for creating,
 * editing, locking, unlocking and linking plates; the create, edit and link results come wrapped
 * in a ServiceResponse.
 */
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using Flash.DataModel.Suite;

namespace Flash.Features.Business.PlateCreating.Abstractions
{
    public interface IPlateService
    {
        Task<FlashPlateInfo> GetPlateInfo(IPlate plate);
        /// <summary>
        /// plateOldData defaults to null, so a caller may create a plate from the new data alone.
        /// </summary>
        Task<ServiceResponse<string>> CreatePlateAsync(FlashPlateInfo plateNewData, FlashPlateInfo plateOldData = null);
        Task<ServiceResponse<string>> EditPlateAsync(FlashPlateInfo plateNewData, FlashPlateInfo plateOldData);
        Task QueueLockPlateTask(string plateUuid);
        Task QueueUnlockPlateTask(string plateUuid);
        void ValidateAndSetPlateTasks(FlashPlateInfo plateInfo);
        Task<ServiceResponse<bool>> LinkPlateAsync(PlateInfoRequest plateInfo);
    }
}
