/*
 * Base class for legacy task parameter objects. It stores the plate UUID, run step and creation
 * date given at construction, and exposes them through getter methods. Cancel and retry callbacks
 * are kept out of JSON, while `Counter` stays public and settable.
 */
using Flash.DataModel.EventArguments;
using Flash.DataModel.ExecutionStep;
using Flash.DataModel.ParameterSetting;
using Talbetra.Flash.Driver.Common;
using System;

namespace Flash.Storages.Entities.LegacyModel
{
    public abstract class FlashTaskParamBase : FlashCommonBase, IFlashTaskAction
    {
        private readonly DateTime? _creationDate;

        private readonly int _runStepIndex;

        private readonly string _uuid;

        /// <summary>
        /// The parameterless constructor leaves the UUID null, the run step 0 and the creation date
        /// unset, so `GetCreatedDateUTC` cannot be used on such instances.
        /// </summary>
        public FlashTaskParamBase()
        {
            _creationDate = null;
        }

        public FlashTaskParamBase(string uuid, int runStep, int counter, DateTime? creationDate = null)
        {
            Counter = counter;
            _uuid = uuid;
            _runStepIndex = runStep;
            _creationDate = creationDate;
        }

        /// <summary>
        /// Delegates cannot be serialized meaningfully, so Newtonsoft skips both callbacks when
        /// writing and reading this object.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Action OnCancelTask { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Action OnRetryTask { get; set; }
        public int Counter { get; set; }


        /// <summary>
        /// Reading `.Value` on an empty `DateTime?` throws `InvalidOperationException`, so a
        /// creation date must have been passed in. Unspecified-kind dates are treated as local by
        /// `ToUniversalTime`. For example, local 14:00 at UTC+2 with format "HH:mm" yields "12:00".
        /// </summary>
        public string GetCreatedDateUTC(string format)
        {
            var date = _creationDate.Value;
            return date.ToUniversalTime().ToString(format);
        }

        public int GetRunStepId() => _runStepIndex;

        public string GetUuid() => _uuid;
    }
}
