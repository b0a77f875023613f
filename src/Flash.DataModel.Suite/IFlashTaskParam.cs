using System;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// This is just for member that are required to exists in SRS contract but currently will not be uploaded to SRS.
    /// </summary>
    public interface IFlashTaskParam
    {
        /// <summary>
        /// Counter is a property, but the id is read through GetId and written through SetId.
        /// </summary>
        int Counter { get; set; }

        /// <summary>
        /// Get a UTC time in supported format
        /// </summary>
        /// <param name="format">Format to be used when parsing the result</param>
        /// <returns>see <see cref="DateTime.ToLocalTime" /> and <see cref="DateTime.ToString()" /> for more information.</returns>
        string GetCreatedDateUTC(string format);

        int GetId();

        int GetRunStepId();

        string GetUuid();

        void SetId(int id);
    }
}
